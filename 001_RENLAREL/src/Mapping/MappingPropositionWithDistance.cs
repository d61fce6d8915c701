/*
 * Immutable pairing of a mapping proposition with a distance and a direction flag, all fixed at
 * construction and exposed read-only.
 */
namespace RENLAREL.Mapping
{
    public class MappingPropositionWithDistance
    {
        private readonly IMappingProposition _proposition;
        private readonly int _distanceFromPropositionUsed;
        private readonly bool _leftToRight;

        public bool LeftToRight => _leftToRight;

        public int DistanceFromPropositionUsed => _distanceFromPropositionUsed;

        public IMappingProposition Proposition => _proposition;

        /// <summary>
        /// The distance argument is stored unchanged as DistanceFromPropositionUsed, with no range
        /// check.
        /// </summary>
        public MappingPropositionWithDistance(IMappingProposition proposition, int distance, bool leftToRight)
        {
            _distanceFromPropositionUsed = distance;
            _proposition = proposition;
            _leftToRight = leftToRight;
        }
    }
}
