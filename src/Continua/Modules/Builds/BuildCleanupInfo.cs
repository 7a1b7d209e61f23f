/*
 * Holds the subset of a build's fields that cleanup works from: its pin time, finish time, whether
 * its workspace may be cleaned, and which cleanup flags are already set.
 */
namespace Continua.Modules.Builds
{
    using System;
    using Continua.Modules.Builds.Common;

    /// <summary>
    /// Strips building cleanup related info from a build
    /// </summary>
    public class BuildCleanupInfo
    {
        protected BuildCleanupInfo()
        {
            // State is Unknown until set; the other properties keep their type defaults, such as
            // Id 0 and null dates.
            this.State = BuildState.Unknown;
        }

        public int Id { get; set; }

        public DateTime? Pinned { get; set; }

        public Guid ConfigurationId { get; set; }

        public bool CanCleanupWorkspace { get; set; }

        public DateTime? Finished { get; set; }

        public CleanupFlags CleanedUp { get; set; }

        public BuildState State { get; set; }

        public BuildSummaryState SummaryState { get; set; }
    }
}
