/*
 * Checks and rewrites ICD-11 URIs under id.who.int. Regular expressions test the shapes of
 * foundation and linearization URIs, and string-splitting helpers turn a linearization URI into a
 * foundation entity URI or remove its version segment. Each public converter first looks for
 * postcoordination markers. If it finds them, SplitUri breaks the expression into single URIs
 * paired with their separators, the matching private Base converter rewrites each URI, and the
 * results are joined back in order. If any part fails, the whole call returns null.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace RENLAREL.ICD11
{
    public partial class ICD11Helper
    {
        public const string FoundationUriRegexString = "http://id.who.int/icd/entity/[1-9][0-9]{0,9}";
        [GeneratedRegex(FoundationUriRegexString)]
        private static partial Regex FoundationUriRegex();
        /// <summary>
        /// None of the patterns is anchored, so IsMatch returns true when a matching substring
        /// appears anywhere in uri, even with other text before or after it.
        /// </summary>
        public static bool IsValidPlainFoundationUri(string uri) => FoundationUriRegex().IsMatch(uri);

        public const string LinearizationUriVersionedRegexString = @"http://id.who.int/icd/release/11/(beta|2[0-9]{3}(\-[0-1][[0-9])?)/[a-z\-]{3,16}/[1-9][0-9]{0,9}(/(other|unspecified))?";
        [GeneratedRegex(LinearizationUriVersionedRegexString)]
        private static partial Regex LinearizationUriVersionedRegex();
        public static bool IsValidPlainLinearizationUriVersioned(string uri) => LinearizationUriVersionedRegex().IsMatch(uri);

        public const string LinearizationUriVersionlessRegexString = @"http://id.who.int/icd/release/11/[a-z\-]{3,16}/[1-9][0-9]{0,9}(/(other|unspecified))?";
        [GeneratedRegex(LinearizationUriVersionlessRegexString)]
        private static partial Regex LinearizationUriVersionlessRegex();
        public static bool IsValidPlainLinearizationUriVersionless(string uri) => LinearizationUriVersionlessRegex().IsMatch(uri);

        public const string LinearizationUriVersionedOrVersionlessRegexString = @"http://id.who.int/icd/release/11(/(beta|2[0-9]{3}(\-[0-1][[0-9])?))?/[a-z\-]{3,16}/[1-9][0-9]{0,9}(/(other|unspecified))?";
        [GeneratedRegex(LinearizationUriVersionedOrVersionlessRegexString)]
        private static partial Regex LinearizationUriVersionedOrVersionlessRegex();
        public static bool IsValidPlainLinearizationUriVersionedOrVersionless(string uri) => LinearizationUriVersionedOrVersionlessRegex().IsMatch(uri);

        /// <summary>
        /// Reads the text after the 30-character release prefix as
        /// release/version/linearization/code, with an optional fifth part. For example,
        /// .../release/11/beta/mms/12345 splits into four parts and gives .../entity/12345. Adding
        /// /other gives five parts and .../entity/12345/mms/other. Any other part count returns
        /// null.
        /// </summary>
        private static string? BaseLinURIWithReleaseIdToConceptId(string uri) {
            if (uri.Length < 30 || uri.Substring(0, 30) != "http://id.who.int/icd/release/") {
                return null;
            }
            string[] uriComponents = uri.Substring(30).Split('/');
            if (uriComponents.Count() != 4 && uriComponents.Count() != 5) {
                return null;
            }
            if (uriComponents.Count() == 4) {
                return $"http://id.who.int/icd/entity/{uriComponents[3]}";
            }
            return $"http://id.who.int/icd/entity/{uriComponents[3]}/{uriComponents[2]}/{uriComponents[4]}";
        }

        /// <summary>
        /// Keeps parts 0, 2 and 3, plus part 4 when present, and drops the version part, so
        /// .../release/11/beta/mms/12345 becomes .../release/11/mms/12345.
        /// </summary>
        private static string? BaseLinURIWithReleaseIdToLinURIWithoutReleaseId(string uri) {
            if (uri.Length < 30 || uri.Substring(0, 30) != "http://id.who.int/icd/release/") {
                return null;
            }
            string[] uriComponents = uri.Substring(30).Split('/');
            if (uriComponents.Count() != 4 && uriComponents.Count() != 5) {
                return null;
            }
            if (uriComponents.Count() == 4) {
                return $"http://id.who.int/icd/release/{uriComponents[0]}/{uriComponents[2]}/{uriComponents[3]}";
            }
            return $"http://id.who.int/icd/release/{uriComponents[0]}/{uriComponents[2]}/{uriComponents[3]}/{uriComponents[4]}";
        }

        /// <summary>
        /// Uses the same mapping as the versioned form, one part shorter: .../release/11/mms/12345
        /// gives .../entity/12345, and .../11/mms/12345/unspecified gives
        /// .../entity/12345/mms/unspecified.
        /// </summary>
        private static string? BaseLinURIWithoutReleaseIdToConceptId(string uri) {
            if (uri.Length < 30 || uri.Substring(0, 30) != "http://id.who.int/icd/release/") {
                return null;
            }
            string[] uriComponents = uri.Substring(30).Split('/');
            if (uriComponents.Count() != 3 && uriComponents.Count() != 4) {
                return null;
            }
            if (uriComponents.Count() == 3) {
                return $"http://id.who.int/icd/entity/{uriComponents[2]}";
            }
            return $"http://id.who.int/icd/entity/{uriComponents[2]}/{uriComponents[1]}/{uriComponents[3]}";
        }

        /// <summary>
        /// An ampersand, or a space followed by a slash, marks a combined expression; the slashes
        /// of a single URI are never preceded by a space.
        /// </summary>
        public static bool IsPostcoordinatedUri(string uri) => uri.Contains("&") || uri.Contains(" /");

        private static IEnumerable<Tuple<string, string>> SplitUri(string uri) {
            // Turning ' / ' into one '|' first lets the loop split on a single character per
            // separator. Slashes inside a URI are left alone because they have no spaces around
            // them.
            string uriMod = uri.Replace(" / ", "|");
            StringBuilder sb = new();
            for (int i = 0; i < uriMod.Length; i++) {
                // Every other space is dropped, so spacing around & or inside a part never reaches
                // the output.
                if (uriMod[i] == ' ') {
                    continue;
                }
                if (uriMod[i] == '|' || uriMod[i] == '&') {
                    string spacer = "";
                    if (uriMod[i] == '|') {
                        spacer = " / ";
                    }
                    else if (uriMod[i] == '&') {
                        spacer = " & ";
                    }
                    string b = sb.ToString();
                    sb.Clear();
                    // Each pair is the text before a separator plus that separator in normalized
                    // spacing. For example, 'A & B / C' yields (A, ' & '), (B, ' / '), (C, ''). A
                    // leading or doubled separator yields an empty part.
                    yield return Tuple.Create(b, spacer);
                }
                else {
                    sb.Append(uriMod[i]);
                }
            }
            // The last part is always yielded with an empty separator, so n separators give n+1
            // pairs.
            yield return Tuple.Create(sb.ToString(), "");
        }

        public static string? LinURIWithReleaseIdToConceptId(string uri) {
            if (IsPostcoordinatedUri(uri)) {
                StringBuilder sb = new();
                IEnumerable<Tuple<string, string>> parts = SplitUri(uri);
                foreach (Tuple<string, string> part in parts) {
                    // An empty or malformed part fails the prefix or count check, which makes the
                    // whole expression null rather than partly converted.
                    string? output = BaseLinURIWithReleaseIdToConceptId(part.Item1);
                    if (output == null) {
                        return null;
                    }
                    sb.Append(output);
                    // Appending each part's own separator right after it keeps the operators in
                    // their original order, now with normalized spacing.
                    sb.Append(part.Item2);
                }
                return sb.ToString();
            }
            else {
                return BaseLinURIWithReleaseIdToConceptId(uri);
            }
        }

        public static string? LinURIWithReleaseIdToLinURIWithoutReleaseId(string uri) {
            if (IsPostcoordinatedUri(uri)) {
                StringBuilder sb = new();
                IEnumerable<Tuple<string, string>> parts = SplitUri(uri);
                foreach (Tuple<string, string> part in parts) {
                    // Each part must carry a version segment; a part already without one has too
                    // few components and returns null.
                    string? output = BaseLinURIWithReleaseIdToLinURIWithoutReleaseId(part.Item1);
                    if (output == null) {
                        return null;
                    }
                    sb.Append(output);
                    sb.Append(part.Item2);
                }
                return sb.ToString();
            }
            else {
                return BaseLinURIWithReleaseIdToLinURIWithoutReleaseId(uri);
            }
        }

        public static string? LinURIWithoutReleaseIdToConceptId(string uri) {
            if (IsPostcoordinatedUri(uri)) {
                StringBuilder sb = new();
                IEnumerable<Tuple<string, string>> parts = SplitUri(uri);
                foreach (Tuple<string, string> part in parts) {
                    // Each part must lack a version segment; a versioned part has one component
                    // too many here, so its mapping is shifted or rejected.
                    string? output = BaseLinURIWithoutReleaseIdToConceptId(part.Item1);
                    if (output == null) {
                        return null;
                    }
                    sb.Append(output);
                    sb.Append(part.Item2);
                }
                return sb.ToString();
            }
            else {
                return BaseLinURIWithoutReleaseIdToConceptId(uri);
            }
        }
    }
}
