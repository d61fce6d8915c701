/*
 * Declares a concept in an ontology: its ID, owning ontology, parents and children, synonyms and
 * preferred terms per language, property values, and retired and last-update state.
 * ProcessConceptDelegate takes one concept and returns nothing.
 */
using System;
using System.Collections.Generic;
using RENLAREL.Contributions;

namespace RENLAREL.Base
{
    public interface IConcept : IContributable, IPropertyType, IResource
    {
        string ConceptID { get; }
        IOntology TheOntology { get; }
        IEnumerable<IConcept> Parents { get; }
        IEnumerable<IConcept> Children { get; }
        IEnumerable<string> GetSynonyms(Language lang);

        string GetPreferredTerm(Language lang);
        string GetPreferredTerm(Language lang, GetPropertyValuesDelegate pvDelegate);


        IEnumerable<IPropertyValue> GetPropertyValues(string propertyID);
        IEnumerable<IPropertyValue> GetAllPropertyValues();
        IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang);

        /// <summary>
        /// The overloads ending in a GetPropertyValuesDelegate take that delegate as an extra input
        /// to the lookup.
        /// </summary>
        IEnumerable<IPropertyValue> GetPropertyValues(string propertyID, Language lang, GetPropertyValuesDelegate pvDelegate);

        bool RetiredOrObsolete { get; }
        DateTime LastUpdateDate { get; }

        bool IsRootConcept { get; }
    }

    public delegate void ProcessConceptDelegate(IConcept con);
}
