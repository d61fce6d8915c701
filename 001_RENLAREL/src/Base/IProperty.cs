using System;

namespace RENLAREL.Base;

/// <summary>
/// Properties describe the values concepts carry, including cardinality and an optional bound
/// valueset.
/// </summary>
public interface IProperty
{
    string PropertyID { get; }
    string PropertyDescription { get; }
    PropertyCardinalities PropertyCardinality { get; }
    Type PropertyType { get; }

    /// <summary>
    /// ValuesetID has meaning only when BoundToValueset is true.
    /// </summary>
    bool BoundToValueset { get; }
    string ValuesetID { get; }

    /// <summary>
    /// The three linearization-specific members belong together; the ID and plain ID matter only
    /// when the flag is set.
    /// </summary>
    bool IsLinerizationSpecificProperty { get; }         // Hack, it is inistalized in the linearization and not the foundation, and belongs to a specific linearization
    string LinIdForLinearizationSpecificProperty { get; } // the linearization id for this property if its a linearization specific property
    string PlainLinerizationSpecificPropertyId { get; }  // this is the property id without the lin id. So for the property id like PreferredTerm-Maternal, this is the PreferredTerm part
}
