using RENLAREL.Base;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.LinearizationsNS
{
    public static class LinearizationExtensions
    {
        /// <summary>
        /// Depth-first, pre-order walk: each root at depth zero, then its own children, then its
        /// adopted children, before the next root.
        /// </summary>
        public static IEnumerable<LinearizationTraverseInfo> TraversableLinearizationConceptsWithAdoptedChildren(this ILinearization lin,  bool suppressDeepGroupings = false)
        {
            foreach (ILinearizationConcept c in lin.RootConcepts)
            {
                var ti = new LinearizationTraverseInfo(c, false, 0);
                yield return ti;
                foreach (var r in TraverseRecursive(ti, suppressDeepGroupings))
                {
                    yield return r;
                }
            }
        }


        /// <summary>
        /// The descendants of a linearization concept, adopted children included, each with
        /// whether it is reached through adoption; with includeFoundationDescendants also the
        /// linearization concepts of its foundation descendants.
        /// </summary>
        public static IEnumerable<(ILinearizationConcept, bool)> LinearizationDescendants(this ILinearizationConcept con, bool includeFoundationDescendants)
        {
            var seen = new HashSet<ILinearizationConcept>();
            foreach (var ti in TraverseRecursive(new LinearizationTraverseInfo(con, false, 0), false))
                if (seen.Add(ti.TheConcept))
                    yield return (ti.TheConcept, ti.IsAdopted);
            if (includeFoundationDescendants)
                foreach (var d in con.TheConcept.TraverseDescendants())
                {
                    var l = con.TheLinearization.GetLinearizationConcept(d.ConceptID);
                    if (l != null && l != con && seen.Add(l))
                        yield return (l, false);
                }
        }

        private static IEnumerable<LinearizationTraverseInfo> TraverseRecursive(LinearizationTraverseInfo ti, bool suppressDeepGroupings)
        {
            foreach (ILinearizationConcept c in ti.TheConcept.Children)
            {
                LinearizationTraverseInfo newti;
                // A block with at least one non-residual category sibling is skipped: it is not
                // yielded and its children keep the parent's depth, so they appear one level up.
                if (
                    suppressDeepGroupings && 
                    c.TheClassKind == Base.ClassKind.Block && 
                    c.Siblings.Where(s => !s.IsResidualOther && !s.IsResidualUnspecified && s.TheClassKind == Base.ClassKind.Category).Any())
                {
                    newti = new LinearizationTraverseInfo(c, ti.IsAdopted, ti.TraversalDepth);
                }
                else
                {
                    newti = new LinearizationTraverseInfo(c, ti.IsAdopted, ti.TraversalDepth + 1);
                    yield return newti;
                }

                foreach (var r in TraverseRecursive(newti, suppressDeepGroupings))
                {
                    yield return r;
                }
            }
            foreach (ILinearizationConcept c in ti.TheConcept.AdoptedChildren)
            {
                LinearizationTraverseInfo newti;
                if (
                    suppressDeepGroupings &&
                    c.TheClassKind == Base.ClassKind.Block &&
                    c.Siblings.Where(s => !s.IsResidualOther && !s.IsResidualUnspecified && s.TheClassKind == Base.ClassKind.Category).Any())
                {
                    newti = new LinearizationTraverseInfo(c, true, ti.TraversalDepth);
                }
                else
                {
                    newti = new LinearizationTraverseInfo(c, true, ti.TraversalDepth + 1);
                    yield return newti;
                }

                foreach (var r in TraverseRecursive(newti, suppressDeepGroupings))
                {
                    yield return r;
                }
            }
        }

    }
}
