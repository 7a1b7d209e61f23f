/*
 * Extends the configuration details with the members that define how a configuration builds:
 * conditions, triggers, repositories, event handlers, stages, variables, report definitions,
 * statistics and a variable namespace id. Only the parameterless constructor gives these members
 * starting values. Equality and hashing go by Id alone.
 */
using System;
using Continua.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigurationDTO: ConfigurationDetailsDTO
    {
        public ConfigurationDTO()
        {
            Conditions = new List<ConfigurationConditionDTO>();
            Repositories = new List<EntityDTO>();
            Triggers = new List<TriggerDTO>(); 
            this.Variables = new List<ConfigurationVariableDTO>();
            BuildReportDefinitions = new List<BuildReportDefinitionDTO>();
            Statistics = new ConfigurationStatisticsDTO();

            //NOTE: Do not think we need to assign a default value here as the list will be deserialised from json
            //      If we do this then it will ultimately still be null and will ignore this assignement        
            Stages = null;

            BuildEventHandlers = new List<BuildEventHandlerDTO>();
        }

        /// <summary>
        /// These overloads chain to base constructors, not to this(). As a result Conditions,
        /// Triggers, Repositories, BuildEventHandlers, Variables, BuildReportDefinitions and
        /// Statistics are all null afterwards, and callers must create them before use.
        /// </summary>
        public ConfigurationDTO(string name, string description): base(name, description)
        {
        }

        public ConfigurationDTO(Guid id, string name, string description): base(id, name, description)
        {
        }

        public ConfigurationDTO(Guid id, string name, IList<PermissionDTO> permissions, string description = null): base(id, name, permissions, description)
        {
        }

        public ConfigurationDTO(DescribedEntityDTO describedEntityDto): base(describedEntityDto)
        {
        }

        [DataMember(Order = 18)]
        public ConfigurationStatisticsDTO Statistics
        {
            get;
            set;
        }

        [DataMember(Order = 19)]
        public IList<ConfigurationConditionDTO> Conditions
        {
            get;
            set;
        }

        [DataMember(Order = 20)]
        public IList<TriggerDTO> Triggers
        {
            get;
            set;
        }

        [DataMember(Order = 21)]
        public IList<EntityDTO> Repositories
        {
            get;
            set;
        }

        /// <summary>
        /// EmitDefaultValue = false leaves this member out of the output when it is null, and
        /// IsRequired = false lets input omit it. Stages is handled the same way.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 22)]
        public IList<BuildEventHandlerDTO> BuildEventHandlers
        {
            get;
            set;
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 23)]
        public IList<StageDefinitionDTO> Stages
        {
            get;
            set;
        }

        [DataMember(Order = 24)]
        public IList<ConfigurationVariableDTO> Variables
        {
            get;
            set;
        }

        [DataMember(Order = 25)]
        public IList<BuildReportDefinitionDTO> BuildReportDefinitions
        {
            get;
            set;
        }

        /// <summary>
        /// Order 36 also appears on a base-class member. Data contract serialization writes base
        /// members first, so the two don't clash.
        /// </summary>
        [DataMember(Order = 36)]
        public Guid VariableNamespaceId
        {
            get;
            set;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Only a ConfigurationDTO or a subclass with the same Id is equal, and two instances whose
        /// Id is still Guid.Empty compare equal. GetHashCode follows Id, so changing Id while the
        /// object sits in a hash set or dictionary strands it.
        /// </summary>
        public override bool Equals(object obj)
        {
            var configurationDto = obj as ConfigurationDTO;
            if (configurationDto == null)
                return false;

            return Id == configurationDto.Id;
        }
    }
}
