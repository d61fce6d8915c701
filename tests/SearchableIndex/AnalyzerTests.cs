/*
 * These tests check how AnalyzerResourcesRepository, built for one language from a conf folder or
 * from a URL with a cache folder, turns text into tokens through named analyzers. Each test builds
 * a repository and compares what it returns: token sequences with start offsets from
 * TokenizeWithTokenLocations, or token sets from Tokenize. Tests that need changed rules first
 * copy the shared conf folder to a temp folder and edit the copy before building the repository.
 * Other tests cover caching over a loopback HTTP server, a protobuf round trip, and refusal of an
 * unknown analyzer or language.
 */
using System.IO.Compression;
using ProtoBuf;
using SearchableIndex.Lucene;
using Tests.Helpers;
using UtilityClasses;

namespace Tests.SearchableIndex
{
    public class AnalyzerTests
    {
        /// <summary>
        /// Keeps only the token strings, in order and with duplicates, so assertions compare
        /// sequences and ignore positions.
        /// </summary>
        private static string[] Tokens(TokensWithinText tokens) => tokens.TokensList.Select(t => t.Token).ToArray();

        [Theory]
        [InlineData("en", "The renal tumours of the kidney", "kidnei,tumour,kidnei")]
        [InlineData("es", "Tumor del riñón en los rayos-x", "neoplasi,rinon,ray,x")]
        [InlineData("fr", "Tumeur de l'hôpital du rein", "neoplasm,hopital,rein")]
        [InlineData("ar", "ورم في الكلية", "ورم,كل")]
        [InlineData("zh", "肾脏的肿瘤 和 x光", "肾,新生物,x,光")]
        public void AnalyzesTextOfEachLanguageFromLocalConfFolder(string lang, string text, string expected)
        {
            // A null cache argument is used with a local conf folder; the HTTP test instead passes
            // a URL and a cache folder.
            var repo = new AnalyzerResourcesRepository(TestFolders.Conf, null, lang);

            var tokens = repo.TokenizeWithTokenLocations(text, "icdanalyzer");

            // Order and duplicates matter here: in the English case "renal" and "kidney" both
            // yield "kidnei", and the stopwords "The", "of" and "the" give no tokens.
            Assert.Equal(expected.Split(','), Tokens(tokens));
            // Tokenize returns a set, so repeats collapse: the English case gives just {kidnei,
            // tumour}.
            Assert.Equal(expected.Split(',').ToHashSet(), repo.Tokenize(text, "icdanalyzer"));
            // Every token points at a word of the input.
            Assert.All(tokens.TokensList, t => Assert.DoesNotContain(' ', text.Substring(t.Start, t.Length).Trim()));
        }

        [Fact]
        public void ChineseEmptyTextGivesNoTokens()
        {
            Assert.Empty(new AnalyzerResourcesRepository(TestFolders.Conf, null, "zh").Tokenize("", "icdanalyzer"));
        }

        [Fact]
        public void TokenizerOfTheNamedAnalyzerDecidesHowHyphensSplit()
        {
            var repo = new AnalyzerResourcesRepository(TestFolders.Conf, null, "en");

            // With a null analyzer name, "x-ray" stays whole and "kidney" is not stemmed;
            // icdanalyzer splits at the hyphen and stems "ray" to "rai".
            Assert.Equal(new[] { "x-ray", "kidney" }, Tokens(repo.TokenizeWithTokenLocations("x-ray of kidney", null)));
            Assert.Equal(new[] { "x", "rai", "kidnei" }, Tokens(repo.TokenizeWithTokenLocations("x-ray of kidney", "icdanalyzer")));
        }

