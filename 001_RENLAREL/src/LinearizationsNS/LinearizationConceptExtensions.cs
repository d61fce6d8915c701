using RENLAREL.Base;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.LinearizationsNS
{
    public static class LinearizationConceptExtensions 
    {
        public static IPropertyValue GetLinearizationSpecificPropertyValue(this ILinearizationConcept le, string propertyId)
        {
            string propId = le.TheLinearization.LinearizationID.GetLinearizationSpecificPropertyId(propertyId);
            return le.TheConcept.GetPropertyValue(propId);
        }

        public static IPropertyValue GetLinearizationSpecificPropertyValue(this ILinearizationConcept le, string propertyId, Language lang)
        {
            string propId = le.TheLinearization.LinearizationID.GetLinearizationSpecificPropertyId(propertyId);
            return le.TheConcept.GetPropertyValue(propId, lang, null);
        }

        /// <summary>
        /// A block is a window when it has no children in this linearization but its underlying
        /// concept has some, or when every child is itself a window.
        /// </summary>
        public static bool IsWindowEntity(this ILinearizationConcept e)
        {
            if (e.TheClassKind != Base.ClassKind.Block)
            {
                return false;
            }
            // An empty block whose concept also has no children is not a window.
            if (!e.Children.Any())
            {
                if (e.TheConcept.Children.Any())
                {
                    /// Then this block is currently missing the inherited children. 
                    /// Therefore, it should be considered as a WindowEntity
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // All is vacuously true on empty input, but that case is already returned above.
            if (e.Children.Cast<ILinearizationConcept>().All(ec => ec.IsWindowEntity()))
            {
                return true;
            }
            return false;
        }

        public static IEnumerable<ILinearizationConcept> WindowChildren(this ILinearizationConcept e)
        {
            return e.Children.Cast<ILinearizationConcept>().Where(c => c.IsWindowEntity());
        }

        /// <summary>
        /// Returns the topmost ancestor, or the concept itself when it has no parents; the cast
        /// assumes ancestors are linearization concepts.
        /// </summary>
        public static ILinearizationConcept Chapter(this ILinearizationConcept lincon)        
        {
            if (!lincon.Parents.Any())
            {
                return lincon;
            }
            else
            {
                return (ILinearizationConcept)lincon.TraverseAncestors().Last(); 
            }
        }

        private static IEnumerable<IConcept> AdoptedOrWindowChildren(this ILinearizationConcept e, bool conceptIsAdopted)
        {
            if(conceptIsAdopted)
            {
                foreach (var c in e.Children)
                {
                    yield return c;
                }
            }
            else
            {
                var wc = e.Children.Cast<ILinearizationConcept>().Where(ec => ec.IsWindowEntity());
                foreach (var c in wc)
                {
                    yield return c;
                }
            }
            foreach (ILinearizationConcept ac in e.AdoptedChildren)
            {
                yield return ac;
            }
        }

        /// <summary>
        /// Under a non-adopted concept only window children are followed; once inside an adopted
        /// subtree every child is followed. Adopted children of any node are always followed and
        /// mark their subtree as adopted.
        /// </summary>
        public static IEnumerable<IConcept> AdoptedOrWindowDescendants(this ILinearizationConcept e, bool conceptIsAdopted = false)
        {
            if (conceptIsAdopted)
            {
                foreach (var c in e.Children)
                {                    
                    var lex = (ILinearizationConcept)c;
                    yield return lex;
                    foreach (var cc in lex.AdoptedOrWindowDescendants(true))
                    {
                        yield return cc;
                    }
                }
            }
            else
            {
                var wc = e.Children.Cast<ILinearizationConcept>().Where(ec => ec.IsWindowEntity());
                foreach (var lex in wc)
                {
                    yield return lex;
                    foreach (var cc in lex.AdoptedOrWindowDescendants(false))
                    {
                        yield return cc;
                    }
                }
            }
            foreach (var lex in e.AdoptedChildren)
            {
                yield return lex;
                foreach (var cc in lex.AdoptedOrWindowDescendants(true))
                {
                    yield return cc;
                }
            }
        }

        /// <summary>
        /// Returns the nearest ancestor that is not a skipped block, or null for a root or when
        /// every ancestor is skipped.
        /// </summary>
        public static ILinearizationConcept ParentWhenDeepGroupingsSuppressed(this ILinearizationConcept con)
        {
            if (con.Parent == null)
            {
                return null;
            }
            foreach (ILinearizationConcept p in con.TraverseAncestors())
            {
                if (!p.SkippedWhenDeepGroupingsSuppressed())
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// A root has no such parent, so it has no siblings here.
        /// </summary>
        public static IEnumerable<ILinearizationConcept> SiblingsWhenDeepGroupingsSuppressed(this ILinearizationConcept con)
        {
            return con.ParentWhenDeepGroupingsSuppressed()?.ChildrenWhenDeepGroupingsSuppressed() ?? [];
        }

        /// <summary>
        /// Skipped blocks are replaced by their own surviving children, recursively, so the result
        /// holds only concepts that are not skipped.
        /// </summary>
        public static IEnumerable<ILinearizationConcept> ChildrenWhenDeepGroupingsSuppressed(this ILinearizationConcept con)
        {
            foreach (ILinearizationConcept c in con.Children)
            {
                if (c.SkippedWhenDeepGroupingsSuppressed())
                {
                    foreach(var cc in c.ChildrenWhenDeepGroupingsSuppressed())
                    {
                        yield return cc;
                    }
                }
                else
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Must stay in step with the own-children test in the traversal so both views skip the
        /// same blocks.
        /// </summary>
        public static bool SkippedWhenDeepGroupingsSuppressed(this ILinearizationConcept con)
        {
            if (con.TheClassKind == Base.ClassKind.Block)
            {
                return con.Siblings.Where(s => !s.IsResidualOther && !s.IsResidualUnspecified && s.TheClassKind == Base.ClassKind.Category).Any();
            }
            return false;
        }

        public static IEnumerable<ILinearizationConcept> AncestorsWhenDeepGroupingsSuppressed(this ILinearizationConcept con)
        {
            return con.TraverseAncestors().Cast<ILinearizationConcept>().Where(a => !a.SkippedWhenDeepGroupingsSuppressed());
        }
    }
}
