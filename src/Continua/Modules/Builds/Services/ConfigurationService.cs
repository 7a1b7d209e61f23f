/*
 * Serves build configurations over the service layer: it creates, edits, enables, deletes, clones
 * and resets configurations, and manages their triggers, build event handlers, report definitions,
 * queue conditions, variables, stages, repository assignments and branch mappings. It also offers
 * design-time query suggestions and validation of rules and actions. Requests load entities
 * through the injected managers, check permissions against the stored entity, change it, persist
 * through the shared `_session` or `_configurationManager.SaveConfiguration`, and map the result
 * to DTOs with `Mapping`. Stage and event-handler edits append a new `ConfigurationVersion` and
 * then prune versions that no builds use. Errors are logged unless they are
 * `ContinuaExpectedException` and are rethrown through `AsFault`.
 */
using Autofac;
using Continua.Core.EntityInterfaces;
using Continua.Core.Entities;
using Continua.Core.EntityValidation;
using Validation = Continua.Core.EntityValidation.Validation;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.Contracts;
using Continua.Common.SharedResources;
using Continua.DTO;
using Continua.Membership;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Variables;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Configurations;
using Continua.Plugins.DTO;
using Continua.Properties;
using Continua.Querying;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Collections;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Projects;
using Continua.SharedResources;
using Continua.Shared.Descriptors;
using Continua.Stepping.Variables;
using Continua.Variables;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Variables.Common;
using Continua.Shared.Constants;
using Newtonsoft.Json;
using WorkspaceRule = Continua.Modules.Builds.Common.WorkspaceRule;

namespace Continua.Modules.Builds.Services
{
    // NOTE: If you change the class name "ConfigurationService" here, you must also update the reference to "ConfigurationService" in Web.config.
    internal class ConfigurationService : ServiceBase, IConfigurationService, IDiagnosableService
    {
        /// <summary>
        /// Used only by `ResetConfigurationByName`. Its background cleanup opens a separate system
        /// session from this factory instead of using the request's `_session`, which is handed to
        /// `ServiceBase` by the constructor.
        /// </summary>
        private readonly ISessionFactory _sessionFactory;
        /// <summary>
        /// The main collaborator. It looks up configurations by id or name, saves them through
        /// `SaveConfiguration`, and creates, updates or deletes triggers, event handlers, report
        /// definitions, actions and version data. The second argument of `SaveConfiguration` is the
        /// versioning switch: `SetTriggerEnabled` passes false with a comment about ignoring
        /// versioning.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        private readonly IRepositoryManager _repositoryManager;
        private readonly IBuildManager _buildManager;
        /// <summary>
        /// Publishes `ConfigurationChangedMessage` after saves that go straight through
        /// `_session.Database` rather than through `SaveConfiguration`. It also publishes
        /// `VariableNameChangedMessage` when a variable rename asks for its references to be
        /// updated.
        /// </summary>
        private readonly IMessageBroker _messaging;
        private readonly ILogger _log;
        private readonly IProjectManager _projectManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IPropertyCollectorManager _propertyCollectorManager;
        /// <summary>
        /// Resolves shared resources and their labelled items by id. Both
        /// `SaveConfigurationCondition` and `AddSharedResourceLocks` use it to build lock entities
        /// from lock DTOs.
        /// </summary>
        private readonly ISharedResourceManager _serverSharedResourceManager;
        /// <summary>
        /// Together with `_serverAgentManager` and `_propertyCollectorManager`, this is passed only
        /// to `RootDescriptorFactory`. There it builds the design-time descriptor trees used by
        /// query suggestions and action validation.
        /// </summary>
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        private readonly IServerAgentManager _serverAgentManager;
        /// <summary>
        /// Provides a named lock per variable name. The add, update and delete variable methods
        /// take the lock before touching the namespace and release it in a `finally` block. The
        /// lock call reports failure through `LockAcquired` and `Message` rather than by throwing.
        /// </summary>
        private readonly IVariableController _variableController;
        private readonly IChangesetManager _changesetManager;

        /// <summary>
        /// Takes every collaborator by injection and stores it. The session and authorization
        /// manager go to `ServiceBase`, which exposes them as `_session` and
        /// `_authorizationManager` to all methods below.
        /// </summary>
        public ConfigurationService(ISession session, ISessionFactory sessionFactory, IAuthorizationManager authorizationManager, IConfigurationManager configurationManager, IBuildManager buildManager, IRepositoryManager repositoryManager, IProjectManager projectManager, IMessageBroker messaging, IVariableNamespaceManager variableNamespaceManager, ILogger log, IPropertyCollectorManager propertyCollectorManager, ISharedResourceManager serverSharedResourceManager, IAgentDescriptorCache agentDescriptorCache, IServerAgentManager serverAgentManager, IVariableController variableController, IChangesetManager changesetManager)
            : base(session, authorizationManager)
        {
            _sessionFactory = sessionFactory;
            _configurationManager = configurationManager;
            _buildManager = buildManager;
            _repositoryManager = repositoryManager;
            _projectManager = projectManager;
            _variableNamespaceManager = variableNamespaceManager;
            _log = log;
            _propertyCollectorManager = propertyCollectorManager;
            _messaging = messaging;
            _serverSharedResourceManager = serverSharedResourceManager;
            _agentDescriptorCache = agentDescriptorCache;
            _serverAgentManager = serverAgentManager;
            _variableController = variableController;
            _changesetManager = changesetManager;
        }

        #region Configuration Methods

        /// <summary>
        /// Builds the entity through `CreateConfiguration`, saves the session, and only then
        /// publishes the `Created` message, so listeners hear about a configuration that is already
        /// persisted. The result is mapped with `UpdatePermissions`, which fills the caller's
        /// permissions on the DTO. Agent compatibility is recalculated by id as the last step,
        /// after the DTO has been built.
        /// </summary>
        public ConfigurationDTO AddConfiguration(ConfigurationDTO configurationDTO)
        {
            try
            {
                var configuration = CreateConfiguration(configurationDTO);
                configuration.DefaultAccumulateChanges = configurationDTO.DefaultAccumulateChanges;

                _session.Database.SaveChanges();

                // Send the configuration changed message
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Created));

                // Map the saved configuration
                var dto = Mapping<Configuration, ConfigurationDTO>.Map(configuration, UpdatePermissions);

                _configurationManager.UpdateConfigurationAgentCompatibility(configuration.Id);

