namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines the type of filter to apply for in the build history.
    /// </summary>
    public enum BuildHistoryFilterType
    {
        /// <summary>
        /// Filter for matching version.
        /// </summary>
        Version = 4,
        /// <summary>
        /// Filter for matching status.
        /// </summary>
        Status = 3,
        /// <summary>
        /// Filter based on the user that invoked the build.
        /// </summary>
        StartedBy = 2,
        /// <summary>
        /// Filter for matching tag.
        /// </summary>
        Tag = 0,
        /// <summary>
        /// Filter for matching repository branch.
        /// </summary>
        RepositoryBranch = 1
    }
}
