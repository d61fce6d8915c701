using RENLAREL.Base;
using RENLAREL.Versioning;
using Serilog;
using System.Collections.Generic;

namespace RENLAREL.InMemory
{
    /// <summary>
    /// This class represents a representation of a concept that can be
    /// found in different versions of an ontology. Example:
    /// the concept "diabetes type 1" has different representations in
    /// the ICD10-2010 and ICD10-2016
    /// </summary>
    public class InMemoryMultiVersionConcept : IMultiVersionConcept
    {
        private readonly string _conceptId;
        private readonly IMultiVersionOntology _multiVersionOntology;

        public IMultiVersionOntology MultiVersionOntology => _multiVersionOntology;

        /// <summary>
        /// No checks are made here; GetMultiVersionConcept only builds this after confirming the id
        /// exists in some version.
        /// </summary>
        public InMemoryMultiVersionConcept(IMultiVersionOntology mvont, string conceptId)
        {
            _multiVersionOntology = mvont;
            _conceptId = conceptId;
        }


        /// <summary>
        /// Gets the concept definition belonging to a particluar version
        /// of the ontology
        /// </summary>
        /// <returns>The version.</returns>
        /// <param name="version">Version.</param>
        public IConcept GetVersion(string version)
        {
            var ontology = _multiVersionOntology.GetVersion(version);
            // Returns null both for an unknown version and for a version that lacks this concept.
            return ontology?.GetConcept(_conceptId);
        }

        /// <summary>
        /// Gets all the versions of a concept. This method should be used with
        /// care as in some circumstances it could be very time consuming
        /// </summary>
        /// <value>The versions.</value>
        public IEnumerable<IConcept> Versions
        {
            get
            {
                foreach (var version in _multiVersionOntology.Versions)
                {
                    // Null entries in the version collection are skipped rather than dereferenced.
                    if (version == null) continue;
                    var concept = version.GetConcept(_conceptId);
                    if (concept != null)
                        yield return concept;
                }
            }
        }

        /// <summary>
        /// The concept as found in the latest version of the ontology; null while no latest version is set
        /// </summary>
        /// <value>The latest concept.</value>
        public IConcept LatestConcept => _multiVersionOntology.LatestOntology?.GetConcept(_conceptId);

        /// <summary>
        /// Gets the URI part after the identifier part of the resource.
        /// For instance a concept called "en/36968009" would only contain
        /// 36968009 in this field. Operates as a partial key in dictionaries.
        /// </summary>
        /// <value>The URI part.</value>
        public string UriPart
        {
            get
            {
                var lastIdx = _conceptId.LastIndexOf('/');
                // An id without a slash is used whole, e.g. "36968009" under major version "2019"
                // gives "release/2019/36968009".
                if (lastIdx < 0) return _multiVersionOntology.UriPart + "/" + _conceptId;
                // For "en/36968009" the text after the last slash is kept, giving
                // "release/2019/36968009" when the major version is "2019".
                if (_conceptId.Length > lastIdx + 1)
                {
                    var url = _conceptId.Substring(lastIdx + 1, _conceptId.Length - lastIdx - 1);
                    return _multiVersionOntology.UriPart + "/" + url;
                }
                // An id ending in a slash has nothing after it, so an empty string is returned and
                // logged instead of a malformed path.
                Log.Error("Error in Id structure" + _conceptId);
                return "";
            }
        }

        /// <summary>
        /// Should provide an URI that can be used to identify resources and concepts,
        /// e.g. for http://who.org/icd10/v2009 the URI of the concept would be
        /// http://who.org/icd10/v2009/363783
        /// </summary>
        /// <value>The URI.</value>
        public string URI => Constants.URIHeader + "/" + UriPart;

        public string MajorVersion
        {
            get
            {
                return _multiVersionOntology.MajorVersion;
            }
        }

        public string ConceptID
        {
            get
            {
                return _conceptId;
            }
        }
    }
}
