/*
 * Extension methods on IConcept that walk its Parents and Children graphs, read single property
 * values and compare two concepts. Property lookups resolve the property through the concept's own
 * ontology and check its cardinality before returning a value. Depth measures, ancestor and
 * descendant lists, root paths, hierarchy ids and textual ancestor dumps recurse over Parents or
 * Children, while TraverseAncestorsBreadthFirst and Distance use a queue. The list-building
 * recursions throw CircularityException past a fixed depth, but the depth measures and PathsToRoot
 * have no such limit. IsEquivalent compares identity, parents and property values, then adds
 * checks for each extra interface that both concepts implement.
 */
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;

namespace RENLAREL.Base
{
    public static class ConceptExtension
    {
        /// <summary>
        /// Returns the value of a pre- or post-coordinated concept
        /// </summary>
        /// <param name="concept"></param>
        /// <param name="propertyId"></param>
        /// <returns></returns>
        /// <exception cref="PropertyNotFoundException"></exception>
        /// <exception cref="RENLARELException"></exception>
        public static IPropertyValue GetPropertyValue(this IConcept concept, string propertyId)
        {
            // The property id must exist in the concept's own ontology; a null lookup becomes
            // PropertyNotFoundException instead of being returned.
            IProperty property = concept.TheOntology.GetProperty(propertyId);

            if (property == null)
            {
                throw new PropertyNotFoundException("Property not found: " + propertyId);
            }

            // Only Single cardinality is accepted, since picking the first value of a multi-valued
            // property would hide the rest.
            if (property.PropertyCardinality != PropertyCardinalities.Single)
            {
                throw new RENLARELException("GetPropertyValue(c,pId) can only be called with properties that has single cardinality");
            }

            // FirstOrDefault gives null when the concept has no value for this property.
            return concept.GetPropertyValues(propertyId).ToArray().FirstOrDefault();
        }

        /// <summary>
        /// Returns the value of a a pre- or post-coordinated concept with given language and a single per language cardinality
        /// </summary>
        /// <param name="concept"></param>
        /// <param name="propertyId"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        /// <exception cref="RENLARELException"></exception>
        public static IPropertyValue GetPropertyValue(this IConcept concept, string propertyId, Language lang, GetPropertyValuesDelegate? pvDelegate = null)
        {
            // Values are fetched first, and an empty result returns null before the property is
            // even looked up, so the cardinality and type check below runs only when at least one
            // value exists.
            IPropertyValue[] propertyValues = concept.GetPropertyValues(propertyId, lang, pvDelegate).ToArray();

            if (!propertyValues.Any())
            {
                return null;
            }

            IProperty property = concept.TheOntology.GetProperty(propertyId);

            // Both conditions are required: SinglePerLanguage cardinality and the Term type.
            if (property.PropertyCardinality != PropertyCardinalities.SinglePerLanguage || property.GetPropertTypeEnum() != PropertyTypeEnum.Term)
            {
                throw new RENLARELException("GetPropertyValue(c,pId,lang) can only be called with properties that has single cardinality per language and of type ITerm");
            }

            // SingleOrDefault throws InvalidOperationException if more than one value came back
            // for the language.
            return propertyValues.SingleOrDefault();
        }

        /// <summary>
        /// Returns the depth of a concept, which is defined as the number of parents before reaching a concept with no parents
        /// Cannot be used for ontologies such as ICF, where a concept can have multiple parents
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        /// <exception cref="RENLARELException"></exception>
        public static int Depth(this IConcept con)
        {
            // Recursion follows the single parent up to a concept with no parents, adding 1 per
            // level, so a root is 0 and its child 1; there is no cycle guard.
            if (con.Parents.Count() == 0)
            {
                return 0;
            }

            // The check runs at every level, so a multi-parent ancestor anywhere on the path also
            // throws.
            if (con.Parents.Count() > 1)
            {
                throw new RENLARELException("Depth cannot be used for ontologies where multiple parents are allowed");
            }

            return con.Parents.First().Depth() + 1;
        }

