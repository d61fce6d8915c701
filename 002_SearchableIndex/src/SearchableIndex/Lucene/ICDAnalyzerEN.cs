/*
 * Builds Lucene analyzers whose token pipeline is assembled from boolean switches, for English
 * text. A named preset from GetAnalyzer sets the tokenizer choice and the switches.
 * CreateComponents then reads them each time Lucene asks for components, chaining the enabled
 * filters in a fixed order. Stop words, synonym maps and the stemmer exclusion set come from the
 * shared AnalyzerResourcesRepository. Switches should be set before the analyzer is first used,
 * because only the values read at that call shape the pipeline.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Pattern;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Synonym;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Util;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Lucene.Net.Analysis.Core;

namespace SearchableIndex.Lucene
{
    public class ICDAnalyzerEN : ICDAnalyzer
    {
        /// <summary>
        /// Supplies the stop-word set, the four synonym maps and the optional stemmer exclusion set
        /// that CreateComponents reads when it builds the pipeline.
        /// </summary>
        private readonly AnalyzerResourcesRepository _analyzerResourcesRepo;
        private readonly Regex _tokenizerPattern;

	    public ICDAnalyzerEN(AnalyzerResourcesRepository analyzerResourcesRepo)
        {
            _analyzerResourcesRepo = analyzerResourcesRepo;
	        // The pattern is a set of separator characters, and the hyphen is not in it, so the
	        // pattern tokenizer keeps hyphenated words such as "alpha-2" as one token.
	        _tokenizerPattern = new Regex(@"[ ,.;()—/+\[\]':>“”%""<’`?‘=&'{}#\\*\$~'±„´!…¨\|]");
        }

	    /// <summary>
	    /// CreateComponents accepts only NoHyphenPatternTokenizer and StandardTokenizer; any other
	    /// value throws when the analyzer is first used.
	    /// </summary>
	    public TokenizerEnum SettingTokenizer { get; set; }
		public bool UseEnglishPossesiveFilter { get; set; }
        public bool UseLowerCaseFilter { get; set; }
        public bool UseStopWordsFilter { get; set; }
        public bool UseSynonymsWithHyphenFilter { get; set; }
        public bool UseWordDelimeterFilter { get; set; }
        public bool UseSynonymsWithoutHyphenFilter { get; set; }
	    public bool UseEnglishStemmerFilter { get; set; }
		public bool UseASCIIFoldingFilter { get; set; }
        public bool UseSynonymBroader { get; set; }
        public bool UseSynonymExpand { get; set; }

        protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
        {
            Tokenizer tokenizer;
            // Stays null until the first enabled filter, so each filter wraps either the previous
            // filter or, via "?? tokenizer", the raw tokenizer.
            TokenStream tokenStream = null;

            // Group -1 makes PatternTokenizer split on regex matches instead of emitting them, so
            // each run of non-separator characters becomes a token.
            if (SettingTokenizer == TokenizerEnum.NoHyphenPatternTokenizer)
                tokenizer = new PatternTokenizer(reader, _tokenizerPattern, -1);
            else if (SettingTokenizer == TokenizerEnum.StandardTokenizer)
                tokenizer = new StandardTokenizer(LuceneVersion.LUCENE_48, reader);
            else
                throw new Exception(NotSupportedTokenizer);
            if (UseEnglishPossesiveFilter)
                tokenStream = new EnglishPossessiveFilter(LuceneVersion.LUCENE_48, tokenizer);
            // Lowercasing runs before stop-word and synonym lookups, so those steps see lowercase
            // text.
            if (UseLowerCaseFilter)
                tokenStream = new LowerCaseFilter(LuceneVersion.LUCENE_48, tokenStream ?? tokenizer);
            if (UseStopWordsFilter)
                tokenStream = new StopFilter(LuceneVersion.LUCENE_48, tokenStream ?? tokenizer, _analyzerResourcesRepo.StopWords);
            // Hyphenated synonyms are applied before WordDelimiterFilter splits tokens, while the
            // hyphen is still inside the token; the final true argument makes matching ignore
            // case.
            if (UseSynonymsWithHyphenFilter)
                tokenStream = new SynonymFilter(tokenStream ?? tokenizer, _analyzerResourcesRepo.SynonymsHyphen, true);
            // Splits tokens at intra-word delimiters and at letter/digit boundaries, so "alpha-2"
            // yields "alpha" and "2". No protected-word set is given.
            if (UseWordDelimeterFilter)
                tokenStream = new WordDelimiterFilter(LuceneVersion.LUCENE_48, tokenStream ?? tokenizer,
                    WordDelimiterFlags.GENERATE_WORD_PARTS | WordDelimiterFlags.GENERATE_NUMBER_PARTS | WordDelimiterFlags.SPLIT_ON_NUMERICS,
                    null);
            // Runs after the delimiter step, so these synonyms match the split parts rather than
            // the hyphenated form.
            if (UseSynonymsWithoutHyphenFilter)
                tokenStream = new SynonymFilter(tokenStream ?? tokenizer, _analyzerResourcesRepo.SynonymsNoHyphen, true);
            if (UseSynonymBroader)
                tokenStream = new SynonymFilter(tokenStream ?? tokenizer, _analyzerResourcesRepo.SynonymsBroader, true);
            if (UseSynonymExpand)
                tokenStream = new SynonymFilter(tokenStream ?? tokenizer, _analyzerResourcesRepo.SynonymsExpand, true);
            if (UseEnglishStemmerFilter)
            {
                // Tokens in this set are marked as keywords, and PorterStemFilter leaves marked
                // tokens unstemmed, so the marker must come first; when the set is null, every
                // token is stemmed.
                if (_analyzerResourcesRepo.IgnoredFromStemmer != null)
                    tokenStream = new SetKeywordMarkerFilter(tokenStream ?? tokenizer, _analyzerResourcesRepo.IgnoredFromStemmer);
                tokenStream = new PorterStemFilter(tokenStream ?? tokenizer);
            }
            // Folding to ASCII happens last, so synonyms and stemming see the accented characters
            // before they are replaced.
            if (UseASCIIFoldingFilter)
                tokenStream = new ASCIIFoldingFilter(tokenStream ?? tokenizer);
            // The tokenizer is the source that Lucene resets with new readers, and tokenStream is
            // the end of the chain that consumers read.
            return new TokenStreamComponents(tokenizer, tokenStream);
        }

        /// <summary>
        /// Maps a preset name, compared exactly and case-sensitively, to a new configured instance;
        /// each call returns a separate analyzer. Presets that name no tokenizer-independent switch
        /// leave it false, so for example "icdanalyzerWOSynonyms" uses the pattern tokenizer with
        /// possessive, lowercase, stop-word and folding steps only.
        /// </summary>
        public static ICDAnalyzer GetAnalyzer(string name, AnalyzerResourcesRepository aRep)
	    {
	        if (name == "icdanalyzer")
	        {
	            return new ICDAnalyzerEN(aRep)
	            {
	                SettingTokenizer = TokenizerEnum.StandardTokenizer,
                    UseEnglishPossesiveFilter = true,
	                UseLowerCaseFilter = true,
	                UseStopWordsFilter = true,
	                UseSynonymsWithHyphenFilter = true,
	                UseWordDelimeterFilter = true,
	                UseSynonymsWithoutHyphenFilter = true,
	                UseEnglishStemmerFilter = true,
	                UseASCIIFoldingFilter = true
	            };
	        }
	        else if (name == "icdanalyzerWOSynonyms")
	        {
	            return new ICDAnalyzerEN(aRep)
	            {
	                SettingTokenizer = TokenizerEnum.NoHyphenPatternTokenizer,
                    UseEnglishPossesiveFilter = true,
	                UseLowerCaseFilter = true,
	                UseStopWordsFilter = true,
	                UseASCIIFoldingFilter = true,
	            };
	        }
	        else if (name == "icdanalyzer_nodelim_synonym")
	        {
	            return new ICDAnalyzerEN(aRep)
	            {
	                SettingTokenizer = TokenizerEnum.StandardTokenizer,
                    UseEnglishPossesiveFilter = true,
                    UseLowerCaseFilter = true,
	                UseStopWordsFilter = true,
	                UseSynonymsWithoutHyphenFilter = true,
	                UseEnglishStemmerFilter = true,
	                UseASCIIFoldingFilter = true
	            };
	        }
	        else if (name == "icdanalyzer-find-broader-alternatives")
	        {
	            // Same as "icdanalyzer" plus the broader-synonym map, which the pipeline applies
	            // after the other two synonym maps and before stemming.
	            return new ICDAnalyzerEN(aRep)
	            {
	                SettingTokenizer = TokenizerEnum.StandardTokenizer,
                    UseEnglishPossesiveFilter = true,
                    UseLowerCaseFilter = true,
	                UseStopWordsFilter = true,
	                UseSynonymsWithHyphenFilter = true,
	                UseWordDelimeterFilter = true,
	                UseSynonymsWithoutHyphenFilter = true,
	                UseSynonymBroader =true,
	                UseEnglishStemmerFilter = true,
	                UseASCIIFoldingFilter = true
	            };
	        }
            else if (name == "icdanalyzerWOStemmer")
            {
                // Uses only the expand synonym map, with no stemming or word splitting.
                return new ICDAnalyzerEN(aRep)
                {
                    SettingTokenizer = TokenizerEnum.NoHyphenPatternTokenizer,
                    UseEnglishPossesiveFilter = true,
                    UseLowerCaseFilter = true,
                    UseStopWordsFilter = true,
                    UseSynonymExpand = true,
                    UseASCIIFoldingFilter = true,
                };
            }
            else if (name == "icdanalyzerWOSynonymsWithStemmer")
            {
                return new ICDAnalyzerEN(aRep)
                {
                    SettingTokenizer = TokenizerEnum.NoHyphenPatternTokenizer,
                    UseEnglishPossesiveFilter = true,
                    UseLowerCaseFilter = true,
                    UseStopWordsFilter = true,
                    UseEnglishStemmerFilter = true,
                    UseASCIIFoldingFilter = true,
                };
            }

            // Reached only when no preset name matched.
            throw new ArgumentException("Could not find the analyzer:" + name);
	    }

        /// <summary>
        /// Adds nothing to the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
	    {
		    base.Dispose(disposing);
	    }
    }
}
