/*
 * Gathers index terms for linearization concepts and measures relations between concepts in their
 * hierarchies. GetTerms keeps the property values whose term has a non-empty label, and the
 * index-term methods combine those from the concept itself (or its parent, for unspecified
 * residuals) with those of linked foundation entities that are not ignored. CommonAncestor chooses
 * parent, ancestor and depth functions to suit the kind of ontology, then intersects ancestor sets
 * and keeps the deepest member. Distance counts steps through shared ancestors. GroupingId builds
 * a block label from the first non-window child's code. ComputeAxisOfChildrenSplit stores on a
 * concept the one axis shared by its children, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.ClaML;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;

namespace RENLAREL.ICD11
    {
    public static class IndexAndRelatedExtensions
        {
        /// <summary>
        /// GetTerms uses these when no property list is passed, and their order sets the order in
        /// which terms are yielded.
        /// </summary>
        public static readonly string[] DefaultPropertiesForIndex = new string[] { "Title", "Synonym", "NarrowerTerm", "FullySpecifiedName" };

        /// <summary>
        /// Walks the property identifiers in order and yields each value that has a term with a
        /// non-empty label. Values with no term or an empty label are dropped. Being an iterator,
        /// it calls GetPropertyValues only as the caller enumerates.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetTerms(this IConcept con, Language lang, GetPropertyValuesDelegate pvDel = null, string[] properties = null)
            {
            if (properties == null)
                {
                properties = DefaultPropertiesForIndex;
                }
            foreach (string identifier in properties)
                {
                IEnumerable<IPropertyValue> pvs = con.GetPropertyValues(identifier, lang, pvDel);
                foreach (IPropertyValue pv in pvs)
                    {
                    ITerm term = pv.TermValue;
                    if (term != null && !string.IsNullOrEmpty(term.Label))
                        {
                        yield return pv;
                        }
                    }
                }
            }

        /// <summary>
        /// Applies the same label filter as GetTerms, but takes the identifiers from each supplied
        /// property's PropertyID and has no default list.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetSelectedPropertyValues(this IConcept con, Language lang, IEnumerable<IProperty> properties, GetPropertyValuesDelegate pvDel = null)
            {
            IEnumerable<string> identifiers = properties.Select(p => p.PropertyID);
            foreach (string identifier in identifiers)
                {
                IEnumerable<IPropertyValue> pvs = con.GetPropertyValues(identifier, lang, pvDel);
                foreach (IPropertyValue pv in pvs)
                    {
                    ITerm term = pv.TermValue;
                    if (term != null && !string.IsNullOrEmpty(term.Label))
                        {
                        yield return pv;
                        }
                    }
                }
            }

        /// <summary>
        /// Yields the terms of each linked foundation entity that IndexItemsCouldbeIgnoredFor does
        /// not exclude, entity by entity in link order.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetIndexTermsForDescendantsNotInLinearization(this ILinearizationConcept lcon, Language lang, GetPropertyValuesDelegate pvDel = null)
            {
            foreach (ILinearizableConcept child in lcon.LinkedFoundationEntities)
                {
                _ = child.GetLinearizationSpec(lcon.TheLinearization.LinearizationID);
                if (!IndexItemsCouldbeIgnoredFor(child, lcon.TheLinearization.LinearizationID, lang, pvDel))
                    {
                    foreach (var tt in IndexAndRelatedExtensions.GetTerms(child, lang, pvDel))
                        {
                        yield return tt;
                        }
                    }
                }
            }

        /// <summary>
        /// True only when all four hold: the unspecified residual is suppressed, the spec for this
        /// linearization is a grouping, the entity has exactly one term under the default
        /// properties, and it has no pseudo-linearization children based on foundation parents. An
        /// entity with both a title and a synonym gives false. The &amp;&amp; short-circuits, so
        /// terms are counted only after the first two checks pass.
        /// </summary>
        public static bool IndexItemsCouldbeIgnoredFor(this ILinearizableConcept e, string linearizationID, Language lang, GetPropertyValuesDelegate pvDel = null)
            {
            if (e.IsUnspecifiedResidualSupressed() && e.GetLinearizationSpec(linearizationID).IsGrouping && IndexAndRelatedExtensions.GetTerms(e, lang, pvDel).Count() == 1)
                {
                if (!e.PseudoLinearizationChildren(linearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents).Any())
                    {
                    return true;
                    }
                }
            return false;
            }

        /// <summary>
        /// Chapters and blocks yield nothing, and so do concepts whose HasNoUnspecifiedResidual is
        /// false.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetIndexTermsExcludingDescendantsNotInLinearization(this ILinearizationConcept lcon, Language lang, GetPropertyValuesDelegate pvDel)
            {
            if (lcon.TheClassKind == ClassKind.Chapter || lcon.TheClassKind == ClassKind.Block)
                yield break;
            if (lcon.HasNoUnspecifiedResidual == false)
                { 
                yield break;
                }
            if (lcon.IsResidualUnspecified)
                {
                // An unspecified residual under a chapter, a block or a parent with an unspecified
                // residual takes its own title, then borrows the parent's terms.
                if (lcon.Parent.TheClassKind == ClassKind.Chapter || lcon.Parent.TheClassKind == ClassKind.Block || lcon.Parent.HasNoUnspecifiedResidual == false)
                    {
                    yield return lcon.GetPropertyValue("Title", lang);
                    foreach (var tt in IndexAndRelatedExtensions.GetTerms(lcon.Parent, lang, pvDel))
                        {
                        // Keeps every parent term except the parent's Title when that parent is a
                        // block or chapter.
                        if ((lcon.Parent.TheClassKind != ClassKind.Block && lcon.Parent.TheClassKind != ClassKind.Chapter) || !(tt.TheProperty.PropertyID == "Title")) 
                            {
                            yield return tt;
                            }
                        }
                    // Stops here so the residual's own terms below are not yielded after the
                    // borrowed ones.
                    yield break;
                    }
                }

            // Reached by ordinary concepts and by unspecified residuals whose parent is neither
            // chapter nor block and has HasNoUnspecifiedResidual true.
            foreach (var tt in IndexAndRelatedExtensions.GetTerms(lcon, lang, pvDel))
                {
                yield return tt;
                }

            }

        /// <summary>
        /// Yields the concept's own (or borrowed) terms first, then those of linked foundation
        /// entities, with no de-duplication between the two.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetAllIndexTerms(ILinearizationConcept lcon, Language lang, GetPropertyValuesDelegate pvDel)
            {
            foreach (var term in lcon.GetIndexTermsExcludingDescendantsNotInLinearization(lang, pvDel))
                {
                yield return term;
                }
            foreach (var term in lcon.GetIndexTermsForDescendantsNotInLinearization(lang, pvDel))
                {
                yield return term;
                }
            }

        /// <summary>
        /// Non-empty only for blocks that are not window entities and lie outside the two listed
        /// chapters.
        /// </summary>
        public static string GroupingId(this ILinearizationConcept e)
            {
            if (e.TheClassKind != ClassKind.Block || e.IsWindowEntity() || e.Chapter().ConceptID == ICD11RelatedExtensions.ICDXChapterId || e.Chapter().ConceptID == ICD11RelatedExtensions.VChapterId)
                {
                return "";
                }
            ILinearizationConcept firstChildWhichIsNotWindow = e.Children.Cast<ILinearizationConcept>().Where(c => !c.IsWindowEntity()).FirstOrDefault();
            if (firstChildWhichIsNotWindow != null)
                {
                if (firstChildWhichIsNotWindow.TheClassKind == ClassKind.Category)
                    {
                    // With a category child, the id is "BlockL", the depth, a dash and the code's
                    // first three characters: depth 2 and code "1A00" give "BlockL2-1A0". Codes of
                    // three characters or fewer give "".
                    if (firstChildWhichIsNotWindow.TheCode.Length > 3)
                        {
                        return "BlockL" + e.Depth().ToString() + "-" + firstChildWhichIsNotWindow.TheCode.Substring(0, 3);
                        }
                    else
                        {
                        return "";
                        }
                    }
                else
                    {
                    // With a block child, the child's id is computed recursively and everything
                    // after its first eight characters is kept. For a child id "BlockL3-1A0", the
                    // suffix is "1A0", so a parent at depth 2 gets "BlockL2-1A0".
                    if (firstChildWhichIsNotWindow.GroupingId().Length > 8)
                        {
                        return "BlockL" + e.Depth().ToString() + "-" + firstChildWhichIsNotWindow.GroupingId().Substring(8);
                        }
                    else
                        {
                        return "";
                        }
                    }
                }
            else
                {
                return "";
                }
            }

        /// <summary>
        /// Duplicates are removed first, and a single distinct concept is returned as its own
        /// common ancestor. Each ancestor function adds the concept itself, so when one input is an
        /// ancestor of all the others, that input can be the result. The casts require every
        /// concept to match the chosen ontology kind.
        /// </summary>
        public static IConcept CommonAncestor(this IOntology ont, IEnumerable<IConcept> cons, string linearizationId = null)
            {
            cons = cons.Distinct();

            if (cons.Count() == 1)
                {
                return cons.First();
                }

            // A linearization uses real parents. Otherwise a given linearizationId selects
            // pseudo-linearization relations, ClaML uses class items, and anything else falls back
            // to generic concept traversal.
            if (ont is ILinearization i)
                {
                return CommonAncestor(cons,
                    c => ((ILinearizationConcept)c).Parents.First(),
                    c => ((ILinearizationConcept)c).AncestorsDistinct().Union(Enumerable.Repeat(c, 1)),
                    c => ((ILinearizationConcept)c).Depth()
                    );
                    }

            if (linearizationId != null)
                {

                return CommonAncestor(cons,
                    c => ((ILinearizableConcept)c).PseudoLinearizationParent(linearizationId, PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents),
                    c => ((ILinearizableConcept)c).PseudoLinearizationAncestors(linearizationId, PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents).Union(Enumerable.Repeat(c, 1)),
                    c => ((ILinearizableConcept)c).PseudoLinearizationDepth(linearizationId, PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents)
                    );
                }

            if (ont is ClaMLClassification i2)
                {
                return CommonAncestor(cons,
                    c => ((ClaMLClassItem)c).Parents.First(),
                    c => ((ClaMLClassItem)c).TraverseAncestors().Union(Enumerable.Repeat(c, 1)),
                    c => ((ClaMLClassItem)c).Depth()
                    );
                    }

            return CommonAncestor(cons,
                c => c.Parents.First(),
                c => c.TraverseAncestors().Union(Enumerable.Repeat(c, 1)),
                c => c.Depth()
                );
            }

        /// <summary>
        /// Empty input gives null. Otherwise the ancestor sets are intersected and the deepest
        /// survivor is returned; on equal depth, the earlier one in the first concept's order wins.
        /// Example: sets {A,P,R} and {B,P,R} intersect to {P,R}, and with P at depth 2 and R at
        /// depth 1 the result is P.
        /// </summary>
        public static IConcept CommonAncestor(IEnumerable<IConcept> cons, Func<IConcept, IConcept> parentFunction, Func<IConcept, IEnumerable<IConcept>> ancestorsFunction, Func<IConcept, int> depthFunction)
            {
            if (cons.Any() == false)
                {
                return null;
                }
            // One concept yields its parent, not itself. The extension overload above returns
            // single concepts before getting here, so only direct callers hit this branch.
            if (cons.Count() == 1)
                {
                return parentFunction(cons.First());
                }

            var ancestors = ancestorsFunction(cons.First());
            foreach (var con in cons.Skip(1))
                {
                var x = ancestorsFunction(con);
                // ToList materializes each step, so later intersections do not re-run the earlier
                // ancestor queries.
                ancestors = ancestors.Intersect(x).ToList();

                }

            if (ancestors.Any() == false)
                return null;

            IConcept maxAncestor = ancestors.First();
            int maxDepth = depthFunction(maxAncestor);

            foreach (var a in ancestors.Skip(1))
                {
                int d = depthFunction(a);
                if (d > maxDepth)
                    {
                    maxAncestor = a;
                    maxDepth = d;
                    }
                }
            return maxAncestor;
            }

        /// <summary>
        /// Distance counts steps through the first shared ancestor found in the ancestors of con1,
        /// deepest first. It is infinite when the two concepts share no ancestor.
        /// </summary>
        public static double Distance(IConcept con1, IConcept con2)
            {
            // Interfaces cannot overload ==, so this compares references.
            if (con1 == con2)
                {
                return 0;
                }

            // The first list is ordered deepest first; the second keeps TraverseAncestors order,
            // and each index below is read from these orders.
            List<IConcept> ancestorList1 = con1.TraverseAncestors().OrderByDescending(e => e.Depth()).ToList();
            List<IConcept> ancestorList2 = con2.TraverseAncestors().ToList();

            if (ancestorList1.Contains(con2))
                {
                return ancestorList1.IndexOf(con2);
                }
            if (ancestorList2.Contains(con1))
                {
                return ancestorList2.IndexOf(con1);
                }


            // Going deepest first, the first ancestor that is also in the second list is the
            // deepest shared one, and its indices in both lists are summed.
            foreach (var e in ancestorList1)
                {
                if (ancestorList2.Contains(e))
                    {
                    return ancestorList1.IndexOf(e) + ancestorList2.IndexOf(e);
                    }
                }
            return double.PositiveInfinity;
            }

        /// <summary>
        /// Only children that are neither residual-other nor residual-unspecified, are logically
        /// defined and are not auxiliary-axis children are counted. Each counted child needs
        /// exactly one logical definition pair, and all such pairs must name the same axis.
        /// Otherwise null is stored, as it is when there are no children or no counted child.
        /// </summary>
        public static void ComputeAxisOfChildrenSplit(this ILinearizationConcept lc)
            {
            if (lc.Children.Any() == false)
                {
                lc.SetAxisOfChildrenSplit(null);
                return;
                }
            string axis = null;
            foreach (ILinearizationConcept lcch in lc.Children)
                {
                if (lcch.IsResidualOther == false && lcch.IsResidualUnspecified == false)
                    {
                    var chld = lcch.TheConcept as ILogicallyDefinedConcept;
                    // Children whose concept is not logically defined are skipped rather than
                    // clearing the axis.
                    if (chld != null)
                        {
                        var spec = lcch.TheConcept.GetLinearizationSpec(lc.TheLinearization.LinearizationID);
                        if ((spec == null) || (!spec.IsAuxiliaryAxisChild))
                            {
                            if ((chld.TheLogicalDefinition == null ||
                                    (chld.TheLogicalDefinition.LogicalDefinitionPropertyValuePairs.Any() == false)
                                    || (chld.TheLogicalDefinition.LogicalDefinitionPropertyValuePairs.Count() > 1)))
                                {
                                lc.SetAxisOfChildrenSplit(null);
                                return;
                                }
                            var axis2 = chld.TheLogicalDefinition.LogicalDefinitionPropertyValuePairs.First().Property.AxisName;
                            // For example, a first counted child on axis "X" and a second on axis
                            // "Y" store null.
                            if ((axis != null) && (axis != axis2))
                                {
                                lc.SetAxisOfChildrenSplit(null);
                                return;
                                }
                            axis = axis2;
                            }
                        }
                    }
                }
            lc.SetAxisOfChildrenSplit(axis);
            }

        }
    }
