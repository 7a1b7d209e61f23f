/*
 * Constant message templates for the builds UI service's error logging, using string.Format-style
 * numbered placeholders. In each "Details" template, the details go into the highest-numbered
 * placeholder. The first two entries read as subjects that can fill the {0} of the "of {0}" view
 * templates.
 */
namespace Continua.Modules.Builds.Properties
{
    /// <summary>
    /// The builds module's log message texts; format items as the callers pass them.
    /// </summary>
    internal static class BuildsResources
    {
        /// <summary>
        /// Has no placeholders, so it can fill a view template directly, for example "data for the
        /// list view of all projects".
        /// </summary>
        public const string BuildUIServiceAllProjects = "all projects";
        /// <summary>
        /// Is itself a template: formatting it with the slug "web" gives "project with slug 'web'",
        /// and that text can then fill a view template's {0}.
        /// </summary>
        public const string BuildUIServiceProjectWithSlug = "project with slug '{0}'";
        /// <summary>
        /// Takes two items: the property name in {0} and the details in {1}.
        /// </summary>
        public const string BuildUIServiceErrorGettingPropertyPageSize = "An error occurred while getting the page size property '{0}'. Details: {1}";
        public const string BuildUIServiceErrorGettingDataForListView = "An error occurred while getting data for the list view of {0}. Details: {1}";
        public const string BuildUIServiceErrorGettingDataForBuildsView = "An error occurred while getting data for the builds view of {0}. Details: {1}";
        public const string BuildUIServiceErrorGettingDataForDetailsView = "An error occurred while getting data for the details view of {0}. Details: {1}";
        public const string BuildUIServiceErrorGettingDataForTileView = "An error occurred while getting data for the tile view of {0}. Details: {1}";
        public const string BuildUIServiceDiskErrorAccessingLocalDataPath = "An error occurred while accessing the local data path '{0}'. Details: {1}";
        public const string BuildUIServiceDiskNotFoundAccessingLocalDataPath = "The disk of the local data path '{0}' was not found. Details: {1}";
        /// <summary>
        /// Takes only one item, so the details go into {0} here.
        /// </summary>
        public const string BuildUIServiceDiskMinimumMegabytesPropertyError = "An error occurred while getting the minimum available disk space property. Details: {0}";
        /// <summary>
        /// Has no subject argument either, so the details are {0}.
        /// </summary>
        public const string BuildUIServiceErrorGettingStatsDataForUI = "An error occurred while getting statistics for the dashboard. Details: {0}";
        /// <summary>
        /// Takes three items: the configuration, then the project slug, then the details in {2}.
        /// </summary>
        public const string BuildUIServiceErrorGettingConfigDetailSummaryForProjectSlug = "An error occurred while getting the summary of configuration '{0}' of project with slug '{1}'. Details: {2}";
        public const string BuildUIServiceErrorGettingBuildSummaryById = "An error occurred while getting the summary of build with id {0}. Details: {1}";
        public const string BuildUIServiceErrorGettingUnitTestMetrics = "An error occurred while getting unit test metrics of build with id {0}. Details: {1}";
        public const string BuildUIServiceErrorGettingUnitTestsById = "An error occurred while getting unit tests of build with id {0}. Details: {1}";
        public const string BuildUIServiceErrorWhetherBuildHasNewFailedUnitTests = "An error occurred while checking whether build with id {0} has new failed unit tests. Details: {1}";
        public const string BuildUIServiceErrorGettingUnitTestSummaryById = "An error occurred while getting the unit test summary of build with id {0}. Details: {1}";
        /// <summary>
        /// Takes the report name in {0}, the build id in {1} and the details in {2}.
        /// </summary>
        public const string BuildUIServiceErrorGettingExpandedReportFilePath = "An error occurred while getting the file path of report '{0}' of build with id {1}. Details: {2}";
        /// <summary>
        /// Takes the project slug in {0} and the details in {1}.
        /// </summary>
        public const string BuildUIServiceGetCCTrayDataError = "An error occurred while getting CCTray data for project with slug '{0}'. Details: {1}";
    }
}
