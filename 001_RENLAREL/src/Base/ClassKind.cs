/*
 * Four-valued kind enum, with a value for when none applies.
 */
namespace RENLAREL.Base
{
    public enum ClassKind { Chapter, Block, Category, NotApplicable };
}
