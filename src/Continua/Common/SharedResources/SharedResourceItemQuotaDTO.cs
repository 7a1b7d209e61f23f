/*
 * Holds one agent's quota and lock state for a shared resource item whose ForAgent flag is set.
 * SharedResourceItemDTO finds these entries by AgentId and reads their lock fields.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.SharedResources
{
    [DataContract(Name = "SharedResourceItemQuota")]
    public class SharedResourceItemQuotaDTO : DataTransferObject
    {
        public SharedResourceItemQuotaDTO()
        { }

        /// <summary>
        /// The lock fields keep their defaults here: no write lock and zero read locks.
        /// </summary>
        public SharedResourceItemQuotaDTO(Guid id, Guid agentId, int quota)
        {
            Id = id;
            Quota = quota;
            AgentId = agentId;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public int Quota { get; set; }

        [DataMember(Order = 3)]
        public Guid AgentId { get; set; }

        [DataMember(Order = 4)]
        public Boolean WriteLockAcquired { get; set; }

        [DataMember(Order = 5)]
        public int ReadLocksAcquired { get; set; }
    }
}
