/*
 * Carries an agent fault's message and identifier as a data contract; the message-only constructor
 * leaves Id at its default.
 */
using System;
using System.Runtime.Serialization;

using Continua.DTO;

namespace Continua.Modules.Builds.Agents
{
    [DataContract]
    public class AgentFaultDTO : DataTransferObject
    {
        public AgentFaultDTO()
        { }

        public AgentFaultDTO(String message)
        {
            Message = message;
        }

        /// <summary>
        /// Order fixes member sequence in serialized output.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public String Message { get; set; }
    }
}
