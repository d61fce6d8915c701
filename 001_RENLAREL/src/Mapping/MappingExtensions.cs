/*
 * Extension that reports whether a mapping proposition has a set connective and endpoints on both
 * sides.
 */
using System.Linq;

namespace RENLAREL.Mapping
{
    public static class MappingExtensions
    {
        public static bool IsComplete(this IMappingProposition p)
        {
            if (p.Connective == MappingConnective.NotSet)
            {
                return false;
            }

            // Either side being empty fails the check, whatever the other side holds.
            if (!p.LeftEndPoints.Any() ||
                !p.RightEndPoints.Any())
            {
                return false;
            }

            return true;
        }
    }
}
