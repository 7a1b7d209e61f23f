using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.SharedResources;

namespace Continua.SharedResources
{
    /// <summary>
    /// A lockable item of a shared resource, with its quota of concurrent locks.
    /// </summary>
    public class SharedResourceItem
    {
        public SharedResourceItem()
        {
            Quota = 1;
            Quotas = new List<SharedResourceItemQuota>();
        }

        public virtual Guid Id { get; set; }
        public virtual string Label { get; set; }
        public virtual int Quota { get; set; }
        public virtual bool ForAgent { get; set; }
        public virtual SharedResource SharedResource { get; set; }
        public virtual IList<SharedResourceItemQuota> Quotas { get; set; }

        /// <summary>
        /// Not stored: the read locks held now, filled in by the lock controller.
        /// </summary>
        public virtual int ReadLocksAcquired { get; set; }

        /// <summary>
        /// Not stored: whether a write lock is held now.
        /// </summary>
        public virtual bool WriteLockAcquired { get; set; }

        /// <summary>
        /// For an agent-scoped item, the agent's quota entry; null for a server item.
        /// </summary>
        public virtual SharedResourceItemQuota GetQuotaItem(Guid agentId)
        {
            if (!ForAgent)
                return null;
            return Quotas.FirstOrDefault(q => q.AgentId == agentId);
        }

        /// <summary>
        /// The quota on the agent for an agent-scoped item (0 without an agent or an entry),
        /// otherwise the item's own quota.
        /// </summary>
        public virtual int GetQuota(Guid? agentId = null)
        {
            if (!ForAgent)
                return Quota;
            return agentId == null ? 0 : GetQuotaItem(agentId.Value)?.Quota ?? 0;
        }

        /// <summary>
        /// The item as lock messages name it, e.g. "'x86' label of shared resource 'Tools.Compilers'";
        /// for an agent-scoped item with an agent, the agent's quota of it.
        /// </summary>
        public virtual string ToString(Guid? agentId)
        {
            var text = (SharedResource?.Type == SharedResourceType.QuotaList ? $"'{Label}' label of " : string.Empty) +
                       $"shared resource '{SharedResource?.FullName}'";
            return ForAgent && agentId.HasValue ? $"{text} (quota {GetQuota(agentId)} on the agent)" : text;
        }

        /// <summary>
        /// The id that locks are counted against: the agent's quota entry or the item itself.
        /// </summary>
        public virtual Guid? GetQuotaId(Guid? agentId = null)
        {
            if (!ForAgent)
                return Id;
            return agentId == null ? null : GetQuotaItem(agentId.Value)?.Id;
        }
    }
}
