/*
 * Enumerates eight hierarchy diff states, with MovedFrom and MovedTo as separate values.
 */
namespace RENLAREL.History
{
    public enum HiearchyDiffStatusEnum
    {
        Unchanged,
        MovedFrom,
        MovedTo,
        IndirectlyModified,
        Removed,
        NewlyAdded,
        MovedUnderShoreline,
        MovedAboveShoreline
    }
}