        /// <summary>
        /// Longest route to a root: the largest parent value plus 1; the one-parent branch gives
        /// the same result as the general one. Parents is enumerated again on each recursive call
        /// and there is no cycle guard.
        /// </summary>
        public static double MaxDepth(this IConcept con)
        {
            if (con.Parents.Count() == 0)
            {
                return 0;
            }

            if (con.Parents.Count() == 1)
            {
                return con.Parents.First().MaxDepth() + 1;
            }

            return con.Parents.Select(p => p.MaxDepth()).Max() + 1;
        }

        /// <summary>
        /// Shortest route to a root: the smallest parent value plus 1, so parents at depths 0 and 4
        /// give 1.
        /// </summary>
        public static double MinDepth(this IConcept con)
        {
            if (con.Parents.Count() == 0)
            {
                return 0;
            }

            if (con.Parents.Count() == 1)
            {
                return con.Parents.First().MinDepth() + 1;
            }

            return con.Parents.Select(p => p.MinDepth()).Min() + 1;
        }

        /// <summary>
        /// Mean of the parents' values plus 1, so it can be fractional: parents at depths 0 and 3
        /// give 1.5 + 1 = 2.5. It is 0 only for a concept without parents, which Roots relies on.
        /// </summary>
        public static double AverageDepth(this IConcept con)
        {
            if (con.Parents.Count() == 0)
            {
                return 0;
            }

            if (con.Parents.Count() == 1)
            {
                return con.Parents.First().AverageDepth() + 1;
            }

            return con.Parents.Select(p => p.AverageDepth()).Average() + 1;
        }

        public static IEnumerable<IConcept> AncestorsDistinct(this IConcept con)
        {
            // Linearization concepts get the raw traversal with repeated ancestors kept; all
            // others are deduplicated with default equality, keeping first-occurrence order.
            if (con is ILinearizationConcept)
            {
                return con.TraverseAncestors();
            }

            return con.TraverseAncestors().Distinct();
        }

        public static IEnumerable<IConcept> Roots(this IConcept con)
        {
            // Keeps the ancestors with no parents; the concept itself is never in the list, so a
            // root concept yields an empty result.
            return con.AncestorsDistinct().Where(a => a.AverageDepth() == 0);
        }

        /// <summary>
        /// Traverses all the ancestors of the concept. 
        /// The ancestors are returned as a list in the order in which they are traversed from descendant to ancestor. 
        /// This means that some ancestor concepts can re-occur in the list - if there are multiple path from the concept to the ACF

        /// </summary>
        /// <returns></returns>
        public static IEnumerable<IConcept> TraverseAncestors(this IConcept con)
        {
            List<IConcept> ancestors = new List<IConcept>();
            // A root returns the empty list without starting the recursion.
            if (con.Parents.Count() == 0)
            {
                return ancestors;
            }
            // Depth 0 marks the starting concept, which AncestorsRecursive does not add. Order is
            // depth-first: with parents B and C that both sit under D, the list is B, D, C, D.
            AncestorsRecursive(con, 0, ancestors);
            return ancestors;
        }

        /// <summary>
        /// Traverses all the ancestors of the concept. 
        /// The ancestors are returned as a list in the order of breadth first traversal. This means that each ancestor can only occur once in the returned list
        /// The returned list contains tuples of an ancestor and the depth at which it was found
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public static List<(IConcept, int)> TraverseAncestorsBreadthFirst(this IConcept con, bool includeSelf = false)
        {
            List<(IConcept, int)> ancestorsList = new();
            if (includeSelf)
            {
                ancestorsList.Add((con, 0));
            }

            // A concept without parents yields only the optional self entry, because the queue is
            // never filled.
            if (con.Parents.Any())
            {
                Queue<(IConcept, int)> queue = new();
                // The walk starts from the concept at depth 0, so its parents enter the queue at
                // depth 1.
                queue.Enqueue((con, 0));

                while (queue.Count > 0)
                {
                    (IConcept, int) current = queue.Dequeue();
                    // Only the first visit of a concept is kept; because the queue is FIFO, that
                    // visit has the smallest depth. Self is kept only through includeSelf. Parents
                    // are still enqueued on every visit, so shared ancestors are expanded
                    // repeatedly, and a cycle would never end.
                    if (current.Item1 != con && !ancestorsList.Where(a => a.Item1 == current.Item1).Any())
                    {
                        ancestorsList.Add(current);
                    }

                    foreach (IConcept p in current.Item1.Parents)
                    {
                        queue.Enqueue((p, current.Item2 + 1));
                    }
                }
            }

            return ancestorsList;
        }


