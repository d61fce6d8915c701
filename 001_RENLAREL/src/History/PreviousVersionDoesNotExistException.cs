/*
 * Signals an absent previous release; GetDiffOne catches it when reading the old date and treats
 * the old name as missing.
 */
using RENLAREL.Base;

namespace RENLAREL.History
{
    public class PreviousVersionDoesNotExistException : RENLARELException
    {

        public PreviousVersionDoesNotExistException(string message) : base(message)
        {
            
        }
    }
}
