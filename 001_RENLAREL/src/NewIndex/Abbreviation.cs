/*
 * Splits a label like "ABC - [Long Form]" into abbreviation and long form, falling back to an
 * unanchored match that keeps surrounding text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace RENLAREL.NewIndex
{
    class Abbreviation
    {
        public string Begin { get; set; }
        public string Abbrv { get; set; }
        public string LongForm { get; set; }
        public string Remaining { get; set; }
        public bool ContainsAbbreviation { get; set; }
        public Abbreviation(string tLabel)
        {
            // Only the no-match branch clears this, leaving all four strings null.
            ContainsAbbreviation = true;
            Match match = Regex.Match(tLabel, @"^([A-Za-z0-9/\-]+) ?[\-–] ?\[([^\]]+)\]$");
            if (match.Success)
            {
                Abbrv = match.Groups[1].Value;
                LongForm = match.Groups[2].Value;
            }
            else
            {
                // Example: "see ABC – [Alpha] note" gives Begin "see ", Abbrv "ABC", LongForm
                // "Alpha", Remaining " note".
                Match matchWithTrailingNotes = Regex.Match(tLabel, @"(\s?)([A-Za-z0-9/\-]+) ?[\-–] ?\[([^\]]+)\](.*)$");
                if (matchWithTrailingNotes.Success)
                {
                    // The match starts at the optional whitespace, so group 1 is appended to keep
                    // it in Begin.
                    Begin = tLabel.Substring(0, matchWithTrailingNotes.Captures[0].Index) + matchWithTrailingNotes.Groups[1].Value;
                    Abbrv = matchWithTrailingNotes.Groups[2].Value;
                    LongForm = matchWithTrailingNotes.Groups[3].Value;
                    Remaining = matchWithTrailingNotes.Groups[4].Value;
                }
                else
                {
                    ContainsAbbreviation = false;
                }
            }
        }
    }
}
