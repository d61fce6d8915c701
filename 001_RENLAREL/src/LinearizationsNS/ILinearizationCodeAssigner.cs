namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// The code assigner takes a linearization and assigns all of its <see cref="ILinearization.CodeAssigner"/> the codes.
    /// Its job is to uphold all rules governing the ICD, e.g. paying attentions to the allowed kinds of subtrees, the special meaning of codes like "Other"
    /// and "NOS" etc
    /// </summary>
    public interface ILinearizationCodeAssigner
    {
        /// <summary>
        /// Assigns codes for the whole linearization at once, so rerun it after the structure
        /// changes.
        /// </summary>
        void GenerateAllCodes(ILinearization lin);
    }
}
