/*
 * Adds to an ontology the setters for localized names and description and methods to add concepts,
 * root concepts, properties and languages; four Type properties expose types for concepts,
 * properties, property values and terms.
 */
using System;
using RENLAREL.Base;

namespace RENLAREL.Editable
{
    public interface IEditableOntology : IOntology
    {
        void SetLocalizedShortName(Language lang, string name);
        void SetLocalizedLongName(Language lang, string name);
        void SetLocalizedDescription(Language lang, string name);

        Type ConceptType { get; }
        Type PropertyType { get; }
        Type PropertyValueType { get; }
        Type TermType { get; }

        void AddConcept(IEditableConcept concept);
        void AddProperty(IProperty property);
        void AddRootConcept(IEditableConcept concept);
        void AddLanguage(Language lang);
    }
}
