using System;

namespace RENLAREL.SpecialViewNS
{
    /// <summary>
    /// Describes which special view to build and which starting concept to use.
    /// </summary>
    public class SpecialViewDefinition
    {
        public String SpecialViewId { get; set; }
        public string EntryPointId { get; set; }

        /// <summary>
        /// Include residuals, if they are explicitly linearized
        /// </summary>
        public Boolean IncludeResiduals { get; set; }


        /// <summary>
        /// Remove links (branches) that contain only those leafs (NOT nodes) that are not linearized
        /// </summary>
        public Boolean RemoveNonLinearizationLeaves { get; set; }

        /// <summary>
        /// Both pruning and residuals are on unless switched off.
        /// </summary>
        public SpecialViewDefinition(string id, string entryPointId, bool includeResiduals = true, bool  removeNonLinearizationLeaves =true )
        {
            SpecialViewId = id;
            EntryPointId = entryPointId;
            IncludeResiduals = includeResiduals;
            RemoveNonLinearizationLeaves = removeNonLinearizationLeaves;
        }
    }
}
