using System;

namespace RENLAREL.Contributions
{
    /// <summary>
    /// A comment on Contributable object such as a concept, a term etc. Comments are always part of a thread, they have a ThreadId. Comments of the same thread are automatically sorted by their order of creation.
    /// </summary>
    public interface IComment : IContribution
    {
        string CommentText { get; set; }
        Guid ThreadId { get; set; }
    }
}
