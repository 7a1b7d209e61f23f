using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines what data should be included in the fetch of a BuildSummary.
    /// </summary>
    [DataContract]
    [Flags]
    public enum SummaryFetchType
    {
        /// <summary>
        /// Include just the build summary.
        /// </summary>
        [EnumMember] SummaryOnly = 0,
        /// <summary>
        /// Include associated builds.
        /// </summary>
        [EnumMember] WithSummaryBuilds = 1,
        /// <summary>
        /// Include history (success) builds.
        /// </summary>
        [EnumMember] WithHistoryBuilds = 2,
        /// <summary>
        /// Include history build tags.
        /// </summary>
        [EnumMember] WithHistoryBuildTags = 4,
    }
}
