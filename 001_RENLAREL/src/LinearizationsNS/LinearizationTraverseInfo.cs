using RENLAREL.Base;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// Immutable record of one visited concept: whether it was reached through an adopted link, and
    /// its depth counted from the roots at zero.
    /// </summary>
    public class LinearizationTraverseInfo
    {
        readonly ILinearizationConcept _theConcept;
        readonly bool _isAdopted;
        readonly int _traversalDepth;

        public int TraversalDepth
        {
            get
            {
                return _traversalDepth;
            }
        }

        public LinearizationTraverseInfo(ILinearizationConcept con, bool isAdopted, int traversalDepth)
        {
            _theConcept = con;
            _isAdopted = isAdopted;
            _traversalDepth = traversalDepth;
        }

        /// <summary>
        /// True once any ancestor on the traversal path was reached as an adopted child; the flag
        /// is inherited by everything below it.
        /// </summary>
        public bool IsAdopted
        {
            get
            {
                return _isAdopted;
            }
        }

        public ILinearizationConcept TheConcept
        {
            get
            {
                return _theConcept;
            }
        }
    }
}
