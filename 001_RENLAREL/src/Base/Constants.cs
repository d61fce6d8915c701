/*
 * Exposes one fixed URI prefix string as a static read-only property.
 */
namespace RENLAREL.Base;

public static class Constants
{
    public static string URIHeader => "http://id.who.int/icd";
}
