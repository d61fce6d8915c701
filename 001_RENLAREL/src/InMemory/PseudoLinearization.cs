/*
 * Presents a base linearization as a separate linearization under a prefixed name, with wrapper
 * concepts built once at construction. The constructor wraps each root and its descendants, keyed
 * by concept id, and collects the wrapped roots. It then picks the parent-lookup mode and finally
 * asks each concept from TraversableConcepts to compute its child-split axis. Concept lookups go
 * through the wrapper map. Versions, properties, languages and names are read from the base
 * linearization, with identifiers and names prefixed by the pseudo name and an underscore.
 */
using System;
using System.Collections.Generic;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.ICD11;

namespace RENLAREL.InMemory
{
    //Pseudolinearization represents a projection of a base linearization
    public class PseudoLinearization : ILinearization
    {
        readonly ILinearization _baseLinearization;
        readonly string _pseudoName = "Pseudo";
        readonly string _header;
        readonly string _uriTrailer;
        /// <summary>
        /// Chosen in the constructor from the pseudo-linearization type; both choices ask a concept
        /// for its pseudo parent within the base linearization.
        /// </summary>
        readonly Func<ILinearizableConcept, ILinearizableConcept?> _parentFunction;
        /// <summary>
        /// Maps a concept id to its single wrapper; the first wrapper made for an id wins, so a
        /// concept reached from several roots is wrapped once.
        /// </summary>
        public Dictionary<string, PseudoLinearizationConcept> _psudoLinearizationConcepts = new Dictionary<string, PseudoLinearizationConcept>();
        public List<PseudoLinearizationConcept> _rootConcepts = new List<PseudoLinearizationConcept>();

        public ILinearization BaseLinearization
        {
            get
            {
                return _baseLinearization;
            }
        }
        public string UriTrailer
        {
            get
            {
                return _uriTrailer;
            }
        }
        public Func<ILinearizableConcept,
            ILinearizableConcept?> ParentFunction
        {
            get
            {
                return _parentFunction;
            }
        }

        /// <summary>
        /// Explicit interface implementation: the assigner is reachable only through ILinearization
        /// and starts as null here.
        /// </summary>
        ILinearizationCodeAssigner ILinearization.CodeAssigner { get; set; }

        public PseudoLinearization(ILinearization baseLinearization, string psudoName, PseudoLinearizationTypeEnum pseudoLinearizationType)
        {
            _baseLinearization = baseLinearization;
            _pseudoName = psudoName;
            // Example: pseudo name Pseudo over base linearization id abc gives the id Pseudo_abc
            // and the URI trailer pseudo.
            _header = _pseudoName+"_";
            _uriTrailer = _pseudoName.ToLower();
            foreach (ILinearizationConcept rootConcept in _baseLinearization.RootConcepts)
            {
                // A wrapper is built for every root even when its id is already mapped; in that
                // case it is discarded.
                PseudoLinearizationConcept pc = new PseudoLinearizationConcept(this, rootConcept.TheConcept);
                if (!_psudoLinearizationConcepts.ContainsKey(rootConcept.ConceptID))
                {
                    _psudoLinearizationConcepts.Add(rootConcept.ConceptID, pc);
                }

                // Descendants shared by several roots, or already seen, keep their first wrapper.
                foreach (ILinearizableConcept child in rootConcept.TheConcept.TraverseDescendants())
                {
                    if (!_psudoLinearizationConcepts.ContainsKey(child.ConceptID))
                    {
                        PseudoLinearizationConcept childc = new PseudoLinearizationConcept(this, child);
                        _psudoLinearizationConcepts.Add(child.ConceptID, childc);
                    }
                }
            }

            foreach (var rootConcept in _baseLinearization.RootConcepts)
            {
                // Roots are fetched back from the map so the root list holds the same wrapper
                // objects as AllConcepts; the cast relies on every map entry being a
                // PseudoLinearizationConcept.
                _rootConcepts.Add((PseudoLinearizationConcept)GetConcept(rootConcept.ConceptID));
            }

            if (pseudoLinearizationType == PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents)
            {
                _parentFunction = this.PseudoLinearizationParentBaseOnDeclaredLinParent;
            }
            else if (pseudoLinearizationType == PseudoLinearizationTypeEnum.BasedOnFoundationParents)
            {
                _parentFunction = this.PseudoLinearizationParentBaseOnFoundationParents;
            }

            // Runs last, once the map, the root list and the parent function are all set.
            foreach (ILinearizationConcept pc in this.TraversableConcepts())
            {
                pc.ComputeAxisOfChildrenSplit();
            }
        }

