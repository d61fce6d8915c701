namespace RENLAREL.LinearizationsNS;

/// <summary>
/// One record per linearization, stating whether and where a foundation concept appears in it.
/// </summary>
public interface ILinearizationSpec
{
    /// <summary>
    /// The MMS of theICD object, meaning its nearest parent that is also in the MMS
    /// </summary>
    string LinearizationParentID { get; set; }

    /// <summary>
    /// The Declared values come from the source data; the undeclared ones may be computed.
    /// </summary>
    string DeclaredLinearizationParentID { get; set; }

    /// <summary>
    /// The linearization id of the MMS, ICF distinction (actually this allows to define other linearizations like
    ///  a "Pet disease classification"..). Altough we allow this free definition, there are no tools to derive properties for
    ///  concepts that are in a different linearization than the "Foundation", i.e. the other linearization cannot be derived as a
    ///  subset from the foundation in so far.
    /// </summary>
    string LinearizationID { get; set; }

    /// <summary>
    /// Grouping concepts organize the tree and differ from ordinary coded concepts.
    /// </summary>
    bool IsGrouping { get; set; }

    bool IsAuxiliaryAxisChild { get; set; }

    bool IsIntheLinearization { get; set; }
    bool DeclaredIsIntheLinearization { get; set; }
}
