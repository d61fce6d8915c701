/*
 * Pairs an index entry with a search score and an importance flag.
 */
using RENLAREL.NewIndex;

namespace RENLAREL.NewIndex {
    public struct IndexInfoWithScore {
        public IIndexInfo IndexInfo { get; set; }
        public double Score { get; set; }
        public bool Important { get; set; }
    }
}
