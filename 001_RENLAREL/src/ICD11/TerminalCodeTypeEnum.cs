/*
 * Kinds a terminal code can be classed as, including residual and NOS cases.
 */
namespace RENLAREL.ICD11
{
    public enum TerminalCodeTypeEnum
    {
        Self,
        UnspecifiedResdual,
        OtherResidual,
        NOSMatch,
        ContainsNOSorUnspecified,
        LastChild,
        Stated
    }
}