        [Fact]
        public void EachSynonymStandsAtTheWordItReplaces()
        {
            // Appends each token's start offset, so both the text and the position are compared.
            string[] Placed(AnalyzerResourcesRepository repo, string text, string analyzer)
                => repo.TokenizeWithTokenLocations(text, analyzer).TokensList.Select(t => t.Token + "@" + t.Start).ToArray();
            var conf = TestFolders.NewTemp();
            CopyFolder(Path.Combine(TestFolders.Conf, "en"), Path.Combine(conf, "en"));
            // The mapping rule is added only to the temp copy, which leaves the shared conf folder
            // unchanged for other tests.
            File.AppendAllLines(Path.Combine(conf, "en", "_synonyms_nohyphen.txt"), new[] { "nephralgia => kidney, ache" });
            var repo = new AnalyzerResourcesRepository(conf, null, "en");

            // An equivalence line, expanded, and a mapping line with two outputs.
            Assert.Equal(new[] { "kidney@0", "renal@0", "nephric@0", "pain@6" }, Placed(repo, "renal pain", "icdanalyzerWOStemmer"));
            // Both outputs of the mapping start at 0, where "nephralgia" starts, and "now" starts
            // at 11: ten letters plus one space.
            Assert.Equal(new[] { "kidnei@0", "ach@0", "now@11" }, Placed(repo, "nephralgia now", "icdanalyzer"));
        }

        [Fact]
        public void LoadsOverHttpIntoTheCacheAndReusesIt()
        {
            var served = TestFolders.NewTemp();
            CopyFolder(Path.Combine(TestFolders.Conf, "en"), Path.Combine(served, "en"));
            // includeBaseDirectory puts the files under a "Resources" folder in the zip, which is
            // why the cache later has Resources/dict.txt.
            ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "Resources"),
                Path.Combine(served, "en", "jiebaResources.zip"), CompressionLevel.Fastest, includeBaseDirectory: true);
            var cache = TestFolders.NewTemp();
            using var server = new LoopbackFileServer(served);

