/*
 * Pairs a JSON text with a numeric hash stored beside it.
 */
namespace RENLAREL.History
{
    public class JsonConcept
    {
        public string TheJson;
        public uint TheHash;
    }
}
