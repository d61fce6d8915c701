/*
 * Keeps the list of released ICD cloud versions and looks versions up by short version, long
 * version or year. A built-in table of version rows is parsed when the type loads. When a lookup
 * misses, the versions file is read from the temp folder or downloaded from VersionsFileFolderUrl
 * and parsed again. RefreshFromCloudAsync replaces the in-memory list with the downloaded file.
 * Each row has the form shortId_longVersion_lin:langs|lin:langs; a trailing "-pre" on the short id
 * marks a prerelease version, and a trailing '~' on a language code marks a prerelease language.
 */
using RENLAREL.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UtilityClasses;
using System.IO;
using System.Threading;

namespace RENLAREL.ICD11
{
    public class ReleasedVersions
    {
        /// <summary>
        /// Guards the replacement of versionInfos and the parsed list in RefreshFromCloudAsync. The
        /// lookups read _defaultVersionInfosList without taking this lock.
        /// </summary>
        private static readonly Lock _lockObject = new();
        /// <summary>
        /// Forms part of the versions file name, "versions-" + this value + ".txt", used both on
        /// the server and in the temp folder.
        /// </summary>
        private static string VERSIONFILE_VERSION = "v4"; //change this to load the versions file from the cloud

        //IMPORTANT: latest version MUST be in the first line. This is needed to obtain DefaultVersion
        private static string[] versionInfos;

        /// <summary>
        /// Every VersionInfo in this list has its fullList set to this same list, and
        /// GetAllVersionsIndexFileName relies on that.
        /// </summary>
        private static List<VersionInfo> _defaultVersionInfosList;

        /// <summary>Where the versions file is downloaded from.</summary>
        public static string VersionsFileFolderUrl { get; set; } = "https://icdcdn.who.int/customversions/";

        public static List<VersionInfo> DefaultVersionInfos
        {
            get { return _defaultVersionInfosList; }
        }

        static ReleasedVersions()
        {
            //Versions file rows must be exactly as in the published versions file, 
            //without the comments included below.

            versionInfos = new string[]
            {
                "2026-01_2026-01-17_ICF:cs-en-es-et-fi-fr-hy-it-mn-pt-ru-sk-tr-uk-zh|MMS:ar-cs-de~-en-es-fr-kk-la-pt-ru-sk-sv-tr-uz-zh",
                "2025-01_2025-01-24_ICF:cs-en-es-fr-tr-zh|MMS:ar-cs-en-es-fr-kk-la-ru-pt-sk-sv-tr-uz-zh",
                "2024-01_2024-01-21_ICF:cs-en-tr|MMS:ar-cs-en-es-fr-ru-pt-tr-uz-zh",
                "2023-01_2023-01-23_MMS:ar-en-es-fr-ru-tr-zh",
                "2022-02_2022-02-07_MMS:ar-en-es-fr-zh",
                "2021-05_2021-05-11_MMS:ar-en-es-zh",
                "2020-09_2020-09-15_MMS:ar-en-es",
                "2019-04_2019-04-06_MMS:en", // beta
                "2018_2018-06-05_MMS:en", // beta
            };

            _defaultVersionInfosList = ParseReleasedVersions(versionInfos);
        }

        /// <summary>
        /// Parses rows in order and gives each entry a reference to the shared result list, so
        /// every VersionInfo can see its siblings. A malformed row throws and the whole list is
        /// lost.
        /// </summary>
        private static List<VersionInfo> ParseReleasedVersions(string[] versionInfos)
        {
            var list = new List<VersionInfo>();
            foreach (var vi in versionInfos)
            {
                var versioninfo = ParseVersionInfo(vi);
                versioninfo.fullList = list;
                list.Add(versioninfo);
            }

            return list;
        }

        /// <summary>
        /// Tracing the first built-in row: splitting on '_' gives 2026-01, 2026-01-17 and the
        /// linearization part. That part splits on '|' into an ICF group and an MMS group; in the
        /// MMS group "de~" goes to PrereleaseLanguages and the other codes go to Languages. A row
        /// with fewer than three '_' parts, or a group without ':', throws
        /// IndexOutOfRangeException. A code that Language.GetLanguage cannot resolve throws an
        /// Exception.
        /// </summary>
        private static VersionInfo ParseVersionInfo(string versionInfo)
        {
            var firstSplit = versionInfo.Split('_'); // e.g. "2020-01_2020-1_CS:en|MMS:sp-fr"
            var cloudId = firstSplit[0];
            var cloudLong = firstSplit[1];
            var rest = firstSplit[2];

            List<LinearizationVersionInfo> listLVI = new List<LinearizationVersionInfo>();
            foreach (var a in rest.Split('|'))
            {
                var split = a.Split(':');
                var toolid = split[0];
                var langs = split[1].Split('-');
                List<Language> listLangPre = new List<Language>();
                List<Language> listLang = new List<Language>();
                foreach (var l in langs)
                {
                    Language lang;
                    if (l.EndsWith("~"))
                    {
                        var l2 = l.Substring(0, l.Length - 1);
                        lang = Language.GetLanguage(l2);
                        if (lang == null)
                            throw new Exception($"Language code \'{l2}\' is not recognized.");
                        listLangPre.Add(lang);
                    }
                    else
                    {
                        lang = Language.GetLanguage(l);
                        if (lang == null)
                            throw new Exception($"Language code \'{l}\' is not recognized.");
                        listLang.Add(lang);
                    }
                }
                var lvi = new LinearizationVersionInfo
                {
                    LinearizationId = toolid,
                    Languages = listLang.ToArray(),
                    PrereleaseLanguages = listLangPre.ToArray()
                };
                listLVI.Add(lvi);
            }
            var result = new VersionInfo
            {
                IsPrerelease = cloudId.EndsWith("-pre"),
                LongVersion = cloudLong,
                LinearizationVersionInfos = listLVI.ToArray()
            };
            // Strips the four characters of "-pre", so 2026-01-pre becomes 2026-01. Year is then
            // read from the first four characters, giving 2026. A short id that does not start
            // with four digits makes Convert.ToInt32 throw.
            result.ShortVersion = result.IsPrerelease ? (cloudId.Substring(0, cloudId.Length - 4)) : cloudId;
            result.Year = (Convert.ToInt32(result.ShortVersion.Substring(0, 4)));
            return result;
        }

