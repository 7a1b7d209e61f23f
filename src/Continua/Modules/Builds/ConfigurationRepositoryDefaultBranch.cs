namespace Continua.Modules.Builds
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using Continua.Modules.Builds.Repositories.Branches;

    /// <summary>
    /// Maps the default repository branch for a configuration
    /// </summary>
    public class ConfigurationRepositoryDefaultBranch
    {
        /// <summary>
        /// Parameterless constructor leaves both ids as Guid.Empty and the branch null; callers
        /// must set ConfigurationId and RepositoryId before use.
        /// </summary>
        public ConfigurationRepositoryDefaultBranch()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ConfigurationRepositoryDefaultBranch"/> class
        /// </summary>
        /// <param name="configurationId">Configuration to use</param>
        /// <param name="repositoryId">Repository to use</param>
        /// <param name="defaultRepoBranch">Default repository branch</param>
        /// <param name="autoMatchBranchesToTriggeringBranch">Automatically match branches from triggering branch</param>
        /// <param name="defaultBranchExpression">Expression to determine git branch from triggering branch</param>
        public ConfigurationRepositoryDefaultBranch(Guid configurationId, Guid repositoryId, RepositoryBranch defaultRepoBranch, bool autoMatchBranchesToTriggeringBranch, string defaultBranchExpression)
        {
            this.ConfigurationId = configurationId;
            this.RepositoryId = repositoryId;
            this.DefaultBranch = defaultRepoBranch;
            this.AutoMatchBranchesToTriggeringBranch = autoMatchBranchesToTriggeringBranch;
            this.DefaultBranchExpression = defaultBranchExpression;
        }

        /// <summary>
        /// Gets or sets the configuration id
        /// </summary>
        [Required]
        public virtual Guid ConfigurationId { get; set; }

        /// <summary>
        /// Gets or sets the repository id
        /// </summary>
        [Required]
        public virtual Guid RepositoryId { get; set; }

        /// <summary>
        /// Gets or sets the default repository branch
        /// </summary>
        public virtual RepositoryBranch DefaultBranch { get; set; }

        /// <summary>
        /// Expression used to derive the branch from the triggering branch, stored alongside the
        /// fixed DefaultBranch.
        /// </summary>
        public virtual string DefaultBranchExpression { get; set; }

        /// <summary>
        /// When true, branches are matched to the triggering branch; otherwise DefaultBranch is
        /// used as stored.
        /// </summary>
        public virtual bool AutoMatchBranchesToTriggeringBranch { get; set; }

        /// <summary>
        /// Integer key, separate from the configuration and repository ids; one row per
        /// configuration and repository pair.
        /// </summary>
        public virtual int Id { get; set; }
    }
}
