/*
 * Message that carries only an agent's id, set at construction and read-only afterwards.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Agents
{
    public class AgentUpdatedMessage : IMessage
    {
        public AgentUpdatedMessage(Guid agentId)
        {
            AgentId = agentId;
        }

        public Guid AgentId { get; private set; }
    }
}
