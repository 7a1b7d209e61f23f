/*
 * Declares a cache of agent compatibility records. Callers can read it as a paged list or filtered
 * by agent, configuration or project, and can refresh or remove entries per agent or per
 * configuration.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;

namespace Continua.Modules.Builds.Agents;

public interface IServerAgentCompatibilityCache
{
	IPageableEnumeration<AgentCompatibilityDTO> GetCompatibilityList(Paging paging);
	IList<AgentCompatibilityDTO> GetCompatibilityListForAgent(Guid agentId);
	IList<AgentCompatibilityDTO> GetCompatibilityListForConfiguration(Guid configurationId);
	IList<AgentCompatibilityDTO> GetCompatibilityListForProject(Guid projectId);
	void BeginUpdateForAgent(Guid agentId);
	void RemoveAgent(Guid agentId);
	void BeginUpdateForConfiguration(Guid configurationId);
	/// <summary>
	/// hasUpdated defaults to false, so a call with only the agent takes the default path.
	/// </summary>
	void CheckAndUpdateCompatibilityCacheForRegisteredAgent(RegisteredAgent agent, bool hasUpdated = false);
}
