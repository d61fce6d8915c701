/*
 * Builds a filtered, read-only ontology view of the subtree under one entry-point concept of a
 * hosting linearization's ontology. Each kept concept is wrapped in a SpecialViewConcept that
 * pairs it with its linearization concept, if it has one. All construction happens in Initialize,
 * run from the constructor: it collects descendants, optionally prunes branches that hold no
 * linearized concept, then optionally adds residual concepts. The resulting dictionary is the
 * view's whole concept set, and GetConcept, AllConcepts and each wrapper's Children and Parents
 * resolve through it. Version, language and property members read through to the hosting
 * linearization.
 */
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using System;
using System.Collections.Generic;
using System.Linq;


namespace RENLAREL.SpecialViewNS
{
    /// <summary>
    /// a special view ontology
    /// </summary>
    public class SpecialView : IOntology
    {
        private readonly ILinearization _hostingLinearization;
        public SpecialViewDefinition TheSpecialViewDefinition { get; set; } 

        public IConcept RootInOntology { get; set; }


        public ILinearization HostingLinearization
        {
            get { return _hostingLinearization; }
        }


        /// <summary>
        /// Keyed by ConceptID, this holds every concept of the view, residuals included, and is
        /// filled only during Initialize.
        /// </summary>
        private readonly Dictionary<string, SpecialViewConcept> _allconceptsDict = new Dictionary<string, SpecialViewConcept>();
        /// <summary>
        /// Holds the direct children of the entry point that survived filtering; residuals are
        /// never added here.
        /// </summary>
        public List<SpecialViewConcept> _rootConcepts = new List<SpecialViewConcept>();

        /// <summary>
        /// The whole view is built at once here, and a RENLARELException is thrown if the entry
        /// point ID is not found in the host ontology.
        /// </summary>
        public SpecialView(ILinearization hostingLinearization, SpecialViewDefinition specialViewDefinition)
        {
            this._hostingLinearization = hostingLinearization;
            this.TheSpecialViewDefinition = specialViewDefinition;
            Initialize();
        }


        private void Initialize()
        {
            RootInOntology = HostingLinearization.TheOntology.GetConcept(TheSpecialViewDefinition.EntryPointId);

            if (RootInOntology == null)
            {
                throw new RENLARELException("Special View " + TheSpecialViewDefinition.SpecialViewId + " could not be generated as couldn't find the entrypoint id in the hosting ontology");
            }

            var rootLinild = (ILinearizationConcept)HostingLinearization.GetConcept(TheSpecialViewDefinition.EntryPointId);


            foreach (IConcept odescendant in RootInOntology.TraverseDescendants())
            {
                ILinearizationConcept dlin = (ILinearizationConcept)HostingLinearization.GetConcept(odescendant.ConceptID);

                // This check keeps only the first wrapper when a concept is reached through more
                // than one parent.
                if (!_allconceptsDict.ContainsKey(odescendant.ConceptID))
                {

                    // With pruning on, this first pass keeps a concept only if it has ontology
                    // children or a linearization concept. Unlinearized leaves are dropped here,
                    // and inner nodes are reconsidered in the next pass.
                    if ((!TheSpecialViewDefinition.RemoveNonLinearizationLeaves || odescendant.Children.Any() || dlin != null))
                    {
                        var descendant = new SpecialViewConcept(this, odescendant, dlin, false);

                        _allconceptsDict.Add(descendant.ConceptID, descendant);

                        // A kept concept counts as a root when it is a direct ontology child of
                        // the entry point.
                        if (RootInOntology.Children.Contains(odescendant)) _rootConcepts.Add(descendant);
                    }
                }
            }

            if (TheSpecialViewDefinition.RemoveNonLinearizationLeaves)
            {
                // Keys are gathered first and removed afterwards because the dictionary is still
                // being enumerated.
                List<string> todelete = new List<string>();

                foreach (var ok in _allconceptsDict.Where(cc => cc.Value.TheLinearizationConcept == null))
                {
                    // DescendantsDistinct follows the view's Children, so it only sees concepts
                    // still in the dictionary. Example: unlinearized A's only child is B, an
                    // unlinearized node whose own children were all dropped as leaves. B has no
                    // linearized descendant, and A's only descendant is B, so both are removed.
                    var hasChildrenLinearized = ok.Value.DescendantsDistinct().Cast<SpecialViewConcept>().Where(c => c.TheLinearizationConcept != null).Any();

                    if (!hasChildrenLinearized)
                    {
                        todelete.Add(ok.Key);
                    }

                }

                foreach (string td in todelete)
                {
                    _allconceptsDict.Remove(td);
                    // Removed concepts are also taken out of the root list, so RootConcepts never
                    // lists a concept that GetConcept cannot find.
                    _rootConcepts.RemoveAll(r => r.ConceptID == td);
                }
            }

            if (TheSpecialViewDefinition.IncludeResiduals)
            {
                foreach (SpecialViewConcept c in this.TraversableConcepts()) //all concepts in sv are included, filter them to avoid residual of residuals
                {
                    // Residuals are added only for linearized concepts that have children in the
                    // view.
                    if (c.TheLinearizationConcept != null)
                    {
                        if (c.Children.Any())
                        {
                            if (c.TheLinearizationConcept.ResidualOther != null)
                            {
                                // The residual's ontology concept comes from the host ontology,
                                // because residuals are not among the descendants collected above.
                                // The wrapper is flagged as residual so its Parents come from the
                                // linearization.
                                var resoIld = HostingLinearization.TheOntology.GetConcept(c.TheLinearizationConcept.ResidualOther.ConceptID);
                                var resoSvc = new SpecialViewConcept(this, resoIld, c.TheLinearizationConcept.ResidualOther, true);
                                _allconceptsDict.Add(resoSvc.ConceptID, resoSvc);
                            }

                            if (c.TheLinearizationConcept.ResidualUnspecified != null)
                            {
                                var resuIld = HostingLinearization.TheOntology.GetConcept(c.TheLinearizationConcept.ResidualUnspecified.ConceptID);
                                var resuSvc = new SpecialViewConcept(this, resuIld, c.TheLinearizationConcept.ResidualUnspecified, true);
                                _allconceptsDict.Add(resuSvc.ConceptID, resuSvc);
                            }
                        }
                    }
                }
               
            }

        }


