/*
 * Holds a sequence of mapping issues with its skip and take values, and counts errors and warnings
 * by MappingIssue.IsWarning.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.Mapping
{
    public class MappingIssues
    {
        private readonly int _skip;
        private readonly int _take;
        private readonly IEnumerable<MappingIssue> _issues;

        public int Skip => _skip;

        public int Take => _take;

        public IEnumerable<MappingIssue> Issues => _issues;

        public MappingIssues(IEnumerable<MappingIssue> issues, int skip, int take)
        {
            _skip = skip;
            _take = take;
            _issues = issues;
        }

        /// <summary>
        /// Each read re-enumerates the whole stored sequence; Skip and Take are not applied here.
        /// </summary>
        public int IssueCount => _issues.Where(i => !i.IsWarning).Count();

        public int WarningCount => _issues.Where(i => i.IsWarning).Count();
    }
}
