using System;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Information specific to a change that was commited to source control which determines its ordering in
    /// relation to other changes.
    /// </summary>
    public class ChangesetOrderingInfo
    {
        /// <summary>
        /// The branch path (in Perforce this is typically called the depot path).
        /// </summary>
        public string BranchPath { get; set; }

        /// <summary>
        /// Whether or tag this change is only associated with a tag action (eg when a tag has been added/deleted)
        /// </summary>
        public bool IsTagChange { get; set; }

        /// <summary>
        /// The revision identifier of the change (this might be the same as the <see cref="Continua.Modules.Builds.API.Common.IChangesetInfo.RepositoryChangeId"/> but isnt always).
        /// </summary>
        public string VCSRevision { get; set; }

        /// <summary>
        /// The number of the change relative to the other changes that we know about.
        /// </summary>
        public int OrderNumber { get; set; }

        /// <summary>
        /// The date in UTC that the change was created.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// The change id as known by the build system.
        /// </summary>
        public Guid Id { get; set; }
    }
}