        /// <summary>
        /// Calculates the distance between two ontological concepts
        /// The distance is equal to the number of steps from the concepts to their common ancestor
        /// If the concepts are in a tree, the distance is the number of steps from one concept to the other
        /// </summary>
        /// <param name="con1"></param>
        /// <param name="con2"></param>
        /// <param name="weighted"></param>
        /// <returns></returns>
        public static double Distance(this IConcept con1, IConcept con2, bool weighted = false)
        {
            // Concepts with the same ConceptID return 1 at once, with no traversal.
            if (con1.ConceptID == con2.ConceptID)
            {
                return 1;
            }

            // Both lists include their own concept at depth 0, so if one concept is an ancestor of
            // the other it becomes the common ancestor with 0 steps on its side.
            List<(IConcept, int)> cons1 = con1.TraverseAncestorsBreadthFirst(true);
            List<(IConcept, int)> cons2 = con2.TraverseAncestorsBreadthFirst(true);

            // Intersect keeps the order of cons1, which is breadth-first from con1, so the first
            // shared concept is the one nearest to con1; matching uses the concepts' default
            // equality, not ConceptID.
            var nearestCommonAncestor = cons1.Select(a => a.Item1).Intersect(cons2.Select(b => b.Item1)).FirstOrDefault();
            // The ancestor's MinDepth, its shortest route to a root, is used only by the weighted
            // formula.
            double nearestCommonAncestorDepth = nearestCommonAncestor?.MinDepth() ?? 0;

            if (nearestCommonAncestor != null)
            {
                // Each side's step count is the depth at which its breadth-first walk first met
                // the ancestor, which is its shortest route there.
                var con1Steps = cons1.Where(a => a.Item1 == nearestCommonAncestor).Select(a => a.Item2).FirstOrDefault();
                var con2Steps = cons2.Where(a => a.Item1 == nearestCommonAncestor).Select(a => a.Item2).FirstOrDefault();

                double steps = con1Steps + con2Steps;

                if (weighted)
                {
                    // Score is 1 - steps^1.2/10, multiplied by (4 + ancestor depth)/10 below depth
                    // 6 and by 1 from depth 6. Example: steps 2 and ancestor depth 3 give (1 -
                    // 2.297/10) * 0.7 ≈ 0.539; from 7 steps on the first factor drops below zero.
                    return ((1.0 - (Math.Pow(steps, 1.2)) / 10)) * (nearestCommonAncestorDepth >= 6 ? 1 : (4+nearestCommonAncestorDepth)/10);
                }

                return con1Steps + con2Steps;
            }

            // Without a common ancestor the two depths are summed; Depth throws RENLARELException
            // if either concept has a multi-parent path.
            return con1.Depth() + con2.Depth();
        }

        private static void AncestorsRecursive(IConcept con, int depth, List<IConcept> ancestors)
        {
            // Paths longer than 30 levels are treated as a cycle: the message lists each distinct
            // id collected so far with its English preferred term, and the exception ends the
            // whole traversal.
            if (depth > 30)
            {
                var g = ancestors.GroupBy(a => a.ConceptID);
                string s = "";
                foreach(var i in g)
                {
                    s += "\r\n" + i.Key + ":" + con.TheOntology.GetConcept(i.Key).GetPreferredTerm(Language.EN);
                }

                throw new CircularityException("Circularity in the hierarchical relations: Ontology" + con.TheOntology.OntologyID + "-- Concept:" + con.ConceptID + "Stack:" + s);
            }

            // The starting concept is not added; every other visit appends, so a concept reached
            // along two routes appears twice.
            if (depth != 0)
            {
                ancestors.Add(con);
            }

            foreach (IConcept p in con.Parents)
            {
                AncestorsRecursive(p, depth + 1, ancestors);
            }
        }


        public static IEnumerable<IEnumerable<IConcept>> PathsToRoot(this IConcept con)
        {
            // A root yields one empty path; each parent is then appended after its own routes, so
            // a path runs from a root down to the direct parent, e.g. C under B under R gives [R,
            // B]. The sequence is lazy and yields one path per distinct route.
            if (!con.Parents.Any())
            {
                yield return Enumerable.Empty<IConcept>();
            }

            foreach (IConcept p in con.Parents)
            {
                foreach (IEnumerable<IConcept> c in p.PathsToRoot())
                {
                    yield return c.Append(p);
                }
            }

        }

