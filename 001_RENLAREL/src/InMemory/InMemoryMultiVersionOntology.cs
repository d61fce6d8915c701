using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.Versioning;

namespace RENLAREL.InMemory
{
    /// <summary>
    /// This class representas a multi-versioned ontology e.g., a
    /// collections of versions the same ontology, e.g. the ICD10-2010,
    /// the ICD10-2013, with the same URI identifyer
    /// </summary>
    public class InMemoryMultiVersionOntology : IMultiVersionOntology
    {
        private readonly Dictionary<string, IOntology> _versionedOntologies = new Dictionary<string, IOntology>();
        private readonly Dictionary<Language, string> _localizedTitles = new Dictionary<Language, string>();
        private string _latestVersion;
        private readonly string _majorVersion;
        private readonly string _linearizationName;
        
        /// <summary>
        /// Adds the ontology to the map with the specified version.
        /// </summary>
        /// <param name="version">Version.</param>
        /// <param name="ont">ont.</param>
        public void AddOntology(string version, IOntology ont)
        {
            // Adding an existing version replaces the earlier ontology instead of throwing.
            if (_versionedOntologies.ContainsKey(version))
                _versionedOntologies[version] = ont;
            else
                _versionedOntologies.Add(version, ont);
        }

        /// <summary>
        /// Marks the given version as the latest one. The version must
        /// already be registered in the multiversioned ontology.
        /// </summary>
        public void SetLatestVersion(string latest)
        {
            // Rejects unknown versions so LatestOntology can resolve the stored key later.
            if (_versionedOntologies.ContainsKey(latest))
                _latestVersion = latest;
            else
                throw new RENLAREL.Base.RENLARELException("Latest version should be in the list of ontologies");
        }

        /// <summary>
        /// A multiverion concept provides access to a 
        /// given concept in all the versions registered
        /// in the multiversioned ontology
        /// </summary>
        /// <returns>The multi version concept.</returns>
        public IMultiVersionConcept GetMultiVersionConcept(string conceptId)
        {
            // ensure that the concept lives in at least one version
            if (Versions.Where(v => v.GetConcept(conceptId) != null).Any())
                return new InMemoryMultiVersionConcept(this, conceptId);
            return null;
        }

        /// <summary>
        /// Gets the latest version of the ontology
        /// </summary>
        /// <value>The latest.</value>
        public IOntology LatestOntology
        {
            get
            {
                // Null until SetLatestVersion succeeds.
                if (_latestVersion != null && _versionedOntologies.ContainsKey(_latestVersion)) return _versionedOntologies[_latestVersion];
                return null;
            }
        }

        /// <summary>
        /// Gets a particular version of an ontology
        /// </summary>
        /// <returns>The version.</returns>
        /// <param name="version">Version.</param>
        public IOntology GetVersion(string version)
        {
            if (_versionedOntologies.ContainsKey(version)) return _versionedOntologies[version];
            return null;
        }

        /// <summary>
        /// Collection of the version supported by the multiverioned ontology
        /// </summary>
        /// <value>The versions.</value>
        public IEnumerable<IOntology> Versions => _versionedOntologies.Values;

        public InMemoryMultiVersionOntology(string majorVersion, string linname = null)
        {
            _majorVersion = majorVersion;
            _linearizationName = linname;
        }

        /// <summary>
        /// Gets the URI part after the identifier part of the resource.
        /// </summary>
        /// <value>The URI part.</value>
        public string UriPart
        {
            get
            {
                // With no linearization name, major version "2019" gives "release/2019"; with name
                // "mms" it gives "release/2019/mms".
                if (LinearizationName == null) return $"release/{MajorVersion}";
                return $"release/{MajorVersion}/{LinearizationName}";
            }
        }

        /// <summary>
        /// Should provide an URI that can be used to identify resources e.g. 
        /// http://who.org/icd10/v2013
        /// </summary>
        /// <value>The URI.</value>
        public string URI => Constants.URIHeader + "/" + UriPart;

        public string MajorVersion => _majorVersion;

        public string LinearizationName => _linearizationName;
        

        public string GetLocalizedTitle(Language lang)
        {
            // Returns null for a language with no stored title.
            _localizedTitles.TryGetValue(lang, out var tit);
            return tit;
        }

        public void SetLocalizedTitle(Language lang, string title)
        {
            // Setting a title again for the same language overwrites it, so Languages never holds
            // duplicates.
            if (_localizedTitles.ContainsKey(lang))
                _localizedTitles[lang] = title;
            else
                _localizedTitles.Add(lang, title);
        }

        public IEnumerable<Language> Languages => _localizedTitles.Keys;
    }
}
