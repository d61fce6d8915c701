/*
 * Holds one linearization as a view over an in-memory ontology. Each included foundation concept
 * is wrapped once in an InMemoryLinearizationConcept and cached in _linearizationConcepts by
 * concept id, and a second map finds these wrappers by code. Root and full concept lists are built
 * lazily from the ontology. Initialize must run after CodeAssigner is set: it wires parents, sorts
 * children, generates residuals, links top-level categories, assigns codes and fills the code map.
 * Protobuf hooks copy the dictionary into _allConcepts before saving and rebuild the dictionary
 * and code map from that list after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.ICD11;
namespace RENLAREL.InMemory
{
    /// <summary>
    /// The numbers in the ProtoMember attributes identify each field in saved data. Unmarked
    /// fields, such as the two lookup dictionaries and the index property, are not written. They
    /// are rebuilt in OnDeSerialized or on demand.
    /// </summary>
    [ProtoContract]
    [Serializable]
    public class InMemoryLinearization : ILinearization
    {
        /// <summary>
        /// This is the serialized copy of the concept set. AllConcepts returns it once it is set,
        /// and OnDeSerialized rebuilds _linearizationConcepts from it.
        /// </summary>
        [ProtoMember(3,AsReference =true)]
        private List<InMemoryLinearizationConcept> _allConcepts;
        /// <summary>
        /// Ids of the top-level concepts. When this is null, RootConcepts fills it on first
        /// enumeration.
        /// </summary>
        [ProtoMember(4)]
        public List<string>? _rootConceptIds;
        
        [ProtoMember(5, AsReference = true)]
        private InMemoryOntology _theOntology;
        /// <summary>
        /// This is not serialized, so it is computed again from MajorVersion and LinearizationID
        /// after loading.
        /// </summary>
        private string _uriPartWithoutMinorVersion;

        [ProtoMember(7)]
        private readonly Dictionary<string, string> _localizedlinearizationNames = new Dictionary<string, string>();

        [ProtoMember(8)]
        private readonly Dictionary<string, string> _localizedDescriptions = new Dictionary<string, string>();

        [ProtoMember(9)]
        private String _uriPart ;
        [ProtoMember(10)]
        private string _linearizationId;

        [ProtoMember(11)]
        private bool _hiearchyInitialized;
        [ProtoMember(12)]
        private bool _initialized;

        [ProtoMember(13)]
        private string? _minorVersion;
        
        [ProtoMember(14)]
        private HashSet<string>? _supportedLanguagesInLinearization;

        [ProtoMember(15)]
        private readonly HashSet<string> _prereleaseLanguages = new HashSet<string>();
        [NonSerialized]
        ILinearizationCodeAssigner? codeAssigner;
        /// <summary>
        /// Initialize calls GenerateAllCodes on this without a null check, so it must be assigned
        /// before Initialize runs.
        /// </summary>
        public ILinearizationCodeAssigner CodeAssigner
        {
            get
            {
                return codeAssigner;
            }
            set
            {
                codeAssigner = value;
            }
        }
        /// <summary>
        /// Codes are turned back into Language objects on each enumeration, and codes that
        /// GetLanguage cannot resolve come out as null.
        /// </summary>
        public IEnumerable<Language?> PrereleaseLanguages => _prereleaseLanguages.Select(l => Base.Language.GetLanguage(l));

        public string UriPart
        {
            get
            {
                // The value is cached on first use. For example, major version M, no minor version
                // and id "MMS" give "release/M/beta/mms". OnSerializing clears it so it picks up a
                // configured minor version.
                if (_uriPart == null)
                    this._uriPart = "release/" + MajorVersion + "/" + MinorVersion + "/" + LinearizationID.ToLower(); 
                return _uriPart;
            }
        }
        public string URIPartWithoutMinorVersion
        {
            get {
                if(_uriPartWithoutMinorVersion == null)
                    this._uriPartWithoutMinorVersion = "release/" + MajorVersion + "/" + LinearizationID.ToLower();
                return _uriPartWithoutMinorVersion;
            }
        }
        GetAllIndexTermsDelegate  _indexPropertyValues;
        public GetAllIndexTermsDelegate  IndexPropertyValues {
            get { return _indexPropertyValues; }
            set { _indexPropertyValues = value; }
        }

        
    /// <summary>
    /// The ontology is set before the linearization registers itself with it. The TheOntology
    /// setter casts to InMemoryOntology, so other ontology types fail here.
    /// </summary>
    public InMemoryLinearization(string linearizationId, string minorVersion, ILinearizableOntology theOntology)
        {
            _linearizationId = linearizationId;
            _minorVersion = minorVersion;
            
            this.TheOntology = theOntology;
            theOntology.AddLinearization(this);
        }
        public string LinearizationID { get => _linearizationId; set => _linearizationId = value; }

        /// <summary>
        /// This is the live id-to-wrapper cache. GetLinearizationConcept adds to it, and
        /// RefreshLinearization clears it.
        /// </summary>
        public Dictionary<string, InMemoryLinearizationConcept> _linearizationConcepts = new Dictionary<string, InMemoryLinearizationConcept>();
        /// <summary>
        /// Each code maps to the first concept found carrying it. Later concepts with the same code
        /// and concepts with blank codes are skipped.
        /// </summary>
        internal Dictionary<string, InMemoryLinearizationConcept> CodeToLinearizationConcept = new Dictionary<string, InMemoryLinearizationConcept>();

        [ProtoAfterDeserialization]
        void OnDeSerialized()
        {
            // Data saved under the id "Morbidity" is moved to MMS. Concepts are corrected in
            // place, and their keys are rewritten from "morbidity" to "mms" before being indexed.
            var isMorbidity = this.LinearizationID == "Morbidity";
            if (isMorbidity)
            {
                ChangeLinIdToMMS();
            }
            if (_allConcepts != null)
                foreach (var c in _allConcepts)
                {
                    var conceptIdInLin = isMorbidity ? c.ConceptID.Replace("morbidity", "mms") : c.ConceptID;
                    // Dictionary.Add throws if two saved concepts end up with the same key after
                    // the rewrite.
                    _linearizationConcepts.Add(conceptIdInLin, c);
                    if (!string.IsNullOrWhiteSpace(c.TheCode))
                        if (!CodeToLinearizationConcept.ContainsKey(c.TheCode))
                            CodeToLinearizationConcept.Add(c.TheCode, c);
                }
        }
        /// <summary>
        /// Walks TraversableConcepts, so only concepts reachable from the hierarchy enter the code
        /// map, with the first occurrence of a code winning.
        /// </summary>
        public void FillCodeToLinearizationConcept()
        {
            foreach (InMemoryLinearizationConcept c in this.TraversableConcepts())
            {
                if (!string.IsNullOrWhiteSpace(c.TheCode))
                    if (!CodeToLinearizationConcept.ContainsKey(c.TheCode))
                        CodeToLinearizationConcept.Add(c.TheCode, c);
            }
        }
        private void ChangeLinIdToMMS()
        {
            foreach (var c in this._allConcepts)
            {
                if (c != null)
                    c.CorrectMMS();
            }
        }
        [ProtoBeforeSerialization]
        void OnSerializing()
        {
            // The dictionary is the live store, and only this list is serialized, so it is
            // refreshed from the dictionary just before saving. Ids are rewritten and ignored
            // entities left out as the ontology does for its concepts.
            var onto = (InMemoryOntology)TheOntology;
            var ignored = onto.SerializerConf?.IgnoredFoundationEntities ?? new List<string>();
            // Ignored ids are checked after ReplaceIds rewrites them, but the dictionary keys
            // themselves are not rewritten. Only the values are kept.
            this._allConcepts = _linearizationConcepts.Where(c => !ignored.Contains(onto.ReplaceIds(c.Key))).Select(c => c.Value).ToList();
            this._rootConceptIds = _rootConceptIds?.Select(onto.ReplaceIds).Where(id => !ignored.Contains(id)).ToList();
            // When a serializer configuration exists, its version for this linearization replaces
            // the minor version. The cached URI part is cleared so it is rebuilt with that
            // version.
            if (((InMemoryOntology)TheOntology).SerializerConf != null)
            {
                var v = ((InMemoryOntology)(this.TheOntology)).SerializerConf.GetLinearizationVersion(LinearizationID);
                if (v != null)
                    this._minorVersion = v;
                _uriPart = null;
            }
        }
        /// <summary>
        /// Parameterless constructor used when protobuf creates the object. Fields are then filled
        /// from the stream and OnDeSerialized runs.
        /// </summary>
        public InMemoryLinearization()
        {

        }
        public bool HiearchyInitialized => _hiearchyInitialized;
        public bool Initialized => _initialized;

        public ILinearizableOntology? TheOntology { get { return _theOntology; } set { _theOntology = (InMemoryOntology)value; } }
        /// <summary>
        /// Yields every ontology property, then a single IndexTerm property. That property is
        /// created on the first enumeration and reused after that.
        /// </summary>
        public IEnumerable<IProperty> Properties

        {
            get
            {
                foreach (var p in TheOntology.Properties)
                {
                    yield return p;
                }
                if (_indexProperty == null)
                {
                    _indexProperty = new InMemoryProperty("IndexTerm", "Contains ICD Style Index Values", typeof(InMemoryTerm), PropertyCardinalities.Multiple);
                }

                yield return _indexProperty;
            }
        }
        private InMemoryProperty? _indexProperty;
        public IEnumerable<Language?> SupportedLanguages
        {
            get
            {
                // Until AddLanguage is first called, the ontology's languages are reported as they
                // are.
                if (_supportedLanguagesInLinearization == null)
                    return TheOntology.SupportedLanguages;
                return _supportedLanguagesInLinearization.Select(l => Base.Language.GetLanguage(l));
            }
        }
        public string OntologyID => TheOntology.OntologyID + "_" + LinearizationID;

        public int VersionNumber
        {
            // Version and date come from the ontology, and both setters throw.
            get => TheOntology.VersionNumber; set => throw new NotImplementedException();
        }

        public DateTime Date
        {
            get => TheOntology.Date; set => throw new NotImplementedException();
        }

        public IEnumerable<IConcept> RootConcepts
        {
            get
            {
                // Ids are built on the first enumeration. If the configuration names a root
                // concept, its included children become the roots; otherwise the ontology's
                // included roots do.
                if (_rootConceptIds== null)
                {
                    var linInfo = LinearizationConfiguration.GetLinInfoByLinId(this.LinearizationID);

                    if (linInfo != null && linInfo.rootId != null)
                    {
                        var chapter = TheOntology.GetConcept(linInfo.rootId);
                        // When the configured root is missing, nothing is yielded and the ids stay
                        // null, so the next enumeration tries again.
                        if(chapter == null)
                            yield break;
                        var rc = chapter.Children.Cast<ILinearizableConcept>();
                        var list = GetLinearizationConcepts(rc);
                        this._rootConceptIds = list.Select(r => r.ConceptID).ToList();
                    }
                    else
                    {
                        var rc = TheOntology.RootConcepts.Cast<ILinearizableConcept>();
                        var list = GetLinearizationConcepts(rc);
                        this._rootConceptIds = list.Select(r => r.ConceptID).ToList();
                    }
                }
                foreach (var c in _rootConceptIds)
                {
                    // Can yield null if an id no longer resolves to an included concept.
                    yield return GetLinearizationConcept(c);
                }
            }
        }
        public IEnumerable<IConcept> AllConcepts
        {
            get
            {
                // Before initialization the list is rebuilt on every call and not stored. Wrappers
                // still repeat because GetLinearizationConcept caches them. After _initialized is
                // set, the next build is kept.
                if (_allConcepts == null)
                {
                    var ac = TheOntology.AllConcepts.Cast<ILinearizableConcept>();
                    List<InMemoryLinearizationConcept> list = GetLinearizationConcepts(ac).Cast<InMemoryLinearizationConcept>().ToList();
                    if (_initialized)
                        _allConcepts = list;
                    return list;
                }
                else
                    return _allConcepts;
            }
        }

        public IConcept? GetConcept(string localID)
        {
            return GetLinearizationConcept(localID);
        }

        public IProperty? TitleProperty
        {
            get => TheOntology.TitleProperty;
        }

        public IProperty? SynonymProperty
        {
            get => TheOntology.SynonymProperty;
        }

        /// <summary>
        /// Drops the cached roots, wrappers and concept list so they are rebuilt from the ontology.
        /// The code map and the initialized flags are left as they are.
        /// </summary>
        public void RefreshLinearization()
        {
            this._rootConceptIds = null;
            this._linearizationConcepts.Clear();
            this._allConcepts = null;
        }

        public void SortByCode()
        {
            // Sorts each concept's children by code, visiting concepts depth-first.
            foreach (var c in this.DepthFirstTraversableConcepts())
            {
                ((InMemoryLinearizationConcept)c).SortChildrenByCode();
            }
        }
        public void Initialize(bool generateResiduals, bool sortChildren)
        {
            
            // The order matters because later steps use earlier results. Parents come first, then
            // sorting, residuals, top-level category links, axis splits, code assignment and the
            // code map.
            Serilog.Log.Information("Linearization initialization started for:" + LinearizationID);
            Serilog.Log.Information("Initializing linearization parents for:" + LinearizationID);
            // _initialized is still false here, so each AllConcepts enumeration builds a fresh
            // list from the ontology over the cached wrappers.
            foreach (var c in AllConcepts)
            {
                ((InMemoryLinearizationConcept)c).InitializeParent();
            }
            Serilog.Log.Information("Initializing linearization parents ended for:" + LinearizationID);
            Serilog.Log.Information("Sorting children for:" + LinearizationID);
            if (sortChildren)
            {
                // One collection is shared by every SortChildren call, so entries recorded for one
                // concept stay visible while later concepts are sorted.
                Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept?>?> AdditionalEntriesCollection = new Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept?>?>();
                foreach (InMemoryLinearizationConcept concept in AllConcepts)
                {
                    concept.SortChildren(AdditionalEntriesCollection);
                }
                Serilog.Log.Information("Sorting children ended for:" + LinearizationID);
            }
            this._hiearchyInitialized = true;
            Serilog.Log.Information("Setting linearization codes and generating residuals for:" + LinearizationID);
            // Declared here but only used by the second loop, which walks in traversal order.
            ILinearizationConcept? previousCategory = null;
            foreach (var concept in this.TraversableConcepts().Cast<InMemoryLinearizationConcept>())
            {
                if (generateResiduals)
                    concept.GenerateResiduals();
                
            }
            foreach (InMemoryLinearizationConcept concept in this.TraversableConcepts())
            {
                
                // Each concept gets the last depth-1 category seen before it. For example, in
                // traversal order A (depth 1 category), B (depth 2), C (depth 1 category), A gets
                // null, B gets A and C gets A.
                concept.PreviousTopLevelCategory = previousCategory; 
                if (concept.LocalDepth == 1 && concept.TheClassKind == ClassKind.Category)
                {
                    previousCategory = concept;
                }
            }
            foreach (var concept in this.TraversableConcepts())
            {
                IndexAndRelatedExtensions.ComputeAxisOfChildrenSplit((InMemoryLinearizationConcept)concept);
            }
            // Codes are assigned only after the hierarchy, residuals and splits are in place. The
            // code map is filled after that so it sees the new codes.
            this.CodeAssigner.GenerateAllCodes(this);
            FillCodeToLinearizationConcept();
            Serilog.Log.Information("Setting linearization codes and generating residuals ended for:" + LinearizationID);
            // Setting this last lets AllConcepts cache its list only from now on.
            _initialized = true;
        }

        /// <summary>
        /// Existing wrappers are returned from the cache. Otherwise the foundation concept is
        /// looked up and wrapped only if it is included in this linearization. Excluded or unknown
        /// ids return null and are not cached, so the check is repeated on each call.
        /// </summary>
        public ILinearizationConcept? GetLinearizationConcept(string conceptID)
        {
            if (_linearizationConcepts.ContainsKey(conceptID))
                return _linearizationConcepts[conceptID];
            var concept = (ILinearizableConcept?)TheOntology.GetConcept(conceptID);
            if (concept == null)
                return null;
            if (concept.IsIncludedInLinearization(LinearizationID))
            {
                var lc = new InMemoryLinearizationConcept(this, (ILinearizableConcept?)TheOntology.GetConcept(conceptID), false, false);
                _linearizationConcepts.Add(conceptID, lc);
                return lc;
            }
            return null;
        }
        /// <summary>
        /// Lazily filters to included concepts and maps each through GetLinearizationConcept, so
        /// wrappers are created as the result is enumerated.
        /// </summary>
        private IEnumerable<ILinearizationConcept?> GetLinearizationConcepts(IEnumerable<ILinearizableConcept> concepts)
        {
            return concepts.Where(rc => rc.IsIncludedInLinearization(this.LinearizationID)).Select(c => GetLinearizationConcept(c.ConceptID));
        }

        /// <summary>
        /// Only finds codes that are in the map, which is filled by Initialize,
        /// FillCodeToLinearizationConcept or loading.
        /// </summary>
        public ILinearizationConcept? GetLinearizationConceptByCode(string code)
        {
            if (CodeToLinearizationConcept.ContainsKey(code))
                return CodeToLinearizationConcept[code];
            else
                return null;
        }

        /// <summary>
        /// A missing name logs a warning and falls back to English. If English is missing too, a
        /// second warning is logged and "" is returned.
        /// </summary>
        public string? GetLocalizedLinearizationName(Language lang)
        {
            this._localizedlinearizationNames.TryGetValue(lang.LanguageCode, out string v);
            if (v != null)
                return this._localizedlinearizationNames[lang.LanguageCode];
            Serilog.Log.Warning("linearization name could not be found:" + this.OntologyID + ":" + lang.LanguageName);
            if (lang != Base.Language.EN)
                return GetLocalizedLinearizationName(Base.Language.EN);
            else
                return "";
        }
        /// <summary>
        /// Adds the name or replaces an existing one for that language code.
        /// </summary>
        public void SetLocalizedLinearizationName(Language lang, string name)
        {
            if (this._localizedlinearizationNames.Keys.Contains(lang.LanguageCode))
                this._localizedlinearizationNames[lang.LanguageCode] = name;
            else
                this._localizedlinearizationNames.Add(lang.LanguageCode, name);
        }

        /// <summary>
        /// Short and long names both return the single stored linearization name.
        /// </summary>
        public string? GetLocalizedShortName(Language lang)
        {
            return GetLocalizedLinearizationName(lang);
        }

        public string? GetLocalizedLongName(Language lang)
        {
            return GetLocalizedLinearizationName(lang);
        }

        /// <summary>
        /// Uses the same fallback as the names: the requested language, then English, then "".
        /// </summary>
        public string GetLocalizedDescription(Language lang)
        {
            this._localizedDescriptions.TryGetValue(lang.LanguageCode, out string v);
            if (v != null)
                return this._localizedDescriptions[lang.LanguageCode];
            Serilog.Log.Warning("Ontology description could not be found:" + this.OntologyID + ":" + lang.LanguageName);
            if (lang != Base.Language.EN)
                return GetLocalizedDescription(Base.Language.EN);
            else
                return "";
        }

        public void SetLocalizedDescription(Language lang, string name)
        {
            if (this._localizedDescriptions.Keys.Contains(lang.LanguageCode))
                this._localizedDescriptions[lang.LanguageCode] = name;
            else
                this._localizedDescriptions.Add(lang.LanguageCode, name);
        }

        /// <summary>
        /// The helper turns the URI into a concept id, and a URI it cannot parse gives null.
        /// </summary>
        public ILinearizationConcept? GetLinearizationConceptByLinUri(string linUri)
        {
            var conceptId = ICD11Helper.LinURIWithReleaseIdToConceptId(linUri);
            if (conceptId != null)
                return GetLinearizationConcept(conceptId);
            return null;
        }

        public ILinearizationConcept? GetLinearizationConceptByVersionlessLinUri(string linUri)
        {
            var conceptId = ICD11Helper.LinURIWithoutReleaseIdToConceptId(linUri);
            if (conceptId != null)
                return GetLinearizationConcept(conceptId);
            return null;
        }

        /// <summary>
        /// With no minor version set, "beta" is reported. Setting it does not clear an already
        /// cached _uriPart.
        /// </summary>
        public string MinorVersion { get => _minorVersion == null?"beta": _minorVersion; set
            {
                _minorVersion = value;
            }  }
        public string MajorVersion
        {
            get => TheOntology.MajorVersion;
        }

        /// <summary>
        /// Builds the URI as the shared header, a slash, then UriPart, so it uses the cached URI
        /// part.
        /// </summary>
        public string URI { get => Constants.URIHeader + "/" + UriPart; }
        public string URIWithoutMinorVersion { get => Constants.URIHeader + "/" + URIPartWithoutMinorVersion; }

        /// <summary>
        /// Only languages the ontology supports are accepted. The first one creates the set, and
        /// from then on SupportedLanguages reports only the languages added here.
        /// </summary>
        public void AddLanguage(Language language)
        {
            if (TheOntology.SupportedLanguages.Contains(language))
            {
                if (_supportedLanguagesInLinearization == null)
                    _supportedLanguagesInLinearization = new HashSet<string>();
                _supportedLanguagesInLinearization.Add(language.LanguageCode);
            }
            else
                throw new RENLARELException("Linearization cannot have a language not supported in the Foundation");
        }

        /// <summary>
        /// The check uses SupportedLanguages, which is the ontology's list until AddLanguage has
        /// been called.
        /// </summary>
        public void AddPrereleaseLanguage(Language language)
        {
            if (SupportedLanguages.Contains(language))
            {
                _prereleaseLanguages.Add(language.LanguageCode);
            }
            else
                throw new RENLARELException("prerelease languages should be in the SupportedLanguages");
        }
    }
}
