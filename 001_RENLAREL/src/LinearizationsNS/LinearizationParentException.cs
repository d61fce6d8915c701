using RENLAREL.Base;
using System;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// Raised when the intended parent is not an ancestor of the concept in the Foundation.
    /// </summary>
    [Serializable()]
    public class LinearizationParentException : RENLARELException
    {
        public LinearizationParentException() : base("Cannot add a linearization parent that is not an ancestor in the Foundation.") { }
    }
}
