/*
 * Keeps in memory one compatibility entry per registered agent per enabled stage of each enabled
 * configuration's latest version. Every read goes through GetEntries, which builds the full list
 * under _lock on first use and returns a copy, so callers filter or page a snapshot that later
 * updates do not change. Agent changes recompute only that agent's entries on a background task
 * and swap them in under the lock. Configuration changes recompute and replace the whole list, and
 * RemoveAgent drops an agent's entries at once. Background failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Querying;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// Which registered agents meet the requirements of each enabled stage of the latest version of
    /// each configuration, worked out from the agents' properties outside any build. Built when
    /// first asked for; an agent's entries are worked out again when the agent changes.
    /// </summary>
    internal class ServerAgentCompatibilityCache : IServerAgentCompatibilityCache
    {
        private const string LogName = "Agent Compatibility";

        private readonly ISessionFactory _sessionFactory;
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        private readonly ILogger _log;
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first read builds it; every read and write of it in this class happens
        /// inside _lock.
        /// </summary>
        private List<AgentCompatibilityDTO> _entries;

        public ServerAgentCompatibilityCache(ISessionFactory sessionFactory, IAgentDescriptorCache agentDescriptorCache, ILogger log)
        {
            _sessionFactory = sessionFactory;
            _agentDescriptorCache = agentDescriptorCache;
            _log = log;
        }

        public IPageableEnumeration<AgentCompatibilityDTO> GetCompatibilityList(Paging paging)
        {
            // A null paging falls back to Paging.Default; paging runs over a copied list, so a
            // page stays consistent even if a background update swaps entries meanwhile.
            return GetEntries().Paged(paging ?? Paging.Default);
        }

        public IList<AgentCompatibilityDTO> GetCompatibilityListForAgent(Guid agentId)
        {
            // Filters a copy; an unknown agent, or one with no enabled stages to match, gives an
            // empty list.
            return GetEntries().Where(e => e.Agent.AgentId == agentId).ToList();
        }

        public IList<AgentCompatibilityDTO> GetCompatibilityListForConfiguration(Guid configurationId)
        {
            return GetEntries().Where(e => e.Configuration.Id == configurationId).ToList();
        }

        public IList<AgentCompatibilityDTO> GetCompatibilityListForProject(Guid projectId)
        {
            return GetEntries().Where(e => e.Project.Id == projectId).ToList();
        }

        /// <summary>
        /// Returns at once; the database work runs on a thread-pool task, and Compute runs outside
        /// the lock so readers are not held up while the agent is checked.
        /// </summary>
        public void BeginUpdateForAgent(Guid agentId)
        {
            lock (_lock)
            {
                // Nothing to bring up to date until the list is first built.
                if (_entries == null)
                    return;
            }

            Task.Run(() =>
            {
                try
                {
                    var entries = Compute(agentId);
                    lock (_lock)
                    {
                        // Remove-then-add leaves exactly the freshly computed set for the agent;
                        // an agent no longer registered computes no entries, so its old ones are
                        // simply dropped.
                        _entries?.RemoveAll(e => e.Agent.AgentId == agentId);
                        _entries?.AddRange(entries);
                    }
                }
                catch (Exception ex)
                {
                    // Caught so the fire-and-forget task does not fault; the agent's previous
                    // entries stay in the list.
                    _log.Error(LogName, "An error occurred while updating the compatibility of agent with id {0}: {1}", agentId, ex.ToDetailedString());
                }
            });
        }

        public void RemoveAgent(Guid agentId)
        {
            lock (_lock)
            {
                // No recomputation is needed; when the list has not been built yet there is
                // nothing to remove, and the first build reads the current agents anyway.
                _entries?.RemoveAll(e => e.Agent.AgentId == agentId);
            }
        }

        /// <summary>
        /// The configuration's entries come from every agent, so the whole list is worked out again
        /// in the background (when it has been built).
        /// </summary>
        public void BeginUpdateForConfiguration(Guid configurationId)
        {
            lock (_lock)
            {
                if (_entries == null)
                    return;
            }

            Task.Run(() =>
            {
                try
                {
                    // configurationId is used only in the error message; the recomputed list
                    // replaces the old one as a whole.
                    var entries = Compute(null);
                    lock (_lock)
                    {
                        _entries = entries;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(LogName, "An error occurred while updating the agent compatibility of configuration with id {0}: {1}", configurationId, ex.ToDetailedString());
                }
            });
        }

        public void CheckAndUpdateCompatibilityCacheForRegisteredAgent(RegisteredAgent agent, bool hasUpdated = false) => throw new NotSupportedException();

        /// <summary>
        /// The first caller computes inside the lock, so concurrent first readers wait for that one
        /// build instead of each running it. The copy lets callers enumerate while background tasks
        /// modify the stored list.
        /// </summary>
        private List<AgentCompatibilityDTO> GetEntries()
        {
            lock (_lock)
            {
                if (_entries == null)
                    _entries = Compute(null);
                return _entries.ToList();
            }
        }

        /// <summary>
        /// The entries of one agent, or of all agents when no id is given.
        /// </summary>
        private List<AgentCompatibilityDTO> Compute(Guid? agentId)
        {
            // Entry count is agents times enabled stages. For example, 2 agents and 3
            // configurations with 2, 1 and 0 enabled stages give 2 × 3 = 6 entries.
            var entries = new List<AgentCompatibilityDTO>();
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var manager = session.Resolve<IServerAgentManager>();
                var agents = manager.GetRegisteredAgents().Where(a => agentId == null || a.Id == agentId).ToList();
                // Enabled and Latest are filtered in memory after all configurations are loaded.
                var configurations = session.Database.Query<Configuration>().ToList().Where(c => c.Enabled && c.Latest != null).ToList();

                foreach (var agent in agents)
                {
                    var properties = Mapping<AgentProperty, PropertyDTO>.Map(manager.GetAgentProperties(agent.Id));
                    // The agent's collected properties are exposed under the member name "Agent",
                    // so requirement and condition expressions are evaluated against that agent's
                    // values outside any build.
                    var descriptor = new RootDescriptor();
                    descriptor.RegisterMember("Agent", RootDescriptorFactory.ForAgent_Runtime(agent.Hostname, agent.Port, properties, _agentDescriptorCache));
                    var agentDTO = Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Map(agent);

                    foreach (var configuration in configurations)
                    {
                        // Ordered by StageOrder, so a configuration's entries appear in the order
                        // of its stages.
                        foreach (var stage in configuration.Latest.Stages.Where(s => s.Enabled).OrderBy(s => s.StageOrder))
                        {
                            var compatibility = manager.CheckConditionsOrRequirements(descriptor, stage.GetAllRequirements(), configuration.VariableNamespace,
                                out var requirementsMessages, false);
                            // Stays empty when the agent's conditions are disabled or it has none;
                            // the stage requirements alone then decide the compatibility.
                            var conditionsMessages = (IList<string>)new List<string>();
                            if (agent.ConditionsEnabled && agent.Conditions.Any())
                            {
                                var conditions = manager.CheckConditionsOrRequirements(descriptor, agent.Conditions, configuration.VariableNamespace,
                                    out conditionsMessages, false);
                                compatibility = Combine(compatibility, conditions);
                            }

                            entries.Add(new AgentCompatibilityDTO
                            {
                                Agent = agentDTO,
                                Project = new EntityDTO(configuration.Project.Id, configuration.Project.Name),
                                Configuration = new EntityDTO(configuration.Id, configuration.Name),
                                Stage = new EntityDTO(stage.Id, stage.Name),
                                Compatibility = compatibility,
                                RequirementsMessages = requirementsMessages,
                                ConditionsMessages = conditionsMessages
                            });
                        }
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Either side Incompatible wins; otherwise both sides must be met to be compatible, and a
        /// dynamic value on either side marks the result dynamic. For example, Compatible with
        /// CompatibleButDynamic gives CompatibleButDynamic, and Compatible with
        /// IncompatibleButDynamic gives IncompatibleButDynamic.
        /// </summary>
        private static AgentCompatibility Combine(AgentCompatibility first, AgentCompatibility second)
        {
            var incompatible = first == AgentCompatibility.Incompatible || second == AgentCompatibility.Incompatible;
            var dynamic = first == AgentCompatibility.CompatibleButDynamic || first == AgentCompatibility.IncompatibleButDynamic
                          || second == AgentCompatibility.CompatibleButDynamic || second == AgentCompatibility.IncompatibleButDynamic;
            var met = (first == AgentCompatibility.Compatible || first == AgentCompatibility.CompatibleButDynamic)
                      && (second == AgentCompatibility.Compatible || second == AgentCompatibility.CompatibleButDynamic);
            if (incompatible)
                return AgentCompatibility.Incompatible;
            if (met)
                return dynamic ? AgentCompatibility.CompatibleButDynamic : AgentCompatibility.Compatible;
            return AgentCompatibility.IncompatibleButDynamic;
        }
    }
}
