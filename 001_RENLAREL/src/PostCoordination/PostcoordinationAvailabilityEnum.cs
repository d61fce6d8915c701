/*
 * Three availability levels, stored as 0, 1 and 2, from not allowed to required.
 */
namespace RENLAREL.PostCoordination
{
    public enum PostcoordinationAvailabilityEnum
    {
        NotAllowed=0,
        Allowed=1,
        Required=2
    }
}
