namespace Continua.Shared.Constants.Database
{
    /// <summary>
    /// Names of the tables and views that the database migrations create. Several names stand
    /// under more than one member because callers of different ages name them differently.
    /// </summary>
    public static class TableNames
    {
        /// <summary>
        /// VersionInfo keeps its mixed case, unlike the lower-case core_ and builds_ names below.
        /// </summary>
        public const string VersionInfo = "VersionInfo";
        public const string HiLo = "core_nh_hilo";

        public const string User = "core_user";
        /// <summary>
        /// Alias members reuse the first constant, so a table renamed there is renamed under every
        /// alias.
        /// </summary>
        public const string Users = User;
        public const string UserProperties = "core_userproperty";
        public const string UserNotificationPreferences = "core_usernotificationpreferences";
        public const string RolePermission = "core_rolepermission";
        public const string RoleRole = "core_rolerole";
        public const string SecurityEntityGroup = "core_securityentitygroup";
        public const string AccessControlListEntryPermission = "core_accesscontrollistentrypermission";
        public const string AccessControlListEntryRole = "core_accesscontrollistentryrole";
        public const string SubscriptionNotificationType = "core_subscriptionnotificationtype";
        public const string Subscriptions = "core_subscription";
        public const string Publishers = "core_publisher";
        public const string NotificationTemplates = "core_notificationtemplate";
        public const string PrivateMessage = "core_privatemessage";
        public const string PropertyCollector = "core_propertycollector";
        public const string Events = "core_event";

        public const string Agent = "builds_agent";
        public const string AgentFaults = "builds_agentfault";
        public const string Artifact = "builds_artifact";
        public const string Build = "builds_build";
        public const string Builds = Build;
        public const string BuildChangeset = "builds_buildchangeset";
        public const string BuildReportDefinition = "builds_buildreportdef";
        public const string BuildReportDefinitions = BuildReportDefinition;
        public const string BuildRepository = "builds_buildrepository";
        public const string BuildStage = "builds_stage";
        public const string BuildStatus = "builds_buildstatus";
        public const string BuildTag = "builds_buildtag";
        public const string Changeset = "builds_changeset";
        public const string ChangesetFile = "builds_changesetfile";
        public const string ChangesetIssue = "builds_changesetissue";
        public const string ChangesetTag = "builds_changesettag";
        public const string Configuration = "builds_configuration";
        public const string ConfigurationCondition = "builds_configurationcondition";
        public const string IssueConnector = "builds_issueconnector";
        public const string Repository = "builds_repository";
        public const string RepositoryData = "builds_repositorydata";
        public const string StageDefinition = "builds_stagedefinition";
        public const string Trigger = "builds_trigger";
        /// <summary>
        /// UnitTests names the v2 table, while Tables.UnitTest below still names builds_unittest.
        /// </summary>
        public const string UnitTests = "builds_unittestv2";
        public const string VariablePrompts = "builds_variableprompt";

        public const string BuildSummaryView = "builds_buildsummary_view";
        public const string BuildHistorySummaryView = "builds_buildsummaryhistory_view";
        public const string BuildTiles = "builds_buildtiles_view";
        public const string StagesView = "builds_stages_view";

        /// <summary>
        /// The table names that the build views of version 22 were written against.
        /// </summary>
        public static class Tables
        {
            /// <summary>
            /// Members shared with the names above are copied from them. The rest are literals,
            /// which need not match a current table.
            /// </summary>
            public const string Artifact = TableNames.Artifact;
            public const string Build = TableNames.Build;
            public const string BuildChangeset = TableNames.BuildChangeset;
            public const string BuildComments = "builds_buildcomments";
            public const string BuildMetric = "builds_buildmetric";
            public const string BuildRepository = TableNames.BuildRepository;
            public const string BuildStatus = TableNames.BuildStatus;
            public const string BuildTag = TableNames.BuildTag;
            public const string Configuration = TableNames.Configuration;
            public const string ConfigurationVersion = "builds_configurationversion";
            public const string Stage = TableNames.BuildStage;
            public const string Trigger = TableNames.Trigger;
            public const string UnitTest = "builds_unittest";
            public const string User = TableNames.User;
        }

        public static class Views
        {
            /// <summary>
            /// Upper-case aliases for the views. BUILD_SUMMARY and the next two are the same
            /// strings as the members above.
            /// </summary>
            public const string BUILD_SUMMARY = BuildSummaryView;
            public const string BUILD_SUMMARY_HISTORY = BuildHistorySummaryView;
            public const string BUILD_TILES = BuildTiles;
            public const string BUILD_DETAILS = "builds_builddetails_view";
            public const string BUILDS_LIST = "builds_buildlist_view";
            public const string METRICS_BUILD_DURATION = "builds_metrics_buildduration_view";
            public const string METRICS_UNITTESTS = "builds_metrics_crosstab_unittests";
        }

        /// <summary>
        /// Database type names as the migrations' IfDatabase takes them.
        /// </summary>
        public static class Database
        {
            public const string SqlServer = "sqlserver";
            public const string PostgreSQL = "postgres";
        }

        /// <summary>
        /// Foreign key names take the form fk_{from}_to_{to}.
        /// </summary>
        public static string ForeignKeyNamer(string fromTable, string toTable)
        {
            // For example, ForeignKeyNamer("builds_build", "core_user") gives
            // fk_builds_build_to_core_user. A null argument concatenates as empty, giving
            // fk__to_core_user.
            return "fk_" + fromTable + "_to_" + toTable;
        }

        /// <summary>
        /// Quotes a table name for an NHibernate mapping, which then quotes it in the dialect of
        /// the database.
        /// </summary>
        public static string EscapeTableName(string tableName)
        {
            // For example, core_user becomes `core_user`. The name is not checked, and a null one
            // gives just the two backticks.
            return "`" + tableName + "`";
        }
    }
}