        private ILinearizableConcept? PseudoLinearizationParentBaseOnDeclaredLinParent(ILinearizableConcept con)
        {
            // Passes the base linearization id, not the pseudo id, so parents are resolved against
            // the base structure.
            return con.PseudoLinearizationParent(_baseLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents);
        }
        private ILinearizableConcept? PseudoLinearizationParentBaseOnFoundationParents(ILinearizableConcept con)
        {
            return con.PseudoLinearizationParent(_baseLinearization.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents);
        }

        public string LinearizationID
        {
            get
            {
                return _header + _baseLinearization.LinearizationID;
            }
        }

        public string GetLocalizedLinearizationName(Language lang)
        {
            // Display names get the same prefix as the id, for example Pseudo_ before the base
            // name in each language.
            return _header + _baseLinearization.GetLocalizedLinearizationName(lang);
        }

        public void SetLocalizedLinearizationName(Language lang, string name)
        {
            throw new NotImplementedException();
        }

        public ILinearizableOntology TheOntology
        {
            get
            {
                return _baseLinearization.TheOntology;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ILinearizationConcept GetLinearizationConcept(string conceptID)
        {
            // Unknown ids give null here and also through GetConcept.
            if (_psudoLinearizationConcepts.ContainsKey(conceptID))
                return  _psudoLinearizationConcepts[conceptID];

            return null;
        }

        public IEnumerable<IConcept> RootConcepts
        {
            get { return _rootConcepts; }
        }

        public IEnumerable<IConcept> AllConcepts
        {
            // A live view of the map values, not a copy.
            get { return _psudoLinearizationConcepts.Values; }
        }

        public IConcept GetConcept(string conceptID)
        {
            return GetLinearizationConcept(conceptID);
        }

        public GetAllIndexTermsDelegate IndexPropertyValues
        {
            get { return _baseLinearization.IndexPropertyValues; }
            set { throw new NotImplementedException(); }
        }

        public string MinorVersion
        {
            get { return _baseLinearization.MinorVersion; }
        }

        public IEnumerable<IProperty> Properties
        {
            get { return _baseLinearization.Properties; }
        }

        public IEnumerable<Language> SupportedLanguages
        {
            get { return _baseLinearization.SupportedLanguages; }
        }

        public string OntologyID
        {
            get { return _header + _baseLinearization.OntologyID; }
        }

        public string GetLocalizedShortName(Language lang)
        {
            return _header + _baseLinearization.GetLocalizedShortName(lang);
        }

        public string GetLocalizedLongName(Language lang)
        {
            return _header + _baseLinearization.GetLocalizedLongName(lang);
        }

        public string GetLocalizedDescription(Language lang)
        {
            return _header + _baseLinearization.GetLocalizedDescription(lang);
        }

        public DateTime Date
        {
            get { return _baseLinearization.Date; }
            set { throw new NotImplementedException(); }
        }

        public int VersionNumber
        {
            get { return _baseLinearization.VersionNumber; }
            set { throw new NotImplementedException(); }
        }

        public string MajorVersion
        {
            get { return _baseLinearization.MajorVersion; }
        }

        public IProperty TitleProperty
        {
            get { return _baseLinearization.TitleProperty; }
        }

        public IProperty SynonymProperty
        {
            get { return _baseLinearization.SynonymProperty; }
        }

        public string URI
        {
            // Built from the ontology URI, so with trailer pseudo it ends in /pseudo; the base
            // linearization's own URI is not used.
            get { return _baseLinearization.TheOntology.URI + "/" + _uriTrailer; }
        }

        public string UriPart
        {
            // Left unprefixed, unlike the identifiers above.
            get { return _baseLinearization.TheOntology.UriPart; }
        }

        public string URIWithoutMinorVersion
        {
            get { return Constants.URIHeader + "/" + URIPartWithoutMinorVersion; }
        }

        public string URIPartWithoutMinorVersion
        {
            // Example: major version M and id Pseudo_abc give release/M/pseudo_abc.
            get { return "release/" + MajorVersion + "/" + LinearizationID.ToLower(); }
        }

        public IEnumerable<Language> PrereleaseLanguages
        {
            get { return _baseLinearization.PrereleaseLanguages; }
        }

        public ILinearizationConcept? GetLinearizationConceptByCode(string code)
        {
            throw new NotImplementedException();
        }

        public ILinearizationConcept? GetLinearizationConceptByLinUri(string linUri)
        {
            throw new NotImplementedException();
        }

        public ILinearizationConcept? GetLinearizationConceptByVersionlessLinUri(string linUri)
        {
            throw new NotImplementedException();
        }
    }
}
