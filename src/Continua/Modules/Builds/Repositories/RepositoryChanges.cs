namespace Continua.Modules.Builds.Repositories
{
    using System.Collections.Generic;
    using Continua.Modules.Builds.Info;
    using Continua.Modules.Builds.Repositories.Changesets;

    public class RepositoryChanges
    {
        public RepositoryChanges()
        {
            // Changesets and Tags start as empty lists so callers can read Count straight away;
            // OpenBranches and ChangesetOrderingUpdates stay null until a runner supplies them.
            Changesets = new List< Changeset >();
            Tags = new List< RevisionTag >();
            OpenBranches = null;
            ChangesetOrderingUpdates = null;
        }

        /// <summary>
        /// The retrieved changesets.
        /// </summary>
        public List< Changeset > Changesets { get; set; }

        /// <summary>
        /// The tags on the changesets.
        /// </summary>
        public List< RevisionTag > Tags { get; set; }

        /// <summary>
        /// A collection of open branches (mapping index to branch info).
        /// </summary>
        public Dictionary<string,OpenBranchInfo> OpenBranches { get; set; }

        /// <summary>
        /// A collection of revisions and their corresponding new branch ordering (due to new revisions in the branch).
        /// </summary>
        public Dictionary< string, int > ChangesetOrderingUpdates { get; set; }

        /// <summary>
        /// Gets or sets the length of the ordering revision.
        /// </summary>
        /// <value>
        /// The length of the ordering revision.
        /// </value>
        public int OrderingRevisionLength { get; set; }

        public bool PartiallyInitialised { get; set; }

        /// <summary>
        /// True when there is at least one changeset or at least one open branch. Tags and ordering
        /// updates alone do not count as changes, so PersistChanges skips them.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return (Changesets != null && Changesets.Count > 0) || (OpenBranches != null && OpenBranches.Count > 0);
            }
        }
    }
}
