using System.Linq;
using RENLAREL.Base;

namespace RENLAREL.Editable
{
    /// <summary>
    /// An concept that can be edited or has been created by editing the original. This is essential to generate the <see cref="Concepts.AbstractOntology"/>.
    /// The generation of ontologies from the editable format is designed to perform consistency checks on the fly.
    /// </summary>
    public interface IEditableConcept:IConcept
    {
        /// <summary>
        /// The setters let checks run while the ontology is built from editable concepts.
        /// </summary>
        void SetProperty(IPropertyValue pVal);

        void SetPreferredTerm(Language lang, string label, string id);
        void SetRetiredOrObsolete(bool value);

        void AddSynonym(Language lang, string label, string id);
        /// <summary>
        /// Parents are added one at a time; a concept may have several.
        /// </summary>
        void AddParent(IEditableConcept parent);
    }
}
