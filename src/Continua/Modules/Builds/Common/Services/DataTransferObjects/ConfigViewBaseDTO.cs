/*
 * Data contract for a build configuration: an id, a name, an enabled flag, several Can* and
 * Enable* booleans, three build counts, the last build and an Updated flag, added to the members
 * inherited from SecurableDTO. Every property is a plain auto-property, and nothing here computes
 * or checks one value against another.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigViewBaseDTO : SecurableDTO
    {
        /// <summary>
        /// Orders here start at 11. DataContractSerializer writes base-class members before derived
        /// ones, and a member added after Order 25 leaves the existing sequence unchanged.
        /// </summary>
        [DataMember(Order = 11)]
        public Guid Id { get; set; }

        [DataMember(Order = 12)]
        public string Name { get; set; }

        [DataMember(Order = 13)]
        public bool Enabled { get; set; }

        [DataMember(Order = 14)]
        public bool CanStart { get; set; }

        [DataMember(Order = 15)]
        public bool CanPromote { get; set; }

        [DataMember(Order = 16)]
        public bool CanStop { get; set; }

        [DataMember(Order = 17)]
        public bool CanEdit { get; set; }

        /// <summary>
        /// The running, queued and initialising counts are separate integers that the caller fills.
        /// Nothing here keeps them consistent with LastBuild.
        /// </summary>
        [DataMember(Order = 18)]
        public int RunningBuildsCount { get; set; }

        [DataMember(Order = 19)]
        public int QueuedBuildsCount { get; set; }

        [DataMember(Order = 20)]
        public int InitialisingBuildsCount { get; set; }

        /// <summary>
        /// Nothing here initialises LastBuild, so it is null until a caller assigns it.
        /// </summary>
        [DataMember(Order = 21)]
        public BuildDTO LastBuild { get; set; }

        [DataMember(Order = 22)]
        public bool EnableQueueBuildButton { get; set; }

        [DataMember(Order = 23)]
        public bool EnableQuickStartBuildButton { get; set; }

        [DataMember(Order = 24)]
        public bool Updated { get; set; }

        [DataMember(Order = 25)]
        public bool CanSkipConditions { get; set; }
    }
}
