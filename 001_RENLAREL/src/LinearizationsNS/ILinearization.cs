using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// <para>A Linearization like e.g the MMS or ICF linearization.
    /// Just like all other Iontologies, the linearization has a unique OntologyId, which relates to MinorVersions, and can be accessed through the MajorVersion and MinorVersion properties.
    /// The UnderlyingOntology of a linearization is actually the ICD Foundation. Eg, for an ICD-10 MMS linearization, the TheOntology tells you the ICD Foundation,
    /// while the Ontologyid is for the MMS linearization.</para>
    /// <para>Terminology: The term "Linearization Concept" names the ICD Concept as it appears in a given linearization. A concept always has exactly one
    /// linearization concept for a given linearization MajorVersion and Language and one of its main purpose is holding x. 
    /// It contains the code in the given linearization, is the rank, and contains the specified
    /// section in the linerization (e.g. different index terms specified in the linearizations).
    /// Linearization concepts are like properties of a concept in the particular linearization, and each concept has exactly one linearization concept for a given linearization and a given linearization version</para>
    /// </summary>
    public interface ILinearization : IOntology
    {
        /// <summary>
        /// The linearization ID that this linearization focuses on. E.g like "ICD-10-MMS". THis includes the linearization version, like "ICD-10-MMS-2000"
        /// </summary>
        string LinearizationID { get; }

        /// <summary>
        /// The name of the linearization used in the given language
        /// </summary>
        string GetLocalizedLinearizationName(Language lang);
        /// <summary>
        /// The name may differ by language, separately from the ontology's short and long names.
        /// </summary>
        void SetLocalizedLinearizationName(Language lang, string name);

        /// <summary>
        /// The Ontology that this linearization is invloved with, which is an ICD eaching instance
        /// </summary>
        ILinearizableOntology TheOntology { get; set; }
        /// <summary>
        /// The code assigner for this linearization
        /// </summary>
        ILinearizationCodeAssigner CodeAssigner { get; set; }

        /// <summary>
        /// Lookups take the concept ID, the code, the linearization URI, or a URI without the minor
        /// version.
        /// </summary>
        ILinearizationConcept GetLinearizationConcept(string conceptId);
        ILinearizationConcept GetLinearizationConceptByCode(string code);

        ILinearizationConcept GetLinearizationConceptByLinUri(string linUri);
        ILinearizationConcept GetLinearizationConceptByVersionlessLinUri(string linUri);

        /// <summary>
        /// Returns thre index terms (if any) for a given concept. This can get complicated, as
        /// we not only need to consider the intended index terms, but also consider any Specified Key properties for
        /// adopted parents etc. So its way easier to always indclude all index terms explicitly instead of planning to do algorithmic computations
        /// </summary>
        GetAllIndexTermsDelegate IndexPropertyValues { get; set; }

        /// <summary>
        /// The minor version is dropped from URIs such as URIWithoutMinorVersion so they stay
        /// stable across minor releases.
        /// </summary>
        string MinorVersion { get; }

        /// <summary>
        /// The URI of a linearization without the minor version. This is the same as the URI of the uderlying foundation concepts
        /// </summary>
        string URIWithoutMinorVersion { get; }

        /// <summary>
        /// The URI part of the linearization without the minor version. This is the same as the URI part of the linearization concepts, if, and only if
        /// the concept has been stemmed from the foundation
        /// </summary>
        string URIPartWithoutMinorVersion { get; }

        /// <summary>
        /// Languages shown before their release, kept apart from SupportedLanguages.
        /// </summary>
        IEnumerable<Language> PrereleaseLanguages { get; }
    }
}
