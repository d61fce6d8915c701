/*
 * Mapping-specific exception that passes its message straight to RENLARELException.
 */
using RENLAREL.Base;

namespace RENLAREL.Mapping
{
    public class MappingException : RENLARELException
    {
        public MappingException(string message) : base(message)
        {
        }
    }
}
