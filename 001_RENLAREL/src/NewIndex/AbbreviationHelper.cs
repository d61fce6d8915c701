using System.Text.RegularExpressions;

namespace RENLAREL.NewIndex;

/// <summary>
/// For now an abbreviation is indicated by the presence of an extended form following a dash or hyphen, for example:
/// "CLL - [chronic lymphocytic leukemia]". The Abbreviations enumerable should return the short form of the abbreviation.
/// The TextWithoutExtendedForm functions returns the search text without the extended form. 
/// </summary>
public class AbbreviationHelper
{
    /// <summary>
    /// Group 1 is the short form (letters, digits, slash, hyphen); group 2 is the optional space, a
    /// hyphen or en dash, an optional space, and the bracketed extended form. Example: "CLL -
    /// [chronic lymphocytic leukemia]" gives "CLL" and " - [chronic lymphocytic leukemia]".
    /// </summary>
    static string _abbrvRegexExp = @"([A-Za-z0-9/\-]+)( ?[\-–] ?\[[^\]]+\])";
    static Regex _regex = new Regex(_abbrvRegexExp, RegexOptions.Compiled);
    string _text;
    MatchCollection _matches;

    public AbbreviationHelper(string text)
    {
        _text = text;
        _matches = _regex.Matches(text);
    }
    public bool ContainsAbbreviation => _matches.Count > 0;

    public IEnumerable<string> Abbreviations => _matches.Cast<Match>().Select(m => m.Groups[1].Value).Distinct();

    public string TextWithoutExtendedForm
    {
        get
        {
            string newText = _text;
            foreach(Match m in _matches)
            {
                // Replace removes every occurrence of the extended form, not only the matched one;
                // the short form stays in the text.
                newText = newText.Replace(m.Groups[2].Value, "");
            }
            return newText;
        }
    }
}
