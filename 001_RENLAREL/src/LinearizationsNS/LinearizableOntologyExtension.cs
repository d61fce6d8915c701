using RENLAREL.Base;
using System.Linq;

namespace RENLAREL.LinearizationsNS
{
    public static class LinearizableOntologyExtension
    {
        /// <summary>
        /// Returns the first linearization whose id matches, or null when none does or the id
        /// matches nothing; duplicate ids resolve to the first in enumeration order.
        /// </summary>
        public static ILinearization GetLinearization(this ILinearizableOntology ont, string linearizationId)
        {
            if (ont.Linearizations.Where(l => l.LinearizationID == linearizationId).Any())
            {
                return ont.Linearizations.Where(l => l.LinearizationID == linearizationId).FirstOrDefault();
            }
            else
            {
                return null;
            }
        }
    }
}
