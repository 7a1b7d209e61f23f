using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common;
using System;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IBranchInfo"/>.
    /// </summary>
    public class BranchInfo
        : IBranchInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BranchInfo"/> class.
        /// </summary>
        public BranchInfo(BranchesForBuild dto)
        {
            // Every field is copied once here, so later changes to the transfer object are not
            // seen; a null dto throws at this line.
            RepositoryName = dto.RepositoryName;
            Branch = dto.Branch;
            Triggered = dto.Triggered;
            LastChanged = dto.LastChanged;
        }

        #region IBranchInfo Members
        /// <summary>
        /// Name of the repository that contains this branch.
        /// </summary>
        public string RepositoryName { get; }

        /// <summary>
        /// Name of this branch.
        /// </summary>
        public string Branch { get; }

        /// <summary>
        /// Whether or not this branch triggered the build.
        /// </summary>
        public bool Triggered { get; }

        /// <summary>
        /// When this branch was last changed.
        /// </summary>
        public DateTime LastChanged { get; }
        #endregion
    }
}
