using System;

namespace Continua.SharedResources
{
    /// <summary>
    /// The quota of an agent-scoped shared resource item on one agent.
    /// </summary>
    public class SharedResourceItemQuota
    {
        public SharedResourceItemQuota()
        {
            Quota = 1;
        }

        public virtual Guid Id { get; set; }
        public virtual int Quota { get; set; }
        public virtual Guid AgentId { get; set; }
        public virtual string AgentHostName { get; set; }
        public virtual int AgentPort { get; set; }
        public virtual SharedResourceItem SharedResourceItem { get; set; }

        /// <summary>
        /// Not stored: the read locks held now on the agent, filled in by the lock controller.
        /// </summary>
        public virtual int ReadLocksAcquired { get; set; }

        /// <summary>
        /// Not stored: whether a write lock is held now on the agent.
        /// </summary>
        public virtual bool WriteLockAcquired { get; set; }
    }
}
