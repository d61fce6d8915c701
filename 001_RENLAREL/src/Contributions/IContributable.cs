namespace RENLAREL.Contributions
{
    /// <summary>
    /// Interface indicating that a class instance can have Contributions, such as a <see cref="Base.IConcept"/> or a <see cref="IComment"/>. Each Contributable can also be commented by others. 
    /// The ContributableId is essential for serialization of contributables, as our C# classes have no GUIDs.
    /// </summary>
    public interface IContributable
    {
        /// <summary>
        /// Serialization relies on this ID to identify the object, so it must be stable and unique.
        /// </summary>
        string ContributableId { get; }
    }
}
