/*
 * A contribution records its ID, user, entry time and a settable status, and attaches to one main
 * contributable, set by SetMainContributable, plus secondary ones added individually.
 */
using System;
using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.Contributions
{
    public interface IContribution
    {
        Guid ContributionId { get; }
        IContributable MainContributable { get; }
        IEnumerable<IContributable> SecondaryContributables { get; }
        string MainContributableHash { get; }

        Guid User { get; }
  
        DateTime EntryDateTime { get; }
        ContributionStatus Status { get; set; }

        void SetMainContributable(IContributable contributable);
        void AddSecondaryContributable(IContributable contributable);
    }
}
