/*
 * Wraps one ontology concept inside a SpecialView, optionally paired with its linearization
 * concept, and exposes it through IConcept so the view can be browsed like an ontology. Children
 * and Parents take the wrapped concept's links and resolve each ID through the view, dropping
 * anything the view did not keep, so they return the view's own wrappers. Terms, synonyms, URI and
 * update date come from the ontology concept. Property values and the code come from the
 * linearization concept when one is present.
 */
using RENLAREL.Base;
using RENLAREL.Contributions;
using RENLAREL.LinearizationsNS;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.SpecialViewNS
{
    public class SpecialViewConcept : IConcept
    {
        private readonly IConcept _theConcept;
        public IConcept TheConcept { get { return _theConcept; } }

        private readonly string _conceptId;

        private readonly ILinearizationConcept _theLinearizationConcept;
        public ILinearizationConcept TheLinearizationConcept { get { return _theLinearizationConcept; } }

        public bool IsResidual { get; set; }

        private readonly SpecialView _theSpecialView;
        private SpecialView TheSpecialView { get => _theSpecialView; }

        public SpecialViewConcept(SpecialView specialView, IConcept ontologyConcept, ILinearizationConcept linConcept, bool isResidual)
        {
            _theConcept = ontologyConcept;
            _theSpecialView = specialView;
            _theLinearizationConcept = linConcept;
            IsResidual = isResidual;
            // The ID is copied from the ontology concept at construction, so ontologyConcept must
            // not be null.
            _conceptId = ontologyConcept.ConceptID;
        }


        public IEnumerable<IConcept> Children
        {
            get
            {
                foreach (var c in TheConcept.Children)
                {
                    // Each ontology child is swapped for the view's wrapper with the same ID.
                    // Children that were pruned or lie outside the view give null and are skipped.
                    var c2 = TheOntology.GetConcept(c.ConceptID);
                    if (c2 != null) yield return c2;
                }

                // The cast holds because TheOntology returns the owning SpecialView. Residuals
                // come after the regular children, and only if the view added them during
                // Initialize.
                if (((SpecialView)TheOntology).TheSpecialViewDefinition.IncludeResiduals)
                {
                    if (TheLinearizationConcept != null)
                    {
                        if (TheLinearizationConcept.ResidualOther != null)
                        {
                            var resO = TheOntology.GetConcept(TheLinearizationConcept.ResidualOther.ConceptID);

                            if (resO != null) yield return resO;
                        }

                        if (TheLinearizationConcept.ResidualUnspecified != null)
                        {
                            var resU = TheOntology.GetConcept(TheLinearizationConcept.ResidualUnspecified.ConceptID);

                            if (resU != null) yield return resU;
                        }
                    }
                }
            }
        }

        public string ConceptID => _conceptId;


        /// <summary>
        /// The concept ID is prefixed with the view ID, so the same concept gets distinct IDs in
        /// different views; for example, view "sv1" and concept "123" give "sv1:123".
        /// </summary>
        public string ContributableId => TheSpecialView.TheSpecialViewDefinition.SpecialViewId + ":" + this.ConceptID;

        /// <summary>
        /// This runs a linear search of the view's root list on every call, which Parents also
        /// triggers.
        /// </summary>
        public bool IsRootConcept => TheSpecialView.RootConcepts.Contains(this);

        public System.DateTime LastUpdateDate { get =>  _theConcept.LastUpdateDate; }

        public IEnumerable<IConcept> Parents
        {
           get
            {
                if (this.IsRootConcept)
                {
                    // Roots report no parents, so upward navigation stops at the view's top level.
                    yield break;
                }
                else if (this.IsResidual)
                {
                    // A residual's parent is the linearization concept's parent, resolved through
                    // the view. SpecialView builds residual wrappers only from non-null
                    // linearization residuals, so TheLinearizationConcept is set for them.
                    var p = TheOntology.GetConcept(this.TheLinearizationConcept.Parent.ConceptID);
                    if (p != null) yield return p;
                }
                else
                {
                    // All other concepts take those ontology parents that the view kept.
                    foreach (var c in TheConcept.Parents)
                    {
                        var c2 = TheOntology.GetConcept(c.ConceptID);

                        if (c2 != null) yield return c2;
                    }
                }
              }
        }

        public bool RetiredOrObsolete => TheConcept.RetiredOrObsolete;


        public IOntology TheOntology => this.TheSpecialView;

        public string URI { get => _theConcept.URI; }
        public string UriPart { get => _theConcept.UriPart; }


        public IEnumerable<IPropertyValue> GetAllPropertyValues()
        {
            return TheConcept.GetAllPropertyValues();
        }

        public string GetPreferredTerm(Language lang)
        {
            return TheConcept.GetPreferredTerm(lang);
        }

        public string GetPreferredTerm(Language lang, GetPropertyValuesDelegate pvDelegate)
        {
            return TheConcept.GetPreferredTerm(lang, pvDelegate);
        }
        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID)
        {
            return this.GetPropertyValues(propertyID, null);
        }

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang)
        {
            return this.GetPropertyValues(propertyID, lang, null);
        }

        public IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang, GetPropertyValuesDelegate pvDelegate)
        {
           // The linearization concept's values take precedence over the ontology concept's. The
           // two shorter overloads forward here with a null language and delegate.
           if (TheLinearizationConcept != null) return TheLinearizationConcept.GetPropertyValues(propertyID, lang, pvDelegate);

            return TheConcept.GetPropertyValues(propertyID, lang, pvDelegate);
        }

        public IEnumerable<string> GetSynonyms(Language lang)
        {
            return TheConcept.GetSynonyms(lang);
        }

        public string TheCode { get
            {
                if (TheLinearizationConcept != null) return TheLinearizationConcept.TheCode;

                // Unlinearized concepts get an empty code rather than null.
                return "";
            }
        }
    }
}
