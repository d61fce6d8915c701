using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// The code alphabets, by position: digits, and letters without I and O (so 68 ↔ "A20" and
    /// "V00" ↔ 6460 in the three-character code part).
    /// </summary>
    public class Bases
    {
        public static Bases Instance { get; } = new Bases();

        private const string Digits = "0123456789";
        private const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

        public Dictionary<int, string> Base10 { get; } = ToDictionary(Digits);
        public Dictionary<int, string> Base24 { get; } = ToDictionary(Letters);
        /// <summary>The chapter characters: 1-9, then the letters.</summary>
        public Dictionary<int, string> Base33 { get; } = ToDictionary(Digits.Substring(1) + Letters);
        public Dictionary<int, string> Base34 { get; } = ToDictionary(Digits + Letters);

        private static Dictionary<int, string> ToDictionary(string alphabet) =>
            alphabet.Select((c, i) => (c, i)).ToDictionary(e => e.i, e => e.c.ToString());
    }
}
