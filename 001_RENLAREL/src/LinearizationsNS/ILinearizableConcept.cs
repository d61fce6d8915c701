using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// A concept that is "linearizable", meaning it can appear in the MMS or ICF linearizations
    /// </summary>
    public interface ILinearizableConcept : IConcept
    {
        /// <summary>
        /// Returns the linearization specification for a particular linearazation
        /// </summary>
        IEnumerable<ILinearizationSpec> LinearizationSpecs { get; }

        /// <summary>
        /// Adds a new linearization specification
        /// </summary>
        /// <param name="linearizationName"> the linearization for which the specification is added</param>
        /// <param name="declaredLinParent"></param>
        /// <param name="linParent"></param>
        /// <param name="isGrouping"></param>
        /// <param name="isInTheLinearization"></param>
        void AddLinearizationSpec(string linearizationName, string declaredLinParent, string linParent, bool isGrouping, bool isInTheLinearization, bool IsAuxiliaryChild);

        /// <summary>
        /// A linearization-specific value is stored under the linearization's ID, so the same
        /// property may differ between linearizations.
        /// </summary>
        void SetLinSpecificProperty(string linearizationId, IPropertyValue pVal);
    }
}
