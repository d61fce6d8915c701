namespace RENLAREL.ICD11
{
    /// <summary>
    /// Defines, how linearization concepts are identified, and for example, how title and synonym are processed for them
    /// </summary>
    public enum LinMode
    {
        /// <summary>
        /// Basic uses the linearization's own concepts; the other mode takes them from another
        /// linearization.
        /// </summary>
        Basic,
        TelescopicFromAnotherLinearization
    }
}
