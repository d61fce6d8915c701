/*
 * Independent string, date-code, file and text utilities. Several string extensions map null to
 * null or an empty result, while others throw on it. OrderNormalizedLevenshteinDistance is the one
 * combination: it sorts words with OrderNormalize before measuring edit distance. The date-code
 * encoder and decoder are inverses, both counting days from the same fixed epoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RENLAREL.Base
{
    public static class Helper
    {
        /// <summary>
        /// Null hashes as the empty string. Returns 32 lowercase hex characters for the UTF-8 bytes
        /// of the input.
        /// </summary>
        public static string GetMd5Hash(this string input)
        {
            if (input == null)
            {
                input = "";
            }
            // Use input string to calculate MD5 hash
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lowercases, splits on spaces, tabs and common punctuation, sorts the words and joins
        /// them, each followed by a space, so word order and separators stop mattering: 'B-a, c'
        /// gives 'a b c ' with a trailing space. Null input throws.
        /// </summary>
        public static string OrderNormalize(this string str)
        {
            str = str.ToLower();
            var tokens = new List<string>();
            var charsToRemove = new char[] { ' ', ',', ';', ':', '-', '_', '(', ')', '.', '\t' };
            var splits = str.Split(charsToRemove, StringSplitOptions.RemoveEmptyEntries);
            tokens.AddRange(splits);
            tokens.Sort();
            string result = "";
            foreach (var item in tokens)
            {
                result += item + " ";
            }
            return result;
        }

        public static int LevenshteinDistance(this string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            // The table is allocated before the empty-string shortcuts below. d[i,j] holds the
            // edit distance between the first i chars of s and the first j chars of t.
            int[,] d = new int[(n + 1), (m + 1)];
            if (n == 0)
            {
                return m;
            }

            if (m == 0)
            {
                return n;
            }
            // The work happens in the iterator clause: d[i,0] = i fills the first column, then i
            // increments; the next loop fills the first row the same way.
            for (int i = 0; i <= n; d[i, 0] = i++)
            {
            }
            for (int j = 0; j <= m; d[0, j] = j++)
            {
            }

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    // Substitution costs 0 for equal chars, and insertion and deletion cost 1, so
                    // 'kitten' against 'sitting' ends at 3.
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(
                        Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }
            return d[n, m];
        }

        /// <summary>
        /// Distance after word sorting, so 'b a' and 'a b' both become 'a b ' and score 0.
        /// </summary>
        public static int OrderNormalizedLevenshteinDistance(this string s, string t)
        {
            string sOrdered = s.OrderNormalize();
            string tOrdered = t.OrderNormalize();
            return sOrdered.LevenshteinDistance(tOrdered);
        }

        public static string Simplified(this string input)
        {
            if (input == null)
            {
                return null;
            }
            string ret = input.Replace("\t", " ");
            // Tabs were turned into spaces first, so this one pattern collapses both. Line breaks
            // inside the text are kept, though Trim removes them at the ends.
            ret = Regex.Replace(ret, " +", " ");
            ret = ret.Trim();
            return ret;
        }

        public static string TrimEOLNs(this string input)
        {
            if (input == null)
            {
                return null;
            }
            // The middle alternative removes every '.' anywhere, not only at the ends: a leading
            // CRLF, then 'v1.2', then a trailing LF becomes 'v12'.
            return Regex.Replace(input, @"^[\r\n]+|\.|[\r\n]+$", "");
        }

        public static string ReplaceEOLN(this string input, string replacement)
        {
            if (input == null)
            {
                return null;
            }
            // CRLF must be folded first; replacing '\n' first would leave each CR to be replaced
            // separately and double the break. 'a\r\nb\rc' with ' ' gives 'a b c'.
            return input.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", replacement);
        }

        public static string AddQuotes(this string input)
        {
            if (input == null)
            {
                return null;
            }
            // Inner double quotes become single quotes, so the result has exactly one pair of
            // double quotes, at the ends.
            string quoted = input.Replace("\"", "'");
            return "\"" + quoted + "\"";
        }

        /// <summary>
        /// Truncated output is maxChar + 3 characters long because of the appended ellipsis.
        /// </summary>
        public static string Summary(string txt, int maxChar)
        {
            if (txt == null)
            {
                return "";
            }
            if (txt.Length > maxChar)
            {
                return txt.Substring(0, maxChar) + "...";
            }
            else
            {
                return txt;
            }
        }

        public static string GetDateCodeFromDate(DateTime date)
        {
            // Counts whole days since a fixed epoch; the cast truncates, so the time of day is
            // dropped.
            TimeSpan ts = date - new DateTime(2013, 1, 1);
            int days = (int)ts.TotalDays;

            // Base-26 digits are written least significant first as letters A-Z. For 27 days: low
            // 1, middle 1, high 0, giving 'BBA'. Three letters cover 0 to 17575 days. Beyond that
            // the high digit passes 'Z', and dates before the epoch give characters below 'A'.
            int lowDigit = days % 26;
            int middleDigit = (days - lowDigit) / 26 % 26;
            int highDigit = ((days - 26 * middleDigit - lowDigit) / 676);

            char first = (char)(65 + lowDigit);
            char second = (char)(65 + middleDigit);
            char third = (char)(65 + highDigit);

            return first + "" + second + "" + third + "";
        }

        public static DateTime GetDateFromDateCode(string dateCode)
        {
            if (dateCode.Length != 3)
            {
                throw new ArgumentOutOfRangeException("datecode should be 3 digits");
            }
            // Letters are read back least significant first, so 'BBA' is 1 + 1*26 + 0*676 = 27
            // days after the epoch, at midnight. Null input throws at the length check.
            int number1st = dateCode.Substring(0, 1).First() - 65;
            int number2nd = dateCode.Substring(1, 1).First() - 65;
            int number3rd = dateCode.Substring(2, 1).First() - 65;
            TimeSpan ts = TimeSpan.FromDays(number3rd * 26 * 26 + number2nd * 26 + number1st);
            return new DateTime(2013, 1, 1) + ts;
        }

        public static void SingleFileZip(string fileName)
        {
            FileInfo fileToBeZipped = new FileInfo(fileName);
            // Only the ending is replaced; a file with no extension gets ".zip" added.
            string zipFileName = Path.ChangeExtension(fileName, ".zip");
            // ZipArchiveMode.Create won't open an existing file, so any earlier archive is deleted
            // and replaced.
            if (System.IO.File.Exists(zipFileName))
            {
                System.IO.File.Delete(zipFileName);
            }
            using (ZipArchive archive = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
            {
                // The entry is named by the file name alone, without its folder.
                archive.CreateEntryFromFile(fileName, fileToBeZipped.Name);
            }
        }

        public static void MultiFileZip(string zipFileName, string[] files)
        {
            if (System.IO.File.Exists(zipFileName))
            {
                System.IO.File.Delete(zipFileName);
            }
            using (ZipArchive archive = ZipFile.Open(zipFileName, ZipArchiveMode.Create))
            {
                // Every entry is flat, named by file name only; an empty array produces an archive
                // with no entries.
                foreach (var file in files)
                {
                    FileInfo fileToBeZipped = new FileInfo(file);
                    archive.CreateEntryFromFile(file, fileToBeZipped.Name);
                }
            }
        }

        public static string GetExcelURL(string url, string txt)
        {
            // Emits a CSV field holding a HYPERLINK formula, with quotes doubled for CSV: url u
            // and text t give "=hyperlink(""u"",""t"")" including the outer quotes. Quotes inside
            // url or txt are not doubled.
            return "\"=hyperlink(\"\"" + url + "\"\",\"\"" + txt + "\"\")\"";
        }

        public static bool DoINeedToRun(string lastTimeRunFile, Func<DateTime, bool> predicate)
        {
            if (System.IO.File.Exists(lastTimeRunFile))
            {
                DateTime testDateTime;
                // If the file's text doesn't parse, TryParse leaves DateTime.MinValue, and that is
                // what the predicate sees.
                DateTime.TryParse(System.IO.File.ReadAllText(lastTimeRunFile), out testDateTime);
                // A predicate returning true means no run is needed. A missing file always means
                // run.
                if (predicate(testDateTime))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        public static string RemoveHtmlTags(string source)
        {
            // Output can't be longer than input, so a buffer of the input length is enough.
            char[] array = new char[source.Length];
            int arrayIndex = 0;
            bool inside = false;

            for (int i = 0; i < source.Length; i++)
            {
                char @let = source[i];
                // Brackets switch the state and are themselves dropped. A stray '>' outside a tag
                // is dropped too.
                if (let == '<')
                {
                    inside = true;
                    continue;
                }
                if (let == '>')
                {
                    inside = false;
                    continue;
                }
                if (!inside)
                {
                    array[arrayIndex] = let;
                    arrayIndex++;
                }
            }
            // Entities are decoded after stripping, so '&lt;b&gt;' survives as literal '<b>'. For
            // example, '<i>x</i> &amp; y' gives 'x & y'.
            return WebUtility.HtmlDecode(new string(array, 0, arrayIndex));
        }

        public static string CamelToSpace(string input)
        {
            // Inserts a space before an uppercase letter that starts a lowercase run, and between
            // a lowercase and an uppercase letter: 'XMLParserTest' gives 'XML Parser Test'. Trim
            // drops the space put before a leading capital, as in 'FooBar'.
            return Regex.Replace(input.ToString(), "(?=\\p{Lu}\\p{Ll})|(?<=\\p{Ll})(?=\\p{Lu})", " ").Trim();
        }
    }
}
