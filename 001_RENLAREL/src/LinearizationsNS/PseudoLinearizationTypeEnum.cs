namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// A "pseudo lin" is not official lin like MMS, but anything can try to form a "lin" out of the foundation for a particular purpose (e.g. decide if annotations for codes for symmetric pairs are ambiguous or not).
    /// Whether this "lin" is "official" (like MMS), or just used for some other purpose, is not relevant for parts of the system that deal with retrieving the right parent
    /// </summary>
    public enum PseudoLinearizationTypeEnum
    {
        /// <summary>
        /// Parents come from the foundation hierarchy or from the declared linearization parents.
        /// </summary>
        BasedOnFoundationParents,
        BasedOnDeclaredLinearizationParents
    }
}
