/*
 * Holds a word label and a flag for JSON, plus a score that JSON serialization skips.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENLAREL.Search
{
    public class GuessWord
    {
        [JsonIgnore]
        public int Score;
        public string Label { get; set; }
        public bool DontChangeResult { get; set; }
    }
}
