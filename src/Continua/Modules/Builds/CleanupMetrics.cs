namespace Continua.Modules.Builds
{
    using System.ComponentModel;

    /// <summary>
    /// Running counters for one cleanup pass. Counters are built up with ++ or setters and cleared
    /// with Reset; none of them guard against overflow.
    /// </summary>
    public class CleanupMetrics
    {
        /// <summary>
        /// Gets the total number of configurations that clean up ran on.
        /// </summary>
        [Description("Total number of configurations that clean up ran on")]
        public int TotalConfigurations
        {
            // This is derived rather than stored, so it always matches its two parts. For example,
            // 3 archived plus 7 non-archived gives 10.
            get { return this.TotalArchivedConfigurations + this.TotalNonArchivedConfigurations; }
        }

        /// <summary>
        /// Gets or sets the number of builds that were analysed for cleanup.
        /// </summary>
        [Description("Number of builds that clean up policies were applied to")]
        public int BuildsToClean { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which artifacts were cleaned up.
        /// </summary>
        [Description("Number of builds for which artifacts were cleaned up")]
        public int ArtifactsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which reports were cleaned up.
        /// </summary>
        [Description("Number of builds for which reports were cleaned up")]
        public int ReportsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number builds for which logs were cleaned up.
        /// </summary>
        [Description("Number of builds for which logs were cleaned up")]
        public int LogsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds that completely removed from the database.
        /// </summary>
        [Description("Number of builds removed from database")]
        public int BuildsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which unit tests were cleaned up.
        /// </summary>
        [Description("Number of builds for which unit tests were cleaned up")]
        public int UnitTestsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which statistics (across all configurations) were cleaned up.
        /// </summary>
        [Description("Number of configuration for which statistics were cleaned up")]
        public int ConfigurationStatisticsCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which workspace files other than logs or artifacts were cleaned up.
        /// </summary>
        [Description("Number of builds for which workspace files other than logs or artifacts were cleaned up")]
        public int OtherFilesCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which agent workspaces were cleaned up.
        /// </summary>
        [Description("Number of builds for which agent workspaces were cleaned up")]
        public int AgentWorkspacesCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of configurations that were selected to clean all builds for. This is generally because the policy is set to cleanup everything (not just discarded builds).
        /// </summary>
        [Description("Number of configurations that were selected to clean all builds for")]
        public int ConfigurationsToCleanAll { get; set; }

        /// <summary>
        /// Gets or sets the number of configurations that were selected to clean completed and discarded builds for.
        /// </summary>
        /// <remarks>
        /// This is generally because the policy is set to cleanup only discarded builds (not active builds).
        /// </remarks>
        [Description("Number of configurations that were selected to clean completed and discarded builds for")]
        public int ConfigurationsToCleanCompletedAndDiscarded { get; set; }

        /// <summary>
        /// Gets the total number of configurations that were selected to clean.
        /// </summary>
        [Description("Total number of configurations that were selected to clean")]
        public int ConfigurationsToClean
        {
            // Also derived, for example 2 clean-all plus 5 completed-and-discarded gives 7. Reset
            // does not need to clear it.
            get { return this.ConfigurationsToCleanAll + this.ConfigurationsToCleanCompletedAndDiscarded; }
        }

        /// <summary>
        /// Gets or sets the number of builds for which the agent workspace clean up was not successful due to timeout.
        /// </summary>
        [Description("Number of builds for which the agent workspace clean up was not successful due to timeout")]
        public int AgentWorkspaceCleanupTimeouts { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which an error occurred during the agent workspace clean up.
        /// </summary>
        [Description("Number of builds for which an error occurred during the agent workspace clean up")]
        public int AgentWorkspaceCleanupErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which an error occurred during database clean up.
        /// </summary>
        [Description("Number of builds for which an error occurred during database clean up")]
        public int BuildCleanupErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which an error occurred during unit test clean up.
        /// </summary>
        [Description("Number of builds for which an error occurred during unit test clean up")]
        public int UnitTestCleanupErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of builds for which an error occurred during server workspace clean up.
        /// </summary>
        [Description("Number of builds for which an error occurred during server workspace clean up")]
        public int ServerWorkspaceCleanupErrors { get; set; }

        /// <summary>
        /// Gets or sets the number of archived repositories cleaned up
        /// </summary>
        [Description("Number of archived repositories cleaned up")]
        public int ArchivedRepositoriesCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of orphaned changesets cleaned up.
        /// </summary>
        [Description("Number of orphaned changesets cleaned up")]
        public int OrphanedChangesetsCleaned { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an error occurred while cleaning up archived repositories.
        /// </summary>
        [Description("True if an error occurred while cleaning up archived repositories")]
        public bool ArchivedRepositoriesCleanupErrored { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an error occurred while cleaning up orphaned changesets.
        /// </summary>
        [Description("True if an error occurred while cleaning up orphaned changesets")]
        public bool OrphanedChangesetsCleanupErrored { get; set; }

        /// <summary>
        /// Gets or sets the number of orphaned build folder cleaned up
        /// </summary>
        [Description("Number of orphaned build folder cleaned up")]
        public int OrphanedBuildFoldersCleaned { get; set; }

        /// <summary>
        /// Gets or sets the number of orphaned build folders which were not cleaned up due to an error
        /// </summary>
        [Description("Number of orphaned build folders which were not cleaned up due to an error")]
        public int OrphanedBuildFolderCleanupErrors { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning up of private messages for archived users was successful
        /// </summary>
        [Description("True if cleaning up of private messages for archived users was successful")]
        public bool PrivateMessagesForArchivedUsersCleanupCompleted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning up of private messages for archived users failed with an error
        /// </summary>
        [Description("True if cleaning up of private messages for archived users failed with an error")]
        public bool PrivateMessagesForArchivedUsersCleanupErrored { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning up of orphaned variable namespaces was successful
        /// </summary>
        [Description("True if cleaning up of orphaned variable namespaces was successful")]
        public bool OrphanedVariableNamespaceCleanupCompleted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether cleaning up of orphaned variable namespaces failed with an error
        /// </summary>
        [Description("True if cleaning up of orphaned variable namespaces failed with an error")]
        public bool OrphanedVariableNamespaceCleanupErrored { get; set; }
        /// <summary>
        /// Gets or sets the messgae of the first error
        /// </summary>
        [Description("Message of first cleanup error")]
        public string FirstErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the number of configurations that are not scheduled for cleanup
        /// </summary>
        [Description("Number of configurations not scheduled for cleanup")]
        public int ConfigurationsNotScheduledToCleanup { get; set; }

        /// <summary>
        /// Gets or sets the number of archived configurations without any builds to clean.
        /// </summary>
        [Description("Number of archived configurations without any builds to cleanup")]
        public int ArchivedConfigurationsWithoutBuilds { get; set; }

        /// <summary>
        /// Gets or sets the number of non-archived configurations without any builds to clean.
        /// </summary>
        [Description("Number of non-archived configurations without any builds to cleanup")]
        public int NonArchivedConfigurationsWithoutBuilds { get; set; }

        /// <summary>
        /// Gets the number of configurations without any builds to clean.
        /// </summary>
        [Description("Number of configurations without any builds to cleanup")]
        public int ConfigurationsWithoutBuilds
        {
            // Derived from the archived and non-archived counts without builds, so it cannot drift
            // from them.
            get { return this.ArchivedConfigurationsWithoutBuilds + this.NonArchivedConfigurationsWithoutBuilds; }
        }

        /// <summary>
        /// Gets or sets the number of archived configurations.
        /// </summary>
        [Description("Number of archived configurations")]
        public int TotalArchivedConfigurations { get; set; }

        /// <summary>
        /// Gets or sets the number of non-archived configurations.
        /// </summary>
        [Description("Number of non-archived configurations")]
        public int TotalNonArchivedConfigurations { get; set; }

        /// <summary>
        /// Gets a value indicating whether any errors occurred during the cleanup.
        /// </summary>
        [Description("True if any errors occurred during the cleanup")]
        public bool ErrorsOccurred
        {
            // Timeouts count as errors here. The count fields add to the result when above zero
            // and the flags add when true. The "Completed" flags and FirstErrorMessage are not
            // checked, so a stored message with all counters at zero still reports no errors.
            get
            {
                // When adding a new error counter or flag, include it here as well, otherwise
                // ErrorsOccurred will miss it.
                return this.BuildCleanupErrors > 0
                   || this.UnitTestCleanupErrors > 0
                   || this.ServerWorkspaceCleanupErrors > 0
                   || this.AgentWorkspaceCleanupTimeouts > 0
                   || this.AgentWorkspaceCleanupErrors > 0
                   || this.OrphanedChangesetsCleanupErrored
                   || this.ArchivedRepositoriesCleanupErrored
                   || this.PrivateMessagesForArchivedUsersCleanupErrored
                   || this.OrphanedVariableNamespaceCleanupErrored
                   || this.OrphanedBuildFolderCleanupErrors > 0;
            }
        }

        /// <summary>
        /// Resets all metrics.
        /// </summary>
        public void Reset()
        {
            // This must clear every settable field, including FirstErrorMessage. Otherwise the
            // next pass would keep a stale first error, because StoreErrorMessage only writes when
            // the message is blank. Any new field needs a line here too.
            this.TotalNonArchivedConfigurations = 0;
            this.TotalArchivedConfigurations = 0;
            this.NonArchivedConfigurationsWithoutBuilds = 0;
            this.ArchivedConfigurationsWithoutBuilds = 0;
            this.ConfigurationsNotScheduledToCleanup = 0;
            this.BuildsToClean = 0;
            this.ArtifactsCleaned = 0;
            this.ReportsCleaned = 0;
            this.LogsCleaned = 0;
            this.ServerWorkspaceCleanupErrors = 0;
            this.BuildsCleaned = 0;
            this.BuildCleanupErrors = 0;
            this.UnitTestsCleaned = 0;
            this.ConfigurationStatisticsCleaned = 0;
            this.OtherFilesCleaned = 0;
            this.AgentWorkspacesCleaned = 0;
            this.AgentWorkspaceCleanupTimeouts = 0;
            this.AgentWorkspaceCleanupErrors = 0;
            this.ConfigurationsToCleanAll = 0;
            this.ConfigurationsToCleanCompletedAndDiscarded = 0;
            this.ArchivedRepositoriesCleaned = 0;
            this.OrphanedChangesetsCleaned = 0;
            this.OrphanedChangesetsCleanupErrored = false;
            this.ArchivedRepositoriesCleanupErrored = false;
            this.OrphanedBuildFoldersCleaned = 0;
            this.OrphanedBuildFolderCleanupErrors = 0;
            this.PrivateMessagesForArchivedUsersCleanupCompleted = false;
            this.PrivateMessagesForArchivedUsersCleanupErrored = false;
            this.OrphanedVariableNamespaceCleanupCompleted = false;
            this.OrphanedVariableNamespaceCleanupErrored = false;
            this.UnitTestCleanupErrors = 0;
            // Setting this to null lets the next StoreErrorMessage call record its message.
            this.FirstErrorMessage = null;
        }

        /// <summary>
        /// One cleaned server workspace counts as one build each for artifacts, reports, logs and
        /// other files, so all four counters rise together by 1.
        /// </summary>
        public void IncrementServerWorkspacesCleaned()
        {
            this.ArtifactsCleaned++;
            this.ReportsCleaned++;
            this.LogsCleaned++;
            this.OtherFilesCleaned++;
        }

        /// <summary>
        /// Stores the message in FirstErrorMessage if it is not set
        /// </summary>
        /// <param name="message"></param>
        public void StoreErrorMessage(string message)
        {
            // The first non-blank message wins, and later calls are ignored. A blank or
            // whitespace-only stored value counts as unset, so a later message replaces it.
            // Passing null or whitespace never blocks a later real message.
            if (string.IsNullOrWhiteSpace(this.FirstErrorMessage))
            {
                this.FirstErrorMessage = message;
            }
        }
    }
}
