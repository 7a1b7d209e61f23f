/*
 * Serves build cleanup (expiration) policies and their rules, each policy scoped as global, per
 * project or per configuration. A DTO's ConfigurationId takes precedence over its ProjectId, and
 * when neither is set the global policy is meant. Reads turn manager entities into DTOs and list
 * which projects and configurations override the global policy. Writes check Edit permission on
 * the target project or configuration, save through the request's _session, and can queue a
 * cleanup run on the thread pool under a separate system session from _sessionFactory. Most
 * methods log exceptions other than ContinuaExpectedException, then rethrow every exception
 * through AsFault.
 */
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using System;
using System.Linq;
using Continua.Core.EntityValidation;
using Validation = Continua.Core.EntityValidation.Validation;
using Continua.Core.Entities;
using Continua.Projects;
using Continua.Shared.Extensions;
using Continua.Membership;
using Continua.Common.Services.DataTransferObjects;
using System.Threading;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// ServiceBase receives the request session and authorization manager, which supply the
    /// _session and _authorizationManager members used below.
    /// </summary>
    internal class BuildExpirationPolicyService : ServiceBase, IBuildExpirationPolicyService
    {
        private readonly IBuildExpirationPolicyManager _buildExpirationPolicyManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        /// <summary>
        /// Used only to open system sessions for queued cleanup runs. A queued callback can run
        /// after the calling method has returned, so it never uses the request's session.
        /// </summary>
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;

        public BuildExpirationPolicyService(ISession session, IAuthorizationManager authorizationManager, ISessionFactory sessionFactory, IBuildExpirationPolicyManager buildExpirationPolicyManager,
            IConfigurationManager configurationManager, IProjectManager projectManager, ILogger log) : base(session, authorizationManager)
        {
            _sessionFactory = sessionFactory;
            _buildExpirationPolicyManager = buildExpirationPolicyManager;
            _configurationManager = configurationManager;
            _projectManager = projectManager;
            _log = log;
        }

        /// <summary>
        /// Unlike the other public methods, this one has no try/catch, so its exceptions reach the
        /// caller without logging or AsFault conversion.
        /// </summary>
        public BuildCleanupPolicyDTO GetGlobalPolicy()
        {
            var policy = _buildExpirationPolicyManager.GetGlobalPolicy();
            var policyDto = Mapping<BuildCleanupPolicy, BuildCleanupPolicyDTO>.Map(policy);

            var rules = _buildExpirationPolicyManager.GetGlobalPolicyRules();
            policyDto.Rules = Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Map(rules);

            // A configuration counts as overriding if it has its own policy, its own rules, or
            // both. Keying by Id removes duplicates: if A has a policy and A and B have rules, the
            // result is A and B, once each.
            var configurations = _buildExpirationPolicyManager.GetConfigurationsWithPolicies()
                .ToDictionary(k => k.Id, v => v);

            // The rules query can return a configuration once per rule, so results are grouped by
            // Id and the first entity of each group is kept.
            foreach (var group in _buildExpirationPolicyManager.GetConfigurationsWithPolicyRules().GroupBy(x => x.Id))
            {
                // Dictionary.Add throws on a duplicate key, so configurations already found
                // through their policy are skipped and keep that entity.
                if (!configurations.ContainsKey(group.Key))
                    configurations.Add(group.Key, group.First());
            }

            var overriddenConfigurations = configurations.Values.ToList();
            policyDto.OverriddenConfigurationPolicies = Mapping<Configuration, EntityDTO>.Map(overriddenConfigurations);

            // Projects are collected the same way: those with their own policy, then those that
            // only have rules.
            var projects = _buildExpirationPolicyManager.GetProjectsWithPolicies().ToDictionary(k => k.Id, v => v);

            foreach (var group in _buildExpirationPolicyManager.GetProjectsWithPolicyRules().GroupBy(x => x.Id))
            {
                if (!projects.ContainsKey(group.Key))
                    projects.Add(group.Key, group.First());
            }
            var overriddenProjects = projects.Values.ToList();
            policyDto.OverriddenProjectPolicies = Mapping<Project, EntityDTO>.Map(overriddenProjects);

            // Return with all connected rules and overridden policies.
            return policyDto;
        }

        public void CreatePolicy(BuildCleanupPolicyDTO policyDTO, bool runNow = false)
        {
            // Records the current step so the error log can say how far the method got.
            var currentAction = string.Empty;
            try
            {
                _log.Debug("Build Expiration Policy Service", "Creating cleanup policy");

                Project project = null;
                Configuration configuration = null;
                Guid? projectId = null;
                Guid? configurationId = null;

                // A configuration-scoped policy also takes its project from the configuration.
                // When neither id is set, project and configuration both stay null.
                if (policyDTO.ConfigurationId != null)
                {
                    currentAction = "getting configuration";
                    _log.Debug("Build Expiration Policy Service", "Getting configuration to create cleanup policy for");
                    configuration = _configurationManager.GetConfigurationById(policyDTO.ConfigurationId.Value);
                    // The check runs before the manager creates anything, so an exception here
                    // stops the method before any change is made.
                    _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                    project = configuration.Project;
                    configurationId = configuration.Id;
                }
                else if (policyDTO.ProjectId != null)
                {
                    currentAction = "getting project";
                    _log.Debug("Build Expiration Policy Service", "Getting project to create cleanup policy for");
                    project = _projectManager.GetProjectById(policyDTO.ProjectId.Value);
                    _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                    projectId = project.Id;
                }

                currentAction = "creating policy";
                _log.Debug("Build Expiration Policy Service", "Creating policy");
                var policy = _buildExpirationPolicyManager.CreatePolicy(project, configuration);
                // Copies the DTO's values onto the entity the manager created. LastModified is set
                // afterwards, so no value mapped from the DTO can replace it.
                Mapping<BuildCleanupPolicyDTO, BuildCleanupPolicy>.Map(policyDTO, policy);

                currentAction = "updating policy last modified date";
                policy.LastModified = DateTime.UtcNow;

                _log.Debug("Build Expiration Policy Service", "Saving changes after updating last modified time of cleanup policy");
                // Saving before RunPolicy lets the separate session opened by the queued run read
                // the new policy.
                _session.Database.SaveChanges();

                if (!runNow)
                    return;

                currentAction = "queuing policy execution";
                _log.Debug("Build Expiration Policy Service", "Running cleanup in new thread");

                // Handle execution NOW if the user so wishes.
                RunPolicy(configurationId, projectId);
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                {
                    // policyDTO is checked for null because the first dereference of a null DTO
                    // throws into this catch.
                    var policyIdentifier = policyDTO == null ? "(null)" : policyDTO.ConfigurationId != null ? $"build cleanup policy for configuration with id {policyDTO.ConfigurationId.Value}" : policyDTO.ProjectId != null ? $"build cleanup policy for configuration with id {policyDTO.ProjectId.Value}" : "global build cleanup policy";

                    _log.Error("Build Expiration Policy Service", "An error occurred while creating new {0}. Current action: {1}. Details: {2}", policyIdentifier, currentAction, exception.ToDetailedString());
                }

                // Every exception, expected or not, is converted with AsFault before it leaves the
                // service.
                throw exception.AsFault();
            }
        }

        public BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectId)
        {
            try
            {
                // The project is loaded up front because its Slug is copied onto the DTO below.
                var project = _projectManager.GetProjectById(projectId);

                // The result is either the project's own policy or the global one; a set ProjectId
                // on the DTO tells them apart.
                var policy = _buildExpirationPolicyManager.GetEffectivePolicyForProject(projectId);
                var policyDto = Mapping<BuildCleanupPolicy, BuildCleanupPolicyDTO>.Map(policy);

                // Remove id if we're using the global.
                // The UI cannot handle "EffectivePolicies" anymore.
                if (policyDto.ProjectId != null)
                    policyDto.ProjectSlug = project.Slug;
                else
                    policyDto.Id = Guid.Empty;

                var rules = _buildExpirationPolicyManager.GetEffectivePolicyRulesForProject(projectId);
                policyDto.Rules = Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Map(rules);

                // The overriding configurations are gathered from all configurations and are not
                // narrowed to this project here.
                var configurations = _buildExpirationPolicyManager.GetConfigurationsWithPolicies()
                    .ToDictionary(k => k.Id, v => v);

                foreach (var group in _buildExpirationPolicyManager.GetConfigurationsWithPolicyRules().GroupBy(x => x.Id))
                {
                    if (!configurations.ContainsKey(group.Key))
                        configurations.Add(group.Key, group.First());
                }
                var overriddenConfigurations = configurations.Values.ToList();
                policyDto.OverriddenConfigurationPolicies = Mapping<Configuration, EntityDTO>.Map(overriddenConfigurations);

                // Return with all connected rules.
                return policyDto;
            }
            catch (Exception exception)
            {
                if (!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while getting the effective build cleanup policy for project with id {0}. Details: {1}", projectId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public BuildCleanupPolicyDTO GetEffectivePolicyForConfiguration(Guid configurationId)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId);

                // The result can belong to the configuration, its project, or the global scope.
                var policy = _buildExpirationPolicyManager.GetEffectivePolicyForConfiguration(configuration);
                var policyDto = Mapping<BuildCleanupPolicy, BuildCleanupPolicyDTO>.Map(policy);

                // Remove id if we're using the global / project policy.
                // The UI cannot handle "EffectivePolicies" anymore.
                if (policyDto.ProjectId != null)
                    policyDto.ProjectSlug = configuration.Project.Slug;

                // Only a configuration's own policy keeps its Id. For example, an inherited
                // project policy comes back with its ProjectSlug set and Id equal to Guid.Empty.
                if (policyDto.ConfigurationId == null)
                    policyDto.Id = Guid.Empty;

                // Both ids are passed, so the manager can combine rules from the configuration and
                // its project.
                var rules = _buildExpirationPolicyManager.GetEffectivePolicyRulesForConfiguration(configurationId, configuration.Project.Id);
                policyDto.Rules = Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Map(rules);

                return policyDto;
            }
            catch(Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while getting the effective build cleanup policy for configuration with id {0}. Details: {1}", configurationId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        /// <summary>
        /// Returns as soon as the work is queued. The outer catch covers only queuing, and errors
        /// during the run are logged inside the callback.
        /// </summary>
        public void RunPolicy(Guid? configurationId, Guid? projectId)
        {
            try
            {
                _log.Debug("Build Expiration Policy Service", "Running policy cleanup in new thread");

                ThreadPool.QueueUserWorkItem(
                    x =>
                    {
                        // An exception that escapes a thread-pool callback ends the process, so
                        // the callback catches and logs every error itself.
                        try
                        {
                            // The using declaration disposes the system session when the lambda
                            // ends. The manager is resolved from this session so that it works
                            // against it, not against the request's session.
                            using var newSession = _sessionFactory.CreateSessionAsSystem();
                            var buildExpirationPolicyManager = newSession.Resolve<IBuildExpirationPolicyManager>();
                            // Two null arguments request a run of the global scope, as
                            // CreatePolicy and UpdatePolicy pass for a global policy.
                            buildExpirationPolicyManager.ExecutePolicies(configurationId: configurationId, projectId: projectId);
                        }
                        catch (Exception callbackException)
                        {
                            _log.Error("Build Expiration Policy Service", "An error occurred while executing build cleanup policies. Details: {0}", callbackException.ToDetailedString());
                        }
                    });
            }
            catch(Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                {
                    var policyIdentifier = configurationId != null ? $"build cleanup policy for configuration with id {configurationId.Value}" : projectId != null ? $"build cleanup policy for configuration with id {projectId.Value}" : "global build cleanup policy";
                    _log.Error("Build Expiration Policy Service", "An error occurred while running {0}. Details: {1}", policyIdentifier, exception.ToDetailedString());
                }

                throw exception.AsFault();
            }
        }

        public void UpdatePolicy(BuildCleanupPolicyDTO policyDTO, bool runNow = false)
        {
            var currentAction = string.Empty;
            try
            {
                // An empty Id, as the effective-policy getters return for inherited policies, ends
                // the call without changes or errors.
                if (policyDTO.Id == Guid.Empty)
                    return;

                currentAction = "getting exiting policy";
                _log.Debug("Build Expiration Policy Service", "Getting existing cleanup policy to update");
                var policy = _buildExpirationPolicyManager.GetPolicy(policyDTO.Id);
                // An unknown policy id also returns silently instead of throwing.
                if (policy == null)
                    return;

                // The stored policy must have the DTO's scope. The configuration ids must match,
                // and when the DTO has no configuration the project ids must match too. For
                // example, a policy of configuration C sent with ConfigurationId null and
                // ProjectId P is reported as not found.
                if (policy.ConfigurationId != policyDTO.ConfigurationId || (policyDTO.ConfigurationId == null && policy.ProjectId != policyDTO.ProjectId))
                    throw new ResourceNotFoundException("policy", "id", policyDTO.Id);

                Configuration configuration = null;
                Project project = null;

                // Get configuration/project and Ensure valid access. Even if we don't use the project-variable.
                if (policyDTO.ConfigurationId != null)
                {
                    currentAction = "getting configuration";
                    _log.Debug("Build Expiration Policy Service", "Getting configuration to update cleanup policy for");
                    // Project data is not requested because only the permission check needs the
                    // configuration.
                    configuration = _configurationManager.GetConfigurationById(policyDTO.ConfigurationId.Value, includeProjectData: false);
                    _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                }
                else if (policyDTO.ProjectId != null)
                {
                    currentAction = "getting exiting policy";
                    _log.Debug("Build Expiration Policy Service", "Getting existing cleanup policy to update");
                    project = _projectManager.GetProjectById(policyDTO.ProjectId.Value);
                    _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                }

                currentAction = "updating policy";
                _log.Debug("Build Expiration Policy Service", "Updating policy");
                // The mapping runs only after every check above has passed, so a rejected call
                // leaves the entity untouched.
                Mapping<BuildCleanupPolicyDTO, BuildCleanupPolicy>.Map(policyDTO, policy);
                policy.LastModified = DateTime.UtcNow;

                _session.Database.SaveChanges();
                if (!runNow)
                    return;

                currentAction = "queuing policy execution";
                _log.Debug("Build Expiration Policy Service", "Running cleanup in new thread");
                // Handle execution NOW if the user so wishes.
                RunPolicy(configuration == null ? null as Guid? : configuration.Id, project == null ? null as Guid? : project.Id);
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                {
                    var policyIdentifier = policyDTO == null ? "(null)" : policyDTO.ConfigurationId != null ? $"build cleanup policy for configuration with id {policyDTO.ConfigurationId.Value}" : policyDTO.ProjectId != null ? $"build cleanup policy for configuration with id {policyDTO.ProjectId.Value}" : "global build cleanup policy";

                    _log.Error("Build Expiration Policy Service", "An error occurred while updating {0}. Current action: {1}. Details: {2}", policyIdentifier, currentAction, exception.ToDetailedString());
                }

                throw exception.AsFault();
            }
        }

        public void DeletePolicy(BuildCleanupPolicyDTO policyDTO)
        {
            try
            {
                Configuration configuration = null;
                Project project = null;

                // Get configuration/project and Ensure valid access. Even if we don't use the variable.
                if (policyDTO.ConfigurationId != null)
                {
                    // Permissions are checked before the policy is looked up, using the scope the
                    // DTO claims. The lookup below then confirms the stored policy has that scope.
                    configuration = _configurationManager.GetConfigurationById(policyDTO.ConfigurationId.Value, includeProjectData: false);
                    _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                }
                else if (policyDTO.ProjectId != null)
                {
                    project = _projectManager.GetProjectById(policyDTO.ProjectId.Value);
                    _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                }
                
                var policy = _buildExpirationPolicyManager.GetPolicy(policyDTO.Id);
                // The scope check applies only to a policy that exists. When GetPolicy finds none,
                // null is handed to the manager's DeletePolicy.
                if (policy != null && (policy.ConfigurationId != policyDTO.ConfigurationId || (policyDTO.ConfigurationId == null && policy.ProjectId != policyDTO.ProjectId)))
                    throw new ResourceNotFoundException("policy", "id", policyDTO.Id);
                _buildExpirationPolicyManager.DeletePolicy(policy);
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                {
                    var policyIdentifier = policyDTO == null ? "(null)" : policyDTO.ConfigurationId != null ? $"build cleanup policy for configuration with id {policyDTO.ConfigurationId.Value}" : policyDTO.ProjectId != null ? $"build cleanup policy for configuration with id {policyDTO.ProjectId.Value}" : "global build cleanup policy";

                    _log.Error("Build Expiration Policy Service", "An error occurred while deleting {0}. Details: {1}", policyIdentifier, exception.ToDetailedString());
                }

                throw exception.AsFault();
            }
        }

        public void RemovePolicyForConfiguration(Guid configurationId, bool runEfectivePolicyNow = false)
        {
            try
            {
                var configuration = _configurationManager.GetConfigurationById(configurationId);
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Edit");
                // The lookup uses the pair of project id and configuration id; a configuration
                // without a project passes null for the project.
                var policy = _buildExpirationPolicyManager.GetPolicy(configuration.Project?.Id, configuration.Id);
                if(policy != null)
                    _buildExpirationPolicyManager.DeletePolicy(policy);

                // When a run is requested, it happens after the deletion, so the configuration is
                // cleaned up by whatever policy now applies to it.
                if (!runEfectivePolicyNow)
                    return;

                // Handle execution NOW if the user so wishes.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    using var newSession = _sessionFactory.CreateSessionAsSystem();
                    var buildExpirationPolicyManager = newSession.Resolve<IBuildExpirationPolicyManager>();
                    // Only configurationId is passed, so the run is limited to this configuration.
                    buildExpirationPolicyManager.ExecutePolicies(configurationId: configurationId);
                });
            }
            catch (Exception exception)
            {
                if (!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while removing build cleanup policy for configuration with id {0}. Details: {1}", configurationId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public void RemovePolicyForProject(Guid projectId, bool runEfectivePolicyNow = false)
        {
            try
            {
                var project = _projectManager.GetProjectById(projectId);
                _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");

                // A null configuration id selects the project-level policy rather than one of its
                // configurations' policies.
                var policy = _buildExpirationPolicyManager.GetPolicy(projectId, null);
                if(policy != null)
                    _buildExpirationPolicyManager.DeletePolicy(policy);

                if (!runEfectivePolicyNow)
                    return;

                // Handle execution NOW if the user so wishes.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    using var newSession = _sessionFactory.CreateSessionAsSystem();
                    var buildExpirationPolicyManager = newSession.Resolve<IBuildExpirationPolicyManager>();
                    // Only projectId is passed, so the run covers this project's scope.
                    buildExpirationPolicyManager.ExecutePolicies(projectId: projectId);
                });
            }
            catch (Exception exception)
            {
                if (!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while removing build cleanup policy for project with id {0}. Details: {1}", projectId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public BuildCleanupPolicyRuleDTO GetPolicyRuleById(Guid policyRuleId)
        {
            try
            {
                // No null check is made here, so the result for an unknown id depends on the
                // manager and the mapper.
                var rule = _buildExpirationPolicyManager.GetPolicyRule(policyRuleId);
                var ruleDto = Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Map(rule);

                return ruleDto;
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while getting build cleanup policy rule with id {0} from the database. Details: {1}", policyRuleId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public bool DeletePolicyRuleById(Guid policyRuleId)
        {
            try
            {
                // The manager's boolean result is returned unchanged.
                var result = _buildExpirationPolicyManager.DeletePolicyRule(policyRuleId);

                return result;
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while deleting build cleanup policy rule with id {0} from the database. Details: {1}", policyRuleId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }

        public (Guid Id, bool IsOverridingProjectPolicy) CreateOrUpdatePolicyRule(BuildCleanupPolicyRuleDTO policyRuleDto)
        {
            // ruleId is read before the try so the catch can tell a create from an update. A null
            // DTO or an empty Id takes the create path.
            Guid ruleId = policyRuleDto?.Id ?? Guid.Empty;
            try
            {
                BuildCleanupPolicyRule policyRule;
                if (ruleId.IsEmpty()) // Create
                {
                    // A new rule is built entirely from the DTO; the manager assigns its id when
                    // it is stored.
                    policyRule = Mapping<BuildCleanupPolicyRuleDTO, BuildCleanupPolicyRule>.Map(policyRuleDto);
                }
                else // Update
                {
                    policyRule = _buildExpirationPolicyManager.GetPolicyRule(ruleId);
                    if (policyRule == null)
                        throw new ResourceNotFoundException("policy rule", "id", ruleId);

                    // An update copies the DTO onto the stored rule, keeping its identity.
                    Mapping<BuildCleanupPolicyRuleDTO, BuildCleanupPolicyRule>.Map(policyRuleDto, policyRule);
                }

                // Validation runs on the mapped entity before the manager stores it.
                Validation.ValidateOrThrow(policyRule);

                // The id returned by the manager replaces ruleId, so a new rule's assigned id is
                // what the caller receives.
                ruleId = _buildExpirationPolicyManager.CreateOrUpdatePolicyRule(policyRule);

                bool isOverridingProjectRule = false;
                // The flag is true only when the rule overrides another rule and that rule belongs
                // to a project. For example, a configuration rule overriding a project rule
                // returns true, while one overriding a global rule returns false.
                if (policyRule.OverridesPolicyRuleId.IsNullOrEmpty() == false)
                {
                    // The overridden rule is read straight from the session's database. A missing
                    // rule gives false, not an error.
                    var overridenRule = _session.Database.Get<BuildCleanupPolicyRule>(policyRule.OverridesPolicyRuleId);
                    isOverridingProjectRule = overridenRule != null && overridenRule.ProjectId.IsNullOrEmpty() == false;
                }

                return (ruleId, isOverridingProjectRule);
            }
            catch(Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                {
                    if(ruleId.IsEmpty())
                        _log.Error("Build Expiration Policy Service", "An error occurred while creating new build cleanup policy rule in the database. Details: {0}", exception.ToDetailedString());
                    else
                        _log.Error("Build Expiration Policy Service", "An error occurred while updating build cleanup policy rule with id {0} in the database. Details: {1}", ruleId, exception.ToDetailedString());
                }

                throw exception.AsFault();
            }
        }

        public BuildCleanupPolicyRuleDTO RemoveRuleOverrideById(Guid policyRuleId)
        {
            try
            {
                // The manager returns the removed rule, or null when nothing was removed, and null
                // is passed on to the caller.
                var removedRule = _buildExpirationPolicyManager.RemoveRuleOverrideById(policyRuleId);
                if (removedRule == null)
                    return null;

                return Mapping<BuildCleanupPolicyRule, BuildCleanupPolicyRuleDTO>.Map(removedRule);
            }
            catch (Exception exception)
            {
                if(!(exception is ContinuaExpectedException))
                    _log.Error("Build Expiration Policy Service", "An error occurred while removing build cleanup policy rule override with id {0} from the database. Details: {1}", policyRuleId, exception.ToDetailedString());

                throw exception.AsFault();
            }
        }
    }
}
