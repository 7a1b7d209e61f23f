using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IBuildInfo"/>.
    /// </summary>
    public class BuildInfo
        : IBuildInfo
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="BuildInfo"/> class.
        /// </summary>
        public BuildInfo(BuildDTO build)
        {
            // A null build is accepted: scalar getters then return 0, false or null, and Started
            // returns the minimum UTC date.
            _buildDTO = build;
            // Changesets are wrapped on first access only; a null build or null changeset list
            // yields an empty list, never null.
            _changesetsWrapper = new Lazy<IList<IChangesetInfo>>(() =>
            {
                IList<IChangesetInfo> changesets = new List<IChangesetInfo>();
                if (_buildDTO != null && _buildDTO.Changesets != null)
                {
                    foreach (ChangesetDTO changeset in _buildDTO.Changesets)
                    {
                        changesets.Add(new ChangesetInfo(changeset));
                    }
                }
                return changesets;
            });

            // Project and Configuration are null only when the build is null; a build whose
            // Project is null still reaches ProjectInfo and throws there on first access.
            _projectWrapper = new Lazy<IProjectInfo>(() =>
            {
                return _buildDTO == null ? null : new ProjectInfo(_buildDTO.Project);
            });

            _configurationWrapper = new Lazy<IConfigurationInfo>(() =>
            {
                return _buildDTO == null ? null : new ConfigurationInfo(_buildDTO.Configuration);
            });

            // Branches follow the same rule as changesets: empty list, not null, when the build or
            // its branch list is missing.
            _branchesWrapper = new Lazy<IList<IBranchInfo>>(() =>
            {
                IList<IBranchInfo> branches = new List<IBranchInfo>();
                if (_buildDTO != null && _buildDTO.Branches != null)
                {
                    foreach (BranchesForBuild branch in _buildDTO.Branches)
                    {
                        branches.Add(new BranchInfo(branch));
                    }
                }
                return branches;
            });
        }
        #endregion

        #region Fields
        private readonly BuildDTO _buildDTO;
        private readonly Lazy<IProjectInfo> _projectWrapper;
        private readonly Lazy<IConfigurationInfo> _configurationWrapper;
        private readonly Lazy<IList<IChangesetInfo>> _changesetsWrapper;
        private readonly Lazy<IList<IBranchInfo>> _branchesWrapper;
        #endregion

        #region IBuildInfo Members
        /// <summary>
        /// The build's <see cref="Id"/>.
        /// </summary>
        public int Id
        {
            get { return _buildDTO == null ? 0 : _buildDTO.Id; }
        }

        /// <summary>
        /// The build's <see cref="ShortId"/>.
        /// </summary>
        public string ShortId
        {
            get { return _buildDTO == null ? null : _buildDTO.ShortId; }
        }

        /// <summary>
        /// The project associated with this build.
        /// </summary>
        public IProjectInfo Project
        {
            // The wrappers are always assigned in the constructor, so the null check never hits
            // and Value builds the object once.
            get { return _projectWrapper == null ? null : _projectWrapper.Value; }
        }

        /// <summary>
        /// The configuration associated with this build.
        /// </summary>
        public IConfigurationInfo Configuration
        {
            get { return _configurationWrapper == null ? null : _configurationWrapper.Value; }
        }

        /// <summary>
        /// The version of the build.
        /// </summary>
        public string Version
        {
            get { return _buildDTO == null ? null : _buildDTO.Version; }
        }

        /// <summary>
        /// The build's <see cref="BuildNumber"/>.
        /// </summary>
        public int BuildNumber
        {
            get { return _buildDTO == null ? 0 : _buildDTO.BuildNumber; }
        }

        /// <summary>
        /// The name of the user or trigger that started the build.
        /// </summary>
        public string StartedBy
        {
            get
            {
                // A non-empty trigger name wins over the user; with neither, the result is null.
                return _buildDTO == null ? null :
                    (!string.IsNullOrEmpty(_buildDTO.StartedByTrigger) ?
                        _buildDTO.StartedByTrigger : _buildDTO.StartedBy?.FullName);
            }
        }

        /// <summary>
        /// The IP address of the machine that the build was started from.
        /// </summary>
        public string StartedFromIPAddress
        {
            get { return _buildDTO == null ? null : _buildDTO.StartedFromIPAddress; }
        }

        /// <summary>
        /// The UTC date and time this build was started.
        /// </summary>
        public DateTime Started
        {
            // A missing start time maps to Constants.MinDateTimeUtc rather than null, so callers
            // cannot tell unstarted from very early.
            get { return _buildDTO == null || !_buildDTO.Started.HasValue ? Constants.MinDateTimeUtc : _buildDTO.Started.Value; }
        }


        /// <summary>
        /// The changesets that are included in this build.
        /// </summary>
        public IList<IChangesetInfo> Changesets
        {
            get { return _changesetsWrapper == null ? null : _changesetsWrapper.Value; }        
        }

        /// <summary>
        /// True if the changesets for this build came from a feature branch.
        /// </summary>
        public bool IsFeatureBranchBuild
        {
            get { return _buildDTO == null ? false : _buildDTO.IsFeatureBranchBuild; }
        }

        /// <summary>
        /// True if the changesets for this build came from one of the supplied default branches, otherwise false.
        /// </summary>
        public bool UsesDefaultBranch
        {
            get { return _buildDTO == null ? false : _buildDTO.UsesDefaultBranch; }
        }

        /// <summary>
        /// How long this build sat on the build queue.
        /// </summary>
        public long TimeOnQueue
        {
            get { return _buildDTO == null ? 0 : _buildDTO.TimeOnQueue; }
        }

        /// <summary>
        /// The amount of changesets that this build includes.
        /// </summary>
        public int ChangesetCount
        {
            get { return _buildDTO == null ? 0 : _buildDTO.ChangesetCount; }
        }

        /// <summary>
        /// The amount of issues that the changesets that this build includes.
        /// </summary>
        public int IssueCount
        {
            get { return _buildDTO == null ? 0 : _buildDTO.IssueCount; }
        }

        /// <summary>
        /// True if the changesets for this build include atleast 1 changeset that did not exist in the
        /// previous successful build, otherwise false.
        /// </summary>
        public bool HasNewChanges
        {
            get { return _buildDTO == null ? false : _buildDTO.HasNewChanges; }
        }

        /// <summary>
        /// The branches that were active on this build.
        /// </summary>
        public IList<IBranchInfo> Branches
        {
            get { return _branchesWrapper == null ? null : _branchesWrapper.Value; }
        }

        /// <summary>
        /// The amount of time that has passed since build started (used for currently running builds only).
        /// </summary>
        public TimeSpan? Elapsed
        {
            get { return _buildDTO == null ? null : _buildDTO.Elapsed; }
        }
        #endregion
    }
}
