/*
 * Declares the contract for registered agents, which are keyed by the Guid that Register returns.
 * Agents can be authorised or deauthorised singly or by status. Their properties, conditions and
 * concurrent stage limit can be read or changed, and they can be checked against build
 * requirements. ProcessCollectedProperties takes collected property DTOs grouped under Guid keys,
 * together with the agent's version string.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Configurations;
using Continua.Shared.Descriptors;
using Continua.Shared.Expressions;
using Continua.Shared.Variables;
using SharedCommon = Continua.Shared;

namespace Continua.Modules.Builds.Agents
{
    public interface IServerAgentManager
    {
        /// <summary>
        /// The fallback is 0 unless the caller passes another defaultValue. The @ prefix lets the
        /// parameter use the C# keyword namespace as its name.
        /// </summary>
        int GetAgentPropertyIntegerValue(Guid registeredAgentId, string @namespace, string name, int defaultValue = 0);
        string GetRegisteredAgentHostName(Guid registeredAgentId);
        IList<string> GetAgentPropertyNamespaces();
        /// <summary>
        /// Takes an array of AgentStatus values, so agents in several statuses can be handled in
        /// one call; AuthorizeAll and GetRegisteredAgentsWithStatus take the same array.
        /// </summary>
        void DeauthorizeAll(AgentStatus[] agentStatusFlags);
        void AuthorizeAll(AgentStatus[] agentStatusFlags);
        IList<RegisteredAgent> GetRegisteredAgentsWithStatus(AgentStatus[] agentStatusFlags);
        IList<CachedAgent> GetCachedAgents();
        void ResetRegisteredAgentsPropertyHash();
        void Authorize(RegisteredAgent agent);
        void Deauthorize(RegisteredAgent agent);
        RegisteredAgent GetRegisteredAgentByHostname(string hostname, int port);
        RegisteredAgent GetRegisteredAgentById(Guid registeredAgentId, bool throwIfMissing = true);
        int GetAgentPropertyCount(Guid registeredAgentId);

        IEnumerable<AgentProperty> GetAgentProperties(Guid registeredAgentId);
        IEnumerable<AgentProperty> GetUserSuppliedAgentProperties(Guid registeredAgentId);
        string GetAgentPropertyValue(Guid registeredAgentId, string @namespace, string name);
        IEnumerable<RegisteredAgent> GetRegisteredAvailableAgents();
        IEnumerable<RegisteredAgent> GetRegisteredAgents(string filter = null);
        int GetRegisteredAvailableAgentCount();

        /// <summary>
        /// Alongside the bool verdict, it reports the messages gathered during the check and a
        /// priority value string through out parameters. The priority comes from the
        /// priorityExpression string passed in.
        /// </summary>
        bool CheckRequirements(CachedAgent agent,
            IEnumerable<SharedCommon.PropertyCollectors.DTO.PropertyDTO> agentPropertyDTOs,
            IEnumerable<Expression> requirements, string priorityExpression, Build build, out IList<string> messages,
            out string priorityValue);

        /// <summary>
        /// runtime defaults to true. Unlike CheckRequirements, this checks a Descriptor against a
        /// VariableNamespace instead of a cached agent and a build, and it returns an
        /// AgentCompatibility value instead of a bool.
        /// </summary>
        AgentCompatibility CheckConditionsOrRequirements(Descriptor descriptor, IEnumerable<Expression> requirements,
            VariableNamespace variables, out IList<string> messages, bool runtime = true);

        Guid Register(string address, string hostname, int port, string version, bool propertiesCollected,
            string collectorsHash);

        void UpdateAgentConditions(Guid agentId, List<Expression> conditions, bool conditionsEnabled);
        void UpdateConditionsAvailability(Guid agentId, bool enabled);
        void UpdateConcurrentStageLimit(Guid agentId, int limit);
        void Delete(Guid agentId);
        void RefreshAgentProperties(Guid agentId);
        AgentProperty UnsetProperty(Guid agentId, Guid propertyId);
        AgentProperty GetAgentProperty(Guid propertyId);
        AgentProperty SetOrUpdateProperty(Guid agentId, AgentProperty agentProperty);

        void ProcessCollectedProperties(Guid agentId,
            Dictionary<Guid, List<SharedCommon.PropertyCollectors.DTO.PropertyDTO>> collectedProperties,
            string agentVersion);
    }
}
