using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ExportSelectionDTO : DataTransferObject
    {
        /// <summary>
        /// All the id lists start empty, so a step that sends nothing means none selected rather
        /// than null.
        /// </summary>
        public ExportSelectionDTO()
        {
            ConfigurationIds = new List<Guid>();
            RepositoryIds = new List<Guid>();
            VariableIds = new List<Guid>();
            SharedResourceIds = new List<Guid>();
            CompletedSteps = new List<int>();
        }

        [DataMember(Order = 1)]
        public Guid ProjectId { get; set; }

        [DataMember(Order = 2)]
        public bool IncludeProjectDetails { get; set; }

        [DataMember(Order = 3)]
        public List<Guid> ConfigurationIds { get; set; }

        /// <summary>
        /// The Configuration Names are used to determine if the configuration Guid has been
        /// deliberately removed from the Id list. The stepping is supported by only membering persisting
        /// data. Can determine the active data client side by determining if the set of config ids to
        /// export is subset or superset of the names/ids of all configurations.
        /// </summary>
        [DataMember(Order = 4)]
        public string ConfigurationNames { get; set; }

        [DataMember(Order = 5)]
        public List<Guid> RepositoryIds { get; set; }

        [DataMember(Order = 6)]
        public List<Guid> SharedResourceIds { get; set; }

        [DataMember(Order = 7)]
        public List<Guid> VariableIds { get; set; }

        [DataMember(Order = 8)]
        public string FileName { get; set; }

        [DataMember(Order = 9)]
        public bool IncludeEncryptedSensitiveVariables { get; set; }

        [DataMember(Order = 10)]
        public bool IncludeProjectPermissions { get; set; }

        [DataMember(Order = 11)]
        public bool IncludeConfigurationPermissions { get; set; }

        [DataMember(Order = 12)]
        public List<int> CompletedSteps { get; set; }

        /// <summary>
        /// Order jumps from 18 to 119 for ConfigurationsChanged; new members must avoid both
        /// ranges.
        /// </summary>
        [DataMember(Order = 13)]
        public bool OmitDefaults { get; set; }

        /// <summary>
        /// Nullable so a step can leave the format unchosen.
        /// </summary>
        [DataMember(Order = 14)]
        public ExportFormat? ExportFormat { get; set; }

        [DataMember(Order = 15)]
        public string ProjectName { get; set; }

        [DataMember(Order = 16)]
        public string RepositoryNames { get; set; }

        [DataMember(Order = 17)]
        public string VariableNames { get; set; }

        [DataMember(Order = 18)]
        public string SharedResourceNames { get; set; }

        /// <summary>
        /// Some steps don't send the same Ids up again, because that data is not available / not yet changed.
        /// Such steps indicate so here.
        /// </summary>
        [DataMember(Order = 119)]
        public bool ConfigurationsChanged { get; set; }
    }
}
