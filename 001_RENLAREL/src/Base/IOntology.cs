/*
 * Describes an ontology as a resource: its properties, supported languages, localized names and
 * description, version data, root and all concepts, title and synonym properties, and lookup of a
 * concept by local ID.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.Base
{
    public interface IOntology : IResource
    {
        IEnumerable<IProperty> Properties { get; }
        IEnumerable<Language> SupportedLanguages { get; }
        string OntologyID { get; }

        string GetLocalizedShortName(Language lang);
        string GetLocalizedLongName(Language lang);
        string GetLocalizedDescription(Language lang);

        /// <summary>
        /// Date and VersionNumber are the only settable members here; MajorVersion is read-only.
        /// </summary>
        DateTime Date { get; set; }
        int VersionNumber { get; set; }
        string MajorVersion { get;  }
        IEnumerable<IConcept> RootConcepts { get; }
        IEnumerable<IConcept> AllConcepts { get; }

        IProperty TitleProperty { get; }
        IProperty SynonymProperty { get; }

        IConcept GetConcept(string localID);
    }
}
