/*
 * Byte-sized property value kinds: real, under-shore-line variants, or a postcoordination
 * combination.
 */
namespace RENLAREL.NewIndex
{
    public enum PropertyValueTypeEnum:byte
    {
        Real,
        UnderShoreLine,
        UnderShoreLineLogicallyDefined, 
        PostCoordinationCombination
    }
}
