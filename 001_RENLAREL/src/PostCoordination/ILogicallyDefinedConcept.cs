using RENLAREL.Base;
using RENLAREL.Contributions;

namespace RENLAREL.PostCoordination
{
    /// <summary>
    /// A concept whose definition is formal, meaning its defintion matches additional conditions.
    /// A postcoordinatable concept is logicallydefined if at least the sholdbeunderneath and mustbeunderneath conditions are satisfied.
    /// </summary>
    public interface ILogicallyDefinedConcept : IConcept, IContributable, IPropertyType, IResource
    {
        /// <summary>
        /// The formal definition that must satisfy the required conditions.
        /// </summary>
        public LogicalDefinition TheLogicalDefinition { get; set; }
    }
}
