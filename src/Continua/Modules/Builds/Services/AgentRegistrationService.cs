/*
 * Exposes agent management as a service over injected managers and caches. It covers registration,
 * deletion, agent listings, properties, conditions, authorisation, stage limits, query
 * suggestions, compatibility lists and batched property collection. Most public methods follow one
 * pattern: they delegate to a manager, and when that fails they log only exceptions that are not
 * ContinuaExpectedException, then rethrow whatever AsFault returns. Listing and detail methods map
 * entities to DTOs and then fill in counts with further manager calls. The only state is the set
 * of readonly collaborators assigned in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Enums;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Projects;
using Continua.Properties;
using Continua.Querying;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.SharedResources;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using Continua.Variables;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// Holds no mutable state of its own, so each call works only through the injected
    /// collaborators plus the session and authorisation manager handed to ServiceBase.
    /// </summary>
    internal class AgentRegistrationService : ServiceBase, IAgentRegistrationService
    {
        #region [Fields]

        /// <summary>
        /// The agent manager serves nearly every method: registration, lookups, properties,
        /// conditions, authorisation and stage limits.
        /// </summary>
        private readonly IServerAgentManager _agentManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IServerAgentCompatibilityCache _serverAgentCompatibilityCache;
        private readonly IProjectManager _projectManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IPropertyCollectorManager _propertyCollectorManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly ISharedResourceLockController _sharedResourceLockController;
        private readonly ILogger _log;
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        private readonly IPropertyBatchCollectionManager _batchCollectionManager;

        #endregion [Fields]

        #region [Constructor]

        /// <summary>
        /// Session and authorizationManager go only to the base class; every other dependency is
        /// stored unchanged in a field.
        /// </summary>
        public AgentRegistrationService(
            ISession session,
            IAuthorizationManager authorizationManager,
            IVariableNamespaceManager variableNamespaceManager,
            IServerAgentManager serverAgentManager,
            IServerAgentCompatibilityCache serverAgentCompatibilityCache,
            IProjectManager projectManager,
            IConfigurationManager configurationManager,
            IPropertyCollectorManager propertyCollectorManager,
            ISharedResourceManager sharedResourceManager,
            ISharedResourceLockController sharedResourceLockController,
            IAgentDescriptorCache agentDescriptorCache,
            IPropertyBatchCollectionManager batchCollectionManager,
            ILogger log)
            : base(session, authorizationManager)
        {
            _agentManager = serverAgentManager;
            _variableNamespaceManager = variableNamespaceManager;
            _serverAgentCompatibilityCache = serverAgentCompatibilityCache;
            _projectManager = projectManager;
            _configurationManager = configurationManager;
            _propertyCollectorManager = propertyCollectorManager;
            _sharedResourceManager = sharedResourceManager;
            _sharedResourceLockController = sharedResourceLockController;
            _log = log;
            _agentDescriptorCache = agentDescriptorCache;
            _batchCollectionManager = batchCollectionManager;
        }

        #endregion [Constructor]

        #region [IServerSpecificAgentService]

        /// <summary>
        /// Newest registration entry point; the older overloads below funnel into it, so changes to
        /// registration handling belong here.
        /// </summary>
        public Guid RegisterV3(string hostname, int port, string version, bool propertiesCollected, string collectorsHash)
        {
            try
            {
                // The caller's address is captured before registering and passed to the manager
                // together with the hostname and port the agent reports.
                string callingUrl = GetCallingAddress();
                return _agentManager.Register(callingUrl, hostname, port, version, propertiesCollected, collectorsHash);
            }
            catch (Exception e)
            {
                // Expected exceptions skip the error log but are still converted and rethrown, so
                // callers always receive the AsFault result, whether or not it was logged.
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while registering the agent {0}:{1}. Details: {2}", hostname, port, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Older contract without a collectors hash; it forwards null for that argument.
        /// </summary>
        public Guid RegisterV2(string hostname, int port, string version, bool propertiesCollected)
            => RegisterV3(hostname, port, version, propertiesCollected, null);

        /// <summary>
        /// Oldest contract; it forwards propertiesCollected as true and the collectors hash as
        /// null.
        /// </summary>
        public Guid Register(string hostname, int port, string version)
            => RegisterV3(hostname, port, version, true, null);

        /// <summary>
        /// Removes the agent through the manager; failures follow the same log-then-AsFault pattern
        /// as registration.
        /// </summary>
        public void Delete(Guid agentId)
        {
            try
            {
                _agentManager.Delete(agentId);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while registering the agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Both count flags default to false, so a plain call returns only the mapped agents and
        /// makes no extra queries.
        /// </summary>
        public IList<RegisteredAgentDTO> GetRegisteredAgents(bool getPropertyCount = false, bool getSharedResourceCount = false, string filter = null)
        {
            try
            {
                var registeredAgentList = Mapping<RegisteredAgent, RegisteredAgentDTO>.Map(_agentManager.GetRegisteredAgents(filter));

                // Early return when no counts are asked for, avoiding the shared resource lookup
                // and the per-agent property count calls.
                if (!getPropertyCount && !getSharedResourceCount)
                    return registeredAgentList;

                // Agent-located shared resources are fetched once and reused for every agent in
                // the loop; when counts are not wanted this stays null, and the helper turns null
                // into zero.
                var agentSharedResources = getSharedResourceCount ? _sharedResourceManager.GetSharedResources(SharedResourceLocation.Agent) : null;
                foreach (var registeredAgent in registeredAgentList)
                {
                    var agentId = registeredAgent.AgentId;
                    if (getPropertyCount)
                        registeredAgent.PropertyCount = _agentManager.GetAgentPropertyCount(agentId);
                    if (getSharedResourceCount)
                        registeredAgent.SharedResourceCount = GetAgentSharedResourcesCount(agentSharedResources, agentId);
                }
                return registeredAgentList;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting a list of registered agents. Details: {0}", e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Counts the resources that give this agent a positive quota on at least one item.
        /// Example: resource A has item 1 with the agent's quota 0 and item 2 with quota 2, and
        /// resource B has null Items; the result is 1, since only A qualifies. A null list yields
        /// 0.
        /// </summary>
        private static int GetAgentSharedResourcesCount(IEnumerable<SharedResource> agentSharedResources, Guid agentId)
        {
            var sharedResourceCount = agentSharedResources?.Count(sr =>
                sr.Items != null
                && sr.Items.Any(i => i.Quotas != null
                                     && i.Quotas.Any(q => q.AgentId == agentId
                                                          && q.Quota > 0)));

            // The null-conditional Count gives null when agentSharedResources is null; that case
            // becomes 0 here.
            return sharedResourceCount ?? 0;
        }

        /// <summary>
        /// Unlike GetRegisteredAgents, this always fills PropertyCount with one manager call per
        /// agent, and it never sets shared resource counts.
        /// </summary>
        public IList<RegisteredAgentSlimDTO> GetRegisteredAgentsWithStatus(AgentStatus[] flags)
        {
            try
            {
                var registeredAgentList = Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Map(_agentManager.GetRegisteredAgentsWithStatus(flags));
                foreach (RegisteredAgentSlimDTO registeredAgent in registeredAgentList)
                    registeredAgent.PropertyCount = _agentManager.GetAgentPropertyCount(registeredAgent.AgentId);

                return registeredAgentList;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                {
                    // flags may be null; the log message then shows "(null)" so that building the
                    // message does not itself fail.
                    var flagList = flags == null
                        ? "(null)"
                        : flags.Select(x => x.ToString()).ToCommaDelimitedEnglishSentance(false, false);

                    _log.Error("Agent Registration Service", "An error occurred while getting a list of registered agents with statuses {0}. Details: {1}", flagList, e.ToDetailedString());
                }

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Builds the full detail view: properties, shared resources narrowed to this agent, the
        /// configurations using their items, lock counts and the derived counts.
        /// </summary>
        public RegisteredAgentDTO GetRegisteredAgentById(Guid agentId)
        {
            try
            {
                var registeredAgent = Mapping<RegisteredAgent, RegisteredAgentDTO>.Map(_agentManager.GetRegisteredAgentById(agentId, true));
                var properties = _agentManager.GetAgentProperties(agentId);
                registeredAgent.Properties = Mapping<AgentProperty, PropertyDTO>.Map(properties);
                // PropertyCount is taken from the mapped list, so it always matches the properties
                // returned with the agent.
                registeredAgent.PropertyCount = registeredAgent.Properties.Count;

                // All agent-located shared resources are loaded, not just those with quotas for
                // this agent; each one is narrowed below.
                var sharedResources = Mapping<SharedResource, SharedResourceDTO>.Map(_sharedResourceManager.GetSharedResources(SharedResourceLocation.Agent)).ToList();
                foreach (var sharedResource in sharedResources)
                {
                    // Only an Items collection that is a List<SharedResourceItemDTO> is processed.
                    // Any other collection type skips quota filtering and configuration lookup for
                    // that resource.
                    var sharedResourceItems = sharedResource.Items as List<SharedResourceItemDTO>;
                    if (sharedResourceItems != null)
                    {
                        foreach (var sharedResourceItem in sharedResourceItems)
                        {
                            // Keeps only the quotas that belong to this agent, so the returned
                            // DTOs hold no other agents' quotas.
                            sharedResourceItem.Quotas = sharedResourceItem.Quotas.Where(q => q.AgentId == agentId).ToList();
                        }
                        var sharedResourceItemIds = sharedResourceItems.Select(i => i.Id).ToList();
                        // Configurations are looked up only when the resource has at least one
                        // item; a resource with no items keeps its Configurations unset.
                        if (sharedResourceItemIds.Any())
                        {
                            sharedResource.Configurations = _configurationManager.GetConfigurationsUsingSharedResourceItems(sharedResourceItemIds);
                        }
                    }
                }

                // Lock counts are updated after quota filtering and before the list is attached,
                // so the DTOs returned carry the updated counts.
                _sharedResourceLockController.UpdateSharedResourceItemLockCounts(sharedResources, agentId);

                registeredAgent.SharedResources = sharedResources.ToList();
                // Applies the same rule as GetAgentSharedResourcesCount (a positive quota for this
                // agent on any item), here against the filtered DTO quotas.
                registeredAgent.SharedResourceCount = registeredAgent.SharedResources.Count(sr =>
                    sr.Items != null
                    && sr.Items.Any(i => i.Quotas != null
                                         && i.Quotas.Any(q => q.AgentId == agentId
                                                              && q.Quota > 0)));

                return registeredAgent;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting registered agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public int GetAgentConcurrentStages(Guid agentId)
        {
            try
            {
                // Reads the limit straight from the registered agent entity; SetConcurrentStages
                // changes it.
                return _agentManager.GetRegisteredAgentById(agentId, true).ConcurrentStageLimit;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting concurrent stage limit for agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// The DTO is mapped to an entity and passed to the manager, and the entity the manager
        /// returns is mapped back. The caller therefore gets the stored property rather than its
        /// own input.
        /// </summary>
        public PropertyDTO SetAgentProperty(Guid id, PropertyDTO propertyDTO)
        {
            try
            {
                var agentProperty = Mapping<PropertyDTO, AgentProperty>.Map(propertyDTO);
                agentProperty = _agentManager.SetOrUpdateProperty(id, agentProperty);
                return Mapping<AgentProperty, PropertyDTO>.Map(agentProperty);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while setting agent property '{0}:{1}' for agent with id {2}. Details: {3}", propertyDTO?.Namespace, propertyDTO?.PropertyName, id, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public void RefreshAgentProperties(Guid agentId)
        {
            try
            {
                _agentManager.RefreshAgentProperties(agentId);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while refreshing properties for agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public PropertyDTO UnsetAgentProperty(Guid id, Guid propertyId)
        {
            try
            {
                // Returns the property the manager reports as unset, mapped to a DTO.
                return Mapping<AgentProperty, PropertyDTO>.Map(_agentManager.UnsetProperty(id, propertyId));
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while un-setting property with id {0} for agent with id {1}. Details: {2}", propertyId, id, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public PropertyDTO GetAgentProperty(Guid id, Guid propertyId)
        {
            try
            {
                // The lookup uses propertyId alone.
                return Mapping<AgentProperty, PropertyDTO>.Map(_agentManager.GetAgentProperty(propertyId));
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting property with id {0} for agent with id {1}. Details: {2}", propertyId, id, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public List<Continua.Common.Expressions.DataTransferObjects.ExpressionDTO> UpdateAgentConditions(Guid agentId, List<Continua.Common.Expressions.DataTransferObjects.ExpressionDTO> agentConditionDtos, bool conditionsEnabled)
        {
            try
            {
                // The incoming DTOs are mapped into a new list of expressions before being handed
                // to the manager along with the enabled flag.
                var agentConditions = new List<Expression>();
                Mapping<Continua.Common.Expressions.DataTransferObjects.ExpressionDTO, Expression>.Map(agentConditionDtos, agentConditions);

                _agentManager.UpdateAgentConditions(agentId, agentConditions, conditionsEnabled);

                // After the update, the agent is re-read and its stored conditions are returned,
                // so the caller sees the persisted state rather than an echo of the input.
                agentConditionDtos = Mapping<Expression, Continua.Common.Expressions.DataTransferObjects.ExpressionDTO>.Map(_agentManager.GetRegisteredAgentById(agentId, true).Conditions).ToList();

                return agentConditionDtos;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while updating conditions for agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public RegisteredAgentSlimDTO Authorize(Guid registeredAgentId)
        {
            try
            {
                // The entity is loaded first because Authorize takes the agent object rather than
                // its id.
                var registeredAgent = _agentManager.GetRegisteredAgentById(registeredAgentId, true);
                _agentManager.Authorize(registeredAgent);

                // The same entity instance passed to Authorize is mapped to the result.
                // PropertyCount comes from a separate manager call.
                var result = Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Map(registeredAgent);
                result.PropertyCount = _agentManager.GetAgentPropertyCount(registeredAgent.Id);
                return result;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while authorising agent with id {0}. Details: {1}", registeredAgentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public RegisteredAgentSlimDTO Deauthorize(Guid registeredAgentId)
        {
            try
            {
                // Mirrors Authorize: load the entity, hand it to the manager, map that same
                // instance and add the property count.
                var registeredAgent = _agentManager.GetRegisteredAgentById(registeredAgentId, true);
                _agentManager.Deauthorize(registeredAgent);

                var result = Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Map(registeredAgent);
                result.PropertyCount = _agentManager.GetAgentPropertyCount(registeredAgent.Id);
                return result;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while deauthorising agent with id {0}. Details: {1}", registeredAgentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// The status flags are passed through unchanged; the manager decides which agents they
        /// select.
        /// </summary>
        public void AuthorizeAll(AgentStatus[] agentStatusFlags)
        {
            try
            {
                _agentManager.AuthorizeAll(agentStatusFlags);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while authorising all agents. Details: {0}", e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Counterpart of AuthorizeAll, passing the same kind of status flags to the manager.
        /// </summary>
        public void DeauthorizeAll(AgentStatus[] agentStatusFlags)
        {
            try
            {
                _agentManager.DeauthorizeAll(agentStatusFlags);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while deauthorising all agents. Details: {0}", e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// Always returns true on success; any failure is thrown as a fault instead of returning
        /// false.
        /// </summary>
        public bool SetConditionsAvailability(Guid agentId, bool enabled)
        {
            try
            {
                _agentManager.UpdateConditionsAvailability(agentId, enabled);
                return true;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while setting conditions availability for agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// The limit is written first and the agent re-read afterwards, so the returned DTO
        /// reflects the stored value.
        /// </summary>
        public RegisteredAgentSlimDTO SetConcurrentStages(Guid agentId, int value)
        {
            try
            {
                _agentManager.UpdateConcurrentStageLimit(agentId, value);
                var result = Mapping<RegisteredAgent, RegisteredAgentSlimDTO>.Map(_agentManager.GetRegisteredAgentById(agentId, true));
                result.PropertyCount = _agentManager.GetAgentPropertyCount(agentId);
                return result;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while setting concurrent stage limit for agent with id {0}. Details: {1}", agentId, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public IList<Suggestion> GetQuerySuggestions(string query)
        {
            try
            {
                // A design-time build descriptor is built on each call, from an empty repository
                // array plus the property collector manager, agent descriptor cache and agent
                // manager.
                var queryDescriptor = RootDescriptorFactory.ForBuild_DesignTime(new Repository[0],
                        true, true, _propertyCollectorManager, _agentDescriptorCache, _agentManager);
                // The expansion engine is rooted at the application variable namespace, and the
                // suggestions it returns for the query text are passed back unchanged.
                var queryExpansionEngine = new QueryExpansionEngine(
                    NamespaceDescriptor.NewFromNamespace(_variableNamespaceManager.GetApplicationNamespace()),
                    queryDescriptor);

                return queryExpansionEngine.GetQuerySuggestions(query);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting query suggestions for query '{0}'. Details: {1}", query, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public PageableEnumeration<AgentCompatibilityDTO> GetAgentCompatibilityList(Paging paging)
        {
            try
            {
                // Paging is applied by the compatibility cache; the result is wrapped as a
                // pageable enumeration.
                return _serverAgentCompatibilityCache.GetCompatibilityList(paging).AsPageable();
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting paged agent compatibility list. Details: {0}", e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public IList<AgentCompatibilityDTO> GetAgentCompatibilityListForAgent(Guid id)
        {
            try
            {
                // Returns the cache's list for the agent id as is.
                return _serverAgentCompatibilityCache.GetCompatibilityListForAgent(id);
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting agent compatibility list for agent with id {0}. Details: {1}", id, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public IList<AgentCompatibilityDTO> GetAgentCompatibilityListForConfiguration(string projectSlug, string configurationName)
        {
            try
            {
                // Resolution is chained: the slug gives the project, the project and name give the
                // configuration, and the configuration's id selects the compatibility entries.
                var project = _projectManager.GetProjectBySlug(projectSlug);
                var configuration = _configurationManager.GetConfigurationByName(project, configurationName);
                // ToList runs inside the try block, so any failure while enumerating the cache
                // result is still logged and converted here.
                var list = _serverAgentCompatibilityCache.GetCompatibilityListForConfiguration(configuration.Id)
                                                        .ToList();
                return list;
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting agent compatibility list for configuration {0}:{1}. Details: {2}", projectSlug, configurationName, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        public IList<AgentCompatibilityDTO> GetAgentCompatibilityListForProject(string projectSlug)
        {
            // projectName starts as the slug so the log line has a value if the project lookup
            // fails; once the project is found, its real name replaces it.
            var projectName = projectSlug;
            try
            {
                var project = _projectManager.GetProjectBySlug(projectSlug);
                projectName = project.Name;
                // Materialised inside the try block for the same reason as the configuration
                // variant.
                return _serverAgentCompatibilityCache.GetCompatibilityListForProject(project.Id)
                                                    .ToList();
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                    _log.Error("Agent Registration Service", "An error occurred while getting agent compatibility list for project {0}:{1}. Details: {2}", projectSlug, projectName, e.ToDetailedString());

                throw e.AsFault();
            }
        }

        /// <summary>
        /// No try/catch here: exceptions from the batch manager reach the caller as they are,
        /// without logging or AsFault conversion. Batch number and total are passed on for the
        /// manager to track.
        /// </summary>
        public void SendCollectedPropertiesBatch(Guid agentId, Guid collectionId, Dictionary<Guid, List<PropertyDTO>> properties, int batchNumber, int totalBatches)
        {
            _batchCollectionManager.AddCollectedPropertiesBatch(agentId, collectionId, properties, batchNumber, totalBatches);
        }

        /// <summary>
        /// Also unwrapped; completion is handled by the batch manager for the given collection id
        /// and agent version, and its confirmation is returned directly.
        /// </summary>
        public PropertyCollectionConfirmation CompletePropertyCollection(Guid agentId, Guid collectionId, string agentVersion)
        {
            return _batchCollectionManager.CompletePropertyCollection(agentId, collectionId, agentVersion);
        }

        #endregion [IServerSpecificAgentService]
    }
}
