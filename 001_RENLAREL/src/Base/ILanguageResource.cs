/*
 * Looks up named text, with the language given as a code or a Language.
 */
namespace RENLAREL.Base
{
    public interface ILanguageResource
    {
        string GetText(string resourceName, string languageCode);
        string GetText(string resourceName, Language lang);
    }
}
