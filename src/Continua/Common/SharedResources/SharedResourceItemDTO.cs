/*
 * Carries a shared resource label's quota and lock state across serialization, kept either on the
 * item itself or, when ForAgent is set, in a per-agent Quotas list. The Get methods hide that
 * split: they check ForAgent, then return either the item's own value or the data of the Quotas
 * entry whose AgentId matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.SharedResources
{
    [DataContract(Name = "SharedResourceItem")]
    public class SharedResourceItemDTO : DataTransferObject
    {
        public SharedResourceItemDTO()
        {
            // Gives the per-agent lookups an empty list to search, so they return their fallback
            // values until entries are added.
            Quotas = new List<SharedResourceItemQuotaDTO>();
        }

        public SharedResourceItemDTO(Guid id, string label, int quota)
        {
            this.Id = id;
            this.Label = label;
            this.Quota = quota;
            this.ReadLocksAcquired = 0;
            this.WriteLockAcquired = false;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Label { get; set; }

        [DataMember(Order = 3)]
        public int Quota { get; set; }

        [DataMember(Order = 4)]
        public Boolean WriteLockAcquired { get; set; }

        [DataMember(Order = 5)]
        public int ReadLocksAcquired { get; set; }

        [DataMember(Order = 6)]
        public Boolean ForAgent { get; set; }

        [DataMember(Order = 7)]
        public IList<SharedResourceItemQuotaDTO> Quotas { get; set; }

        [DataMember(Order = 8)]
        public Boolean LocksTransferred { get; set; }

        public Int32 GetReadLocksAcquired(Guid? agentId = null)
        {
            if (ForAgent)
            {
                // Per-agent counts need an agent: no id, or an id with no Quotas entry, yields 0.
                // For example, agent B asking about an item that holds only agent A's entry gets
                // 0.
                if (agentId == null)
                    return 0;
                var q = Quotas.FirstOrDefault(q => q.AgentId == agentId.Value);
                return q?.ReadLocksAcquired ?? 0;
            }

            return ReadLocksAcquired;
        }

        public Boolean GetWriteLockAcquired(Guid? agentId = null)
        {
            if (ForAgent)
            {
                if (agentId == null)
                    return false;
                var q = Quotas.FirstOrDefault(q => q.AgentId == agentId.Value);
                return q?.WriteLockAcquired ?? false;
            }

            return WriteLockAcquired;
        }

        public Guid? GetQuotaId(Guid? agentId = null)
        {
            if (ForAgent)
            {
                if (agentId == null)
                    return null;
                var q = Quotas.FirstOrDefault(q => q.AgentId == agentId.Value);
                // Returns the matching quota entry's own Id, not the item's, so the id points at
                // the record that holds that agent's counts.
                return q?.Id;
            }
            return Id;
        }

        public SharedResourceItemQuotaDTO GetQuotaItem(Guid agentId)
        {
            if (!ForAgent)
                return null;

            return Quotas.FirstOrDefault(q => q.AgentId == agentId);
        }
    }
}
