using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.LinearizationsNS
{
    public static class SubsetOperations
    {
        /// <summary>
        /// Yields source concepts that are not excluded; a concept with an excluded descendant is
        /// replaced by its filtered children instead of being returned whole.
        /// </summary>
        public static IEnumerable<ILinearizationConcept> AllExceptExcludedList(IEnumerable<ILinearizationConcept> source, IEnumerable<ILinearizableConcept> tobeExcludeds)
        {
            foreach (var concept in source)
            {
                if (!tobeExcludeds.Select(c => c.ConceptID).Contains(concept.ConceptID))
                {
                    // Residual concepts survive even under an excluded ancestor; any other concept
                    // is dropped when an ancestor is excluded.
                    if (concept.IsResidualOther || concept.IsResidualUnspecified ||
                        !tobeExcludeds.Intersect(concept.TheConcept.PseudoLinearizationAncestors(concept.TheLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents)).Any())
                    {
                        // The exclusion list is enumerated again for each concept, so a lazily
                        // built sequence is re-evaluated every time.
                        if (!tobeExcludeds.Intersect(concept.TheConcept.TraverseRecursivePseudoLin(concept.TheLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents)).Any())
                        {
                            yield return concept;
                        }
                        else
                        {
                            foreach (var c in AllExceptExcludedList(concept.Children.Cast<ILinearizationConcept>(), tobeExcludeds))
                            {
                                yield return c;
                            }
                        }
                    }
                }
            }
        }
    }
}
