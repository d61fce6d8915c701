/*
 * Represents a term in a target language: either a real translation or a placeholder whose label
 * carries the " [No translation available]" marker. The first two constructors build Id from the
 * source term id and the language code. The third gives a random GUID and leaves the source term
 * id null.
 */
using RENLAREL.Base;

namespace Translations.RENLAREL;

public class InMemoryTranslationTerm : ITranslationTerm
{
    private readonly bool _translationAvailable;
    private string _sourceTermId;

    public string Label { get; set; }

    public string PureLabel
    {
        get
        {
            return Label;
        }
    }

    public string AlternativeLabel { get; set; }
    public string ReferencedEntityId { get; set; }
    public Language TheLanguage { get; set; }
    public string Id { get; set; }
    public bool Deprecated { get; set; }

    public string SourceTermId
    {
        get => _sourceTermId;
        set => _sourceTermId = value;
    }

    public InMemoryTranslationTerm(ITerm sourceTerm, Language translationLanguage)
    {
        _translationAvailable = false;

        // The marker is appended to the source label, so PureLabel also returns the marked text.
        Label = sourceTerm.Label+ " [No translation available]";
        _sourceTermId = sourceTerm.Id;
        // For example, source id "T1" and language code "de" give the Id "T1:de", one per source
        // term and language.
        Id=_sourceTermId+":"+translationLanguage.LanguageCode;

        TheLanguage = translationLanguage;
        ReferencedEntityId = sourceTerm.ReferencedEntityId;
    }

    public InMemoryTranslationTerm(bool translationAvailable, string sourceTermId, string label,
        Language translationLanguage)
    {
        // This is the only constructor that can set TranslationAvailable to true.
        _translationAvailable = translationAvailable;


        _sourceTermId = sourceTermId;
        Label = label;
        Id = _sourceTermId + ":" + translationLanguage.LanguageCode;


        TheLanguage = translationLanguage;
    }

    public InMemoryTranslationTerm(Language lang)
    {
        _translationAvailable = false;
        Label = " [No translation available]";
        TheLanguage = lang;

        // With no source term to derive from, a fresh GUID keeps each placeholder's Id distinct.
        Id = Guid.NewGuid().ToString();
    }

    public bool TranslationAvailable => _translationAvailable;

}
