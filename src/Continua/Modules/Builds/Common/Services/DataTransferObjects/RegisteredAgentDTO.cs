/*
 * Full agent record that adds lists of conditions, properties and shared resources to the slim
 * agent record. The constructors create all three lists empty, and equality and hashing use
 * AgentId alone, so two instances with the same id are equal whatever their other data.
 */
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Shared.PropertyCollectors.DTO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "RegisteredAgent")]
    public class RegisteredAgentDTO : RegisteredAgentSlimDTO
    {
        public RegisteredAgentDTO()
        {
            Conditions = new List<ExpressionDTO>();
            Properties = new List<PropertyDTO>();
            SharedResources = new List<SharedResourceDTO>();
        }

        /// <summary>
        /// Chaining to this() creates the lists before AgentId is set.
        /// </summary>
        public RegisteredAgentDTO(Guid id) : this()
        {
            AgentId = id;
        }

        [DataMember(Order = 14)]
        public IList<ExpressionDTO> Conditions { get; set; }

        [DataMember(Order = 15)]
        public IList<PropertyDTO> Properties { get; set; }

        [DataMember(Order = 17)]
        public IList<SharedResourceDTO> SharedResources { get; set; }

        public override int GetHashCode()
        {
            return AgentId.GetHashCode();
        }

        /// <summary>
        /// "as RegisteredAgentDTO" gives null for a plain RegisteredAgentSlimDTO, so such an object
        /// never equals this one even with the same AgentId, while the base Equals, called on that
        /// slim object, does accept this one.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as RegisteredAgentDTO;
            if (p == null)
            {
                return false;
            }

            return AgentId == p.AgentId;
        }
    }
}
