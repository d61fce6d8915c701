namespace RENLAREL.PostCoordination;

/// <summary>
/// Each PostcoordinationScale has an underlying concept. Like for the ICD-10, the underlying concept for the Range "3 months to 11 months" comes
/// from the Foundation Entity "3-11 months (0-1)". The overriden concept used for the queries is in PostcoordinationScale.Concept. But maybe sometimes we want to input the concept from a different stem.
/// I created the CCSSource when switching underlying concepts
/// </summary>
public enum PCCSSourceEnum
{
    /// <summary>
    /// No underlying concept is set
    /// </summary>
    Unset,

    /// <summary>
    /// Says where the underlying concept of a scale was taken from.
    /// </summary>
    Linearization,
    Foundation
}
