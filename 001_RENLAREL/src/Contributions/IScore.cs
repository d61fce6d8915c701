namespace RENLAREL.Contributions
{
    /// <summary>
    /// Contributions that assigns a score to the Contriubtions main contribution. This score might be positive (means user has agreed) or negative (means user has disagreed) or zero (user has made a comment instead of agreeing or disagreeing). 
    /// </summary>
    public interface IScore:IContribution
    {
        /// <summary>
        /// Positive means agree, negative disagree, zero a plain comment.
        /// </summary>
        int TheScore { get; }
    }
}
