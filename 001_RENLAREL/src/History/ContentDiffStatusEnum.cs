/*
 * Enumerates three content diff states: Unchanged, Modified, or NotApplicable.
 */
namespace RENLAREL.History
{
    public enum ContentDiffStatusEnum
    {
        Unchanged,
        Modified,
        NotApplicable
    }
}
