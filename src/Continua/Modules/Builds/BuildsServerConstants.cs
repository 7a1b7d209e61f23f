namespace Continua.Modules.Builds
{
    /// <summary>
    /// Namespaces and names of the server properties that the builds UI reads.
    /// </summary>
    public static class BuildsServerConstants
    {
        public const string PropertyKeyProjectListViewPageSize = "Server.ProjectsView.List";
        public const string PropertyKeyProjectDetailsViewPageSize = "Server.ProjectsView.Details";
        public const string PropertyKeyProjectTilesViewPageSize = "Server.ProjectsView.Tiles";

        /// <summary>
        /// Below this many megabytes of free disk space the UI shows a warning.
        /// </summary>
        public const string PropertyKeyAvailableDiskSpace = "Server.AvailableDiskSpace";
        public const string MinimumMbForAvailableDiskSpacePropertyName = "MinimumMb";
    }
}
