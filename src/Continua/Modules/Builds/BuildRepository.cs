using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Defines a Repository to build for a particular <see cref="Build"/>.
    /// </summary>
    public class BuildRepository
    {
        /// <summary>
        /// Empty constructor used by NHibernate. 
        /// </summary>
        protected BuildRepository()
        {
        }

        /// <summary>
        /// Constructs a BuildRepository
        /// </summary>
        /// <param name="build">The <see cref="Build"/> that contains this repository</param>
        /// <param name="repository">The <see cref="Repository"/> this will be checked out from</param>
        public BuildRepository(Build build, Repository repository)
        {
            // Only the build and the repository are set here; CacheRevision, Branch, TagName,
            // Revision and LatestBranchTag stay null and CommitsSinceLatestBranchTag stays 0 until
            // assigned.
            Build = build;
            Repository = repository;
        }

        /// <summary>
        /// The unique identifier of the BuildRepository
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// The revision of the repository cache.
        /// </summary>
        [StringLength(256)]
        public virtual string CacheRevision { get; set; }

        /// <summary>
        /// The repository this will be checked out from.
        /// </summary>
        [Required]
        public virtual Repository Repository { get; set; }

        /// <summary>
        /// Version control branch.
        /// </summary>
        [StringLength(1024 * 1024 * 10)]
        public virtual string Branch { get; set; }

        /// <summary>
        /// Display name for the branch; if null, displayed as the value of <see cref="Branch"/>.
        /// </summary>
        [StringLength(1024)]
        public virtual string BranchDisplayName { get; set; }

        /// <summary>
        /// The name of the tag to build from.
        /// </summary>
        [StringLength(256)]
        public virtual string TagName { get; set; }

        /// <summary>
        /// Version control revision.
        /// </summary>
        [StringLength(256)]
        public virtual string Revision { get; set; }

        /// <summary>
        /// The latest tag on the branch of the build.
        /// </summary>
        public virtual ChangesetTag LatestBranchTag { get; set; }

        /// <summary>
        /// The total commits from the latest tag.
        /// </summary>
        [StringLength(256)]
        public virtual int CommitsSinceLatestBranchTag { get; set; }

        /// <summary>
        /// The <see cref="Build"/> the <see cref="BuildRepository"/> belongs to.
        /// </summary>
        public virtual Build Build { get; set; }

        /// <summary>
        /// The property namespace of this repository, if any
        /// </summary>
        public virtual string PropertyNamespace
        {
            get
            {
                // The null-conditional and the cast give null when there is no repository, the
                // repository has no plug-in, or the plug-in is not a VersionControlPlugIn. All
                // three cases then fall through to the empty string below.
                var plugIn = Repository?.PlugIn as VersionControlPlugIn;
                // Returning an empty string instead of null means callers always get a string and
                // need no null check before using the namespace.
                return plugIn == null ? "" : plugIn.PropertyNamespace;
            }
        }
    }
}
