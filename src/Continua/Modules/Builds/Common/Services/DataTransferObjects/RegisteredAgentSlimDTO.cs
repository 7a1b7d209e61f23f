/*
 * Serializable summary of a registered agent: where it is, its version, authorization, status,
 * capacity, item counts and fault list. Equals and GetHashCode compare only AgentId.
 */
using Continua.DTO;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common.Agents;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "RegisteredAgentSlim")]
    public class RegisteredAgentSlimDTO : DataTransferObject
    {
        public RegisteredAgentSlimDTO()
        {
            Faults = new List<AgentFaultDTO>();
        }
        /// <summary>
        /// With EmitDefaultValue false, a Guid.Empty AgentId is left out of the output and reads
        /// back as Guid.Empty; the same applies to a null Hostname, a DateTime.MinValue LastActive
        /// and a Status whose value is zero.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid AgentId { get; set; }

        [DataMember(Order = 2)]
        public string Address { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3)]
        public string Hostname { get; set; }

        [DataMember(Order = 4)]
        public int Port { get; set; }

        [DataMember(Order = 5)]
        public string Version { get; set; }

        [DataMember(Order = 6)]
        public string Name { get; set; }

        [DataMember(Order = 7)]
        public AuthorizationDTO Authorization { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 8)]
        public DateTime LastActive { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 9)]
        public AgentStatus Status { get; set; }

        [DataMember(Order = 10)]
        public int MaxConcurrentStages { get; set; }

        [DataMember(Order = 11)]
        public int ConditionCount { get; set; }

        [DataMember(Order = 12)]
        public int PropertyCount { get; set; }

        /// <summary>
        /// The count is set separately from Faults and is not kept in step with its length here.
        /// </summary>
        [DataMember(Order = 13)]
        public int FaultCount { get; set; }

        [DataMember(Order = 14)]
        public int SharedResourceCount { get; set; }

        [DataMember(Order = 15)]
        public bool ConditionsEnabled { get; set; }

        [DataMember(Order = 16)]
        public IList<AgentFaultDTO> Faults { get; set; }

        /// <summary>
        /// Uses AgentId alone, so AgentId must not change while the object sits in a hash-based
        /// collection, or it can no longer be found.
        /// </summary>
        public override int GetHashCode()
        {
            return AgentId.GetHashCode();
        }

        /// <summary>
        /// Accepts this type or any subclass; two agents whose AgentId is Guid.Empty compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as RegisteredAgentSlimDTO;
            if (p == null)
            {
                return false;
            }

            return AgentId == p.AgentId;
        }
    }
}