        public IEnumerable<IConcept> AllConcepts
        {
            get { return _allconceptsDict.Values; }
        }


        public DateTime Date { get => HostingLinearization.Date; set => throw new NotImplementedException(); }
        public string MajorVersion { get => HostingLinearization.MajorVersion; }
        /// <summary>
        /// Identity strings get the special view ID appended; for example, host OntologyID "X" and
        /// view "sv1" give "X_sv1".
        /// </summary>
        public string OntologyID { get => HostingLinearization.OntologyID + "_" + TheSpecialViewDefinition.SpecialViewId; }

        /// <summary>
        /// Concept-typed properties of the host are left out, and all other properties pass
        /// through.
        /// </summary>
        public IEnumerable<IProperty> Properties { get => HostingLinearization.Properties.Where(p => !(p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)); }

        public IEnumerable<IConcept> RootConcepts { get => _rootConcepts; }
        public IEnumerable<Language> SupportedLanguages { get => HostingLinearization.SupportedLanguages; }

        public IProperty SynonymProperty { get => HostingLinearization.SynonymProperty; }
        public IProperty TitleProperty { get => HostingLinearization.TitleProperty; }
        public string URI { get => HostingLinearization.URI + "_" + TheSpecialViewDefinition.SpecialViewId; }
        public string UriPart { get => throw new NotImplementedException(); }
        public int VersionNumber { get => HostingLinearization.VersionNumber; set => throw new NotImplementedException(); }
        public bool IndexingCompleted { get; set; }

        /// <summary>
        /// Returns null for any ID the view did not keep, which is how SpecialViewConcept drops
        /// children and parents outside the view.
        /// </summary>
        public IConcept GetConcept(string localID)
        {
            if (_allconceptsDict.ContainsKey(localID))
            {
                return _allconceptsDict[localID];
            }

            return null;
        }

        public string GetLocalizedDescription(Language lang)
        {
            // The result is the host name plus the view name; if GetSpecialViewName returns null,
            // the result ends with a trailing space.
            return HostingLinearization.GetLocalizedDescription(lang) + " " + GetSpecialViewName(lang);
        }

        public string GetLocalizedLongName(Language lang)
        {
            return HostingLinearization.GetLocalizedLongName(lang) + " " + GetSpecialViewName(lang);
        }

        public string GetLocalizedShortName(Language lang)
        {
            return HostingLinearization.GetLocalizedShortName(lang) + " " + GetSpecialViewName(lang);
        }

        public string GetSpecialViewName(Language lang)
        {
            // Falls back to the entry point's English preferred term when the requested language
            // has none, and may still return null.
            var name = RootInOntology.GetPreferredTerm(lang);
            if (name == null && lang != Language.EN) name = RootInOntology.GetPreferredTerm(Language.EN);
            return name;
        }
    }
}
