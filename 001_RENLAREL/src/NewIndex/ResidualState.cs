/*
 * Byte-sized residual marker: plain, other residual or unspecified residual, stored as 0 to 2.
 */
namespace RENLAREL.NewIndex
{
    public enum ResidualState:byte
    {
        Plain=0,
        OtherRes=1,
        UnspecifiedRes=2
       
    }
}
