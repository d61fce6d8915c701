using System.Text.Json.Serialization;

namespace RENLAREL.NewIndex;

/// <summary>
/// These are search result for the AutoCoding class.  They are returned inside a JSON string so their data
/// members need to be public.
/// </summary>
public class AutoCodingSearchResult
{
    /// <summary>
    /// The non-nullable strings are set by the caller; nothing here gives them a value.
    /// </summary>
    public string SearchText { get; set; }
    public string MatchingText { get; set; }
    /// <summary>
    /// Code and linearization URI are left out of the JSON when null; the other properties are
    /// always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TheCode { get; set; }
    public string FoundationURI { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LinearizationURI { get; set; }
    public MatchLevelEnum MatchLevel { get; set; }
    public double MatchScore { get; set; }
    public PropertyValueTypeEnum MatchType { get; set; }
    public bool IsTitle { get; set; }
}
