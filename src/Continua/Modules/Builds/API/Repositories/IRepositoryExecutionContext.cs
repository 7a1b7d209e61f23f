/*
 * Declares what a repository plug-in gets for one check: the repository's identity and settings,
 * the last recorded changeset alongside its previous values, factories for changesets, branches
 * and tags, and two cancellation sources.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// The state of one repository check handed to a repository plug-in: the last recorded
    /// changeset, the factories for new changesets, branches and tags, and cancellation.
    /// </summary>
    public interface IRepositoryExecutionContext : IRepositoryExpansionContext, IDisposable
    {
        Guid ExecutionId { get; }
        bool IsOnAgent { get; }
        /// <summary>
        /// GetExePathFromProperty looks for the key "&lt;PropertyNamespace&gt;.Path" here, ignoring
        /// case, and treats a null dictionary as no tool found.
        /// </summary>
        IDictionary<string, string> ServerProperties { get; }

        int LastChangeSetID { get; set; }
        string LastChangeSetRevision { get; set; }
        string LastChangeSetBranch { get; set; }
        DateTime? LastChangeSetDateTime { get; set; }
        DateTime LatestCachedUpdate { get; set; }
        DateTime LastChecked { get; set; }
        int PreviousLastChangeSetID { get; set; }
        string PreviousLastChangeSetRevision { get; set; }
        DateTime? PreviousLastChangeSetDateTime { get; set; }
        string PreviousLastChangeSetBranch { get; set; }
        Dictionary<string, string> RepositoryState { get; }

        Guid RepositoryId { get; }
        string RepositoryShortId { get; }
        string RepositoryName { get; }
        /// <summary>
        /// RunProcess uses this as its timeout in seconds whenever it is passed -1.
        /// </summary>
        int RepositoryTimeout { get; }

        ITagInfoFactory TagInfoFactory { get; }
        ITagFactory RevisionTagFactory { get; }
        IChangesetFactory ChangesetFactory { get; }
        IRepositoryBranchFactory BranchFactory { get; }

        string OpenBranchListHashCode { get; set; }
        bool CheckoutFiles { get; }
        string PathExcludePatterns { get; set; }
        string PathIncludePatterns { get; set; }
        bool? IsFullClone { get; set; }

        /// <summary>
        /// RunProcess hands this token's wait handle to the running tool so it can be terminated;
        /// CheckForCancellation reads ResetCancelTokenSource instead when onlyWhenResetting is
        /// true.
        /// </summary>
        CancellationTokenSource CancelTokenSource { get; }
        CancellationTokenSource ResetCancelTokenSource { get; }
        void SetCancellationTokens();
        void RequestTerminate(bool resetting = false);

        void SaveRepoData();
        void SetCurrentOperation(string currentOperation);
        void ResetCurrentOperation();
    }
}
