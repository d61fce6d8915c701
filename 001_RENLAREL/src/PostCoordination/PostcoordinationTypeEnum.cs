/*
 * Explicit values 0 to 2 pin each postcoordination type's number.
 */
namespace RENLAREL.PostCoordination
{
    public enum PostcoordinationTypeEnum
    {
        Fixed = 0,
        Custom = 1,
        Hierarchy = 2
    }
}
