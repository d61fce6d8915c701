using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.PostCoordination;

namespace RENLAREL.LinearizationsNS
{
    /// <summary>
    /// A concept as it appears in one linearization, with its code, rank and place in the tree.
    /// </summary>
    public interface ILinearizationConcept : IConcept
    {
        /// <summary>
        /// The concept that this linearization concept represents
        /// </summary>
        ILinearizableConcept TheConcept { get; }

        /// <summary>
        /// The linearization that this linearization concept has been made for
        /// </summary>
        ILinearization TheLinearization { get; set; }

        /// <summary>
        /// The final code in the linearization
        /// </summary>
        string TheCode { get; }


        /// <summary>
        /// A label used to order concepts across the whole linearization.
        /// </summary>
        string GlobalSortingLabel { get; }

        /// <summary>
        /// Position among the concept's siblings.
        /// </summary>
        int Rank { get; }

        ClassKind TheClassKind { get; }


        /// <summary>
        /// Terminal concepts are the leaves that can be coded; residuals are reached through the
        /// ResidualOther and ResidualUnspecified members.
        /// </summary>
        bool IsTerminal { get; }

        bool HasNoUnspecifiedResidual { get; }

        /// <summary>
        /// Depth counted within this linearization's tree.
        /// </summary>
        int LocalDepth { get; }

        ILinearizationConcept Parent { get; }
        IEnumerable<ILinearizationConcept> Siblings { get; }

        /// <summary>
        /// Neighbours in sibling order; the first has no sibling before it and the last none after
        /// it.
        /// </summary>
        ILinearizationConcept SiblingBefore { get; }
        ILinearizationConcept SiblingAfter { get; }

        /// <summary>
        /// Whether this concept is a top level categories, i.e. the only child of a root concept
        /// </summary>
        bool IsTopLevelCategory { get; }

        /// <summary>
        /// Whether this has a top level chapter
        /// </summary>
        ILinearizationConcept PreviousTopLevelCategory { get; set; }
        ILinearizationConcept RootConcept { get; }

        /// <summary>
        /// One linearization concept may gather several foundation entities.
        /// </summary>
        IEnumerable<ILinearizableConcept> LinkedFoundationEntities { get; }

        IEnumerable<ILinearizableConcept> LinkedTopLevelFoundationEntities { get; }
        IEnumerable<IConcept> SubclassInclusions { get; }
        IEnumerable<ILinearizationConcept> AdoptedChildren { get; }
        bool IsResidualOther { get; }
        bool IsResidualUnspecified { get; }

        ILinearizationConcept ResidualOther { get; }
        ILinearizationConcept ResidualUnspecified { get; }

        /// <summary>
        /// The postcoordination axis along which the children split, set by name through
        /// SetAxisOfChildrenSplit.
        /// </summary>
        PostcoordinationAxis AxisOfChildrenSplit { get; }

        void SetAxisOfChildrenSplit(string axisOfSplit);

        IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang);

        IEnumerable<IPropertyValue> GetAllIndexTerms(Language lang, GetPropertyValuesDelegate pvDelegate);

        /// <summary>
        /// Coding note property is stemmed from the foundation and we do not change the id.
        /// That means, the index term property value with the foundation corresponds to the 
        /// Coding Note property value (in the same ID order) in the linearization. 
        /// </summary>
        /// <param name="lang"></param>
        /// <returns></returns>
        string GetCodingNote(Language lang);

        /// <summary>
        /// Codes are normally set by the code assigner, not by callers.
        /// </summary>
        void SetCode(string code);

        /// <summary>
        /// A release flag that can be changed after creation.
        /// </summary>
        bool IsReleased { get; set; }


        string UriWithoutMinorVersion { get; }
        string UriPartWithoutMinorVersion { get; }
    }
}
