/*
 * Holds a build configuration's settings and the collections it owns, as an entity whose members
 * are all virtual. Both constructors leave every collection non-null and empty, and the full
 * constructor also adds a first version that is both in Versions and Latest. Setting Name keeps
 * NameLower in step; the manager's lookups compare against NameLower. AppendVersion is the one
 * member here that numbers versions and moves Latest, so Latest.Version is the highest number in
 * the list as long as versions are added through it.
 */
using System;
using System.Collections.Generic;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// A build configuration of a project: its versions (stages, event handlers), repositories,
    /// triggers, conditions, variables and build numbering.
    /// </summary>
    public class Configuration : Entity<Configuration>, INamedEntity, ISecurable
    {
        private string _name;

        /// <summary>
        /// Enabled and the queue, quick-start and requeue buttons all start on. NextBuildNumber
        /// starts at 1, so a new configuration has its own build number counter rather than falling
        /// back to the project's.
        /// </summary>
        public Configuration()
        {
            Enabled = true;
            EnableQueueBuildButton = true;
            EnableQuickStartBuildButton = true;
            EnableRequeueBuildButton = true;
            NextBuildNumber = 1;
            Statistics = new ConfigurationStatistics();
            VariablePrompts = new List<VariablePrompt>();
            Repositories = new List<Repository>();
            RepositoryBranchMappings = new List<RepositoryBranchLinkage>();
            DefaultRepositoryBranches = new List<ConfigurationRepositoryDefaultBranch>();
            Versions = new List<ConfigurationVersion>();
            Triggers = new List<Trigger>();
            Conditions = new List<ConfigurationCondition>();
            BuildReportDefinitions = new List<BuildReportDefinition>();
        }

        /// <summary>
        /// A new configuration of the project, with its variable namespace below the project's and
        /// a first, empty version.
        /// </summary>
        public Configuration(Project project, string name, string description, string versionFormat) : this()
        {
            Project = project;
            Name = name;
            Description = description;
            VersionFormat = versionFormat;
            // The configuration's variable namespace is named after the configuration and built on
            // the project's variables, so project must not be null here.
            VariableNamespace = new VariableNamespace(name, project.Variables);
            // Latest has to be added to Versions as well, or AppendVersion would number the next
            // version correctly while Versions lacked this one.
            Latest = new ConfigurationVersion(this);
            Versions.Add(Latest);
        }

        public virtual string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // A null name leaves NameLower null. Lookups lower-case the requested name with
                // the same ToLowerInvariant, so names that differ only in case match.
                NameLower = value?.ToLowerInvariant();
            }
        }

        public virtual string NameLower { get; set; }
        public virtual string NameSortCode { get; set; }
        public virtual string Description { get; set; }
        public virtual string VersionFormat { get; set; }
        /// <summary>
        /// Null means the configuration has no counter of its own and build numbers come from the
        /// project's NextBuildNumber.
        /// </summary>
        public virtual int? NextBuildNumber { get; set; }
        public virtual bool Enabled { get; set; }
        public virtual bool EnableQueueBuildButton { get; set; }
        public virtual bool DefaultForceRepositoryCheck { get; set; }
        public virtual bool DefaultAccumulateChanges { get; set; }
        public virtual bool DecrementBuildNumberOnDiscard { get; set; }
        /// <summary>
        /// Zero or less turns the daily reset off; a positive value is the number the first build
        /// of each UTC day starts from.
        /// </summary>
        public virtual int DailyBuildNumberResetNumber { get; set; }
        public virtual BuildChangesetAssociationOptions DefaultChangesetAssociation { get; set; }
        public virtual bool EnableQuickStartBuildButton { get; set; }
        public virtual bool EnableRequeueBuildButton { get; set; }

        public virtual ConfigurationStatistics Statistics { get; set; }
        public virtual Project Project { get; set; }
        public virtual VariableNamespace VariableNamespace { get; set; }
        public virtual IList<VariablePrompt> VariablePrompts { get; set; }
        public virtual IList<Repository> Repositories { get; set; }
        public virtual IList<RepositoryBranchLinkage> RepositoryBranchMappings { get; set; }
        public virtual IList<ConfigurationRepositoryDefaultBranch> DefaultRepositoryBranches { get; set; }
        public virtual ConfigurationVersion Latest { get; set; }
        public virtual IList<ConfigurationVersion> Versions { get; set; }
        public virtual IList<Trigger> Triggers { get; set; }
        public virtual IList<ConfigurationCondition> Conditions { get; set; }
        public virtual IList<BuildReportDefinition> BuildReportDefinitions { get; set; }

        /// <summary>
        /// Makes the version the latest, numbered one after the current latest.
        /// </summary>
        public virtual void AppendVersion(ConfigurationVersion version)
        {
            // Overwrites any number the version already had. With no Latest the version becomes 1;
            // if Latest is version 3, the new one becomes 4 and then replaces it as Latest.
            version.Version = (Latest?.Version ?? 0) + 1;
            Versions.Add(version);
            Latest = version;
        }

        public virtual ISecurable ParentSecurable
        {
            // The owning project is the parent securable of the configuration.
            get { return Project; }
        }

        public virtual SecurableType GetSecurableType()
        {
            return SecurableType.Configuration;
        }

        public virtual string GetSecurableName()
        {
            return Name;
        }
    }
}
