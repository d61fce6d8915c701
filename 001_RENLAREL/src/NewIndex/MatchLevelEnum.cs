/*
 * Search match levels; the free-postcoordination good match is declared last, after NoMatch.
 */
namespace RENLAREL.NewIndex
{
    public enum MatchLevelEnum
    {
        GoodMatch,
        MatchHasAdditionalWords,
        FlexiMatch,
        NoMatch,
        GoodMatchWithFreePostcoordination
    }
}
