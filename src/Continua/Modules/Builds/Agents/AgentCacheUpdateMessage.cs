/*
 * Carries a repository Id and the kind of agent-cache update as a message whose two values are set
 * at construction and are read-only from outside.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Agents
{
    internal class AgentCacheUpdateMessage : IMessage
    {
        public Guid RepositoryId { get; private set; }

        public AgentCacheUpdateType UpdateType { get; private set; }

        public AgentCacheUpdateMessage(Guid repositoryId, AgentCacheUpdateType updateType)
        {
            RepositoryId = repositoryId;
            UpdateType = updateType;
        }
    }
}
