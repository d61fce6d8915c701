/*
 * Whether a search guesses the current word, the next word, or neither.
 */
namespace RENLAREL.Search
{
    public enum GuessTypeEnum
    {
        Undefined,
        GuessCurrentWord,
        GuessNextWord
    }
}
