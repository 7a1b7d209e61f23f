using System;
using Continua.SharedResources;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    /// <summary>
    /// Represents the quota of a shared resource item allocated to an agent.
    /// </summary>
    public class AgentSharedResourceItemQuota
    {
        /// <summary>
        /// Parameterless constructor, with virtual members throughout, as is typical for ORM-mapped
        /// entities.
        /// </summary>
        public AgentSharedResourceItemQuota()
        {
        }
        
        /// <summary>
        /// Identifies the AgentSharedResourceItemQuota.
        /// </summary>
        public virtual Guid Id { get; set; }
        
        /// <summary>
        /// Specifies the maximum number of each shared resource item that is allocated to this agent
        /// </summary>
        public virtual int Quota { get; set; }
        
        /// <summary>
        /// Specifies the Id of the agent to which this quota applies.
        /// </summary>
        public virtual Guid AgentId { get; set; }
        
        /// <summary>
        /// Specifies the SharedResourceItem that is available from this agent.
        /// </summary>
        public virtual SharedResourceItem SharedResourceItem { get; set; }
    }
}
