/*
 * Describes one problem found in a mapping. Its type picks a fixed message and decides whether the
 * problem counts as a warning. Callers attach free-text details, the IDs of the propositions
 * involved, the concept concerned and a sort label. Details and IDs are appended in call order,
 * with no duplicate check.
 */
using System;
using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.Mapping
{
    public class MappingIssue
    {
        /// <summary>
        /// Kept private so that IDs can only be added through AddRelatedPropositionGuid, while
        /// RelatedPropositionIds exposes them only as a sequence.
        /// </summary>
        private readonly List<Guid> _relatedPropositionIds = new List<Guid>();

        public MappingIssueTypeEnum IssueType { get; set; }

        public List<string> IssueDetails { get; } = new List<string>();

        public string IssueText
        {
            get
            {
                // The text is worked out from IssueType on every read, so changing the type later
                // also changes the message.
                switch (IssueType)
                {
                    case MappingIssueTypeEnum.MappingRefersRetiredEntity:
                        return "The mapping contains an entity that is no longer in the classification";
                    case MappingIssueTypeEnum.EquaivalentMappingNotAlone:
                        return "No other mapping statements are allowed when there is an equivalent statement on an entity.";
                    case MappingIssueTypeEnum.MultipleSubClass:
                        return "You may not have multiple sublcass statements in one statement.";
                    case MappingIssueTypeEnum.MultipleSuperClass:
                        return "You may not have multiple superclass statements in one statement.";
                    case MappingIssueTypeEnum.LogicalInconsistencyWithMappingStatementsOfLeftSideChildren:
                        return "There is a logical inconsistency in the statement with one of the left side children";
                    case MappingIssueTypeEnum.LogicalInconsistencyWithMappingStatementsOfRightSideChildren:
                        return "There is a logical inconsistency in the statement with one of the right side children";
                    case MappingIssueTypeEnum.IncompleteStatement:
                        return "The statement is incomplete.";
                    // Any issue type without a case here yields an empty string rather than an
                    // exception.
                    default:
                        return "";
                }
            }
        }

        public void AddIssueDetail(string detail)
        {
            IssueDetails.Add(detail);
        }

        public IEnumerable<Guid> RelatedPropositionIds => _relatedPropositionIds;

        //for sorting
        public string IssueSortingLabel { get; set; }

        public IConcept IssueEntity { get; set; }

        public void AddRelatedPropositionGuid(Guid guid)
        {
            _relatedPropositionIds.Add(guid);
        }

        /// <summary>
        /// Only these three types are warnings; every other type, such as an incomplete statement
        /// or a retired entity, counts toward MappingIssues.IssueCount instead.
        /// </summary>
        public bool IsWarning => IssueType == MappingIssueTypeEnum.MultipleSuperClass ||
                                 IssueType == MappingIssueTypeEnum.MultipleSubClass ||
                                 IssueType == MappingIssueTypeEnum.EquaivalentMappingNotAlone;
    }
}
