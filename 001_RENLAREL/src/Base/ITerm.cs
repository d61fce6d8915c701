/*
 * A term is a language-tagged label with an ID, referenced entity and deprecation flag; a
 * translation term also points to its source term.
 */
namespace RENLAREL.Base
{
    public interface ITerm : IPropertyType
    {
        string Label { get; set; }
        string AlternativeLabel { get; set; }
        string ReferencedEntityId { get; set; }

        Language TheLanguage { get; set; }
        string Id { get; set; }

        bool Deprecated { get; set; }
        string PureLabel { get; }
    }

    public interface ITranslationTerm : ITerm, IPropertyType
    {
        string SourceTermId { get; }
        bool TranslationAvailable { get; }
    }
}
