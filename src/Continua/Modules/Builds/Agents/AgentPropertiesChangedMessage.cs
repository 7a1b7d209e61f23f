/*
 * Immutable-from-outside message carrying one agent Guid, assigned only by the constructor.
 */
using System;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Agents
{
	internal class AgentPropertiesChangedMessage:IMessage
	{
		public AgentPropertiesChangedMessage(Guid agentId)
		{
			AgentId = agentId;
		}

		public Guid AgentId { get; private set; }

	}
}
