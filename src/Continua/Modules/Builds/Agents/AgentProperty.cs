using System;
using Continua.DTO;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Variables;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// Entity class which defines a property of an Agent.
    /// </summary>
    public class AgentProperty : Continua.Properties.Property
    {
        /// <remarks>
        /// Required by NHibernate.
        /// </remarks>
        public AgentProperty()
        { }

        /// <summary>
        /// Used when a property belongs to a known agent; the parameterless constructor leaves
        /// AgentId empty.
        /// </summary>
        public AgentProperty(Guid agentId)
        {
            AgentId = agentId;
        }

        /// <summary>
        /// The id of the agent
        /// </summary>
        public virtual Guid AgentId { get; set; }
    }
}
