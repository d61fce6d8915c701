/*
 * Walks and compares ontologies. DiffFrom sorts the concept IDs of two ontologies into removed,
 * added and shared sets, and reports each group through callbacks in a fixed order. The traversal
 * methods walk lazily from the root concepts down through Children. Two of them skip retired or
 * obsolete concepts and yield each concept once, one in pre-order and one with children before
 * parents, while the non-distinct walk yields every concept-parent pair. GetAllPropertyValues
 * builds on the pre-order walk to collect the values of every property, filtering
 * language-dependent ones by the requested language.
 */
using RENLAREL.LinearizationsNS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.Base
{
    public static class OntologyExtensions
    {
        /// <summary>
        /// Returns the property with a given ID
        /// </summary>
        /// <param name="ont"></param>
        /// <param name="propertyID"></param>
        /// <returns></returns>
        public static IProperty GetProperty(this IOntology ont, string propertyID)
        {
            // SingleOrDefault gives null when no property has the ID, and throws
            // InvalidOperationException if several share it.
            return ont.Properties.Where(r => r.PropertyID == propertyID).SingleOrDefault();
        }

        /// <summary>
        /// calculates the diff between to ontologies
        /// </summary>
        /// <param name="ont1"></param>
        /// <param name="ont2"></param>
        /// <param name="deletedConcept"></param>
        /// <param name="afterDeletes"></param>
        /// <param name="addedConcept"></param>
        /// <param name="afterAdditions"></param>
        /// <param name="modifiedConcept"></param>
        /// <param name="afterModifications"></param>
        public static void DiffFrom(this IOntology ont1, IOntology ont2, ProcessConceptDelegate deletedConcept, Action afterDeletes, ProcessConceptDelegate addedConcept, Action afterAdditions, ProcessConceptDelegate modifiedConcept, Action afterModifications)
        {
            List<String> ont1List = ont1.AllConcepts.Select(c => c.ConceptID).ToList();
            List<String> ont2List = ont2.AllConcepts.Select(c => c.ConceptID).ToList();
            // Except and Intersect use set semantics, so each ID appears at most once per list
            // even if an ontology lists it twice. IDs only in ont1 count as deleted; IDs only in
            // ont2 count as added.
            List<string> lA = ont1List.Except(ont2List).ToList();
            List<string> lB = ont2List.Except(ont1List).ToList();
            List<string> lInCommon = ont1List.Intersect(ont2List).ToList();

            // Callbacks run in this order: each deletion, then afterDeletes; each addition, then
            // afterAdditions; each modification, then afterModifications. All six delegates are
            // invoked unconditionally, so none may be null, and the after-callbacks fire even when
            // their group is empty.
            foreach (string l in lA)
            {
                // Deleted concepts are looked up in ont1 because ont2 lacks them; added concepts
                // come from ont2.
                deletedConcept(ont1.GetConcept(l));
            }
            afterDeletes();

            foreach (string l in lB)
            {
                addedConcept(ont2.GetConcept(l));
            }
            afterAdditions();

            foreach (string l in lInCommon)
            {
                var e1 = ont1.GetConcept(l);
                var e2 = ont2.GetConcept(l);
                if (!e1.IsEquivalent(e2))
                {
                    // Only the ont1 version of a changed concept is passed on, and whether it
                    // changed is decided entirely by IsEquivalent.
                    modifiedConcept(e1);
                }
            }
            afterModifications();
        }

        /// <summary>
        /// Pre-order walk: each concept is yielded before its descendants. For root R with children
        /// A (which has child A1) and B, the order is R, A, A1, B. A retired or obsolete concept is
        /// skipped with its whole subtree, unless its descendants are reachable through another
        /// parent that isn't retired.
        /// </summary>
        public static IEnumerable<IConcept> TraversableConcepts(this IOntology ont1)
        {
            HashSet<IConcept> exists = new HashSet<IConcept>();
            foreach (var c in ont1.RootConcepts)
            {
                if (c.RetiredOrObsolete == true)
                {
                    continue;
                }
                if (!exists.Contains(c))
                {
                    exists.Add(c);
                    yield return c;
                }
                foreach (var d in TraverseRecursive(c, exists))
                {
                    // The set is filled here, not in TraverseRecursive. Because enumeration is
                    // lazy, each yielded concept is recorded before the inner iterator resumes, so
                    // the later checks already see it. A concept with several parents therefore
                    // appears once, at its first position.
                    exists.Add(d);
                    yield return d;
                }
            }
        }

        /// <summary>
        /// Descends into every child that isn't retired, even one already yielded. A shared subtree
        /// is walked again, and the exists checks filter out its nodes.
        /// </summary>
        static IEnumerable<IConcept> TraverseRecursive(IConcept c, HashSet<IConcept> exists)
        {
            foreach (var d in c.Children)
            {
                if (d.RetiredOrObsolete == true)
                {
                    continue;
                }
                if (!exists.Contains(d))
                {
                    yield return d;
                }
                foreach (var e in TraverseRecursive(d, exists))
                {
                    if (!exists.Contains(e))
                    {
                        yield return e;
                    }
                }
            }
        }

        /// <summary>
        /// Post-order walk: descendants come before their parent. For root R with children A (which
        /// has child A1) and B, the order is A1, A, B, R. Retirement and duplicate handling match
        /// TraversableConcepts.
        /// </summary>
        public static IEnumerable<IConcept> DepthFirstTraversableConcepts(this IOntology ont1)
        {
            HashSet<IConcept> exists = new HashSet<IConcept>();
            foreach (var c in ont1.RootConcepts)
            {
                if (c.RetiredOrObsolete == true)
                {
                    continue;
                }
                foreach (var d in DepthFirstTraverseRecursive(c, exists))
                {
                    exists.Add(d);
                    yield return d;
                }
                if (!exists.Contains(c))
                {
                    exists.Add(c);
                    yield return c;
                }
            }
        }

        static IEnumerable<IConcept> DepthFirstTraverseRecursive(IConcept c, HashSet<IConcept> exists)
        {
            foreach (var d in c.Children)
            {
                if (d.RetiredOrObsolete == true)
                {
                    continue;
                }
                foreach (var e in DepthFirstTraverseRecursive(d, exists))
                {
                    if (!exists.Contains(e))
                    {
                        yield return e;
                    }
                }
                if (!exists.Contains(d))
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// Yields every (concept, parent) pair from the roots down, with roots paired with null.
        /// There is no retirement filter and no deduplication: a concept with two parents appears
        /// twice, once per parent, and so do its descendants.
        /// </summary>
        public static IEnumerable<Tuple<IConcept, IConcept>> TraversableConceptsNonDistinct(this IOntology ont1)
        {
            foreach (var c in ont1.RootConcepts)
            {
                yield return new Tuple<IConcept, IConcept>(c, null);
                foreach (var d in TraverseRecursiveNonDistinct(c))
                {
                    yield return d;
                }
            }
        }

        static IEnumerable<Tuple<IConcept, IConcept>> TraverseRecursiveNonDistinct(IConcept c)
        {
            foreach (var d in c.Children)
            {
                yield return new Tuple<IConcept, IConcept>(d, c);
                foreach (var e in TraverseRecursiveNonDistinct(d))
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Term-typed properties are the only ones GetAllPropertyValues filters by language.
        /// </summary>
        public static IEnumerable<IProperty> LanguageSpecificProperties(this IOntology ont)
        {
            return ont.Properties.Where(p => p.GetPropertTypeEnum() == PropertyTypeEnum.Term);
        }

        /// <summary>
        /// Yields values concept by concept in TraversableConcepts order, and within each concept
        /// in Properties order. A property whose type is none of the three kinds makes
        /// GetPropertTypeEnum throw, which ends the enumeration at that point.
        /// </summary>
        public static IEnumerable<IPropertyValue> GetAllPropertyValues(this IOntology ont, Language lang)
        {
            foreach (IConcept c in ont.TraversableConcepts())
            {
                foreach (IProperty p in ont.Properties)
                {
                    IEnumerable<IPropertyValue> pes = Enumerable.Empty<IPropertyValue>();

                    if (p.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                    {
                        pes = c.GetPropertyValues(p.PropertyID);
                    }
                    else if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                    {
                        // Only Term values take the language; string and concept values are
                        // returned whatever language is asked for.
                        pes = c.GetPropertyValues(p.PropertyID, lang);
                    }
                    else if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                    {
                        pes = c.GetPropertyValues(p.PropertyID);
                    }

                    foreach (IPropertyValue pv in pes)
                    {
                        yield return pv;
                    }
                }
            }
        }
    }
}