                return dto;
            }
            catch (Exception ex)
            {
                // Expected exceptions pass through unlogged, so only unexpected failures reach the
                // error log. The null-conditional `configurationDTO?.Name` keeps the log call
                // itself from throwing when the argument was null. `AsFault` then turns the
                // exception into the service's fault form for the caller.
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while adding a new configuration with name '{0}'. Details: {1}", configurationDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Follows the same steps as `AddConfiguration` but takes the lighter details DTO and
        /// returns only the stored name. It skips mapping the configuration back to a full DTO.
        /// </summary>
        public string AddConfigurationDetails(ConfigurationDetailsDTO configurationDetailsDTO)
        {
            try
            {
                var configuration = CreateConfiguration(configurationDetailsDTO);

                _session.Database.SaveChanges();

                // Send the configuration changed message
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Created));

                // Update agent compatibility
                _configurationManager.UpdateConfigurationAgentCompatibility(configuration.Id);

                return configuration.Name;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while adding new configuration details with name '{0}'. Details: {1}", configurationDetailsDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Creates the configuration entity from the details DTO without saving it. Both add
        /// methods call `SaveChanges` themselves afterwards, so anything else they change before
        /// that point is saved in the same flush. The project is loaded first because
        /// `_configurationManager.Create` needs the project entity, not just its id.
        /// </summary>
        private Configuration CreateConfiguration(ConfigurationDetailsDTO configurationDetailsDTO)
        {
            var proj = _projectManager.GetProjectById(configurationDetailsDTO.Project.Id, true);
            var newConfig = _configurationManager.Create(proj, configurationDetailsDTO.Name, configurationDetailsDTO.Description, configurationDetailsDTO.VersionFormat);
            // `Enabled` is nullable on the DTO. A request that leaves it out creates the
            // configuration disabled rather than failing.
            newConfig.Enabled = configurationDetailsDTO.Enabled ?? false;
            newConfig.EnableQueueBuildButton = configurationDetailsDTO.EnableQueueBuildButton;
            newConfig.EnableQuickStartBuildButton = configurationDetailsDTO.EnableQuickStartBuildButton;
            newConfig.EnableRequeueBuildButton = configurationDetailsDTO.EnableRequeueBuildButton;
            newConfig.DecrementBuildNumberOnDiscard = configurationDetailsDTO.DecrementBuildNumberOnDiscard;
            newConfig.DailyBuildNumberResetNumber = configurationDetailsDTO.DailyBuildNumberResetNumber;
            newConfig.DefaultChangesetAssociation = configurationDetailsDTO.DefaultChangesetAssociation;
            newConfig.DefaultForceRepositoryCheck = configurationDetailsDTO.DefaultForceRepositoryCheck;
            // The DTO's `Version` value seeds the configuration's next-build-number counter.
            newConfig.NextBuildNumber = configurationDetailsDTO.Version;
            newConfig.DefaultAccumulateChanges = configurationDetailsDTO.DefaultAccumulateChanges;
            return newConfig;
        }

        /// <summary>
        /// Shared by the id and name deletion paths. It checks `Configurations.Delete` on the
        /// stored entity first, then refuses deletion while builds are active. Only after both
        /// checks does it hand the entity to the configuration manager for removal.
        /// </summary>
        private void DeleteConfiguration(Configuration configuration)
        {
            // Enforce Permissions
            _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Delete");

            // Only allow deleting of configurations with no queued or running Builds
            var summaryStates = new[] { BuildSummaryState.Queued, BuildSummaryState.Running, BuildSummaryState.Paused };
            // Queued, running and paused builds all count as active. For example, a single paused
            // build gives a count of 1, and the plain `FaultException` is thrown. Builds in any
            // other summary state do not block the delete.
            if (_buildManager.GetBuildCountForConfigurationBySummaryState(configuration.Id, summaryStates) > 0)
            {
                throw new FaultException("Cannot delete configuration while a build is running or queued. All builds on this configuration must be stopped before it can be deleted.");
            }

            _configurationManager.DeleteConfiguration(configuration);
        }

        public void DeleteConfiguration(Guid id)
        {
            try
            {
                // The configuration is fetched by id and handed to the private overload, which
                // does the permission and active-build checks.
                var configuration = _configurationManager.GetConfigurationById(id, false);
                DeleteConfiguration(configuration);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting configuration with id '{0}'. Details: {1}", id, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public void DeleteConfigurationByName(Guid projectId, string name)
        {
            try
            {
                // The project is resolved first because configuration names are looked up within a
                // project. The same name in another project is a different configuration.
                var project = _projectManager.GetProjectById(projectId, true);
                var configuration = _configurationManager.GetConfigurationByName(project, name, true);

                // NOTE: If the current configuration has been edited, we must save the configuration
                // to avoid a DBStaleException when the configuration is being deleted.
                if (_session.Database.IsDirty()) _session.Database.SaveChanges();

                DeleteConfiguration(configuration);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting configuration with name '{0}' for project with id {1}. Details: {2}", name, projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<RepositoryScopeDTO> GetRelatedRepositories(Guid projectId, IList<Guid> configurationIds)
        {
            try
            {
                // `ToList` forces any deferred query to run inside this `try`. An error then
                // surfaces here and is logged, instead of during serialization after the method
                // has returned.
                return _configurationManager.GetRelatedRepositories(projectId, configurationIds).ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting related repositories for a list of configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Collects every shared resource locked either by a queue condition or by a stage of the
        /// latest version, across the requested configurations. Each resource is returned once,
        /// with the list of configurations that lock it.
        /// </summary>
        public IList<SharedResourceDescriptionDTO> GetRelatedSharedResources(Guid projectId, List<Guid> configurationIds)
        {
            try
            {
                // Keyed by the shared resource's `Key`, so a resource locked by several
                // configurations, or several times by one, collapses into one DTO.
                var sharedResources = new Dictionary<string, SharedResourceDescriptionDTO>();

                var configs = _configurationManager.GetConfigurationsInList(configurationIds);

                foreach (var configuration in configs)
                {
                    // One `NamedEntityDTO` instance is created per configuration and reused for
                    // all of its locks. The `Contains` check in the helper can therefore find it
                    // again even if the DTO only has reference equality.
                    var configurationEntity = new NamedEntityDTO(configuration.Id, configuration.Name);

                    foreach (var condition in configuration.Conditions)
                    {
                        foreach (var sharedResourceLock in condition.SharedResourceLocks)
                        {
                            // Only locks that point at a shared resource item yield a resource
                            // here. A lock with no item gives null and is ignored by the helper.
                            // `AddSharedResourceLocks` creates exactly that kind of lock for
                            // `AcquireExpression` operations, since it sets only the resource and
                            // leaves the item null.
                            var sharedResource = sharedResourceLock.SharedResourceItem?.SharedResource;
                            UpdateDictionaryWithSharedResource(sharedResources, configurationEntity, sharedResource);
                        }
                    }

                    // Stage locks are read from the latest configuration version only. Locks that
                    // exist only in older versions kept for past builds are not reported.
                    foreach (var stageDefinition in configuration.Latest.Stages)
                    {
                        foreach (var sharedResourceLock in stageDefinition.SharedResourceLocks)
                        {
                            var sharedResource = sharedResourceLock.SharedResourceItem?.SharedResource;
                            UpdateDictionaryWithSharedResource(sharedResources, configurationEntity, sharedResource);
                        }
                    }
                }

                return sharedResources.Values.ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting related shared resources for a list of configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Adds one configuration to the entry for a resource, creating the entry on first sight. A
        /// null resource returns at once, which is how locks without an item drop out.
        /// </summary>
        private static void UpdateDictionaryWithSharedResource(Dictionary<string, SharedResourceDescriptionDTO> sharedResources, NamedEntityDTO configurationEntity, SharedResources.SharedResource sharedResource)
        {
            if (sharedResource == null) return;

            var key = sharedResource.Key;
            SharedResourceDescriptionDTO srDTO;

            if (!sharedResources.TryGetValue(key, out srDTO))
            {
                // The display namespace is prefixed by where the resource lives. A resource with
                // `ForAgent` true and `Namespace` "Build" becomes "Agent.Build"; the same resource
                // held by the server becomes "Server.Build".
                var ns = (sharedResource.ForAgent ? "Agent" : "Server") + "." + sharedResource.Namespace;

                srDTO = new SharedResourceDescriptionDTO(sharedResource.Id, ns, sharedResource.Name);
                sharedResources.Add(key, srDTO);
            }

            if (!srDTO.Configurations.Contains(configurationEntity))
            {
                srDTO.Configurations.Add(configurationEntity);
            }
        }

        /// <summary>
        /// Merges three sources into one list keyed by lower-cased "namespace.name": the
        /// configurations' own variables, the variable references the manager finds in each
        /// configuration, and optionally the project's variables. The first source to create a key
        /// decides the DTO's fields. Later sources only add configuration entries to it.
        /// </summary>
        public IList<VariableDescriptionDTO> GetRelatedVariables(Guid projectId, List<Guid> configurationIds)
        {
            try
            {
                var vars = new Dictionary<string, VariableDescriptionDTO>();

                var configs = _configurationManager.GetConfigurationsInList(configurationIds);

                foreach (var configuration in configs)
                {
                    var conf = new NamedEntityDTO(configuration.Id, configuration.Name);

                    foreach (var variable in configuration.VariableNamespace.Variables)
                    {
                        // Lower-casing makes the merge case-insensitive. "Project.Version" and
                        // "project.version" share one entry.
                        var key = (variable.Namespace.Name + "." + variable.Name).ToLower();

                        VariableDescriptionDTO varDTO;

                        if (!vars.TryGetValue(key, out varDTO))
                        {
                            varDTO = new VariableDescriptionDTO();
                            varDTO.Id = variable.Id;
                            varDTO.Name = variable.Name;
                            varDTO.NameSpace = variable.Namespace.Name;
                            vars.Add(key, varDTO);
                        }

                        if (!varDTO.Configurations.Contains(conf))
                        {
                            varDTO.Configurations.Add(conf);
                        }
                    }

                    var references = _configurationManager.FindAllVariableReferences(configuration);

                    foreach (var reference in references)
                    {
                        // Ignore environment variables
                        if (reference.NameSpace == "Environment")
                        {
                            continue;
                        }

                        var key = (reference.NameSpace + "." + reference.Name).ToLower();
                        VariableDescriptionDTO varDTO;

                        if (!vars.TryGetValue(key, out varDTO))
                        {
                            // A reference seen before any declared variable with that key builds
                            // the entry from the reference DTO itself. A declared variable
                            // processed earlier keeps its own entry.
                            varDTO = new VariableDescriptionDTO(reference);
                            vars.Add(key, varDTO);
                        }

                        if (!varDTO.Configurations.Contains(conf))
                        {
                            varDTO.Configurations.Add(conf);
                        }
                    }
                }

                // Passing `Guid.Empty` as the project id leaves project variables out entirely.
                // The result then covers only what the configurations declare or reference.
                if (projectId != Guid.Empty)
                {
                    // Get a list of all variables belonging to this project
                    var projectVariables = _projectManager.GetProjectById(projectId, false).Variables;

                    // Check to see if any exist for this project, if not use the
                    // references found from configuration variables
                    foreach (var variable in projectVariables.Variables)
                    {
                        var key = (variable.Namespace.Name + "." + variable.Name).ToLower();
                        VariableDescriptionDTO varDTO;

                        // A project variable is added only when no configuration has already
                        // produced the key. Such entries are flagged `IsRelatedToProject` and
                        // carry no configurations. A key already present keeps
                        // `IsRelatedToProject` false, even though the project also defines it.
                        if (!vars.TryGetValue(key, out varDTO))
                        {
                            varDTO = new VariableDescriptionDTO();
                            varDTO.Id = variable.Id;
                            varDTO.Name = variable.Name;
                            varDTO.NameSpace = variable.Namespace.Name;
                            varDTO.IsRelatedToProject = true;
                            vars.Add(key, varDTO);
                        }
                    }
                }

                return vars.Values.ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting related variables for a list of configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public PageableEnumeration<ConfigurationDTO> GetConfigurationsForProjectPaged(Guid projectId, Paging paging)
        {
            try
            {
                var configurationsList = _configurationManager.GetPagedConfigurations(projectId, paging);
                // `MapTo` keeps the paging information and runs `UpdatePermissions` for each
                // mapped item, so every DTO on the page carries the caller's permissions for that
                // configuration.
                return configurationsList.MapTo<ConfigurationDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting paged list of configurations for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<ConfigurationDTO> GetConfigurationsForProject(Guid projectId, bool enforcePermissions)
        {
            try
            {
                // `enforcePermissions` is passed straight through. Whether configurations the
                // caller cannot see are filtered out is decided by the manager.
                var configurationsList = _configurationManager.GetConfigurationsByProjectId(projectId, enforcePermissions);
                return Mapping<Configuration, ConfigurationDTO>.Map(configurationsList, UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of configurations for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<SecurableEntityDTO> GetSecurableConfigurationEntitiesForProject(Guid projectId, bool enforcePermissions)
        {
            try
            {
                var configurationsList = _configurationManager.GetConfigurationsByProjectId(projectId, enforcePermissions);
                // Uses the same query as `GetConfigurationsForProject` but maps to the smaller
                // securable shape, which carries identity and permissions only.
                return Mapping<Configuration, SecurableEntityDTO>.Map(configurationsList, UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of configuration entities for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<EntityDTO> GetOverridingConfigurationsForProject(Guid projectId)
        {
            try
            {
                var overridingConfigurations = _configurationManager.GetOverridingConfigurationsForProject(projectId);
                return Mapping<Configuration, EntityDTO>.Map(overridingConfigurations);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of overriding configurations for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<EntityDTO> ClearVersioningOverridesForProject(Guid projectId)
        {
            try
            {
                // The manager returns the configurations it actually changed. Only their ids and
                // names go back, with no permissions filled in.
                var clearedConfigurations = _configurationManager.ClearVersioningOverridesForProject(projectId);
                return Mapping<Configuration, EntityDTO>.Map(clearedConfigurations);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while clearing versioning overrides for project with id {0}. Details: {1}", projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets all configurations that the current user has access to
        /// </summary>
        public IList<ConfigurationDTO> GetConfigurations()
        {
            try
            {
                var configList = new List<Configuration>();
                // Projects are listed without the flag. Configurations are then fetched per
                // project with permission enforcement on, so the result depends on the caller's
                // rights and costs one query per project.
                foreach (var project in _projectManager.GetProjectList(false))
                {
                    var configs = _configurationManager.GetConfigurationsByProjectId(project.Id, true);
                    configList.AddRange(configs);
                }
                return Mapping<Configuration, ConfigurationDTO>.Map(configList, UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Builds the configuration section of the diagnostics report. It loads every
        /// configuration, strips private action values, maps stages and live event handlers, and
        /// masks sensitive variables. A failure on one configuration only adds a warning and leaves
        /// that configuration out. The `finally` block rolls back the session when it is dirty, so
        /// the in-memory resets made for the report are not saved.
        /// </summary>
        public IList<ConfigurationDTO> GetAllConfigurationsForDiagnosticsReport()
        {
            // Resulting list of configurations
            var configList = new List<ConfigurationDTO>();

            try
            {
                // The manager call takes no project or permission filter, unlike
                // `GetConfigurations`, so the report can cover configurations the caller would not
                // see in the normal list.
                var configurations = _configurationManager.GetConfigurations();
                try
                {
                    foreach (var configuration in configurations)
                    {
                        // Get configuration details from latest version
                        try
                        {
                            var latestConfigVersion = configuration.Latest;

                            // Clear private action property values
                            if (latestConfigVersion != null)
                            {
                                foreach (var stageDefinition in latestConfigVersion.Stages)
                                {
                                    // This clears private property values on the tracked stage
                                    // entities themselves. That change is why the rollback in
                                    // `finally` is needed; otherwise a later flush in the same
                                    // session could persist the cleared values.
                                    stageDefinition.ResetPrivateActionProperties();
                                }
                            }

                            var configDTO = Mapping<Configuration, ConfigurationDTO>.Map(configuration, UpdatePermissions);

                            // Get full details from the latest revision
                            if (latestConfigVersion != null)
                            {
                                // Stages
                                var stages = latestConfigVersion.Stages.OrderBy(x=>x.StageOrder);

                                // Stages are ordered by `StageOrder` before mapping so the report
                                // lists them in pipeline order. Event handlers below skip archived
                                // entries and are ordered by `RunOrder`.
                                configDTO.Stages = Mapping<StageDefinition, StageDefinitionDTO>.Map(stages);

                                // Events
                                var events = latestConfigVersion
                                                .BuildEventHandlers
                                                .Where(n => n.Archived == false)
                                                .OrderBy(eh => eh.RunOrder);
                                configDTO.BuildEventHandlers = Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(events); ;
                            }

                            // Mask all sensitive variables (secure variables and encrypted expressions)
                            if (configDTO.Variables != null)
                            {
                                // A variable is masked when it is marked `MaskValue` or its
                                // element type is `Password`. Only the DTO copy is changed; the
                                // entity keeps its value.
                                var sensitiveVariables = configDTO.Variables.Where(v => v.MaskValue || v.ElementType == ElementType.Password)
                                    .ToList();
                                foreach (var v in sensitiveVariables)
                                {
                                    v.Value = "**********";
                                }
                            }

                            // Add to list
                            configList.Add(configDTO);
                        }
                        catch (Exception ex)
                        {
                            // An error occurred while retrieving detail about an individual configuration.
                            // Log the error and move on to the next configuration.
                            _log.Warning("Configuration Service", "An exception occurred while getting configuration '{0}' for the diagnostics report: {1}", configuration.Name, ex.ToDetailedString());
                        }
                    }
                }
                finally
                {
                    //Cleanup the session, since we might have fetched objects that we are not updating.
                    //We don't want them to get flagged as dirty later.
                    if (_session.Database.IsDirty())
                        _session.Database.RollbackTransaction(false);
                }

                return configList;
            }
            catch (Exception ex)
            {
                // The outer catch handles failures outside the per-configuration loop, such as
                // loading the configuration list. Those still fail the whole call, unlike errors
                // for a single configuration.
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Configuration Service", "An error occurred while getting list of configurations with details relevant to the diagnostics report. Details: {0}", ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public IList<ViewableConfigDTO> GetConfigurationsLite(Guid? projectId)
        {
            try
            {
                // `ToList` runs the query inside the `try`, so query failures are logged here. The
                // nullable project id is passed to the manager unchanged.
                var configs = _configurationManager.GetConfigurationsLite(projectId).ToList();
                return Mapping<Continua.Modules.Configurations.ViewableConfig, ViewableConfigDTO>.Map(configs);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of lightweight configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public ConfigurationDTO GetConfigurationByName(Guid projectId, string name, bool includeStages = false, bool includeBuildEventHandlers = false, bool markOverriddenVariables = false)
        {
            try
            {
                var project = _projectManager.GetProjectById(projectId, true);
                // Unlike the delete and trigger paths, this lookup passes no extra flag and relies
                // on the manager's default.
                var configuration = _configurationManager.GetConfigurationByName(project, name);

                // Ensure all variables in namespace have namespace
                // This will setup all variable names in ConfigurationEditor along with the nondefault namespace names
                configuration.VariableNamespace.EnsureVariablesHaveNamespace();
                
                // Mapping happens after the namespace fix-up above, so the DTO's variables already
                // carry their namespace names.
                var configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(configuration, UpdatePermissions);

                // Stages and event handlers come from the latest version only and are filled in on
                // request. Without the flags, `Stages` and `BuildEventHandlers` are left as the
                // base mapping produced them.
                if (includeStages)
                {
                    var stages = configuration.Latest.Stages.OrderBy(x => x.StageOrder);
                    configurationDTO.Stages = Mapping<StageDefinition, StageDefinitionDTO>.Map(stages);
                }

                // Archived handlers are excluded, and the rest are ordered by `RunOrder` so the
                // editor shows them in execution order.
                if (includeBuildEventHandlers)
                {
                    var events = configuration
                                    .Latest
                                    .BuildEventHandlers
                                    .Where(n => n.Archived == false)
                                    .OrderBy(eh => eh.RunOrder);
                    configurationDTO.BuildEventHandlers = Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(events);
                }

                //Cleanup the session, since we might have fetched objects that we are not
                if (_session.Database.IsDirty())
                    _session.Database.SaveChanges();

                // Any changes made by the namespace fix-up were saved just above, so this read can
                // persist data. `GetConfigurationDto` does the opposite and rolls a dirty session
                // back.
                return configurationDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting configuration with name '{0}' of project with id {1}. Details: {2}", name, projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Picks the default branch for one repository in three tiers. The configuration's branch
        /// expression wins. If there is no expression, the configuration's stored default branch
        /// path is used; if that is also missing, the repository's own default branch path. It then
        /// returns the explicit branch mappings that start from this repository.
        /// </summary>
        public ConfigurationRepositoryBranchMappingsDTO GetRepositoryBranchDefaultsAndMappings(Guid configurationId, Guid repositoryId)
        {
            try
            {
                var configRepoBranchMappingsDTO = new ConfigurationRepositoryBranchMappingsDTO(configurationId, repositoryId);

                // Get defaults and mappings from the current revision
                var configuration = _configurationManager.GetConfigurationById(configurationId, true);
                // Null entries in the configuration's default-branch list are skipped, so only a
                // real entry for this repository counts.
                var configRepository = configuration.DefaultRepositoryBranches
                    .FirstOrDefault(r => r != null && r.RepositoryId == repositoryId);

                if (configRepository != null)
                {
                    configRepoBranchMappingsDTO.DefaultBranchExpression = configRepository.DefaultBranchExpression;
                    // With an expression set, `DefaultBranchPath` stays null and the expression is
                    // the only default sent back. Whitespace-only expressions count as unset.
                    if (string.IsNullOrWhiteSpace(configRepository.DefaultBranchExpression))
                    {
                        configRepoBranchMappingsDTO.DefaultBranchPath = configRepository.DefaultBranch?.Path;
                    }
                    configRepoBranchMappingsDTO.AutoMatchBranchesToTriggeringBranch = configRepository.AutoMatchBranchesToTriggeringBranch;
                }

                // set the default branch for the repository
                if (string.IsNullOrWhiteSpace(configRepoBranchMappingsDTO.DefaultBranchExpression) &&
                    configRepoBranchMappingsDTO.DefaultBranchPath == null)
                {
                    // Reached only when neither tier on the configuration produced a value. For
                    // example, an empty expression and no stored default branch fall back to the
                    // repository's `DefaultBranchPath`, if it is non-empty.
                    var repo = _repositoryManager.GetRepositoryById(repositoryId, true);
                    if (repo != null &&
                        !string.IsNullOrEmpty(repo.DefaultBranchPath))
                    {
                        configRepoBranchMappingsDTO.DefaultBranchPath = repo.DefaultBranchPath;
                    }
                }

                // Keeps mappings whose triggering branch belongs to this repository, whose
                // triggering repository is not archived, and whose other branch belongs to a
                // repository still assigned to the configuration. Links to repositories removed
                // from the configuration are dropped.
                var repositoryBranchLinkageList = configuration.RepositoryBranchMappings
                    .Where(x => x.TriggeringRepositoryBranch.Repository.Id == repositoryId &&
                        !x.TriggeringRepositoryBranch.Repository.Archived &&
                        configuration.Repositories
                        .Any(r => r.Id == x.OtherRepositoryBranch.Repository.Id));

                configRepoBranchMappingsDTO.RepositoryBranchMappings = Mapping<RepositoryBranchLinkage, RepositoryBranchLinkageDTO>
                    .Map(repositoryBranchLinkageList).ToList();

                return configRepoBranchMappingsDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting repository branch defaults and mappings for repository with id {0} of configuration with id {1}. Details: {2}", repositoryId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public List<RepositoryBranchDTO> GetRepositoryBranchMappingsForBranch(Guid configurationId, Guid triggeringRepositoryId, string triggeringBranchPath)
        {
            try
            {
                // Find all related repository branches of the triggering repository's branch from the current revision
                var configuration = _configurationManager.GetConfigurationById(configurationId, true);
                // Explicit mappings are matched on repository id and an exact, case-sensitive
                // branch path. The list holds the mapped branches of the other repositories.
                var relatedRepositoryBranchDtos = configuration.RepositoryBranchMappings
                    .Where(x => x.TriggeringRepositoryBranch.Repository.Id == triggeringRepositoryId &&
                        x.TriggeringRepositoryBranch.Path == triggeringBranchPath)
                    .Select(x => x.OtherRepositoryBranch)
                    .Map<RepositoryBranch, RepositoryBranchDTO>().ToList();

                // Check if the triggering repository is configured for auto-matching
                var configRepository = configuration.DefaultRepositoryBranches?.FirstOrDefault(x => x.RepositoryId == triggeringRepositoryId);

                // add the auto-matched branches
                if (configRepository?.AutoMatchBranchesToTriggeringBranch == true)
                {
                    // Auto-matching adds branches only for repositories that have no explicit
                    // mapping yet. It runs only when the configuration's default-branch entry for
                    // the triggering repository enables it.
                    AddAutoMatchedBranchesToBranchMappings(triggeringRepositoryId, triggeringBranchPath, configuration, relatedRepositoryBranchDtos);
                }

                return relatedRepositoryBranchDtos;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting repository branch mappings for branch '{0}' of triggering repository with id {1} of configuration with id {2}. Details: {3}", triggeringBranchPath, triggeringRepositoryId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Extends the given list in place. For each other enabled, non-archived repository of the
        /// configuration, it tries to find the branch corresponding to the triggering branch.
        /// Repositories already in the list are skipped, and so are repositories whose plug-in is
        /// not branch-aware or ignores branches. Matching uses the same path, or a path derived
        /// from the triggering repository's branch pattern. Lookup is by branch path first, then by
        /// display name.
        /// </summary>
        private void AddAutoMatchedBranchesToBranchMappings(Guid triggeringRepositoryId, string triggeringBranchPath, Configuration configuration, List<RepositoryBranchDTO> relatedRepositoryBranchDtos)
        {
            // The triggering repository is loaded once before the loop. Its plug-in checks further
            // down do not depend on the loop variable.
            var triggeringRepository = _repositoryManager.GetRepositoryById(triggeringRepositoryId, true);
            var otherAssociatedRepositories = configuration.Repositories
                .Where(x => !x.Archived && x.Enabled && x.Id != triggeringRepositoryId);
            foreach (var repository in otherAssociatedRepositories)
            {
                // skip if a branch is already mapped
                if (relatedRepositoryBranchDtos.Any(rb => rb.RepositoryId == repository.Id))
                {
                    continue;
                }

                // skip if the branch or the connectivity details are not configured
                if (!(repository.PlugIn is BranchAwareVersionControlPlugIn repoPlugIn) || repoPlugIn.IgnoreBranches)
                {
                    continue;
                }

                // If the triggering plug-in is not branch-aware, ignores branches, or the
                // triggering branch is its default branch, every iteration continues. The call
                // then adds nothing at all.
                var triggerRepoPlugIn = triggeringRepository.PlugIn as BranchAwareVersionControlPlugIn;
                if (triggerRepoPlugIn == null || triggerRepoPlugIn.IgnoreBranches || triggerRepoPlugIn.DefaultBranch == triggeringBranchPath) continue;

                var autoMatchBranchPath = triggeringBranchPath;
                // With pattern monitoring, the repository manager turns the triggering path into
                // the matching path in the other repository using the full branch pattern.
                // Otherwise the triggering path is used as it is.
                if (triggerRepoPlugIn.BranchMonitorType == BranchMonitorType.ByPattern && triggerRepoPlugIn.BranchPattern != null)
                {
                    autoMatchBranchPath = _repositoryManager.GetMatchingBranchForPattern(repository, repoPlugIn,
                        triggeringBranchPath, triggerRepoPlugIn.FullBranchPattern);
                }

                // An empty or whitespace result means the other repository has no counterpart
                // branch, so that repository is skipped.
                if (string.IsNullOrWhiteSpace(autoMatchBranchPath))
                {
                    continue;
                }

                // Lookup tries the branch path first and falls back to the display name, so a
                // branch can be found under either form. No branch under either form skips the
                // repository.
                var matchingBranch = _repositoryManager.GetRepositoryBranch(repository.Id, autoMatchBranchPath) ??
                                     _repositoryManager.GetBranchFromDisplayName(repository.Id, autoMatchBranchPath);
                if (matchingBranch == null)
                {
                    continue;
                }

                var matchingBranchDto = Mapping<RepositoryBranch, RepositoryBranchDTO>.Map(matchingBranch);
                relatedRepositoryBranchDtos.Add(matchingBranchDto);
            }
        }

        /// <summary>
        /// Returns which triggering branch paths of one repository have somewhere to map to. Paths
        /// with explicit mappings are listed first, then paths that would auto-match in another
        /// repository. A null path list returns all explicitly mapped triggering paths and performs
        /// no auto-match step.
        /// </summary>
        public List<string> GetMappedRepositoryBranches(Guid configurationId, Guid triggeringRepositoryId, List<string> triggeringBranchPathList)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, true);

                var allMappedRepoBranches = configuration.RepositoryBranchMappings
                    .Where(x => x.TriggeringRepositoryBranch.Repository.Id == triggeringRepositoryId);
                // The query stays deferred. The `Any` call inside the loop below re-runs this
                // filter for each branch path.
                if (triggeringBranchPathList != null)
                {
                    allMappedRepoBranches = allMappedRepoBranches.Where(x => triggeringBranchPathList.Contains(x.TriggeringRepositoryBranch.Path));
                }
                var mappedRepoBranches = allMappedRepoBranches.Select(x => x.TriggeringRepositoryBranch.Path).ToList();

                // Check if the triggering repository is configured for auto-matching
                var configRepository = configuration.DefaultRepositoryBranches?.FirstOrDefault(x => x.RepositoryId == triggeringRepositoryId);
                // When auto-matching is off for the triggering repository, only explicitly mapped
                // paths are returned.
                if (configRepository?.AutoMatchBranchesToTriggeringBranch != true)
                {
                    return mappedRepoBranches;
                }

                // add any auto-matched branches
                foreach (var triggeringBranchPath in triggeringBranchPathList ?? new List<string>())
                {
                    // A path is skipped when an existing mapping already targets a branch with
                    // that same path in another repository.
                    if (allMappedRepoBranches.Any(b => b.OtherRepositoryBranch.Path == triggeringBranchPath))
                    {
                        continue;
                    }

                    var matchingBranchDTOs = new List<RepositoryBranchDTO>();
                    // A fresh list is passed each time, so the helper's already-mapped check
                    // starts empty. The path counts as mapped when at least one other repository
                    // has a matching branch.
                    AddAutoMatchedBranchesToBranchMappings(triggeringRepositoryId, triggeringBranchPath, configuration, matchingBranchDTOs);
                    if (matchingBranchDTOs.Count > 0)
                    {
                        mappedRepoBranches.Add(triggeringBranchPath);
                    }
                }

                return mappedRepoBranches;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting list of mapped repository branches for triggering repository with id {0} of configuration with id {1}. Details: {2}", triggeringRepositoryId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public ConfigurationRepositoryBranchMappingsDTO SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO configRepoBranchMappingsDTO)
        {
            // The ids are read before the `try` so the catch block can log them. With a null DTO,
            // both fall back to `Guid.Empty` and the missing-argument checks fire.
            var configId = configRepoBranchMappingsDTO?.ConfigurationId ?? Guid.Empty;
            var repoId = configRepoBranchMappingsDTO?.RepositoryId ?? Guid.Empty;

            try
            {
                if (configId == Guid.Empty) throw new MissingArgumentException("ConfigurationId");
                if (repoId == Guid.Empty) throw new MissingArgumentException("RepositoryId");

                // get the configuration
                var configuration = _configurationManager.GetConfigurationById(configId, false);

                // Permission is checked on the stored configuration before the manager applies the
                // mappings. The DTO is returned as passed in, including any changes the manager
                // made to it.
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                _configurationManager.SaveRepositoryBranchMappings(configRepoBranchMappingsDTO, configuration, repoId);

                return configRepoBranchMappingsDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving repository branches mapping for repository with id {0} of configuration with id {1}. Details: {2}", repoId, configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public List<TaggingActionType> GetSupportedTaggingActionTypes(Guid repositoryId)
        {
            try
            {
                // A thin pass-through. `ToList` makes sure the repository manager's result is
                // fully enumerated inside the `try`.
                return _repositoryManager.GetSupportedTaggingActionTypes(repositoryId).ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a list of support tagging action types repository with id {0}. Details: {1}", repositoryId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public bool CanTagExistingTagChanges(Guid repositoryId)
        {
            try
            {
                return _repositoryManager.CanTagExistingTagChanges(repositoryId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while checking if repository with id {0} can tag existing tag changes. Details: {1}", repositoryId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }


        public ConfigurationDTO GetConfigurationByStageId(Guid stageId)
        {
            try
            {
                // Walks from stage to build to configuration. A missing stage, build or
                // configuration all end in the same not-found error, which names the stage id.
                var config = _buildManager.GetStageById(stageId, true)?.Build?.Configuration;
                if (config == null)
                {
                    throw new ResourceNotFoundException("Configuration", stageId.ToString());
                }

                // Map the Configuration Entity to a ConfigurationDTO and Permissions
                var configDto = Mapping<Configuration, ConfigurationDTO>.Map(config, UpdatePermissions);

                return configDto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting configuration DTO for stage with id {0}. Details: {1}", stageId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets specified configuration and all its stages.
        /// If includeStages = true, the latest stage definition details are sent.
        /// If includeStages = false, no stage data is retrieved.
        /// </summary>
        public ConfigurationDTO GetConfigurationById(Guid configurationId, bool includeStages = false, bool hidePrivateActionFields = false, bool includeBuildEventHandlers = false)
        {
            try
            {
                // Loads with the flag set to true and leaves the shaping to `GetConfigurationDto`,
                // whose session rollback also covers this lookup.
                var config = _configurationManager.GetConfigurationById(configurationId, true);
                return GetConfigurationDto(config, includeStages, hidePrivateActionFields, includeBuildEventHandlers);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Maps a configuration and optionally adds the latest version's stages and live event
        /// handlers. When the session is dirty at the end, it is rolled back. That discards the
        /// private-action resets made here, but also any other pending change in the same session.
        /// </summary>
        private ConfigurationDTO GetConfigurationDto(Configuration config, bool includeStages = false, bool hidePrivateActionFields = false, bool includeBuildEventHandlers = false)
        {
            // Get configuration details from latest version
            // Get latest revision
            var latestConfigVersion = config.Latest;

            // Private action values are cleared only when stages are requested and hiding is asked
            // for. Mapping runs after the reset, so the stage DTOs carry the cleared values.
            if (latestConfigVersion != null && includeStages && hidePrivateActionFields)
            {
                // Clear private action property values
                foreach (var stageDefinition in latestConfigVersion.Stages)
                {
                    stageDefinition.ResetPrivateActionProperties();
                }
            }

            var configDto = Mapping<Configuration, ConfigurationDTO>.Map(config, UpdatePermissions);

            // Get full details from the latest revision
            if (latestConfigVersion != null)
            {
                // A null latest version skips both the stage and handler sections, leaving the DTO
                // with only the base mapping.
                if (includeStages)
                {
                    // Retrieved all of the stages and order them since ordering by StageDefinition.StageOrder at this point occurs as a string
                    // i.e. 2 is greater than 10 because the integer has been converted to a string when its persisted to nHibernate.
                    // Might be better to update the schema so integer are stored as integers but this too major a change at this point.

                    var stages = latestConfigVersion.Stages.OrderBy(x => x.StageOrder);
                    configDto.Stages = Mapping<StageDefinition, StageDefinitionDTO>.Map(stages);
                }

                if (includeBuildEventHandlers)
                {
                    var events = latestConfigVersion
                                    .BuildEventHandlers
                                    .Where(n => n.Archived == false)
                                    .OrderBy(eh => eh.RunOrder);
                    configDto.BuildEventHandlers = Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(events); ;
                }
            }

            // This rollback is what keeps the `ResetPrivateActionProperties` changes from being
            // written back when the session is flushed later.
            if (_session.Database.IsDirty())
            {
                _session.Database.RollbackTransaction(false);
            }

            return configDto;
        }

        public IList<BuildDTO> GetAllBuildsForChangeset(Guid changesetId, Paging paging)
        {
            try
            {
                // Restricts the changeset's builds to configurations the manager reports as
                // viewable, with null passed as its filter argument. Builds of hidden
                // configurations are never loaded.
                var configIds = _configurationManager.GetViewableConfigs(null).Select(c => c.Id).ToList();
                var builds = _buildManager.GetBuildsForChangeset(changesetId, paging, configIds);

                return Mapping<Build,BuildDTO>.Map(builds);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a paged list of builds for changeset with id {0}. Details: {1}", changesetId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Returns one configuration's builds that include a changeset. When `builtBuildsOnly` is
        /// true, it keeps only builds that actually built that changeset's revision. Filtering
        /// happens after the paged fetch, so a page can hold fewer builds than the page size.
        /// </summary>
        public IList<BuildDTO> GetConfigurationBuildsForChangeset(Guid configurationId, Guid changesetId, Paging paging, bool successfulBuildsOnly = true, bool builtBuildsOnly = true)
        {
            try
            {
                var configIds = new List<Guid> { configurationId };
                var builds = _buildManager.GetBuildsForChangeset(changesetId, paging, configIds, successfulBuildsOnly);

                if (!builtBuildsOnly)
                {
                    return Mapping<Build,BuildDTO>.Map(builds);
                }

                var validBuilds = new List<Build>();
                foreach (var build in builds)
                {
                    // A build counts only if its link to the changeset is marked `ToBuild`. Builds
                    // that merely reference the changeset are skipped.
                    var builtChangeset = build.Changesets.FirstOrDefault(bc => bc.ToBuild && bc.Changeset.Id == changesetId)
                        ?.Changeset;

                    if (builtChangeset == null)
                    {
                        continue;
                    }

                    // A build is kept when its repository entry for the same repository has a
                    // matching cache revision, when the changeset has no VCS revision, or when a
                    // repository entry has a matching revision. For example, changeset revision
                    // "42" with build repository revision "42" is kept. Revision "43" with no
                    // cache match is dropped.
                    if ((builtChangeset.CacheRevision != null && build.BuildRepositories.Any(br =>
                             br.Repository.Id == builtChangeset.Repository.Id &&
                             br.CacheRevision == builtChangeset.CacheRevision)) ||
                        (builtChangeset.VCSRevision == null || build.BuildRepositories.Any(br =>
                             br.Repository.Id == builtChangeset.Repository.Id &&
                             br.Revision == builtChangeset.VCSRevision)))
                    {
                        validBuilds.Add(build);
                    }
                }

                return Mapping<Build,BuildDTO>.Map(validBuilds);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a paged list of  builds for changeset with id {0} and configuration with id {1}. Details: {2}", changesetId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public PageableEnumeration<ChangesetDTO> GetChangesetsForBuild(int buildId, Paging paging)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId);
                // The build is loaded by its numeric id. The changeset manager pages the
                // changesets, and `AsPageable` wraps the result for the service contract.
                return _changesetManager.GetChangesetsForBuild(build, paging).AsPageable();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a paged list of changesets for build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Removes configuration versions from the Configuration that are no longer being used by Builds
        /// </summary>
        /// <param name="configuration"></param>
        private void RemoveUnusedVersions(Configuration configuration)
        {
            // The whole cleanup is inside a `try` whose catch only logs. A failure here never
            // fails the edit that called it, which has already saved its own changes.
            try
            {
                // remove all unused ConfigurationVersions from this Configuration at this point in time 
                // this will help to keep the DB clean and accurate and prevents things from accumulating.
                var unusedVersions = _configurationManager.GetConfigurationVersionsThatDoNotHaveBuilds(configuration);
                if (unusedVersions.Count > 0)
                {
                    // Versions are kept when they are the latest or exactly one version older. For
                    // example, with latest version 7, versions 7 and 6 are kept, and older unused
                    // versions such as 5 are candidates for deletion.
                    foreach (var version in unusedVersions)
                    {
                        // Don't remove the current version and the a (1 newer) version created for build archival purposes.
                        if (version == configuration.Latest || version.Version == configuration.Latest.Version - 1)
                        {
                            continue;
                        }

                        // Double check there isn't a build associated with this version first
                        var count = Queryable.Count(_session.Database.Query<Stage>(true), s => s.StageDefinition.ConfigurationVersion.Id == version.Id);
                        if (count == 0)
                        {
                            // Delete the config
                            configuration.Versions.Remove(version);
                            // The version is removed from the configuration's collection and
                            // deleted explicitly. Both the parent collection and the database stop
                            // referring to it.
                            _session.Database.Delete(version);
                        }
                    }
                    // A single `SaveChanges` after the loop persists all deletions together. It is
                    // reached only when the manager returned at least one candidate.
                    _session.Database.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Configuration Service", "An error occurred while cleaning up configuration versions for configuration build with name '{0}'. Details: {1}", configuration?.Name, ex.ToDetailedString());
            }
        }

        public void EnableConfiguration(Guid configId)
        {
            try
            {
                // Enabling and disabling share `SetConfigEnabled` and differ only in the flag and
                // in the log message.
                SetConfigEnabled(configId, true);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while enabling configuration with id {0}. Details: {1}", configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public void DisableConfiguration(Guid configId)
        {
            try
            {
                SetConfigEnabled(configId, false);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while disabling configuration with id {0}. Details: {1}", configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Requires `Configurations.Edit`. It saves with the versioning argument set to true and
        /// passes the enable transition, so the manager can tell whether the state actually
        /// changed.
        /// </summary>
        private void SetConfigEnabled(Guid configId, bool enabled)
        {
            var configuration = _configurationManager.GetConfigurationById(configId, false);

            _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

            // The transition type must be computed from the old value before the assignment below.
            // Afterwards both sides would be equal, and the change from enabled to disabled, or
            // the reverse, would be lost.
            var enableType = EnabledChangeTypeFactory.From(configuration.Enabled, enabled);

            configuration.Enabled = enabled;

            _configurationManager.SaveConfiguration(configuration, true, ChangeType.Updated, enableType);
        }

        public ConfigurationDTO SaveConfiguration(ConfigurationDTO configurationDTO)
        {
            try
            {
                // Separated configuration permission checking, made save method so only the old version is checked
                // not the new version that the user supplied.
                var configuration = _configurationManager.GetConfigurationById(configurationDTO.Id);
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                // Computed before the mapping on the next statement, because that mapping
                // overwrites `configuration.Enabled` with the DTO's value.
                var enableType = EnabledChangeTypeFactory.From(configuration.Enabled, configurationDTO.Enabled);

                // Map the configuration DTO to the configuration
                Mapping<ConfigurationDTO,Configuration>.Map(configurationDTO, configuration);

                try
                {
                    // Save the configuration
                    _configurationManager.SaveConfiguration(configuration, true, ChangeType.Updated, enableType);
                }
                catch
                {
                    // The transaction is rolled back before rethrowing, so the mapped DTO values
                    // left on the tracked entity are not flushed by a later save. The outer catch
                    // then logs and converts the error.
                    _session.Database.RollbackTransaction();
                    throw;
                }

                // Map the saved configuration            
                return Mapping<Configuration,ConfigurationDTO>.Map(configuration, UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving configuration with name '{0}'. Details: {1}", configurationDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public string SaveConfigurationDetails(ConfigurationDetailsDTO configurationDetailsDTO)
        {
            try
            {
                // Separated configuration permission checking, made save method so only the old version is checked
                // not the new version that the user supplied.
                var configuration = _configurationManager.GetConfigurationById(configurationDetailsDTO.Id);
                // Captured before mapping for the same reason as the enable state: afterwards the
                // entity already carries the new name. The flag is passed on to
                // `SaveConfiguration`.
                var nameChanged = configuration.Name != configurationDetailsDTO.Name;
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                var enableType = EnabledChangeTypeFactory.From(configuration.Enabled, configurationDetailsDTO.Enabled);

                // Map the configuration DTO to the configuration
                Mapping<ConfigurationDetailsDTO, Configuration>.Map(configurationDetailsDTO, configuration);

                try
                {
                    // Save the configuration
                    _configurationManager.SaveConfiguration(configuration, true, ChangeType.Updated, enableType, true, nameChanged);
                }
                catch
                {
                    _session.Database.RollbackTransaction();
                    throw;
                }

                return configuration.Name;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving details for configuration with name '{0}'. Details: {1}", configurationDetailsDTO?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Trigger Methods

        public PageableEnumeration<TriggerDTO> GetTriggersPaged(Guid? projectId, Paging paging, bool? enabledOnly = null)
        {
            try
            {
                var configurationsList = _configurationManager.GetTriggersPaged(projectId, paging, enabledOnly);
                // Each trigger DTO gets its owning project attached through its configuration.
                // Clients listing triggers across projects can then show where each one belongs.
                return configurationsList.MapTo<TriggerDTO>((trigger, triggerDTO) =>
                {
                    triggerDTO.Project = Mapping<Project, EntityDTO>.Map(trigger.Configuration.Project);
                });
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting paged list of triggers. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public TriggerDTO SetTriggerEnabled(Guid triggerId, bool enabled)
        {
            try
            {
                // There is no separate permission check here. The trigger is changed and the
                // configuration is saved with versioning off, so toggling a trigger does not
                // create a new configuration version.
                var trigger = _configurationManager.GetTrigger(triggerId, true);
                if (trigger == null)
                {
                    throw new ResourceNotFoundException($"Trigger with id '{triggerId}' was not found.");
                }

                trigger.Enabled = enabled;

                // Ignore versioning because this is just an enable/disable operation and not part of a build configuration
                _configurationManager.SaveConfiguration(trigger.Configuration, false);

                return Mapping<Trigger, TriggerDTO>.Map(trigger);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while setting enabled state for trigger with id {0}. Details: {1}", triggerId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Creates a trigger when the DTO id is `Guid.Empty`, otherwise updates the stored one.
        /// Overridden variables become `TriggerVariable` entities, and when the DTO does not
        /// override branch mappings its branch list is cleared before saving. A missing project
        /// returns null rather than throwing.
        /// </summary>
        public TriggerDTO SaveTrigger(Guid projectId, string configName, TriggerDTO triggerDTO)
        {
            try
            {
                var proj = _projectManager.GetProjectById(projectId, true);
                if (proj == null)
                {
                    return null;
                }

                var configuration = _configurationManager.GetConfigurationByName(proj, configName, false);

                // Permission is checked on the stored configuration, and only after that is any
                // trigger created or changed.
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                // Get the list of TriggerVariables from the DTO
                if (proj == null)
                {
                    return null;
                }

                var triggerVariables = new List<TriggerVariable>();
                // Each overridden key/value pair becomes one `TriggerVariable`. A null dictionary
                // simply gives an empty list.
                if (triggerDTO.OverriddenVariables != null)
                {
                    foreach (var trigVar in triggerDTO.OverriddenVariables)
                    {
                        var myTrig = new TriggerVariable(trigVar.Key, trigVar.Value);
                        triggerVariables.Add(myTrig);
                    }
                }
                // When the trigger does not override branch mappings, any branches the client sent
                // are discarded. No stale selection is stored alongside the flag.
                if (!triggerDTO.OverrideRepositoryBranchMappings && triggerDTO.RepoBranches != null)
                {
                    triggerDTO.RepoBranches.Clear();
                }

                Trigger trig = null;

                if (triggerDTO.Id == Guid.Empty)
                {
                    if (triggerDTO.PlugIn == null)
                    {
                        throw new ValidationException("A trigger type must be provided.");
                    }

                    // Plug-in properties become a name-to-value dictionary. Two properties with
                    // the same name would make `ToDictionary` throw before the trigger is created.
                    var properties = triggerDTO.PlugIn.Properties.ToDictionary(x => x.Name, x=> x.Value);
                    trig = _configurationManager.CreateTrigger(
                        triggerDTO.Name,
                        triggerDTO.Enabled,
                        triggerDTO.Priority,
                        triggerDTO.ForceRepositoryCheck,
                        triggerDTO.AccumulateChangesets,
                        configuration,
                        triggerDTO.PlugIn.Name,
                        properties,
                        triggerVariables,
                        triggerDTO.TriggerConditions,
                        triggerDTO.RepoBranches,
                        triggerDTO.OverrideRepositoryBranchMappings);
                }
                else
                {
                    // An update loads the stored trigger, overlays the DTO onto it, and passes the
                    // result to the manager together with the rebuilt variable list and the
                    // configuration.
                    trig = _configurationManager.GetTrigger(triggerDTO.Id, true);
                    if (trig == null)
                    {
                        throw new ResourceNotFoundException($"Trigger with id '{triggerDTO.Id}' was not found.");
                    }

                    // Update the configuration with the DTO details we know about
                    trig = Mapping<TriggerDTO, Trigger>.Map(triggerDTO, trig);
                    trig = _configurationManager.UpdateTrigger(trig, triggerVariables, configuration);
                }

                return Mapping<Trigger, TriggerDTO>.Map(trig);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving trigger with name '{0}' for configuration with name '{1}' of project with id {2}. Details: {3}", triggerDTO?.Name, configName, projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public TriggerDTO GetTrigger(Guid triggerId)
        {
            try
            {
                // Loads the trigger and refreshes its plug-in state for display. The
                // last-triggered time is pushed into the plug-in, and a repository trigger with no
                // quiet-period end gets one set to the current UTC time.
                var trigger = _configurationManager.GetTrigger(triggerId, true);
                if (trigger == null)
                {
                    throw new ResourceNotFoundException($"Trigger with id '{triggerId}' was not found.");
                }

                // Make sure we're getting the latest info from the plug-in
                var plugin = trigger.PlugIn;
                if (plugin != null)
                {
                    plugin.UpdateLastTriggered(trigger.LastTriggered);

                    if (plugin is PeriodicTriggerPlugIn)
                    {
                        var peri = plugin as PeriodicTriggerPlugIn;
                        // Periodic triggers get a debug entry comparing start time and
                        // last-triggered time in local time. This is a logging aid and does not
                        // affect the result.
                        _log.Debug("Configuration Service", "Local start time is '{0}' and local last triggered time is '{1}' for periodic trigger '{2}' when getting trigger.", peri.TriggerStartTime.ToLocalTime(), trigger.LastTriggered?.ToLocalTime(), trigger.Name);
                    }
                    if (plugin is RepositoryTriggerPlugIn repoPlugIn && !repoPlugIn.QuietPeriodEndTime.HasBeenSet())
                    {
                        repoPlugIn.QuietPeriodEndTime = DateTime.UtcNow;
                    }

                    // The possibly updated plug-in object is assigned back to the trigger before
                    // mapping, so the DTO reflects the changes made above.
                    trigger.PlugIn = plugin;
                }

                var dto = Mapping<Trigger, TriggerDTO>.Map(trigger);

                // evict the Trigger from the session because we shouldn't be maintaining a reference to it
                _session.Database.Evict(trigger);
                
                return dto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting trigger with id {0}. Details: {1}", triggerId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public TriggerDTO DeleteTrigger(Guid triggerId)
        {
            try
            {
                // Deletion and lookup happen in the manager. The entity it returns is mapped so
                // the caller gets the removed trigger's details.
                var trigger = _configurationManager.DeleteTrigger(triggerId);
                return Mapping<Trigger, TriggerDTO>.Map(trigger);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting trigger with id {0}. Details: {1}", triggerId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region BuildEventHandler Methods

        /// <summary>
        /// Every save creates a new configuration version first and saves it without automatic
        /// versioning. The handler is then created in, or found within, that new version. Stage
        /// references are checked (problems are only logged), pending changes are saved, and unused
        /// versions are pruned.
        /// </summary>
        public BuildEventHandlerDTO SaveBuildEventHandler(Guid projectId, string configName, BuildEventHandlerDTO buildEventHandlerDTO)
        {
            try
            {
                var proj = _projectManager.GetProjectById(projectId, true);

                var configuration = _configurationManager.GetConfigurationByName(proj, configName, false);

                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                // We need to add a new revision for this configuration

                // At this point the DTO came from the client web app with new changed values

                // Get the latest version for this configuration
                var newConfigurationVersion = new ConfigurationVersion(configuration);
                // The new version is appended to the configuration and saved before any handler is
                // touched, so the handler below is created in, or found in, the version that
                // becomes latest.
                configuration.AppendVersion(newConfigurationVersion);
                _configurationManager.SaveConfiguration(configuration, false);

                // Create the actual BuildEventHandler
                BuildEventHandler handler = null;
                if (buildEventHandlerDTO.Id == Guid.Empty)
                {
                    handler = _configurationManager.CreateBuildEventHandler(newConfigurationVersion, buildEventHandlerDTO);
                }
                else
                {
                    // The handler is matched by `CloneId` in the new version, using either the
                    // DTO's id or its clone id. An editor holding an id from an earlier version
                    // still finds the current copy.
                    handler = newConfigurationVersion.BuildEventHandlers.FirstOrDefault(beh => beh.CloneId == buildEventHandlerDTO.Id || beh.CloneId == buildEventHandlerDTO.CloneId);
                    if (handler == null)
                    {
                        throw new ValidationException("The build event handler you are editing has been deleted");
                    }

                    // The new version's handler id is kept across the mapping, because the mapping
                    // would otherwise overwrite it with the id the DTO carries from an older
                    // version.
                    var id = handler.Id;
                    handler = Mapping<BuildEventHandlerDTO, BuildEventHandler>.Map(buildEventHandlerDTO, handler);
                    handler.Id = id;

                    handler = _configurationManager.UpdateBuildEventHandler(handler);
                }

                // Stage references in the handlers are checked after the edit. Problems are logged
                // as warnings and do not stop the save.
                var checkErrMsg = _configurationManager.CheckBuildEventHandlerStageDefinitions(configuration, false);
                if (!string.IsNullOrEmpty(checkErrMsg))
                {
                    _log.Warning("Configuration Service", "Issue while saving build event handler with name '{0}' for configuration with name '{1}' of project with id {2}: {3}", handler.Name, configName, projectId, checkErrMsg);
                }

                // Saves only when something is pending, before version pruning runs its own
                // `SaveChanges`.
                if (_session.Database.IsDirty())
                {
                    _session.Database.SaveChanges();
                }

                // Cleanup orphaned versions
                RemoveUnusedVersions(configuration);

                // Map the saved build event handler
                return Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(handler);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving build event handler with name '{0}' for configuration with name '{1}' of project with id {2}. Details: {3}", buildEventHandlerDTO?.Name, configName, projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets an event handler based on its clone id
        /// </summary>
        public BuildEventHandlerDTO GetBuildEventHandlerByCloneId(Guid buildEventHandlerCloneId, Guid configId)
        {
            try
            {
                var config = _configurationManager.GetConfigurationById(configId, true);
                // The lookup is limited to the latest version, by clone id. A handler deleted in a
                // newer edit is not found, and the caller gets the refresh hint.
                var buildEventHandler = _configurationManager.GetBuildEventHandlerByCloneId(buildEventHandlerCloneId, config.Latest.Id);
                if (buildEventHandler == null)
                {
                    throw new ResourceNotFoundException("build event handler", "id", buildEventHandlerCloneId, "This may be because it was edited by another user. Please refresh your browser and try again");
                }
                return Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(buildEventHandler);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting cloned build event handler with id {0} for configuration with id {1}. Details: {2}", buildEventHandlerCloneId, configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Deletes a build event handler
        /// </summary>
        public BuildEventHandlerDTO DeleteBuildEventHandler(Guid buildEventHandlerId, Guid configId)
        {
            // Requires `Configurations.Edit`. When the handler exists in the latest version, a new
            // version is appended and saved, the handler is found again in that new version and
            // deleted there, and unused versions are pruned. When it is not found, no version is
            // created and the null lookup result is mapped.
            try
            {
                // Get the configuration
                var configuration = _configurationManager.GetConfigurationById(configId);

                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                // Get the build event handler
                var buildEventHandler = _configurationManager.GetBuildEventHandlerByCloneId(buildEventHandlerId, configuration.Latest.Id);

                if (buildEventHandler != null)
                {
                    // We need to add a new revision for the stage section of this configuration
                    // Get the latest version for this configuration
                    var newConfigurationVersion = new ConfigurationVersion(configuration);
                    configuration.AppendVersion(newConfigurationVersion);
                    _configurationManager.SaveConfiguration(configuration, false);

                    // Re-get the event handler after the save
                    buildEventHandler = _configurationManager.GetBuildEventHandlerByCloneId(buildEventHandlerId, configuration.Latest.Id);

                    _configurationManager.DeleteBuildEventHandler(buildEventHandler);

                    var checkErrMsg = _configurationManager.CheckBuildEventHandlerStageDefinitions(configuration, false);
                    if (!string.IsNullOrEmpty(checkErrMsg))
                    {
                        _log.Warning("Cloning", "Issue while deleting build event handler '{0}' for configuration '{1}': {2}", buildEventHandler.Name, configuration.Name, checkErrMsg);
                    }

                    // Cleanup orphaned versions
                    RemoveUnusedVersions(configuration);
                }

                return Mapping<BuildEventHandler, BuildEventHandlerDTO>.Map(buildEventHandler);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting build event handler with id {0} for configuration with id {1}. Details: {2}", buildEventHandlerId, configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Action Methods
        
        public IList<PlugInDescriptionSlim> GetActionDescriptionsSlim(Guid configurationId)
        {
            try
            {
                // Reuses `GetActions` and reduces each description to the fields needed for a
                // picker list, sorted by name.
                return GetActions(configurationId)
                    .Select(x => new PlugInDescriptionSlim(x.Name, x.Category, x.Tag, x.Deprecated, x.TypeName, x.IsPremium, x.Keywords, x.Description))
                    .OrderBy(a => a.Name).ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a list of slim action descriptions for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<PlugInDescription> GetActions(Guid configurationId)
        {
            try
            {
                // Unlike the other lookups, this passes false then true as the two flags. The
                // manager decides which actions apply to this configuration.
                var configuration = _configurationManager.GetConfigurationById(configurationId, false, true);
                return _configurationManager.GetActions(configuration);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a list of action descriptions for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public PlugInDescription GetActionByName(Guid configurationId, string name)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, false, true);
                // Fetching a single action by name requires `Configurations.Edit`, while the list
                // in `GetActions` does not check it here.
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                return _configurationManager.GetActionByName(configuration, name);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting the action with name '{0}' for configuration with id {1}. Details: {2}", name, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region BuildReportDefinition Methods

        public BuildReportDefinitionDTO GetReportDefinitionByName(Guid configurationId, string reportName)
        {
            try
            {
                // The manager looks the report definition up by configuration id and report name.
                // The result is mapped directly with no permission filling.
                return Mapping<BuildReportDefinition, BuildReportDefinitionDTO>.Map(_configurationManager.GetReportDefinitionByName(configurationId, reportName));
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting report definition with name '{0}' for configuration with id {1}. Details: {2}", reportName, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Creates a report definition when the DTO id is `Guid.Empty`, otherwise loads, overlays
        /// and updates the stored one. It returns null when the configuration is not found and
        /// needs `Configurations.Edit` on the stored configuration.
        /// </summary>
        public BuildReportDefinitionDTO SaveReportDefinition(BuildReportDefinitionDTO reportDTO, ConfigurationDTO configurationDTO)
        {
            try
            {
                var config = _configurationManager.GetConfigurationById(configurationDTO.Id);
                if (config == null)
                {
                    return null;
                }

                _authorizationManager.EnsureHasAllPermissions(config, "Configurations.Edit");

                BuildReportDefinition repDef = null;
                if (reportDTO.Id == Guid.Empty)
                {
                    // No Id provided, create a new report definition
                    repDef = _configurationManager.CreateBuildReportDefinition(config, reportDTO.Name, reportDTO.Description, reportDTO.Filename, reportDTO.Enabled, reportDTO.RunOrder, reportDTO.IncludeFiles);
                }
                else
                {
                    repDef = _configurationManager.GetReportDefinition(reportDTO.Id);
                    repDef = Mapping<BuildReportDefinitionDTO, BuildReportDefinition>.Map(reportDTO, repDef);
                    repDef = _configurationManager.UpdateBuildReportDefinition(repDef);
                }

                // Map the saved report definition
                var dto = Mapping<BuildReportDefinition, BuildReportDefinitionDTO>.Map(repDef);

                return dto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving report definition with name '{0}' for configuration with id {1}. Details: {2}", reportDTO?.Name, configurationDTO?.Id, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public bool DeleteReportDefinition(Guid reportId)
        {
            try
            {
                // The method only ever returns true. Any lookup or delete failure surfaces as a
                // fault instead of a false result.
                var repDef = _configurationManager.GetReportDefinition(reportId);
                _configurationManager.DeleteBuildReportDefinition(repDef);
                return true;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting report definition with id {0}. Details: {1}", reportId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region ConfigurationCondition Methods

        /// <summary>
        /// Creates or updates one queue condition of a configuration. The condition is either a
        /// shared-resource-lock condition or an expression condition. It saves, publishes an
        /// `Updated` message and returns the stored state. Locks missing from an existing
        /// condition's DTO are deleted; the DTO's locks are then updated in place or created.
        /// </summary>
        public ConfigurationConditionDTO SaveConfigurationCondition(Guid projectId, Guid configurationId, ConfigurationConditionDTO conditionDTO)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, false, true);
                
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                // We can only have one max per configuration for QuickStart
                if (conditionDTO.Behaviour == ConfigurationConditionBehaviour.QuickStart)
                {
                    // A QuickStart condition is always stored as a `QueueBuild` type, whatever
                    // type the client sent.
                    conditionDTO.Type = ConfigurationQueueConditionType.QueueBuild; // QuickStart
                }

                // The two kinds are exclusive. A lock condition has its expressions cleared and
                // needs at least one lock; any other type has its locks cleared and needs at least
                // one expression.
                if (conditionDTO.Type == ConfigurationQueueConditionType.SharedResourceLock)
                {
                    // Clear all expressions if this is a shared resource lock
                    conditionDTO.Expressions.Clear();

                    // Validate Shared Resource Locks
                    if (conditionDTO.SharedResourceLocks.Count < 1)
                    {
                        throw new ValidationException("No shared resource locks have been entered.");
                    }
                }
                else
                {
                    // Clear all resource locks if this is a condition
                    conditionDTO.SharedResourceLocks.Clear();

                    // Validate expressions
                    if (conditionDTO.Expressions.Count < 1)
                    {
                        throw new ValidationException("No expressions have been entered.");
                    }
                }

                ConfigurationCondition condition = null;
                // A non-empty id means an update of a condition that must already belong to this
                // configuration. An id from another configuration is reported as not found.
                if (conditionDTO.Id != Guid.Empty)
                {
                    condition = configuration.Conditions
                        .FirstOrDefault(x => x.Id == conditionDTO.Id);
                    if (condition == null)
                    {
                        throw new ResourceNotFoundException("condition", "id", conditionDTO.Id);
                    }

                    // Remove deleted locks
                    foreach (var existingSharedResourceLock in condition.SharedResourceLocks.ToList())
                    {
                        // Locks are matched by id. For example, if a condition has locks A and B
                        // and the DTO carries A plus a new lock without an id, B is deleted, A is
                        // updated and the new lock is created below.
                        if (!conditionDTO.SharedResourceLocks.Any(x => x.Id == existingSharedResourceLock.Id))
                        {
                            condition.SharedResourceLocks.Remove(existingSharedResourceLock);
                            _session.Database.Delete(existingSharedResourceLock);
                        }
                    }

                    // Update details
                    Mapping<ConfigurationConditionDTO, ConfigurationCondition>.Map(conditionDTO, condition);
                }
                else
                {
                    condition = new ConfigurationCondition();

                    // Map other properties
                    Mapping<ConfigurationConditionDTO, ConfigurationCondition>.Map(conditionDTO, condition);

                    configuration.Conditions.Add(condition);
                    // A new condition is inserted explicitly right away, so the locks created
                    // further down can refer to a persisted condition.
                    _session.Database.Insert(condition);
                }

                // Add shared resource locks
                foreach (var sharedResourceLockDTO in conditionDTO.SharedResourceLocks)
                {
                    SharedResourceItem sharedResourceItem = null;
                    SharedResource sharedResource = null;
                    string expression = null;

                    // Expression locks point at the whole resource, and the DTO's `Label` holds
                    // the expression. A resource that cannot be found silently drops that lock
                    // from the save.
                    if (sharedResourceLockDTO.Operation == SharedResourceLockOperation.AcquireExpression)
                    {
                        sharedResource = _serverSharedResourceManager.GetSharedResource(sharedResourceLockDTO.SharedResourceId);
                        if (sharedResource == null)
                        {
                            continue;
                        }

                        expression = sharedResourceLockDTO.Label;
                    }
                    else
                    {
                        // Item locks resolve the labelled item. When the label has no item but the
                        // resource exists, a new item labelled "default" with quota 1 is created
                        // and attached. For example, label "x" with no matching item yields a
                        // "default" item, not an "x" item.
                        sharedResourceItem = _serverSharedResourceManager.GetSharedResourceItem(sharedResourceLockDTO.SharedResourceId, sharedResourceLockDTO.Label);
                        if (sharedResourceItem == null)
                        {
                            sharedResource = _serverSharedResourceManager.GetSharedResource(sharedResourceLockDTO.SharedResourceId);
                            if (sharedResource == null)
                            {
                                continue;
                            }

                            sharedResourceItem = new SharedResourceItem();
                            sharedResourceItem.Label = "default";
                            sharedResourceItem.Quota = 1;
                            sharedResourceItem.SharedResource = sharedResource;
                            _session.Database.Insert(sharedResourceItem);

                            sharedResource.Items.Add(sharedResourceItem);
                        }
                    }

                    ConfigurationSharedResourceLock sharedResourceLock = null;

                    // Find the shared resource lock to update
                    if (conditionDTO.Id != Guid.Empty && sharedResourceLockDTO.Id.HasValue)
                    {
                        // Existing locks are looked up only when the condition already existed and
                        // the lock DTO has an id. New conditions always get freshly created locks.
                        sharedResourceLock = condition.SharedResourceLocks.FirstOrDefault(x => x.Id == sharedResourceLockDTO.Id.Value);
                    }

                    if (sharedResourceLock == null)
                    {
                        // Create if it could not be found
                        sharedResourceLock = new ConfigurationSharedResourceLock(condition,
                            sharedResourceItem,
                            sharedResource,
                            sharedResourceLockDTO.Operation,
                            sharedResourceLockDTO.LockType,
                            sharedResourceLockDTO.NumberRequired,
                            expression);

                        _session.Database.Insert(sharedResourceLock);

                        condition.SharedResourceLocks.Add(sharedResourceLock);
                    }
                    else
                    {
                        // Just update
                        sharedResourceLock.SharedResourceItem = sharedResourceItem;
                        sharedResourceLock.SharedResource = sharedResource;
                        sharedResourceLock.Operation = sharedResourceLockDTO.Operation;
                        sharedResourceLock.LockType = sharedResourceLockDTO.LockType;
                        sharedResourceLock.NumberRequired = sharedResourceLockDTO.NumberRequired;
                        sharedResourceLock.Expression = expression;
                    }
                }

                // One `SaveChanges` persists the condition, lock deletions, new items and locks
                // together. The change message is published only after the save succeeds.
                _session.Database.SaveChanges();

                // Send the configuration changed message
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Updated));

                conditionDTO = Mapping<ConfigurationCondition, ConfigurationConditionDTO>.Map(condition);

                return conditionDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while saving configuration condition for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public ConfigurationConditionDTO DeleteConfigurationCondition(Guid projectId, Guid configurationId, Guid conditionId)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, true, true);

                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");

                // The condition must belong to the loaded configuration. It is removed from the
                // collection and mapped to a DTO before `SaveChanges` persists the removal.
                var condition = configuration.Conditions.FirstOrDefault(x => x.Id == conditionId);
                if (condition == null)
                {
                    throw new ResourceNotFoundException("condition", "id", conditionId);
                }

                // Remove the condition
                configuration.Conditions.Remove(condition);

                var conditionDTO = Mapping<ConfigurationCondition, ConfigurationConditionDTO>.Map(condition);
                
                _session.Database.SaveChanges();

                // Send the configuration changed message
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Updated));

                return conditionDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while deleting configuration condition with id {0} for configuration with id {1}. Details: {2}", conditionId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Suggestion Methods

        /// <summary>
        /// Returns autocomplete suggestions for a query string. It links variable namespaces into a
        /// chain, with the application namespace as the root, the project's namespace under it, and
        /// the configuration's namespace under that. It then picks a root descriptor for the kind
        /// of field being edited and feeds both to `QueryExpansionEngine`. With a configuration,
        /// file suggestions from its repositories are offered too.
        /// </summary>
        public IList<Suggestion> GetQuerySuggestions(Guid? projectId, Guid? configurationId, QuerySuggestionFor suggestionsFor, string query)
        {            
            try
            {
                Project project = null;
                // Get the Variable Namespace for this condition
                if (projectId.HasValue)
                {
                    project = _projectManager.GetProjectById(projectId.Value, true);
                    // A project id that resolves to nothing is a validation error, not a fallback
                    // to the application namespace.
                    if (project == null)
                    {
                        throw new ValidationException("Project not found");
                    }
                }
                
                // Get the application-level variable namespace
                var appNamespace = _variableNamespaceManager.GetApplicationNamespace();

                VariableNamespace nameSpace;
                if (project == null)
                {
                    nameSpace = appNamespace;
                }
                else
                {
                    nameSpace = project.Variables;
                    if (nameSpace == null)
                    {
                        throw new ValidationException("Project variable namespace not found");
                    }

                    // The project namespace is parented to the application namespace. The save
                    // right after persists that link along with anything else pending.
                    nameSpace.Parent = appNamespace;

                    // Save project namespace
                    _session.Database.SaveChanges();
                }

                Configuration configuration = null;
                var repositories = new Repository[] { };
                var sharedResources = new List<string>();
                // A null id and `Guid.Empty` both mean there is no configuration. The chain then
                // stops at the project or application namespace, and the repository and
                // shared-resource lists stay empty.
                if (configurationId.HasValue && configurationId.Value != Guid.Empty)
                {
                    configuration = _configurationManager.GetConfigurationById(configurationId.Value, true, true);

                    if (configuration != null)
                    {
                        // The configuration's namespace becomes the innermost level, so
                        // configuration variables sit in front of project and application ones in
                        // the chain.
                        configuration.VariableNamespace.Parent = nameSpace;
                        nameSpace = configuration.VariableNamespace;

                        repositories = configuration.Repositories
                            .Where(r => r.Enabled && !r.Archived)
                            .ToArray();

                        // Get a list of all shared resources
                        sharedResources = configuration.Conditions
                            .SelectMany(x => x.SharedResourceLocks)
                            .Where(x => x.SharedResource != null)
                            .Select(x => x.SharedResource.FullName)
                            .ToList();

                        // Stage locks from the latest version are added after the condition locks.
                        // A resource locked in both places appears twice in the list.
                        var srLocks = configuration.Latest.Stages
                            .SelectMany(x => x.SharedResourceLocks)
                            .Where(x => x.SharedResource != null)
                            .Select(x => x.SharedResource.FullName);

                        if (srLocks.Any())
                        {
                            sharedResources.AddRange(srLocks);
                        }

                        // Save changes to configuration to persist any new variables
                        _session.Database.SaveChanges();
                    }
                }

                // Get root descriptor for suggestion type
                IDescriptor rootDescriptor = null;
                // Only `BuildCondition` suggestions are built outside the server context. For
                // example, `Build` and `NotificationCondition` get true while `BuildCondition`
                // gets false.
                bool serverContext = suggestionsFor != QuerySuggestionFor.BuildCondition;
                bool supportAgents = true;

                // A suggestion kind with no case leaves `rootDescriptor` null, and the engine is
                // built with that null root.
                switch (suggestionsFor)
                {
                    case QuerySuggestionFor.ServerAgentAddons:
                    case QuerySuggestionFor.ManualAgentAddons:
                        rootDescriptor = RootDescriptorFactory.ForAgentRequirements_DesignTime(repositories, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager, sharedResources);
                        break;
                    case QuerySuggestionFor.StageGate:
                    case QuerySuggestionFor.SkipConditions:
                    case QuerySuggestionFor.PromoteConditions:
                        rootDescriptor = RootDescriptorFactory.ForStageGate_DesignTime();
                        break;
                    case QuerySuggestionFor.VersionFormat:
                        rootDescriptor = RootDescriptorFactory.ForVersionFormat_DesignTime(repositories);
                        break;
                    case QuerySuggestionFor.ActivationQuery:
                    case QuerySuggestionFor.NotificationQuery:
                    case QuerySuggestionFor.Changesets:
                        // Setting this to false affects the descriptor built here and also the
                        // namespace descriptor built below, so agent variables are left out for
                        // these three kinds.
                        supportAgents = false;
                        rootDescriptor = RootDescriptorFactory.ForBuild_DesignTime(repositories, sharedResources, supportAgents, serverContext, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager);
                        break;
                    case QuerySuggestionFor.Build:
                    case QuerySuggestionFor.BuildCondition:
                    case QuerySuggestionFor.NotificationCondition:
                    case QuerySuggestionFor.NotificationGroupConditions:
                        // Only `NotificationGroupConditions` turns on revision copy mode. The
                        // other three kinds in this group share the same descriptor otherwise.
                        var copyModeIsRevisions = suggestionsFor == QuerySuggestionFor.NotificationGroupConditions;
                        rootDescriptor = RootDescriptorFactory.ForBuild_DesignTime(repositories, supportAgents, serverContext, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager, copyModeIsRevisions);
                        break;
                    case QuerySuggestionFor.Triggers:
                        rootDescriptor = RootDescriptorFactory.ForConfiguration_DesignTime();
                        break;
                    case QuerySuggestionFor.Reports:
                        rootDescriptor = RootDescriptorFactory.ForReport_DesignTime();
                        break;
                    case QuerySuggestionFor.Trigger:
                    case QuerySuggestionFor.RegularExpression:
                        // `Trigger` and `RegularExpression` use an empty root descriptor, so their
                        // suggestions come only from the variable namespace.
                        rootDescriptor = new RootDescriptor(0, string.Empty, string.Empty, false);
                        break;
                }

                // Currently only supporting suggestions for repository files in build tasks and configs in trigger conditions. This is because the other build
                // execution plugins that provide file suggestions need a project ID to get the suggestions.
                Func<string, string, IEnumerable<string>> getRepositoryFiles = null;
                if (configuration != null)
                {
                    // The callback captures the loaded configuration. It matches the repository
                    // name case-insensitively, returns nothing for an unknown repository, and
                    // passes the configuration's default-branch entry for that repository to the
                    // file lookup.
                    getRepositoryFiles = (repoName, partialQuery) =>
                    {
                        var repo = configuration.Repositories.FirstOrDefault(x =>
                            string.Equals(x.Name, repoName, StringComparison.OrdinalIgnoreCase));
                        if (repo == null)
                        {
                            return Enumerable.Empty<string>();
                        }

                        var defaultBranch = configuration.DefaultRepositoryBranches.FirstOrDefault(x => x.RepositoryId == repo.Id);

                        return _repositoryManager.GetMatchingRepositoryFileList(partialQuery, string.Empty, repo,
                            defaultBranch);
                    };
                }

                // Get the query expansion engine for this condition
                var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(nameSpace, supportAgents), rootDescriptor, getRepositoryFiles);

                // Return suggestions for the query string
                return engine.GetQuerySuggestions(query);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting query suggestions for {0} starting with '{1}' for configuration with id {2}. Details: {3}", suggestionsFor, query, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<string> GetRepoFileList(Guid configurationId, string filespec)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, true, true);
                // Only enabled, non-archived repositories are searched, each with the
                // configuration's default-branch settings, for files matching the given
                // specification.
                var repositories = configuration.Repositories
                    .Where(r => r.Enabled && !r.Archived);
                var defaultBranches = configuration.DefaultRepositoryBranches;
                return _repositoryManager.GetMatchingRepositoryFileLists(repositories, defaultBranches, filespec);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting repository file lists matching file specification '{0}' for configuration with id {1}. Details: {2}", filespec, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Configuration Variable Methods

        public ConfigurationDTO AssignRepositoriesToConfig(Guid configId, IEnumerable<EntityDTO> repositoryDTOs)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configId, true);
                // Replaces the whole repository set. Duplicate ids are dropped before loading, so
                // [A, A, B] becomes [A, B], and an empty input removes every repository from the
                // configuration.
                var newRepositories = repositoryDTOs.Select(r => r.Id).Distinct().Select(id => _repositoryManager.GetRepositoryById(id, true)).ToList();
                configuration.Repositories = newRepositories;

                _session.Database.SaveChanges();

                // Send the configuration changed message
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Updated));

                // Map the saved configuration
                var dto = Mapping<Configuration, ConfigurationDTO>.Map(configuration, UpdatePermissions);

                return dto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while assigning repositories to configuration with id {0}. Details: {1}", configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Adds or removes a single repository and does nothing when it is already in the requested
        /// state. The configuration is saved without versioning either way.
        /// </summary>
        public void UpdateRepositoryConfigurationAssignment(Guid configId, Guid repositoryId, bool updateIsAddition)
        {
            try
            {
                // Get the config and check if repo is already assigned
                var configuration = _configurationManager.GetConfigurationById(configId, true);
                var configRepo = configuration.Repositories.FirstOrDefault(r => r.Id == repositoryId);
                if (configRepo == null && updateIsAddition)
                {
                    var repo = _repositoryManager.GetRepositoryById(repositoryId, true);
                    configuration.Repositories.Add(repo);
                }
                else if (configRepo != null && !updateIsAddition)
                {
                    configuration.Repositories.Remove(configRepo);
                }

                _configurationManager.SaveConfiguration(configuration, false);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while updating repository assignment for repository with id {0} to configuration with id {1}. Details: {2}", repositoryId, configId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Adds the variable to the configuration's namespace, then takes the variable-name lock.
        /// Under the lock it inserts the variable, adds or updates its prompt, and saves. It
        /// returns a DTO carrying prompt details when a prompt exists. Unexpected failures are
        /// logged and rethrown wrapped in `DatabaseException`; expected ones pass through
        /// unwrapped.
        /// </summary>
        public ConfigurationVariableDTO AddConfigurationVariable(ConfigurationVariableDTO configVariableDTO, Guid configId, string configName)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configId, true, true);

                var newVariable = configuration.VariableNamespace.Add(configVariableDTO.Name,
                    configVariableDTO.Description, configVariableDTO.Value, configVariableDTO.ElementType,
                    configVariableDTO.MaskValue, false, false, configVariableDTO.ExpandExpressions, false);

                //See if we can lock this variable
                var lockResult = _variableController.AcquireLock(configVariableDTO.Name, -1, _session.CurrentUser.FullName,
                    configuration.Name, configuration.Project.Name, null);
                // A refused lock is reported as a validation error carrying the controller's
                // message. At this point the variable has been added to the in-memory namespace
                // but not inserted.
                if (!lockResult.LockAcquired)
                {
                    throw new ValidationException(lockResult.Message);
                }

                try
                {
                    _session.Database.Insert(newVariable);

                    // The prompt holds the option lists, display order and validation rules.
                    // Returning null means the variable has no prompt, and the plainer DTO below
                    // is used.
                    var prompt = _configurationManager.AddOrUpdateVariablePrompt(configuration, newVariable, configVariableDTO.OptionListValues,
                        configVariableDTO.OptionListLabels, configVariableDTO.PromptType, configVariableDTO.DisplayOrder, configVariableDTO.Required, configVariableDTO.ExpandExpressionsInOptions,
                        configVariableDTO.ReadOnly, configVariableDTO.ReadOnlyOnPromotion, configVariableDTO.ValidationExpressions);

                    _configurationManager.SaveConfiguration(configuration);
                    
                    // Map the saved configuration variable
                    var dto = Mapping<Shared.Variables.Variable, VariableDTO>.Map(newVariable);

                    ConfigurationVariableDTO configVariableDto;
                    if (prompt != null)
                    {
                        configVariableDto = new ConfigurationVariableDTO(dto.Id, dto.Name, dto.Description, dto.Value,
                            dto.ElementType, dto.ExpandExpressions, dto.OverridesParent, prompt.PromptType,
                            prompt.OptionListValues, prompt.OptionListLabels, dto.MaskValue, prompt.DisplayOrder,
                            prompt.Required, prompt.ExpandExpressionsInOptions, prompt.ReadOnly, prompt.ReadOnlyOnPromotion);

                        // Each stored validation expression is copied into the returned DTO, so
                        // the client sees the persisted ids.
                        foreach (var validationExpression in prompt.ValidationExpressions)
                        {
                            configVariableDto.ValidationExpressions.Add(new VariablePromptValidationExpressionDTO(validationExpression.Id, validationExpression.Message, validationExpression.Expression, validationExpression.Operator));
                        }
                    }
                    else
                    {
                        // This overload takes `MaskValue` before `ExpandExpressions`, unlike the
                        // prompt overload above, so the argument order here is deliberate.
                        configVariableDto = new ConfigurationVariableDTO(dto.Id, dto.Name, dto.Description, 
                            dto.Value, dto.ElementType, dto.MaskValue, dto.ExpandExpressions, dto.OverridesParent);

                    }

                    return configVariableDto;
                }
                finally
                {
                    // The lock is released in `finally`, so a failed insert or save does not leave
                    // the name locked.
                    _variableController.ReleaseLock(configVariableDTO.Name, -1);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Configuration Service", "An error occurred while adding configuration variable with name '{0}' to configuration with name '{1}'. Details: {2}",
                        configVariableDTO.Name, configName, ex.ToDetailedString());
                    throw new DatabaseException("An error occurred while adding a new configuration variable to the database. See event log for details.", ex).AsFault();
                }

                throw ex.AsFault();
            }
        }

        public ConfigurationVariableDTO UpdateConfigurationVariable(ConfigurationVariableDTO configVariableDTO, Guid configId, string configName)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configId, true, true);

                // The DTO is mapped into a detached variable. `VariableNamespace.Update` returns
                // the tracked variable and the name it had before.
                var variable = Mapping<VariableDTO, Shared.Variables.Variable>.Map(configVariableDTO);

                // The lock key is the name in the DTO, which is the new name when renaming. The
                // release in `finally` uses the same key.
                var lockResult = _variableController.AcquireLock(configVariableDTO.Name, -1, _session.CurrentUser.FullName,
                    configuration.Name, configuration.Project.Name, null);
                if (!lockResult.LockAcquired)
                {
                    throw new ValidationException(lockResult.Message);
                }

                try
                {
                    var updateVariable = configuration.VariableNamespace.Update(variable, out string oldName);
                    var prompt = _configurationManager.AddOrUpdateVariablePrompt(configuration, updateVariable, configVariableDTO.OptionListValues,
                        configVariableDTO.OptionListLabels, configVariableDTO.PromptType, configVariableDTO.DisplayOrder, configVariableDTO.Required, configVariableDTO.ExpandExpressionsInOptions,
                        configVariableDTO.ReadOnly, configVariableDTO.ReadOnlyOnPromotion, configVariableDTO.ValidationExpressions);

                    // A rename message goes out only when the client asked for references to be
                    // updated and the name really changed. For example, renaming "Ver" to
                    // "Version" publishes old "Ver", new "Version", the project id and the
                    // configuration id.
                    if (configVariableDTO.UpdateReferences && updateVariable.Name != oldName)
                    {
                        _messaging.Publish(new VariableNameChangedMessage(oldName, updateVariable.Name, configuration.Project?.Id, configId));
                    }

                    _configurationManager.SaveConfiguration(configuration);

                    ConfigurationVariableDTO configVariableDto;
                    if (prompt != null)
                    {
                        configVariableDto = new ConfigurationVariableDTO(updateVariable.Id, updateVariable.Name,
                            updateVariable.Description, updateVariable.Value, updateVariable.ElementType,
                            updateVariable.ExpandExpressions, updateVariable.OverridesParent, prompt.PromptType,
                            prompt.OptionListValues, prompt.OptionListLabels, updateVariable.MaskValue, prompt.DisplayOrder,
                            prompt.Required, prompt.ExpandExpressionsInOptions, prompt.ReadOnly, prompt.ReadOnlyOnPromotion);

                        foreach (var validationExpression in prompt.ValidationExpressions)
                        {
                            configVariableDto.ValidationExpressions.Add(new VariablePromptValidationExpressionDTO(validationExpression.Id, validationExpression.Message, validationExpression.Expression, validationExpression.Operator));
                        }
                    }
                    else
                    {
                        configVariableDto = new ConfigurationVariableDTO(updateVariable.Id, updateVariable.Name,
                            updateVariable.Description, updateVariable.Value, updateVariable.ElementType, updateVariable.MaskValue, 
                            updateVariable.ExpandExpressions, updateVariable.OverridesParent);
                    }

                    return configVariableDto;
                }
                finally
                {
                    _variableController.ReleaseLock(configVariableDTO.Name, -1);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while updating configuration variable with name '{0}' for configuration with name '{1}'. Details: {2}", configVariableDTO.Name, configName, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public void DeleteConfigurationVariable(Guid variableId, Guid configurationId)
        {
            try
            {
                // The variable is found by id in the configuration's own namespace. If it is
                // missing there, or the namespace is null, the caller is told to refresh.
                var configuration = _configurationManager.GetConfigurationById(configurationId, true, true);

                Shared.Variables.Variable varToDelete = null;
                if (configuration.VariableNamespace != null)
                {
                    varToDelete = configuration.VariableNamespace.Variables.FirstOrDefault(x => x.Id == variableId);
                }

                if (varToDelete == null)
                {
                    throw new ResourceNotFoundException("variable", "id", variableId.ToString(), "Maybe it has already been deleted by another user. <a href=\"#\" class=\"queryLink\" onclick =\"location.reload();\">Refresh</a> the page to see the current variables.");
                }

                // The lock is taken on the variable's stored name, so it matches the key other
                // variable edits use for that name.
                var lockResult = _variableController.AcquireLock(varToDelete.Name, -1, _session.CurrentUser.FullName,
                    configuration.Name, configuration.Project.Name, null);

                if (!lockResult.LockAcquired)
                {
                    throw new ValidationException(lockResult.Message);
                }
                
                try
                {
                    // The prompt is removed before the variable itself, while its id can still be
                    // resolved against the namespace.
                    _configurationManager.DeleteVariablePrompt(configuration, varToDelete.Id);
                    configuration.VariableNamespace.Remove(variableId);

                    // Remove the variable from any of the triggers for this configuration
                    if (configuration.Triggers != null)
                    {
                        foreach (var trigger in configuration.Triggers)
                        {
                            // Trigger overrides are matched by name, ignoring case, so an override
                            // named "version" is removed along with the variable "Version".
                            var triggerVar =
                                trigger.TriggerVariables?.FirstOrDefault(tv => varToDelete.Name.Equals(tv.Name, StringComparison.OrdinalIgnoreCase));
                            if (triggerVar != null)
                            {
                                trigger.TriggerVariables.Remove(triggerVar);
                            }
                        }
                    }

                    _configurationManager.SaveConfiguration(configuration);

                }
                finally
                {
                    _variableController.ReleaseLock(varToDelete.Name, -1);
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while updating configuration variable with id {0} from configuration with id {1}. Details: {2}", variableId, configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Stage Methods

        /// <summary>
        /// Replaces all stages of a configuration by building a new version. It validates each
        /// stage DTO, creates a fresh stage definition, merges its actions with the matching stage
        /// of the previous latest version, and attaches requirements, rules and locks. The new
        /// version is appended after the loop, then the configuration is saved, event handlers are
        /// checked and unused versions are pruned. Action and handler warnings are returned as one
        /// string; any exception rolls back the whole transaction.
        /// </summary>
        public string UpdateStagesForConfig(Guid id, StageDefinitionDTO[] stageDefinitions)
        {
            // Declared outside the `try` so the catch block can name the configuration in its log
            // message when loading succeeded.
            Configuration configuration = null;

            // For validation for agent addons
            List<string> validationErrors = new List<string>();

            try
            {
                // Save stages
                _log.Debug("Configuration Service", "UpdateStagesForConfig -> Getting Configuration...");
                configuration = _configurationManager.GetConfigurationById(id, true);
                _log.Debug("Configuration Service", "UpdateStagesForConfig -> Configuration retrieved.");

                // A null stage array skips the new version entirely. The method still saves,
                // checks handlers and prunes versions.
                if (stageDefinitions != null)
                {
                    // We need to add a new revision for the stage section of this configuration

                    // Get the latest version for this configuration
                    var configurationVersion = configuration.Latest;

                    // The new version is built from the configuration and its stages are cleared
                    // on the next line. Every stage is then rebuilt from the DTOs.
                    var newConfigurationVersion = new ConfigurationVersion(configuration);

                    // Delete all existing stages in the new configuration version
                    newConfigurationVersion.Stages.Clear();

                    // Explicitly save the new configuration version. This is required so that we can add the new stages to it
                    _session.Database.Insert(newConfigurationVersion);
                    _log.Debug("Configuration Service", "UpdateStagesForConfig -> Inserted new Configuration Version.");

                    // Add all stages to the new configuration version
                    foreach (var stageDefinitionDTO in stageDefinitions)
                    {
                        // Attribute validation runs on the DTO before the explicit name and rule
                        // checks. The first failure throws and ends up in the rollback.
                        Validation.ValidateOrThrow(stageDefinitionDTO);

                        if (string.IsNullOrWhiteSpace(stageDefinitionDTO.Name))
                        {
                            throw new ValidationException("All Stages must have a valid name.");
                        }

                        // Validate workspace rules
                        string message = null;
                        // Both rule sets are parsed just to validate them. The parser's message is
                        // added to the error so the user sees which rule failed.
                        if (!WorkspaceRule.TryParse(stageDefinitionDTO.WorkspaceRules, out message))
                        {
                            throw new ValidationException($"Workspace rules for stage '{stageDefinitionDTO.Name}' are not valid. {message}");
                        }

                        // Validate repository rules
                        if (!WorkspaceRule.TryParse(stageDefinitionDTO.WorkspaceRepositoryRules, out message))
                        {
                            throw new ValidationException($"Workspace repository rules for stage '{stageDefinitionDTO.Name}' are not valid. {message}");
                        }

                        // Need to create a new StageDefinition one
                        var newStageDef = new StageDefinition(configuration.Project, newConfigurationVersion,
                            stageDefinitionDTO.Name, stageDefinitionDTO.StageOrder, null,
                            stageDefinitionDTO.AutomaticallyTimeoutStagePromotion,
                            stageDefinitionDTO.AutomaticTimeoutStagePromotionDuration);

                        // For Add, StageEditId is empty, set it to Id (seeding for next time)
                        // But for Edit or Clone, we pass in the StageEditId
                        // Clone will have a new Id, but StageEditId will be retained
                        newStageDef.StageEditId = stageDefinitionDTO.StageEditId == Guid.Empty
                            ? newStageDef.Id
                            : stageDefinitionDTO.StageEditId;

                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] [{newStageDef.StageEditId}] added.");

                        // Add the properties of the original stage
                        StageDefinition existingStage = null;
                        // Finds the stage from the previous latest version that this DTO edits.
                        // With a `StageEditId`, stages are matched by it, then by plain id for
                        // older stages that never got one. Without one, stages are matched by the
                        // DTO's id, and a match copies its edit id, or its id, onto the new stage.
                        if (configurationVersion != null)
                        {
                            var stages = configurationVersion.Stages;

                            // If a stage edit id exists, use it to match StageDefinitions
                            if (stageDefinitionDTO.StageEditId != Guid.Empty)
                            {
                                // Match by StageEditId (new way)
                                existingStage = stages.FirstOrDefault(s => s.StageEditId == stageDefinitionDTO.StageEditId);

                                // Original Stage (Not Cloned) used a one-off ID here, check for it as well
                                if (existingStage == null)
                                {
                                    existingStage = stages.FirstOrDefault(s => s.Id == stageDefinitionDTO.StageEditId);
                                }
                            }
                            else
                            {
                                // Match by DTO's passed in Id (should never happen)
                                existingStage = stages.FirstOrDefault(s => s.Id == stageDefinitionDTO.Id);
                                // If that matched, it means we were unable to set the stage edit id because this is a legacy config that doesn't support it.
                                // Otherwise, Id gets ReSet, StageEditId is empty every time
                                if (existingStage != null)
                                {
                                    newStageDef.StageEditId =
                                        existingStage.StageEditId == Guid.Empty
                                            ? existingStage.Id
                                            : existingStage.StageEditId;
                                }
                            }
                        }
                        // Null when no earlier stage matched, so `UpdateActions` treats the stage
                        // as having no earlier actions to merge.
                        string existingConfigActions = existingStage != null ? existingStage.Actions : null;

                        // Remove the pass in the new Actions DTO and update the new config actions to match the Latest Configuration Version Actions 
                        // Merge Actions to ensure we don't stomp on Latest Config Actions with null's from the ConfigEditor.
                        // This can happen because of Shared Resource Actions that aren't visible in ConfigEditor, but get clobbered on by
                        // editors opening in a stale state.
                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] Update actions.");
                        // Action problems are collected rather than thrown. They end up in the
                        // returned string and do not stop the save.
                        var actionValidationErrors = newStageDef.UpdateActions(stageDefinitionDTO.Actions, existingConfigActions);
                        validationErrors.AddRange(actionValidationErrors);

                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] Gate conditions.");
                        newStageDef.GateConditions.AddRange(Mapping<ExpressionDTO, Shared.Expressions.Expression>.Map(stageDefinitionDTO.GateConditions));

                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] Agent requirements.");
                        newStageDef.AgentRequirements.AddRange(Mapping<ExpressionDTO, Shared.Expressions.Expression>.Map(stageDefinitionDTO.AgentRequirements));

                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] Update all requirements.");
                        // Runs once the gate conditions and agent requirements have been added.
                        // Promote and skip conditions are added afterwards.
                        newStageDef.UpdateAllRequirements();

                        newStageDef.PromoteConditions.AddRange(Mapping<ExpressionDTO, Shared.Expressions.Expression>.Map(stageDefinitionDTO.PromoteConditions));
                        newStageDef.SkipConditions.AddRange(Mapping<ExpressionDTO, Shared.Expressions.Expression>.Map(stageDefinitionDTO.SkipConditions));
                        
                        // Set the properties for the new configuration version
                        newStageDef.Description = stageDefinitionDTO.Description;
                        newStageDef.AutomaticallyPromote = stageDefinitionDTO.AutomaticallyPromote;
                        newStageDef.Enabled = stageDefinitionDTO.Enabled;
                        newStageDef.RequeueEnabled = stageDefinitionDTO.RequeueEnabled;
                        newStageDef.SkipConditionsLogic = stageDefinitionDTO.SkipConditionsLogic;
                        newStageDef.PromoteConditionsLogic = stageDefinitionDTO.PromoteConditionsLogic;
                        newStageDef.GateConditionsLogic = stageDefinitionDTO.GateConditionsLogic;
                        // Null rule text is stored as an empty string. Each stage always has a
                        // value for its workspace, repository and artifact rules.
                        newStageDef.WorkspaceRules = stageDefinitionDTO.WorkspaceRules ?? string.Empty;
                        newStageDef.WorkspaceRepositoryRules = stageDefinitionDTO.WorkspaceRepositoryRules ?? string.Empty;
                        newStageDef.ArtifactRules = stageDefinitionDTO.ArtifactRules ?? string.Empty;
                        newStageDef.LogWorkspaceFiles = stageDefinitionDTO.LogWorkspaceFiles;
                        newStageDef.LogRepositoryFiles = stageDefinitionDTO.LogRepositoryFiles;
                        newStageDef.LogArtifactFiles = stageDefinitionDTO.LogArtifactFiles;
                        newStageDef.RegisterArtifactsForResults = stageDefinitionDTO.RegisterArtifactsForResults;
                        newStageDef.AgentPriorityExpression = stageDefinitionDTO.AgentPriorityExpression;
                        newStageDef.ReversePriorityOrder = stageDefinitionDTO.ReversePriorityOrder;
                        newStageDef.PriorityOverridesCapacity = stageDefinitionDTO.PriorityOverridesCapacity;

                        // The finished entity is validated before insertion, after every property
                        // is set, so checks that span several fields see the final state.
                        Validation.ValidateOrThrow(newStageDef);
                        _session.Database.Insert(newStageDef);

                        // Locks are created after the stage is inserted, so each new lock refers
                        // to a persisted stage definition.
                        AddSharedResourceLocks(newStageDef, stageDefinitionDTO);

                        _log.Debug("Configuration Service", $"UpdateStagesForConfig -> [{newStageDef.Name}] finished.");

                        // Add this stage definition to the configuration version
                        newConfigurationVersion.Stages.Add(newStageDef);
                    }

                    _log.Debug("Configuration Service", $"UpdateStagesForConfig -> Stages updated.");

                    // Append the version now so that the build events updating doesn't cause a dirty session error
                    configuration.AppendVersion(newConfigurationVersion);
                }

                _log.Debug("Configuration Service", $"UpdateStagesForConfig -> Save Configuration.");
                _configurationManager.SaveConfiguration(configuration);

                // After saving check and make sure we don't have any dead links in the event handlers because they refer to
                // stages that have now been deleted.
                _log.Debug("Configuration Service", $"UpdateStagesForConfig -> CheckBuildEvents.");
                // The handler check runs after the save because it must see the new stage set.
                // Handlers pointing at removed stages give a warning that is both logged and
                // returned.
                var checkErrMsg = _configurationManager.CheckBuildEventHandlerStageDefinitions(configuration, false);
                if (!string.IsNullOrEmpty(checkErrMsg))
                {
                    var configTag = Link.Tag(2001, configuration.Id, configuration.Name);
                    _log.Warning("Stages", "Issue with build event handler while updating stages for configuration '{0}': {1}", configTag, checkErrMsg);
                    validationErrors.Add(checkErrMsg);
                }

                // Clean up orphaned versions
                _log.Debug("Configuration Service", $"UpdateStagesForConfig -> RemoveUnusedVersions.");
                RemoveUnusedVersions(configuration);

                // Return merged validation messages (or an empty string if no validation messages)
                _log.Debug("Configuration Service", $"UpdateStagesForConfig -> CheckBuildEvents.");
                // Messages are joined with HTML line breaks. Two action warnings "a" and "b"
                // return "a<br />b", and no warnings return an empty string.
                return string.Join("<br />", validationErrors);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    var configName = configuration?.Name;
                    if (string.IsNullOrWhiteSpace(configName))
                    {
                        configName = $"with id '{id}'";
                    }
                    else
                    {
                        configName = $"'{configName}'";
                    }

                    _log.Error("Configuration Service", "An error occurred while updating stages for configuration {0}. Details: {1}", configName, ex.ToDetailedString());
                }

                // The rollback runs for every exception, expected ones included, so a failure on
                // any stage leaves no partial version behind.
                _session.Database.RollbackTransaction();
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Builds one lock per lock DTO for a newly created stage, resolving resources the same way
        /// as `SaveConfigurationCondition`. Since the stage is new, there is no update path. The
        /// new item and the lock are each validated before insertion, and a lock whose resource is
        /// missing is skipped without error.
        /// </summary>
        private void AddSharedResourceLocks(StageDefinition stageDefinition, StageDefinitionDTO stageDefinitionDTO)
        {
            foreach (var sharedResourceLockDTO in stageDefinitionDTO.SharedResourceLocks)
            {
                SharedResourceItem sharedResourceItem = null;
                SharedResource sharedResource = null;
                string expression = null;

                if (sharedResourceLockDTO.Operation == SharedResourceLockOperation.AcquireExpression)
                {
                    sharedResource = _serverSharedResourceManager.GetSharedResource(sharedResourceLockDTO.SharedResourceId);
                    if (sharedResource == null)
                    {
                        continue;
                    }

                    expression = sharedResourceLockDTO.Label;
                }
                else
                {
                    sharedResourceItem = _serverSharedResourceManager.GetSharedResourceItem(sharedResourceLockDTO.SharedResourceId, sharedResourceLockDTO.Label);
                    if (sharedResourceItem == null)
                    {
                        sharedResource = _serverSharedResourceManager.GetSharedResource(sharedResourceLockDTO.SharedResourceId);
                        if (sharedResource == null)
                        {
                            continue;
                        }

                        // When the labelled item does not exist, a "default" item with quota 1 is
                        // created on the resource, as in the condition path.
                        sharedResourceItem = new SharedResourceItem();
                        sharedResourceItem.Label = "default";
                        sharedResourceItem.Quota = 1;
                        sharedResourceItem.SharedResource = sharedResource;
                        Validation.ValidateOrThrow(sharedResourceItem);
                        _session.Database.Insert(sharedResourceItem);

                        sharedResource.Items.Add(sharedResourceItem);
                    }
                }

                var sharedResourceLock = new StageSharedResourceLock(stageDefinition,
                    sharedResourceItem,
                    sharedResource,
                    sharedResourceLockDTO.Operation,
                    sharedResourceLockDTO.LockType,
                    sharedResourceLockDTO.NumberRequired,
                    expression);

                Validation.ValidateOrThrow(sharedResourceLock);
                _session.Database.Insert(sharedResourceLock);

                stageDefinition.SharedResourceLocks.Add(sharedResourceLock);
            }
        }

        #endregion

        #region Clone Configuration

        public ConfigurationDTO CloneConfiguration(string slug, string configName, string newConfigurationName, Guid toProjectId, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            try
            {
                // The source project is found by slug, and `Configurations.Create` is required on
                // it. The target project id is passed on to the manager as is.
                var proj = _projectManager.GetProjectBySlug(slug, true);

                // Check we have permission to create configurations in the project
                _authorizationManager.EnsureHasAllPermissions(proj, "Configurations.Create");

                var configuration = _configurationManager.GetConfigurationByName(proj, configName, true);

                // The manager copies the configuration into the target project under the new name,
                // applying the per-repository clone actions and optionally its permissions. Any
                // failure here triggers the rollback in the catch block.
                var clonedConfig = _configurationManager.CloneConfiguration(configuration.Id, newConfigurationName, toProjectId, repositoryCloneActions, clonePermissions);

                return Mapping<Configuration, ConfigurationDTO>.Map(clonedConfig, UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while cloning configuration with name '{0}' for project with slug '{1}'. Details: {2}", configName, slug, ex.ToDetailedString());

                _session.Database.RollbackTransaction();
                throw ex.AsFault();
            }
        }

        #endregion
        #region Tag Methods

        public List<BuildTagDTO> GetTagsForConfiguration(Guid projectId, string configName)
        {
            try
            {
                // Get tags for configuration
                var proj = _projectManager.GetProjectById(projectId, true);

                var configuration = _configurationManager.GetConfigurationByName(proj, configName);

                // Tags are fetched for the configuration with the flag set to true, then sorted by
                // name using `NaturalComparer` before being returned.
                var buildTags = _buildManager.GetTagsForConfiguration(configuration, true);
                var dtos = Mapping<BuildTag, BuildTagDTO>.Map(buildTags);
                var natCompare = new NaturalComparer();
                return dtos.OrderBy(x => x.Name, natCompare).ToList();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting tags for configuration with name '{0}' for project with id {1}. Details: {2}", configName, projectId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Security Methods

        /// <summary>
        /// Lists the permissions of the configuration and build permission sets, with the sets
        /// ordered by category in descending order. `Configurations.Create` is left out when
        /// `getCreatePermission` is false.
        /// </summary>
        public IList<PermissionDTO> GetPermissionsForConfigurations(bool getCreatePermission = true)
        {
            try { 
                var configurationsCategory = new ConfigurationsPermissionSet().Category;
                var buildsCategory = new BuildsPermissionSet().Category;

                // Get all the permission sets we need for configurations and builds
                IList<PermissionSet> sets = PermissionSet.GetPermissionSets();
                var mappedPermissions = new List<PermissionDTO>();
                foreach (var permissionSet in sets.Where(x => x.Category == configurationsCategory || x.Category == buildsCategory).OrderByDescending(x => x.Category))
                {
                    foreach (var permission in permissionSet.GetPermissions())
                    {
                        // Every permission passes except `Configurations.Create`, which passes
                        // only when the caller asked for it.
                        if (!permission.Name.Equals("Configurations.Create") ||
                            getCreatePermission)
                        {
                            mappedPermissions.Add(new PermissionDTO(permissionSet.Category, permission.Name,
                                permission.DisplayName,
                                permission.Description, permission.Includes));
                        }
                    }
                }

                return mappedPermissions;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting all sets of permissions for configurations. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion
        #region Validation Methods

        public IList<WorkspaceRuleDTO> ValidateWorkspaceRules(Guid configurationId, string rules)
        {
            try
            {
                // Validate all rules and return a list of rule results
                var ruleResults =
                    Mapping<WorkspaceRule, WorkspaceRuleDTO>.Map(WorkspaceRule.Parse(rules).Where(
                        x => !x.IsValid || x.WarningMessages.Any()));

                return ruleResults;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while validating workspace rules for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<WorkspaceRuleDTO> ValidateWorkspaceRepositoryRules(Guid configurationId, string rules)
        {
            try
            {
                // Validate all rules and return a list of rule results
                var ruleResults =
                    Mapping<WorkspaceRule, WorkspaceRuleDTO>.Map(WorkspaceRule.Parse(rules, true).Where(
                        x => !x.IsValid || x.WarningMessages.Any()));

                return ruleResults;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while validating repository rules for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        public IList<ArtifactRuleDTO> ValidateArtifactRules(Guid configurationId, string rules)
        {
            try
            {
                // Validate all rules and return a list of rule results
                var ruleResults =
                    Mapping<ArtifactRule, ArtifactRuleDTO>.Map(ArtifactRule.Parse(rules).Where(x => !x.IsValid));

                return ruleResults;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while validating artefact rules for configuration with id {0}. Details: {1}", configurationId, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Validates one action plug-in against the configuration. It separates the `ActionName`
        /// and `SkipValidation` properties from the rest and creates an action instance from the
        /// remainder. For an existing action it restores protected values, then checks required
        /// permissions and runs the generic and the action's own validation against a design-time
        /// context.
        /// </summary>
        public bool ValidateAction(PlugInDTO plugin, Guid configurationId)
        {
            try
            {
                if (plugin == null)
                {
                    throw new ValidationException("Action plugin is required.");
                }

                Guid actionId = plugin.Id;
                Guid stageEditId = plugin.StageEditId;
                var name = string.Empty;
                // Skipping starts as "false". Any other value found in the properties, such as
                // "true" or "yes", makes the method return true without validating.
                var skip = "false";
                var propertyDict = new Dictionary<string, string>();

                // Get plug-in type and properties
                foreach (var prop in plugin.Properties)
                {
                    if (prop.Name != null && prop.Name.ToLower() == "actionname")
                    {
                        name = prop.Value;
                        continue;
                    }

                    if (prop.Name != null && prop.Name.ToLower() == "skipvalidation")
                    {
                        // A null value counts as "false". For example, "True" becomes "true" and
                        // skips validation.
                        skip = prop.Value?.ToLower() ?? "false";
                        continue;
                    }

                    // The remaining properties feed the new action instance. A duplicate property
                    // name makes `Dictionary.Add` throw.
                    propertyDict.Add(prop.Name, prop.Value);
                }

                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ValidationException("Action name is required.");
                }

                // If this was a hidden action, we validated it earlier when verifying its parent. Support OrchestratorReadinessChecker action.
                if (skip.ToLower() != "false")
                {
                    return true;
                }

                // Create a new action plugin of the same type
                var action = PlugInManager<Continua.Stepping.Common.Action>.CreatePlugInInstance(name, propertyDict);

                // Get configuration variable namespace supporting agents
                var configuration = _configurationManager.GetConfigurationById(configurationId);
                var nameSpace = configuration.VariableNamespace;
                var repositories = configuration.Repositories
                    .Where(r => r.Enabled && !r.Archived);

                // Get a list of all shared resources
                var sharedResources = configuration.Conditions
                    .SelectMany(x => x.SharedResourceLocks)
                    .Where(x => x.SharedResource != null)
                    .Select(x => x.SharedResource.FullName)
                    .ToList();

                var stages = configuration.Latest.Stages;
                var srLocks = stages
                    .SelectMany(x => x.SharedResourceLocks)
                    .Where(x => x.SharedResource != null)
                    .Select(x => x.SharedResource.FullName);

                if (srLocks.Any())
                {
                    sharedResources.AddRange(srLocks);
                }

                // If this is an existing action, make sure we decrypt existing certain property values (if they exist)
                var readExistingActionChance = actionId != Guid.Empty && stageEditId != Guid.Empty;
                if (readExistingActionChance)
                {
                    var existingStage = stages.FirstOrDefault(s => s.StageEditId == stageEditId);
                    UpdateActionWithExistingProtectedPropertyValues(action, existingStage, actionId);
                }

                // Create an expansion context
                var context = new ExpansionContext(RootDescriptorFactory.ForBuild_DesignTime(repositories, sharedResources, false, true, _propertyCollectorManager, _agentDescriptorCache, _serverAgentManager), nameSpace);

                // Check for required permissions. The request will not be allowable, but we want a rich UI experience
                var permissionsRequired = action.PermissionsRequired(context);
                // Actions can ask for extra permissions given the context. Lacking any of them
                // stops validation with a message the user cannot bypass.
                if (permissionsRequired.Length > 0 &&
                    !_authorizationManager.HasAllPermissions(configuration, permissionsRequired))
                {
                    var customMessage = string.IsNullOrWhiteSpace(action.PermissionsRequiredMessage)
                        ? "The following permissions are required to save this action: "
                        : action.PermissionsRequiredMessage;

                    throw new ValidationException(customMessage + string.Join(",", permissionsRequired)) { AllowBypass = false };
                }

                // Generic plug-in validation runs first, checking expressions through the context.
                // The action's own `Validate` result is what the method returns.
                PluginValidation<Continua.Stepping.Common.Action>.Validate(action, context.ValidateExpression);

                // Let the action do its own validation
                var result = action.Validate(context);

                return result;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while validating action plugin with name '{0}'. Details: {1}", plugin?.Name, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// This method will attempt to retrieve a matching action in the existing configuration and replace any properties
        /// that are decorated with ProtectedValueAttribute.
        /// Protected values are identified by values of this constant and methodology can also found in the StepComponent.
        ///     private const string PROTECTED_VALUE = "**********";
        /// </summary>
        /// <remarks>
        /// Ultimately this methodology is flawed. If the user chooses to add multiple encrypted attributes they will all be decrypted.
        /// Only the first one will be passed up to the client and the other will remain fully visible. The Action then will save incorrectly leaving
        /// these values unencrypted.
        /// </remarks>
        private static void UpdateActionWithExistingProtectedPropertyValues(Continua.Stepping.Common.Action action, StageDefinition existingStage, Guid actionId)
        {
            // Get Stage and Action from Latest Configuration; Decrypt any sensitive values to be validated against the DTO.

            // Get the action we are interested in by simulating how the Actions Property if persisted
            var existingStageActions = existingStage?.Actions;
            // Returns early, changing nothing, when the stage is missing or has no stored actions,
            // when deserialization gives null, or when no stored action has the given id.
            if (string.IsNullOrWhiteSpace(existingStageActions))
            {
                return;
            }

            var allActions = ActionSerializer.Deserialize(existingStageActions);
            if (allActions == null)
            {
                return;
            }

            // Get the matching action
            var matchingAction = SteppingUtilities.GetAction(allActions, actionId);
            if (matchingAction == null)
            {
                return;
            }

            // Attempt to look at redactable attributes
            var protectedProperties = action.GetProtectedProperties();
            // An action type without protected properties needs no restoring, so it returns before
            // reading any values.
            if (protectedProperties.Count < 1)
            {
                return;
            }

            // Retrieve Existing values and place into properties of action we are validating
            foreach (var propertyInfo in protectedProperties)
            {
                // Is it already the settable value?
                object existingPropertyValue = propertyInfo.GetValue(action, null);
                // A value equal to either placeholder string leaves the property as it is. Any
                // other value, including null, is replaced below by the decrypted stored value
                // when one exists.
                if (existingPropertyValue != null)
                {
                    var stringValue = existingPropertyValue.ToString();
                    if (stringValue == "**********")
                    {
                        // This means to copy the property from the saved and encrypted value in the configuration.
                        continue;
                    }

                    if(stringValue == "_ʘʘ_(Not Copied)_ʘʘ_")
                    {
                        // This means that the one was copied, but the secret value was not to be copied.
                        continue;
                    }
                }

                // Do not need to worry about dtos not having protected values set because they would have been cleared out
                // to prevent them being encrypted or displayed on the ui.
                // Attempt to retrieve existing value and decrypt it.
                try
                {
                    // Retrieve Decrypted value and set validating stage action to match existing value
                    string decryptedValue = null;
                    // The stored action supplies the decrypted value by property name. When it
                    // reports no value, the property keeps what the client sent.
                    if (matchingAction.GetDecryptedPropertyValue(propertyInfo.Name, out decryptedValue))
                    {
                        propertyInfo.SetValue(action, decryptedValue, null);
                    }
                }
                catch (Exception ex)
                {
                    // A decryption failure turns into a validation error naming the property and
                    // the action, so the user can re-enter the value.
                    throw new ValidationException($@"The property '{propertyInfo.Name}' action '{matchingAction.SafeExpandedName()}' can not be decrypted. Edit the action property before saving.<br /><br /> Details: {ex.Message}");
                }

            }

            // Make sure action DTO has its private property set from the matching action
            action.UpdatePrivateProperties();

            // Any property with a ProtectedValueAttribute can hold a value.
            // However, the next time the action runs it will attempt to decrypt it will fail, therefore action.Validate will fail in most cases.
            foreach (var propertyInfo in protectedProperties)
            {
                // After `UpdatePrivateProperties` has used them, every protected property is set
                // to null. The decrypted values last only for that call.
                propertyInfo.SetValue(action, null, null);
            }
        }

        #endregion

        /// <summary>
        /// Produces this service's diagnostics entry as compact JSON of the report configurations.
        /// It skips `Permissions` on securable DTOs and ignores reference loops so the entity graph
        /// serializes without recursion.
        /// </summary>
        public DiagnosticDTO GetDiagnosticsForThisService()
        {
            try
            {
                IgnorableSerializerContractResolver resolver = new IgnorableSerializerContractResolver();
                resolver.Ignore(typeof(SecurableDTO), "Permissions");
                JsonSerializerSettings JsonSettings = new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    ContractResolver = resolver,
                };

                var obj = new {
                    Configurations = GetAllConfigurationsForDiagnosticsReport()
                };

                // Serialize the object and get formatted JSON.
                var jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(obj, Formatting.None, JsonSettings);
                // The name comes from the reflected type of the current method, so it names this
                // service class. The id is the default `Guid`.
                var diagnosticObject = new DiagnosticDTO
                {
                    Id = default(Guid),
                    Name = MethodBase.GetCurrentMethod().ReflectedType.Name,
                    Result = jsonString
                };
                return diagnosticObject;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Configuration Service", "An error occurred while getting service diagnostics. Details: {0}",
                        ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        #region Deletion

        /// <summary>
        /// Kick off a thread to cleanup all builds from the specified configuration.
        /// </summary>
        public int ResetConfigurationByName(string projectSlug, string name, bool includePinnedBuilds, bool resetVersionCounter)
        {
            // Clears a configuration's retained builds in the background. It requires
            // `Configurations.Delete`, optionally resets the build number counter to zero, counts
            // pending and retained builds, and when there are any, queues the cleanup on the
            // thread pool. The count is returned at once; it is the number found before cleanup,
            // not the number removed.
            try
            {
                var proj = _projectManager.GetProjectBySlug(projectSlug, true);
                var config = _configurationManager.GetConfigurationByName(proj, name, false);

                //Check that we have permission first
                _authorizationManager.EnsureHasAllPermissions(config, "Configurations.Delete");

                //See if we need to clear out the build number counter and where it should be restarted at
                if (resetVersionCounter)
                {
                    //we're going to start back at zero, the next build will be the nominal first build
                    config.NextBuildNumber = 0;
                    //Resave
                    _configurationManager.SaveConfiguration(config, false);
                }
            
                //Queue all jobs 
                int deletionsQueued = _buildManager.GetBuildCountForConfigurationBySummaryState(config.Id, new [] {BuildSummaryState.Pending, BuildSummaryState.Retained}, !includePinnedBuilds);

                //Do we need to do any expiration logic
                if (deletionsQueued < 1)
                {
                    // With nothing to delete, no background work is queued and the zero count is
                    // returned.
                    return deletionsQueued;
                }
                // The id and name are copied into locals so the background work does not touch the
                // entity loaded in the request session after the request ends.
                var configId = config.Id;
                var configurationName = config.Name;

                ThreadPool.QueueUserWorkItem(x =>
                {
                    // The background work opens its own system session and disposes it when done.
                    // Its errors are logged only and never reach the caller, who already has the
                    // count.
                    using (var session = _sessionFactory.CreateSessionAsSystem())
                    {
                        try
                        {
                            var expirationPolicyManager = session.Resolve<IBuildExpirationPolicyManager>();
                            expirationPolicyManager.CleanupConfigurationBuilds(configId, configurationName, includePinnedBuilds);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Configuration Service", "An error occurred while cleaning up builds for configuration with name '{0}' for project with slug {1}. Details: {2}", configurationName, projectSlug, ex.ToDetailedString());
                        }
                    }
                });

                // Return the number of things to delete to the caller
                return deletionsQueued;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while resetting configuration with name '{0}' for project with slug {1}. Details: {2}", name, projectSlug, ex.ToDetailedString());
                throw ex.AsFault();
            }
        }

        #endregion

        public SecurableEntityWithProjectDTO GetConfigurationSecurableWithProject(Guid configurationId)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId, true, true);
                var mapping = Mapping<Configuration, SecurableEntityWithProjectDTO>.Map(configuration, UpdatePermissions);
                // The mapping callback fills permissions only for the configuration. The owning
                // project's permissions are filled separately so both levels are available to the
                // caller.
                mapping.Project.Permissions = UpdatePermissions(configuration.Project);

                return mapping;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a configuration securable. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }


        public SecurableEntityWithProjectDTO GetConfigurationSecurableWithProjectByName(Guid projectId, string configurationName)
        {
            try
            {
                // Here the configuration manager takes the project id directly, instead of the
                // loaded project used by the other by-name lookups.
                var configuration = _configurationManager.GetConfigurationByName(projectId, configurationName);
                var mapping = Mapping<Configuration, SecurableEntityWithProjectDTO>.Map(configuration, UpdatePermissions);
                mapping.Project.Permissions = UpdatePermissions(configuration.Project);

                return mapping;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException)) _log.Error("Configuration Service", "An error occurred while getting a configuration securable. Details: {0}", ex.ToDetailedString());
                throw ex.AsFault();
            }
        }
    }
}