            // The first build fills the cache; the write time of stopwords.txt is read so that the
            // second build can be shown to leave that file alone.
            var first = new AnalyzerResourcesRepository(server.BaseUrl, cache, "en");
            var written = File.GetLastWriteTimeUtc(Path.Combine(cache, "en", "stopwords.txt"));
            // A newer zip on the server is fetched again and extracted over the cached files.
            File.SetLastWriteTimeUtc(Path.Combine(served, "en", "jiebaResources.zip"), DateTime.UtcNow.AddMinutes(5));
            // A cached file read after the server's copy changed is fetched again, though its length is the same.
            var connections = Path.Combine(cache, "en", "multicondition_connections.txt");
            // "due to" and "led to" both have six characters, so the served file keeps its length
            // and only its content differs.
            File.WriteAllText(Path.Combine(served, "en", "multicondition_connections.txt"), File.ReadAllText(connections).Replace("due to", "led to"));
            // The write time is set an hour back and the access time an hour ahead, so the cached
            // copy appears to have been read after it was last written.
            File.SetLastWriteTimeUtc(connections, DateTime.UtcNow.AddHours(-1));
            File.SetLastAccessTimeUtc(connections, DateTime.UtcNow.AddHours(1));
            // Made as a UI thread makes it: work posted back to that thread never runs while it waits.
            AnalyzerResourcesRepository second = null;
            // The build runs on its own thread; if it blocked on work posted to that thread's
            // context, the 30-second Join below would return false and the test would fail.
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WaitingThreadContext());
                second = new AnalyzerResourcesRepository(server.BaseUrl, cache, "en");
            }) { IsBackground = true };
            ui.Start();

            Assert.True(ui.Join(TimeSpan.FromSeconds(30)));
            // LocalConfFolder is the cache language folder with a trailing "/".
            Assert.Equal(Path.Combine(cache, "en") + "/", second.LocalConfFolder);
            Assert.True(File.Exists(Path.Combine(cache, "en", "Resources", "dict.txt")));
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(cache, "en", "stopwords.txt")));
            // The server's request log shows that prioritytokens.txt was fetched.
            Assert.Contains("en/prioritytokens.txt", server.Requested);
            Assert.StartsWith("led to", File.ReadAllText(connections));
            Assert.Equal(new[] { "kidnei" }, Tokens(second.TokenizeWithTokenLocations("renal", "icdanalyzer")));
            // A file the server lacks yields DoesNotExist instead of an exception from .Result.
            Assert.Equal(HttpHelper.GetWebFileResult.DoesNotExist,
                HttpHelper.GetWebFileToLocalFolderAsync(server.BaseUrl + "en/", cache, "missing.txt").Result);
        }

        [Fact]
        public void SavedAndLoadedWithProtobufTokenizesAsBefore()
        {
            var repo = new AnalyzerResourcesRepository(TestFolders.Conf, null, "en");
            var stream = new MemoryStream();
            Serializer.Serialize(stream, repo);
            // The stream is rewound so that Deserialize reads from the first byte written.
            stream.Position = 0;

            var loaded = Serializer.Deserialize<AnalyzerResourcesRepository>(stream);

            Assert.Equal(Tokens(repo.TokenizeWithTokenLocations("renal tumour, x-ray of pneumonia", "icdanalyzer")),
                Tokens(loaded.TokenizeWithTokenLocations("renal tumour, x-ray of pneumonia", "icdanalyzer")));
            // The loaded copy keeps the connection phrases in analyzed form, one token array each,
            // with stemming applied as in "caus".
            Assert.Equal(new[] { new[] { "due" }, new[] { "secondari" }, new[] { "caus" } }, loaded.MulticonditionConnectionsNormalized);
        }

        [Fact]
        public void UnsupportedLanguageOrAnalyzerIsRefused()
        {
            var repo = new AnalyzerResourcesRepository(TestFolders.Conf, null, "en");
            // An analyzer name the repository does not know throws ArgumentException.
            Assert.Throws<ArgumentException>(() => repo.Tokenize("kidney", "no-such-analyzer"));

            var de = TestFolders.NewTemp();
            // The English files are copied under "de", so the build has all of its files and the
            // failure comes from the language alone.
            CopyFolder(Path.Combine(TestFolders.Conf, "en"), Path.Combine(de, "de"));
            var german = new AnalyzerResourcesRepository(de, null, "de");
            // Assert.Throws needs the exact type, so the exception must be a plain Exception and
            // not a subclass.
            Assert.Contains("not supported", Assert.Throws<Exception>(() => german.Tokenize("Niere", "icdanalyzer")).Message);
        }

        [Fact]
        public void SynonymRulesMapCommaListsToTheFirstAndArrowsToTheRightSide()
        {
            var repo = new AnalyzerResourcesRepository(TestFolders.Conf, null, "en");

            // "kidney,renal,nephric": each maps to the first one
            Assert.Equal(new[] { "kidnei" }, Tokens(repo.TokenizeWithTokenLocations("nephric", "icdanalyzer")));
            // "tumour,tumor => neoplasm": the left side maps to the right side
            Assert.Equal(new[] { "neoplasm" }, Tokens(repo.TokenizeWithTokenLocations("tumor", "icdanalyzer")));
            // The hyphen map runs before words are split: "xray" becomes "x-ray", then "x" and "ray".
            Assert.Equal(new[] { "x", "rai" }, Tokens(repo.TokenizeWithTokenLocations("xray", "icdanalyzer")));
            // Expanded, a comma list gives every member; the broader map keeps the word and adds the broader one.
            Assert.Equal(new[] { "kidney", "renal", "nephric" }, Tokens(repo.TokenizeWithTokenLocations("renal", "icdanalyzerWOStemmer")));
            // The broader-alternatives analyzer keeps the word and adds "infect"; plain
            // icdanalyzer, on the next line, gives only the word.
            Assert.Equal(new[] { "pneumonia", "infect" }, Tokens(repo.TokenizeWithTokenLocations("pneumonia", "icdanalyzer-find-broader-alternatives")));
            Assert.Equal(new[] { "pneumonia" }, Tokens(repo.TokenizeWithTokenLocations("pneumonia", "icdanalyzer")));
            // Arabic rules are written as the normalized text that the filters see.
            var arabic = new AnalyzerResourcesRepository(TestFolders.Conf, null, "ar");
            // The hyphenated term and the single word produce equal token sets.
            Assert.Equal(arabic.Tokenize("أشعة-سينية", "icdanalyzer"), arabic.Tokenize("تصوير", "icdanalyzer"));
        }

        /// <summary>
        /// Copies top-level files only, with no subfolders; File.Copy without overwrite throws on
        /// an existing file, so the targets are fresh temp folders.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }
    }
}
