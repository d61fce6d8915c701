namespace RENLAREL.Search
{
    /// <summary>
    /// Types of entities from the search
    /// </summary>
    public enum EntityTypeEnum
    {
        /// <summary>
        /// A reduced set of index entry types, leaving out the plain shoreline type.
        /// </summary>
        Real,
        UnderShoreLineLogicallyDefined, //Logically definied from underlying stem
        PostCoordinationCombination
    }
}
