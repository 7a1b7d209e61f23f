/*
 * Holds the builds module's data folder paths, a build-log setting and the names of its database
 * tables, views and columns as string constants. LocalDataPath joins the application data path
 * with "Server", and DataSharePath holds that same string. AutogenerateBuildLog is read from the
 * app settings once, when the class is first used, and is false when the setting is absent. Many
 * database names are aliases that take their value from another constant, so changing the literal
 * updates every alias with it. Because all database names are const, their values are compiled
 * into the code that uses them, so any code that reads them must be rebuilt after a change.
 */
using System.IO;
using Continua.Shared.Configuration;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Constants of the builds module. Database holds the names of the builds tables, views and
    /// columns as the database migrations create them.
    /// </summary>
    public static class BuildConstants
    {
        /// <summary>
        /// The server's builds data folder, under the application data path; repository caches and workspaces live beneath it.
        /// </summary>
        public static readonly string LocalDataPath = Path.Combine(Shared.Constants.Constants.ApplicationDataPath, "Server");

        /// <summary>
        /// The same folder as agents reach it; agents on this machine use the local path itself.
        /// </summary>
        public static readonly string DataSharePath = LocalDataPath;

        /// <summary>
        /// Whether a text copy of each build log is written as the build runs; otherwise it is generated when asked for.
        /// </summary>
        public static readonly bool AutogenerateBuildLog = ConfigurationUtilities.GetAppSettingValueOrDefault("Continua.Builds.AutogenerateBuildLog", false);

        /// <summary>
        /// SQL written with these constants only reaches the right objects when each value matches
        /// the name in the database exactly.
        /// </summary>
        public static class Database
        {
            /// <summary>
            /// Several members here are second names for the same table. They hold no literal of
            /// their own, so each alias follows its source constant.
            /// </summary>
            public static class TableNames
            {
                public const string AgentCachedRepository = "builds_agentcachedrepository";
                public const string AgentProperty = "builds_agentproperty";
                public const string Artifact = "builds_artifact";
                public const string Build = "builds_build";
                public const string BuildChangeset = "builds_buildchangeset";
                public const string BuildEventHandler = "builds_buildeventhandler";
                public const string BuildEventHandlerData = "builds_buildeventhandlerdata";
                public const string BuildRepository = "builds_buildrepository";
                public const string Changeset = "builds_changeset";
                public const string ChangesetFile = "builds_changesetfile";
                /// <summary>
                /// Both spellings give the same table name. Only ChangesetFile carries the literal,
                /// so change that one.
                /// </summary>
                public const string ChangeSetFile = ChangesetFile;
                public const string ChangesetIssue = "builds_changesetissue";
                public const string ChangesetTag = "builds_changesettag";
                public const string Configuration = "builds_configuration";
                public const string ConfigurationRepository = "builds_configurationrepository";
                /// <summary>
                /// The stored names of this table and the next are shortened to "configrepo…", so
                /// they cannot be derived from the member names.
                /// </summary>
                public const string ConfigurationRepositoryBranchLinkage = "builds_configrepobranchlinkage";
                public const string ConfigurationRepositoryDefaultBranch = "builds_configrepodefaultbranch";
                public const string ConfigurationStatistics = "builds_configurationstatistics";
                public const string ConfigurationVersion = "builds_configurationversion";
                public const string ConfigurationVersionRepository = "builds_configurationversionrepository";
                public const string IssueConnector = "builds_issueconnector";
                public const string Repository = "builds_repository";
                public const string RepositoryBranch = "builds_repositorybranch";
                /// <summary>
                /// Branch and RepositoryBranch give the same table name.
                /// </summary>
                public const string Branch = RepositoryBranch;
                public const string RepositoryData = "builds_repositorydata";
                public const string Stage = "builds_stage";
                public const string Tag = "builds_buildtag";
                public const string Trigger = "builds_trigger";
                /// <summary>
                /// This is the only table name here without the "builds_" prefix.
                /// </summary>
                public const string User = "core_user";

                // The names as the migrations of versions 26 to 34 give them.
                public const string ArtifactDbTableName = Artifact;
                /// <summary>
                /// These "DbTableName" members reuse the literals above, except ExpirationPolicy,
                /// StageDefinition, StageDefinitionPromoteCondition, TriggerData and UnitTest,
                /// which appear only in this group.
                /// </summary>
                public const string BuildChangesetDbTableName = BuildChangeset;
                public const string BuildDbTableName = Build;
                public const string BuildTagDbTableName = Tag;
                public const string ConfigurationDbTableName = Configuration;
                public const string ExpirationPolicyDbTableName = "builds_expirationpolicy";
                public const string RepositoryDataDbTableName = RepositoryData;
                public const string StageDefinitionDbTableName = "builds_stagedefinition";
                public const string StageDefinitionPromoteConditionDbTableName = "builds_stagedefinitionpromotecondition";
                public const string TriggerDataDbTableName = "builds_triggerdata";
                public const string TriggerDbTableName = Trigger;
                public const string UnitTestDbTableName = "builds_unittest";
                /// <summary>
                /// A view name kept among the table names. Its value comes from
                /// ViewNames.BuildSummaryView.
                /// </summary>
                public const string BuildSummaryViewName = ViewNames.BuildSummaryView;
                /// <summary>
                /// Unlike the summary view above, this view name has no entry in ViewNames.
                /// </summary>
                public const string BuildHistorySummaryViewName = "builds_buildsummaryhistory_view";
            }

            /// <summary>
            /// These hold the view name literals that Views and TableNames refer to.
            /// </summary>
            public static class ViewNames
            {
                public const string BuildSummaryView = "builds_buildsummary_view";
                public const string ChangesetView = "builds_changeset_view";
                public const string BuildChangesetView = "builds_buildchangeset_view";
                /// <summary>
                /// Unlike the other three views, this name has no "_view" suffix.
                /// </summary>
                public const string ViewableConfigurationsView = "builds_viewableconfigurations";
            }

            /// <summary>
            /// These are short aliases of two ViewNames entries.
            /// </summary>
            public static class Views
            {
                public const string Changeset = ViewNames.ChangesetView;
                public const string BuildChangeset = ViewNames.BuildChangesetView;
            }

            /// <summary>
            /// Column names are grouped by table. The same name, such as "configurationid" or "id",
            /// is repeated as a separate constant in each table that has it.
            /// </summary>
            public static class ColumnNames
            {
                public static class ChangeSetFile
                {
                    public const string RelativePath = "relativepath";
                }

                public static class Configuration
                {
                    public const string Id = "id";
                    public const string DefaultChangeSetAssociation = "defaultchangesetassociation";
                }

                /// <summary>
                /// Each row ties a configuration and a triggering repository branch to another
                /// repository branch.
                /// </summary>
                public static class ConfigurationRepositoryBranchLinkage
                {
                    public const string ConfigurationId = "configurationid";
                    public const string TriggeringRepositoryBranchId = "triggeringrepositorybranchid";
                    public const string OtherRepositoryBranchId = "otherrepositorybranchid";
                }

                public static class ConfigurationRepositoryDefaultBranch
                {
                    public const string ConfigurationId = "configurationid";
                    public const string RepositoryId = "repositoryid";
                    public const string RepositoryBranchId = "repositorybranchid";
                }

                public static class Repository
                {
                    public const string Id = "id";
                }

                public static class RepositoryBranch
                {
                    public const string Id = "id";
                    public const string RepositoryId = "repositoryid";
                    /// <summary>
                    /// This value comes from DBStandardColumns.Path, so changing "path" there also
                    /// changes it here.
                    /// </summary>
                    public const string Path = DBStandardColumns.Path;
                    public const string LastCommitDate = "lastcommitdate";
                    public const string LastBuildDate = "lastbuilddate";
                }

                public static class Stage
                {
                    public const string PromotedByUserId = "promotedbyuserid";
                }

                public static class Trigger
                {
                    public const string OverrideRepositoryBranchMappings = "overriderepositorybranchmappings";
                }
            }

            /// <summary>
            /// These column names are not grouped by table. Their names match ChangesetDTO's
            /// FileCount, IssueCount, TagCount and FirstTagName properties.
            /// </summary>
            public static class ChangesetColumns
            {
                public const string ChangesetState = "changesetstate";
                public const string FileCount = "filecount";
                public const string IssueCount = "issuecount";
                public const string TagCount = "tagcount";
                public const string FirstTagName = "firsttagname";
            }

            /// <summary>
            /// These are column names shared by more than one table. RepositoryBranch.Path refers
            /// to Path here.
            /// </summary>
            public static class DBStandardColumns
            {
                public const string Path = "path";
                public const string DisplayName = "displayname";
            }

            /// <summary>
            /// Holds the column for a property's collected value.
            /// </summary>
            public static class PropertyColumns
            {
                public const string CollectedValue = "collectedvalue";
            }
        }
    }
}