        public static async Task<VersionInfo> GetVersionInfoByShortVersion(string clVer, bool checkprereleases = false)
        {
            return await GetVersionInfoByVersion(vi => vi.ShortVersion == clVer, checkprereleases);
        }

        public static async Task<VersionInfo> GetVersionInfoByLongVersion(string clVer, bool checkprereleases = false)
        {
            return await GetVersionInfoByVersion(vi => vi.LongVersion == clVer, checkprereleases);
        }

        public static async Task<VersionInfo> GetVersionInfoByYear(int year, bool checkprereleases = false)
        {
            return await GetVersionInfoByVersion(vi => vi.Year == year, checkprereleases);
        }

        /// <summary>
        /// Unlike the single lookups, this reads only the in-memory list and never the file or the
        /// network. It also matches prerelease status exactly, so passing true returns only
        /// prereleases.
        /// </summary>
        public static List<VersionInfo> GetVersionInfosByYear(int year, bool checkprereleases = false)
        {
            return _defaultVersionInfosList.Where(vi => vi.Year == year && vi.IsPrerelease == checkprereleases).ToList();
        }

        /// <summary>
        /// Tries the in-memory list first and, when several versions match, takes the greatest
        /// LongVersion by string order. Prereleases are excluded unless checkprereleases is true.
        /// On a miss it reads the cached temp file, which is skipped when checking prereleases,
        /// then downloads the file and reads it. It returns null if the download fails or nothing
        /// matches. A match found in the file is returned but not added to the in-memory list.
        /// </summary>
        private static async Task<VersionInfo> GetVersionInfoByVersion(Func<VersionInfo, bool> filter, bool checkprereleases = false)
        {
            var vInfo = _defaultVersionInfosList.Where(vi => filter(vi) && (!vi.IsPrerelease || checkprereleases)).OrderByDescending(vi => vi.LongVersion).FirstOrDefault();
            if (vInfo != null)
                return vInfo;
            
            string fn = "versions-" + VERSIONFILE_VERSION + ".txt";
            //IMPORTANT: temp files for checking prereleases must not be the same as the temp files used for releases data.
            string filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fn);
            //First try local temp folder if we are not checking prereleases:
            if (System.IO.File.Exists(filePath) && !checkprereleases)
            {
                //Datei vorhanden, also erst die lesen
                var result = ReadFromLocal(ref vInfo, filePath, filter, checkprereleases);
                if (result !=null)
                    return result;
            }
            // The download is stored under fn in the temp folder, which is the same path as
            // filePath, read on success.
            var r = await HttpHelper.GetWebFileToLocalFolderAsync(VersionsFileFolderUrl, Path.GetTempPath(), fn);
            if (r == HttpHelper.GetWebFileResult.Success)
            {
                return ReadFromLocal(ref vInfo, filePath, filter, checkprereleases);
            }
            return null;
        }

        public static async Task RefreshFromCloudAsync()
        {
            // The download goes to a file with a GUID in its name rather than straight to the
            // shared cache name that ReadFromLocal reads. The cache name is overwritten only by
            // the copy made after parsing.
            string guid = Guid.NewGuid().ToString();
            //IMPORTANT: temp files for loading defaults must not be the same as the temp files used for checking prerelease versions.
            string fn = "versions-" + VERSIONFILE_VERSION + ".txt";
            string localfn = $"versions-{VERSIONFILE_VERSION}-{guid}.txt";
            var r = await HttpHelper.GetWebFileToLocalFolderAsync(VersionsFileFolderUrl, Path.GetTempPath(), fn, null, localfn);
            var filePath = Path.Combine(Path.GetTempPath(), localfn);
            if (r == HttpHelper.GetWebFileResult.Success)
            {
                // Lines starting with "//" are skipped as comments. Inside the lock the parsed
                // list replaces the current one, and then the downloaded file overwrites the
                // shared cache copy.
                using (_lockObject.EnterScope())
                {
                    versionInfos = File.ReadAllLines(filePath).Where(l => !l.StartsWith("//")).ToArray();
                    _defaultVersionInfosList = ParseReleasedVersions(versionInfos);
                    File.Copy(filePath, Path.Combine(Path.GetTempPath(), fn), true);
                }
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Parses the whole file on every call. A parse error is swallowed and gives null, but file
        /// read errors are outside the try and propagate. The first match in file order is
        /// returned, unlike the in-memory lookup, which sorts by LongVersion. The match, or null,
        /// is also written back through vInfo.
        /// </summary>
        private static VersionInfo ReadFromLocal(ref VersionInfo vInfo, string filePath, Func<VersionInfo, bool> filter, bool checkprereleases)
        {
            var arr = System.IO.File.ReadAllLines(filePath).Where(l=>!l.StartsWith("//")).ToArray();
            try
            {
                var allList = ParseReleasedVersions(arr);
                vInfo = allList.Where(vi => filter(vi) && (!vi.IsPrerelease || checkprereleases)).FirstOrDefault();
                if (vInfo != null)
                    return vInfo;
            }
            catch
            {

            }
            return null;
        }
    }
}
