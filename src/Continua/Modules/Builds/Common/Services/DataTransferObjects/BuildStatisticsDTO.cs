using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Build, agent and licence counts for the dashboard of the signed-in user.
    /// </summary>
    [DataContract]
    public class BuildStatisticsDTO : DataTransferObject
    {
        /// <summary>
        /// True when the user can see every configuration, so the counts are complete.
        /// </summary>
        [DataMember(Order = 1)]
        public bool ForAllViewableConfigs { get; set; }

        [DataMember(Order = 2)]
        public int NumberOfLicencesAvailable { get; set; }

        [DataMember(Order = 3)]
        public int NumberOfAvailableAgents { get; set; }

        [DataMember(Order = 4)]
        public int NumberOfHiddenConfigurations { get; set; }

        [DataMember(Order = 5)]
        public int QueuedBuildsCount { get; set; }

        [DataMember(Order = 6)]
        public int RunningBuildsCount { get; set; }

        [DataMember(Order = 7)]
        public int TotalQueuedBuildsCount { get; set; }

        [DataMember(Order = 8)]
        public int TotalRunningBuildsCount { get; set; }

        /// <summary>
        /// A warning about low disk space, or null.
        /// </summary>
        [DataMember(Order = 9)]
        public string AvailableDiskSpace { get; set; }
    }
}