        public static bool IsEquivalent(this IConcept con1, IConcept con2)
        {
            // Equivalence needs the same ConceptID, the same parent ids and equal values for every
            // ontology property outside the skip list below, plus the interface checks further
            // down.
            if (!(con1.ConceptID == con2.ConceptID))
            {
                return false;
            }

            if (con1.Parents.Count() != con2.Parents.Count())
            {
                return false;
            }

            // Intersect counts distinct ids, so with equal counts this passes only when every
            // parent id of con1 is also among con2's parents.
            if (con1.Parents.Select(p => p.ConceptID).Intersect(con2.Parents.Select(p => p.ConceptID)).Count() != con1.Parents.Count())
            {
                return false;
            }


            // Properties are taken from con1's ontology, and con2's values are read by the same
            // ids.
            foreach (IProperty p in con1.TheOntology.Properties)
            {
                if (new string[] { "SortingLabel", "Errors", "PrimaryTAG", "InvolvedTAGs", "ClaMLKind", "DisplayStatus", "ICD10CodingHint" }.Contains(p.PropertyID))
                    continue;

                List<IPropertyValue> p1 = con1.GetPropertyValues(p.PropertyID).ToList();
                List<IPropertyValue> p2 = con2.GetPropertyValues(p.PropertyID).ToList();

                // Equal value counts are needed for every cardinality; the default branch relies
                // on this because it only checks that each con2 value has a match in con1.
                if (p1.Count() != p2.Count())
                {
                    return false;
                }

                switch (p.PropertyCardinality)
                {
                    // Inside this case continue moves to the next property, while return false
                    // ends the whole comparison.
                    case PropertyCardinalities.Single:

                        var p1v = p1.FirstOrDefault();
                        var p2v = p2.FirstOrDefault();

                        if (p1v == null && p2v == null)
                        {
                            continue;
                        }

                        if (p1v == null || p2v == null)
                        {
                            return false;
                        }

                        // Concept values compare by ConceptValueId, Term values by label and
                        // language, and every other type by StringValue.Equals.
                        if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                        {
                            if (p1v.ConceptValueId == p2v.ConceptValueId)
                            {
                                continue;
                            }

                            return false;
                        }

                        if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                        {
                            ITerm v1t = p1v.TermValue;
                            ITerm v2t = p2v.TermValue;

                            if (v1t.Label == v2t.Label && v1t.TheLanguage == v2t.TheLanguage)
                            {
                                continue;
                            }

                            return false;
                        }


                        if (p1v.StringValue.Equals(p2v.StringValue))
                        {
                            continue;
                        }

                        return false;


                    // Multi-valued properties compare regardless of order; here continue moves to
                    // the next con2 value, not the next property. Concept, Term and SimpleString
                    // values must have a match in con1, and values of other types are not
                    // compared.
                    default:

                        foreach (IPropertyValue v2 in p2)
                        {
                            if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                            {

                                if (p1.Select(p => p.ConceptValueId).Contains(v2.ConceptValueId))
                                {
                                    continue;
                                }

                                return false;
                            }

                            if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                            {
                                ITerm v2t = v2.TermValue;
                                bool found = false;

                                foreach (IPropertyValue v1 in p1)
                                {
                                    // Unlike the Single branch, the language is compared here by
                                    // LanguageCode.
                                    if (v1.TermValue.Label == v2t.Label && v1.TermValue.TheLanguage.LanguageCode == v2t.TheLanguage.LanguageCode)
                                    {
                                        found = true;
                                    }
                                }

                                if (found)
                                {
                                    continue;
                                }

                                return false;
                            }

                            if (p.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                            {
                                string v2s = v2.StringValue.TheString;
                                bool found = false;

                                foreach (IPropertyValue v1 in p1)
                                {
                                    if (v1.StringValue.TheString == v2s)
                                    {
                                        found = true;
                                    }
                                }

                                if (!found)
                                {
                                    return false;
                                }
                            }
                                            

                        }

                        // Reaching here means every con2 value matched, so the outer loop goes on
                        // to the next property.
                        break;
                }
            }


            // Each interface block below runs only when both concepts implement that interface; if
            // only one does, the block is skipped rather than failing.
            if (con1 is ILinearizableConcept && con2 is ILinearizableConcept)
            {
                ILinearizableConcept lcon1 = (ILinearizableConcept)con1;
                ILinearizableConcept lcon2 = (ILinearizableConcept)con2;

                if (lcon1.LinearizationSpecs.Count() != lcon2.LinearizationSpecs.Count())
                {
                    return false;
                }

                foreach (ILinearizationSpec s1 in lcon1.LinearizationSpecs)
                {
                    // Specs are matched by LinearizationID, so their order does not matter; with
                    // equal counts each spec of con1 needs a counterpart.
                    ILinearizationSpec s2 = lcon2.GetLinearizationSpec(s1.LinearizationID);
                    if (s2  == null)
                    {
                        return false;
                    }

                    if (s2.LinearizationID != s1.LinearizationID)
                    {
                        return false;
                    }

                    if (s2.DeclaredIsIntheLinearization != s1.DeclaredIsIntheLinearization)
                    {
                        return false;
                    }
                    
                    if (s2.IsIntheLinearization != s1.IsIntheLinearization)
                    {
                        return false;
                    }

                    // Parent ids, auxiliary-axis and grouping flags are compared only for
                    // linearizations that include the concept, since membership has already been
                    // required to match.
                    if (s2.IsIntheLinearization && s1.IsIntheLinearization)
                    {
                        if (s2.DeclaredLinearizationParentID != s1.DeclaredLinearizationParentID)
                        {
                            return false;
                        }

                        if (s2.LinearizationParentID != s1.LinearizationParentID)
                        {
                            return false;
                        }

                        if (s2.IsAuxiliaryAxisChild != s1.IsAuxiliaryAxisChild)
                        {
                            return false;
                        }
                        
                        if (s2.IsGrouping != s1.IsGrouping)
                        {
                            return false;
                        }
                    }
                }
            }


            if (con1 is ILinearizationConcept && con2 is ILinearizationConcept)
            {
                ILinearizationConcept lcon1 = (ILinearizationConcept)con1;
                ILinearizationConcept lcon2 = (ILinearizationConcept)con2;

                if (lcon1.TheCode != lcon2.TheCode)
                {
                    return false;
                }

                if (lcon1.Rank != lcon2.Rank)
                {
                    return false;
                }

                if (lcon1.LocalDepth != lcon2.LocalDepth)
                {
                    return false;
                }

                // Parents match when both are null or both have the same ConceptID; a single null
                // fails.
                if (lcon1.Parent != null && lcon2.Parent != null)
                {
                    if (lcon1.Parent.ConceptID != lcon2.Parent.ConceptID)
                    {
                        return false;
                    }
                }
                else if (lcon1.Parent != null || lcon2.Parent != null)
                {
                    return false;
                }

                if (lcon1.TheClassKind != lcon2.TheClassKind)
                {
                    return false;
                }
            }


            if (con1 is IPostcoordinatableConcept && con2 is IPostcoordinatableConcept)
            {
                IPostcoordinatableConcept pccon1 = (IPostcoordinatableConcept)con1;
                IPostcoordinatableConcept pccon2 = (IPostcoordinatableConcept)con2;

                // Both ontologies are cast directly, so a postcoordinatable concept whose ontology
                // lacks IPostcoordinationSupportingOntology throws InvalidCastException.
                IPostcoordinationSupportingOntology pso1 = (IPostcoordinationSupportingOntology)pccon1.TheOntology;
                IPostcoordinationSupportingOntology pso2 = (IPostcoordinationSupportingOntology)pccon2.TheOntology;

                if (pccon1.GetAllPostcoordinationScales().Count() != pccon2.GetAllPostcoordinationScales().Count())
                {
                    return false;
                }


                var scales1 = pccon1.GetAllPostcoordinationScales().Select(s => s.PcAxis.AxisName);
                var scales2 = pccon2.GetAllPostcoordinationScales().Select(s => s.PcAxis.AxisName);

                // SequenceEqual is order-sensitive: both concepts must list the same axis names in
                // the same order.
                if (!scales1.SequenceEqual(scales2))
                {
                    return false;
                }

                foreach (PostcoordinationScale s1 in pccon1.GetAllPostcoordinationScales())
                {
                    // The matching scale of con2 is found through the axis of the same name in
                    // con2's own ontology.
                    PostcoordinationScale s2 = pccon2.GetPostcoordinationScale(pso2.GetPostcoordinationAxis(s1.PcAxis.AxisName));

                    if (pccon1.GetPostCoordinationAvailability(s1.PcAxis) != pccon2.GetPostCoordinationAvailability(s2.PcAxis))
                    {
                        return false;
                    }

                    if (s1.JsonScaleEntityIds != s2.JsonScaleEntityIds)
                    {
                        return false;
                    }
                }


                if (con1 is IPostcoordinatableLinearizationConcept && con2 is IPostcoordinatableLinearizationConcept)
                {
                    IPostcoordinatableLinearizationConcept lpccon1 = (IPostcoordinatableLinearizationConcept)con1;
                    IPostcoordinatableLinearizationConcept lpccon2 = (IPostcoordinatableLinearizationConcept)con2;

                    // Allowed and required axes are compared by name and in order.
                    var allowedAxes1 = lpccon1.GetAllowedAxes().Select(a => a.AxisName);
                    var allowedAxes2 = lpccon2.GetAllowedAxes().Select(a => a.AxisName);

                    if (!allowedAxes1.SequenceEqual(allowedAxes2))
                    {
                        return false;
                    }

                    var requiredAxes1 = lpccon1.GetRequiredAxes().Select(a => a.AxisName);
                    var requiredAxes2 = lpccon2.GetRequiredAxes().Select(a => a.AxisName);

                    if (!requiredAxes1.SequenceEqual(requiredAxes2))
                    {
                        return false;
                    }
                }
            }

            if (con1 is ILogicallyDefinedConcept && con2 is ILogicallyDefinedConcept)
            {
                var ldcon1 = (ILogicallyDefinedConcept)con1;
                var ldcon2 = (ILogicallyDefinedConcept)con2;

                // Logical definitions must be both present or both absent.
                if ((ldcon1.TheLogicalDefinition != null && ldcon2.TheLogicalDefinition == null) || 
                    (ldcon1.TheLogicalDefinition == null && ldcon2.TheLogicalDefinition != null))
                {
                    return false;
                }

                if (ldcon1.TheLogicalDefinition != null)
                {
                    if (ldcon1.TheLogicalDefinition.PrecoordinatedParent.ConceptID != ldcon2.TheLogicalDefinition.PrecoordinatedParent.ConceptID)
                    {
                        return false;
                    }

                    if (ldcon1.TheLogicalDefinition.AllPropertyValuePairs.Count() != ldcon2.TheLogicalDefinition.AllPropertyValuePairs.Count())
                    {
                        return false;
                    }

                    foreach (PropertyValuePair pvp1 in ldcon1.TheLogicalDefinition.AllPropertyValuePairs)
                    {
                        var prop = pvp1.Property;
                        // Pairs are matched by AxisName; with equal counts every pair of con1
                        // needs a pair in con2 on the same axis with the same value ConceptID.
                        var pvp2 = ldcon2.TheLogicalDefinition.AllPropertyValuePairs.Where(pv => pv.Property.AxisName == prop.AxisName).FirstOrDefault();

                        if (pvp2 == null || pvp1.Property.AxisName != pvp2.Property.AxisName)
                        {
                            return false;
                        }

                        if (pvp1.Value.ConceptID != pvp2.Value.ConceptID)
                        {
                            return false;
                        }
                    }
                }
            }

            // Every check that applies to these two concepts has passed.
            return true;
        }

        public static IEnumerable<IConcept> DescendantsDistinct(this IConcept con)
        {
            // As with AncestorsDistinct, linearization concepts keep repeated descendants and
            // others are deduplicated.
            if (con is ILinearizationConcept)
            {
                return con.TraverseDescendants();
            }

            return con.TraverseDescendants().Distinct();
        }

        /// <summary>
        /// Traverses all the descendants of the concept and returns them as a list of concepts
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public static IEnumerable<IConcept> TraverseDescendants(this IConcept con)
        {
            List<IConcept> descendants = new List<IConcept>();
            if (con.Children.Count() == 0)
            {
                return descendants;
            }
            // The starting concept is left out; children are listed depth-first, each directly
            // before its own descendants.
            DescendentsRecursive(con, 0, descendants);
            return descendants;
        }

        private static void DescendentsRecursive(IConcept con, int depth, List<IConcept> descendants)
        {
            // Descendant walks stop at 20 levels, fewer than the 30 used for ancestors, and this
            // message carries no id listing.
            if (depth > 20)
            {
                throw new CircularityException("Circularity in the hierarchical relations: Ontology" + con.TheOntology.OntologyID + "-- Concept:" + con.ConceptID);
            }

            if (depth != 0)
            {
                descendants.Add(con);
            }

            foreach (IConcept p in con.Children)
            {
                DescendentsRecursive(p, depth + 1, descendants);
            }
        }


        /// <summary>
        /// Traverses all the descendants of the concept
        /// Returns the descendant concepts with the depth at which they were found as tuples
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public static IEnumerable<Tuple<IConcept,int>> DescendantsWithDepth(this IConcept con)
        {
            // Same depth-first walk as TraverseDescendants, but each entry carries its depth
            // (children 1, grandchildren 2); a concept reached along two routes appears once per
            // route, possibly with different depths.
            List<Tuple<IConcept,int>> descendants = new List<Tuple<IConcept,int>>();
            if (con.Children.Count() == 0)
            {
                return descendants;
            }
            // Calls the private overload, selected by its extra arguments.
            DescendantsWithDepth(con, 0, descendants);
            return descendants;
        }

        private static void DescendantsWithDepth(IConcept con, int depth, List<Tuple<IConcept, int>> descendants)
        {
            if (depth > 20)
            {
                throw new CircularityException("Circularity in the hierarchical relations: Ontology" + con.TheOntology.OntologyID + "-- Concept:" + con.ConceptID);
            }

            if (depth != 0)
            {
                descendants.Add(new(con, depth));
            }

            foreach (IConcept p in con.Children)
            {
                DescendantsWithDepth(p, depth + 1, descendants);
            }
        }

        /// <summary>
        /// Remaps an integer number to a string using the characters on the QWERTY keyboard
        /// </summary>
        private static string Stringify(int n)
        {
            // 0 maps to code 33; a negative n, such as the -1 that IndexOf returns for a missing
            // item, gives code 32.
            if (n <= 89) //1-char nodes are 33-122 - these are all characters on the QWERTY keyboard
            {
                return ((char)(n + 33)).ToString();
            }

            // Larger values take two characters: 100 gives first 1 and rest 11, so codes 34 and
            // 44. From n = 8010 the first character passes code 122.
            int rest = n % 89; //the rest is stored in the second char
            int first = n / 89; //the quotient is stored in the first char

            return ((char)(first + 33)).ToString() + ((char)(rest + 33)).ToString();
        }

        /// <summary>
        /// Calculates the rank among the children for the given parent of the entity
        /// I.e., that list of all children for the given parent is ordered and we return the position of the entity among this list
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="parent"></param>
        /// <returns></returns>
        /// <exception cref="RENLARELException"></exception>
        private static int RankAmongChildrenOf(this IConcept entity, IConcept parent)
        {
            // The entity must list this parent among its Parents, otherwise an RENLARELException is
            // thrown.
            if (!entity.Parents.Contains(parent))
            {
                throw new RENLARELException("This function must be used with a parent");
            }

            // The rank is the 0-based position of the entity's ConceptID in the parent's Children
            // order.
            return parent.Children.Select(c => c.ConceptID).ToList().IndexOf(entity.ConceptID);
        }

        public static string HierarchyId(this IConcept entity, IEnumerable<(PostcoordinationAxis, ScaleEntity)>? pcComb = null)
        {
            // Roots are encoded by their index in RootConcepts, so the first root gives {!} (code
            // 33); pcComb is ignored for roots.
            if (entity.TheOntology.RootConcepts.Contains(entity))
            {
                int rootChildrenIndex = entity.TheOntology.RootConcepts.Select(c => c.ConceptID).ToList().IndexOf(entity.ConceptID);
                return "{" + Stringify(rootChildrenIndex)  + "}";
            }

            string hierarchyPart = "";

            // Each parent adds a block holding the entity's rank under that parent followed by the
            // parent's own id, so two parents give two blocks in Parents order. Example: the third
            // child of the first root gives {#{!}}. Parents are recursed without pcComb.
            foreach (IConcept p in entity.Parents)
            {
                hierarchyPart += "{" + Stringify(entity.RankAmongChildrenOf(p)) + HierarchyId(p) + "}";
            }

            if (pcComb != null)
            {

                if (entity is IPostcoordinatableLinearizationConcept)
                {
                    IPostcoordinatableLinearizationConcept pconcept = (IPostcoordinatableLinearizationConcept)entity;
                    // Axes are applied in AxisName order, and each one with a scale wraps the
                    // whole id built so far in a new block that starts with the scale entity's
                    // index, so the last axis by name ends up outermost; axes without a scale on
                    // the concept are skipped.
                    foreach (var pccomp in pcComb.OrderBy(pcc => pcc.Item1.AxisName))
                    {
                        PostcoordinationScale scale = pconcept.GetPostcoordinationScale(pccomp.Item1);

                        if (scale != null)
                        {
                            IPostcoordinationSupportingOntology onto = ((IPostcoordinationSupportingOntology)(pconcept.TheLinearization.TheOntology));
                            int id = scale.GetLinearizationScaleEntities(pconcept.TheLinearization.LinearizationID).IndexOf(pccomp.Item2);
                            hierarchyPart = "{" + Stringify(id) + hierarchyPart + "}";
                        }
                    }                
                }
            }

            return hierarchyPart;
        }

        /// <summary>
        /// Generates a textual representation of all the ancestors of the concept. 
        /// The default function returns the ICD-11-MMS URI
        /// The indentation is the number of '-' characters
        /// The delimitor is the string that separates an ancestor from the previous
        /// </summary>
        /// <param name="con"></param>
        /// <param name="contentFunction"></param>
        /// <param name="indent"></param>
        /// <param name="delim"></param>
        /// <param name="depth"></param>
        /// <returns></returns>
        public static string AncestorsAsText(this IConcept con, Func<IConcept,string> contentFunction = null, char indent = '-', string delim = "\r\n", int depth = 0)
        {
            // By default each ancestor is shown by its URI.
            if (contentFunction == null)
            {
                contentFunction = c => c.URI;
            }

            string indentation = new string(indent, depth);

            // A concept without parents prints the fixed label ICD at its indentation, so every
            // branch of the output ends with that line.
            if (!con.Parents.Any())
            {
                return indentation + "ICD" + delim;
            }

            string result = "";

            // Ordering by URI makes the output independent of the Parents order, and each parent
            // line is followed by that parent's ancestors one indent deeper. Example: C under root
            // P gives P's URI, the delimiter, then -ICD and the delimiter. A shared ancestor is
            // printed once per route.
            foreach (IConcept p in con.Parents.OrderBy(p => p.URI))
            {
                result += indentation + contentFunction(p) + delim + p.AncestorsAsText(contentFunction, indent, delim, depth + 1);
            }

            return result;
        }


        /// <summary>
        /// Checks if the concept is a subset of the given concept
        /// The given concept is an ancestor of the concept
        /// </summary>
        /// <param name="con"></param>
        /// <param name="con2"></param>
        /// <returns></returns>
        /// <exception cref="RENLARELException"></exception>
        public static bool IsSubsetOf(this IConcept con, IConcept con2)
        {
            // == on interfaces is reference equality, so a concept is a subset of itself only as
            // the same instance, and ancestors are matched the same way.
            if (con == con2)
            {
                return true;
            }

            // The full ancestor list is built before the search, so the depth-30
            // CircularityException can be thrown even when the match is close.
            foreach (IConcept a in con.TraverseAncestors())
            {
                if (a == con2)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool IsSupersetOf(this IConcept con, IConcept con2)
        {
            // True when con is con2 or one of con2's ancestors.
            return con2.IsSubsetOf(con);
        }


        public static bool IsLeaf(this IConcept con)
        {
            // A null Children collection counts as a leaf instead of throwing.
            if (con.Children == null || !con.Children.Any()) 
            {
                return true;
            }

            return false;
        }

    }
}
