/*
 * Holds one branch of a repository as an entity: its path, an optional stored display name, active
 * and deleted-or-closed flags, last commit and build dates and head revision, while the factory
 * builds branches bound to one repository. DisplayName reads the stored name but falls back to
 * Path when that name is null or empty.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;

namespace Continua.Modules.Builds.Repositories.Branches
{
    public class RepositoryBranch : IRepositoryBranch
    {
        private string _path;

        public RepositoryBranch()
        {
            IsActive = true;
            IsDeletedOrClosed = false;
            LastBuildDate = null;
        }

        /// <summary>
        /// Chaining to this() applies the defaults first, and Path is assigned before DisplayName,
        /// so the displayName argument, even a null one, ends up as the stored name.
        /// </summary>
        public RepositoryBranch(Repository repository, string path, string displayName) : this()
        {
            Repository = repository;
            Path = path;
            DisplayName = displayName;
        }

        public virtual int Id { get; set; }

        [Required(AllowEmptyStrings = true), StringLength(1024)]
        public virtual string Path
        {
            get { return _path; }
            set
            {
                _path = value;
                // The getter already falls back to the new path, so this is true only when both
                // the stored name and value are empty.
                if (string.IsNullOrEmpty(DisplayName))
                {
                    DisplayName = value;
                }
            }
        }

        [Required(AllowEmptyStrings = true), StringLength(1024)]
        public virtual string DisplayNameStored { get; set; }

        public virtual string DisplayName
        {
            get { return !string.IsNullOrEmpty(DisplayNameStored) ? DisplayNameStored : Path; }
            set { DisplayNameStored = value; }
        }

        public virtual bool IsDeletedOrClosed { get; set; }

        public virtual bool IsActive { get; set; }

        [Required]
        public virtual Repository Repository { get; set; }

        public virtual DateTime? LastCommitDate { get; set; }

        public virtual DateTime? LastBuildDate { get; set; }

        public virtual string HeadRevision { get; set; }
    }

    public class RepositoryBranchFactory : IRepositoryBranchFactory
    {
        private readonly Repository _repository;

        public RepositoryBranchFactory(Repository repository)
        {
            _repository = repository;
        }

        private RepositoryBranch CreateBranch(string path, string displayName)
        {
            // A null name becomes the path, so Create("feature/x") stores "feature/x" rather than
            // relying on the getter fallback.
            if (displayName == null)
            {
                displayName = path;
            }
            return new RepositoryBranch(_repository, path, displayName);
        }

        public IRepositoryBranch Create(string path, string displayName = null)
        {
            return CreateBranch(path, displayName);
        }
    }
}
