/*
 * Agree and Disagree are +1 and -1; Spam uses a far-negative value.
 */
namespace RENLAREL.Contributions
{
    public enum UserOpinionEnum
    {
        Agree = 1,
        Disagree = -1,
        Spam = -9999
    }
}
