namespace RENLAREL.PostCoordination
{
    /// <summary>
    /// Defines if mutlipe postcoordination axis labels should be defined, and when
    /// </summary>
    public enum PostcoordinationMultiValueTypeEnum
    {
        /// <summary>
        /// NotSet is separate from NotAllowed so an unset value can be told apart.
        /// </summary>
        NotSet,
        NotAllowed,
        AllowedExceptFromSameBlock,
        AllowAlways
    }
}
