/*
 * Summarises one configuration: its id, name, description and enabled state, the owning project as
 * a SecurableEntityDTO, the last build, the running and queued builds with their counts,
 * statistics, tags and three button flags. The two constructors leave the object in different
 * states. The parameterless one makes every collection and Statistics non-null, while the id-based
 * one fills only identity, project and permissions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigurationSummaryDTO : SecurableDTO
    {
        /// <summary>
        /// Also sets the inherited Permissions to an empty list.
        /// </summary>
        public ConfigurationSummaryDTO()
        {
            RunningBuilds = new List<BuildDTO>();
            QueuedBuilds = new List<BuildDTO>();
            BuildTags = new List<string>();
            Permissions = new List<PermissionDTO>();
            Statistics = new ConfigurationStatisticsDTO();
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so RunningBuilds, QueuedBuilds,
        /// BuildTags and Statistics stay null unless a caller assigns them.
        /// </summary>
        public ConfigurationSummaryDTO(Guid configId, string configName, Guid projectId, string projectName, string slugName, IList<PermissionDTO> projectPermissions, IList<PermissionDTO> configPermissions)
        {
            Id = configId;
            Name = configName;
            // The project permissions go on the nested project entity, kept apart from
            // configPermissions on this object.
            Project = new SecurableEntityDTO()
            {
                Id = projectId,
                Name = projectName,
                Slug = slugName,
                Permissions = projectPermissions,
            };
            Permissions = configPermissions;
        }

        [DataMember(Order = 11)]
        public Guid Id { get; set; }

        [DataMember(Order = 12)]
        public string Name { get; set; }

        [DataMember(Order = 13)]
        public string Description { get; set; }

        [DataMember(Order = 14)]
        public bool Enabled { get; set; }

        [DataMember(Order = 15)]
        public SecurableEntityDTO Project { get; set; }

        [DataMember(Order = 16)]
        public BuildDTO LastBuild { get; set; }

        /// <summary>
        /// These counts are set independently of the RunningBuilds and QueuedBuilds lists, and
        /// nothing keeps them equal.
        /// </summary>
        [DataMember(Order = 17)]
        public int RunningBuildsCount { get; set; }

        [DataMember(Order = 18)]
        public int QueuedBuildsCount { get; set; }

        [DataMember(Order = 19)]
        public ConfigurationStatisticsDTO Statistics { get; set; }

        [DataMember(Order = 20)]
        public IList<BuildDTO> RunningBuilds { get; set; }

        [DataMember(Order = 21)]
        public IList<BuildDTO> QueuedBuilds { get; set; }

        [DataMember(Order = 22)]
        public IList<string> BuildTags { get; set; }

        [DataMember(Order = 23)]
        public bool EnableQueueBuildButton { get; set; }

        [DataMember(Order = 24)]
        public bool EnableQuickStartBuildButton { get; set; }

        [DataMember(Order = 25)]
        public bool EnableRequeueBuildButton { get; set; }
    }
}
