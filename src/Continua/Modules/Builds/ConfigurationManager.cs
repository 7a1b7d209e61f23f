/*
 * Reads and changes build configurations and what hangs off them (versions, triggers, build event
 * handlers, variable prompts, report definitions, repository branch mappings and build numbers)
 * through the session's database. Most reads start from the Configurations query, which hides
 * archived rows. Optional permission checks go through Permitted or EnsureHasAllPermissions, using
 * "Configurations.View" unless other permissions are named. Writers change the tracked entities,
 * call Database.SaveChanges and then publish a change message. Configurations, triggers, build
 * event handlers and report definitions are archived rather than removed. Several methods (Create,
 * CreateBuildEventHandler, UpdateBuildEventHandler, GetNextBuildNumber, AddOrUpdateVariablePrompt)
 * change or insert without saving, so their callers must save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Configurations.Cache;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Modules.Configurations;
using Continua.Projects;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using BuildEventHandlerPlugIn = Continua.Modules.Builds.API.EventHandlers.BuildEventHandlerPlugIn;
using BuildEventHandlerDTO = Continua.Modules.Builds.Common.Services.DataTransferObjects.BuildEventHandlerDTO;
using ValidationException = Continua.Shared.Exceptions.ValidationException;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Configurations of the session's database with their versions (stages and build event
    /// handlers), triggers, variable prompts, report definitions, repositories and build numbers.
    /// Changes are published as ConfigurationChangedMessage and EntityChangedMessage&lt;Trigger&gt;,
    /// which keep the viewable-configuration and build UI caches and the trigger monitor in step.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// The permission Permitted checks when it is given no permission names, and the one every
        /// lookup with checkPermissions demands.
        /// </summary>
        private const string View = "Configurations.View";
        private const string Edit = "Configurations.Edit";

        /// <summary>
        /// The session supplies the database and resolves the other managers used below, such as
        /// IRepositoryManager and IProjectManager, each time they are needed.
        /// </summary>
        private readonly ISession _session;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly IMessageBroker _messaging;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IViewableConfigurationCache _viewableConfigurationCache;

        public ConfigurationManager(ISession session, IAuthorizationManager authorizationManager, IMessageBroker messaging,
            IDatabaseFactory databaseFactory, IViewableConfigurationCache viewableConfigurationCache)
        {
            _session = session;
            _authorizationManager = authorizationManager;
            _messaging = messaging;
            _databaseFactory = databaseFactory;
            _viewableConfigurationCache = viewableConfigurationCache;
        }

        /// <summary>
        /// Read from the session on every use, so every query and save goes to the session's
        /// current database.
        /// </summary>
        private IDatabase Database => _session.Database;

        /// <summary>
        /// The base query for nearly every lookup here, so an archived configuration acts as
        /// missing. GetConfigurationById and GetConfigurations test Archived themselves.
        /// </summary>
        private IQueryable<Configuration> Configurations => Database.Query<Configuration>().Where(c => !c.Archived);

        /// <summary>
        /// A new Dapper data object is built on each access, from the database factory rather than
        /// from the session's database.
        /// </summary>
        private Data.Dapper.ConfigurationData ConfigurationData => new Data.Dapper.ConfigurationData(_databaseFactory);

        /// <summary>
        /// Passes everything through when checkPermissions is false. Otherwise it keeps only the
        /// items on which the user has every listed permission, and with no names listed it checks
        /// View. For example, Permitted(list, true, "Configurations.Edit") keeps items the user may
        /// edit, whether or not they may view them.
        /// </summary>
        private IEnumerable<T> Permitted<T>(IEnumerable<T> securables, bool checkPermissions, params string[] permissions) where T : ISecurable =>
            checkPermissions ? securables.Where(s => _authorizationManager.HasAllPermissions(s, permissions.Length > 0 ? permissions : new[] { View })) : securables;

        /// <summary>
        /// Checks all data-annotation attributes of the entity, not just Required ones, and throws
        /// one ValidationException holding every failure found.
        /// </summary>
        private static void Validate(object entity)
        {
            var results = new List<ValidationResult>();
            if (!Validator.TryValidateObject(entity, new ValidationContext(entity), results, true))
                throw new ValidationException(results);
        }

        #region Configurations

        /// <summary>
        /// An archived configuration counts as missing: it throws ResourceNotFoundException, or
        /// returns null when throwIfMissing is false. A failed permission check throws rather than
        /// returning null.
        /// </summary>
        public Configuration GetConfigurationById(Guid configurationId, bool checkPermissions = true, bool throwIfMissing = true, bool includeProjectData = true)
        {
            var configuration = Database.Get<Configuration>(configurationId);
            if (configuration == null || configuration.Archived)
            {
                if (throwIfMissing)
                    throw new ResourceNotFoundException("configuration", "id", configurationId);
                return null;
            }
            if (checkPermissions)
                _authorizationManager.EnsureHasAllPermissions(configuration, View);
            return configuration;
        }

        public Configuration GetConfigurationByName(Project project, string name, bool checkPermissions = true) =>
            GetConfigurationByName(project.Id, name, checkPermissions);

        public Configuration GetConfigurationByName(Guid projectId, string name, bool checkPermissions = true)
        {
            // Matches without regard to case through NameLower. A configuration that is absent,
            // archived or in another project throws, even when permissions are not checked.
            var nameLower = name?.ToLowerInvariant();
            var configuration = Configurations.FirstOrDefault(c => c.Project.Id == projectId && c.NameLower == nameLower)
                                ?? throw new ResourceNotFoundException("configuration", "name", name);
            if (checkPermissions)
                _authorizationManager.EnsureHasAllPermissions(configuration, View);
            return configuration;
        }

        public Guid GetConfigurationIdByName(Guid projectId, string name)
        {
            var nameLower = name?.ToLowerInvariant();
            // Returns Guid.Empty when no live configuration of the project has that name, and it
            // checks no permissions.
            return Configurations.Where(c => c.Project.Id == projectId && c.NameLower == nameLower).Select(c => c.Id).FirstOrDefault();
        }

        /// <summary>
        /// The configuration itself is left out by Id, so saving it under its own name passes. A
        /// name differing only in case counts as taken.
        /// </summary>
        public bool MatchingConfigurationExists(Configuration configuration) =>
            Configurations.Any(c => c.Project.Id == configuration.Project.Id && c.NameLower == configuration.NameLower && c.Id != configuration.Id);

        /// <summary>
        /// Sorted by NameSortCode in the database. The list is materialized before the permission
        /// filter, which then runs in memory and keeps that order.
        /// </summary>
        public IList<Configuration> GetConfigurationsByProjectId(Guid projectId, bool checkPermissions = true) =>
            Permitted(Configurations.Where(c => c.Project.Id == projectId).OrderBy(c => c.NameSortCode).ToList(), checkPermissions).ToList();

        /// <summary>
        /// Permissions are always checked here, since the default of GetConfigurationsByProjectId
        /// is used.
        /// </summary>
        public IPageableEnumeration<Configuration> GetPagedConfigurations(Guid projectId, Paging paging) =>
            GetConfigurationsByProjectId(projectId).Paged(paging);

        /// <summary>
        /// Unlike the other lookups, this one starts from all configurations and drops archived
        /// ones only when includeArchived is false.
        /// </summary>
        public IEnumerable<Configuration> GetConfigurations(bool enforcePermissions = true, bool includeArchived = false) =>
            Permitted(Database.Query<Configuration>().Where(c => includeArchived || !c.Archived).ToList(), enforcePermissions).ToList();

        public IEnumerable<Configuration> GetConfigurationsByIds(IEnumerable<Guid> configIds, bool checkPermissions = true)
        {
            // The ids are materialized once so that the query's Contains works on a fixed list.
            var ids = configIds.ToList();
            return Permitted(Configurations.Where(c => ids.Contains(c.Id)).ToList(), checkPermissions).ToList();
        }

        public IEnumerable<Configuration> GetConfigurationsInList(List<Guid> configurationIds) =>
            new Data.NHibernate.ConfigurationData(Database).GetConfigurationsInList(configurationIds);

        /// <summary>
        /// No permission check. Archived configurations are excluded, as in every Configurations
        /// query.
        /// </summary>
        public IEnumerable<Configuration> GetConfigurationsForRepo(Repository repository) =>
            Configurations.Where(c => c.Repositories.Any(r => r.Id == repository.Id)).ToList();

        /// <summary>
        /// True when the user holds every listed permission on at least one live configuration of
        /// the project. An empty array checks View.
        /// </summary>
        public bool DoesAnyProjectConfigurationHavePermissions(Guid projectId, string[] permissions) =>
            Permitted(Configurations.Where(c => c.Project.Id == projectId).ToList(), true, permissions).Any();

        /// <summary>
        /// A new configuration of the project with its first version; the caller sets the rest and
        /// saves.
        /// </summary>
        public Configuration Create(Project project, string name, string description, string versionFormat)
        {
            // Needs the create permission on the project rather than on a configuration. The sort
            // code is set before CheckName so validation sees it. The configuration is inserted,
            // but nothing is saved or published here: SaveConfiguration or the clone methods do
            // that.
            _authorizationManager.EnsureHasAllPermissions(project, "Configurations.Create");
            var configuration = new Configuration(project, name, description, versionFormat) { NameSortCode = name?.GetAlphaNumericOrderToken() };
            CheckName(configuration);
            Database.Insert(configuration);
            return configuration;
        }

        private void CheckName(Configuration configuration)
        {
            // Attribute validation runs first, then the check that the name is unique within the
            // project.
            Validate(configuration);
            if (MatchingConfigurationExists(configuration))
                throw new ValidationException($"A configuration with the name '{configuration.Name}' already exists in project '{configuration.Project.Name}'.");
        }

        /// <summary>
        /// The message defaults to ChangeType.Created, so callers that update must pass their
        /// change type; pass null to publish nothing. nameChanged recalculates the sort code before
        /// the name check. The agent compatibility update is started only after the save and the
        /// message.
        /// </summary>
        public void SaveConfiguration(Configuration configuration, bool updateAgentCompatibilityCache = false, ChangeType? changeType = ChangeType.Created,
            EnableChangeType enabledChanged = EnableChangeType.None, bool checkPermissions = true, bool nameChanged = false)
        {
            if (checkPermissions)
                _authorizationManager.EnsureHasAllPermissions(configuration, Edit);
            if (nameChanged)
                configuration.NameSortCode = configuration.Name?.GetAlphaNumericOrderToken();
            CheckName(configuration);
            Database.SaveChanges();
            if (changeType.HasValue)
                _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, changeType.Value, enabledChanged));
            if (updateAgentCompatibilityCache)
                UpdateConfigurationAgentCompatibility(configuration.Id);
        }

        public void UpdateConfigurationAgentCompatibility(Guid configurationId) =>
            _session.Resolve<IServerAgentCompatibilityCache>().BeginUpdateForConfiguration(configurationId);

        /// <summary>
        /// Archives the configuration (its builds keep pointing at it) and disables it, so its
        /// triggers stop.
        /// </summary>
        public void DeleteConfiguration(Configuration configuration, bool enforcePermissions = true)
        {
            if (enforcePermissions)
                _authorizationManager.EnsureHasAllPermissions(configuration, "Configurations.Delete");
            // Worked out before Enabled is cleared, so Disabled is reported only when the
            // configuration was enabled until now.
            var enabledChange = configuration.Enabled ? EnableChangeType.Disabled : EnableChangeType.None;
            configuration.Archived = true;
            configuration.Enabled = false;
            Database.SaveChanges();
            _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Deleted, enabledChange));
        }

        /// <summary>
        /// GetConfigurationById checks View on the source, and Create checks the create permission
        /// on the target project. The whole clone is saved once, and the Created message follows
        /// the save.
        /// </summary>
        public Configuration CloneConfiguration(Guid configId, string newConfigName, Guid projectId,
            IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            var source = GetConfigurationById(configId);
            var project = _session.Resolve<IProjectManager>().GetProjectById(projectId);
            var clone = Clone(source, project, newConfigName, repositoryCloneActions, clonePermissions);
            Database.SaveChanges();
            _messaging.Publish(new ConfigurationChangedMessage(clone.Id, project.Id, ChangeType.Created));
            return clone;
        }

        public Project CloneProjectConfigurations(Project oldProject, Project newProject,
            IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            // The old project's configurations are read without a permission check and cloned
            // under their own names; Create checks each name against the new project. All are
            // saved together before any message is published.
            var clones = GetConfigurationsByProjectId(oldProject.Id, false)
                .Select(c => Clone(c, newProject, c.Name, repositoryCloneActions, clonePermissions)).ToList();
            Database.SaveChanges();
            foreach (var clone in clones)
                _messaging.Publish(new ConfigurationChangedMessage(clone.Id, newProject.Id, ChangeType.Created));
            return newProject;
        }

        /// <summary>
        /// Copies the settings, variables and prompts, the latest stages and build event handlers,
        /// conditions, report definitions and triggers. A repository of the source configuration's
        /// own scope cannot be shared: it is left out unless its clone action promotes it to the
        /// project or server; triggers on a left-out repository are left out too.
        /// </summary>
        private Configuration Clone(Configuration source, Project project, string name,
            IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            // Create runs the permission and name checks and inserts the clone, which already has
            // its own namespace and an empty first version.
            var clone = Create(project, name, source.Description, source.VersionFormat);
            clone.Enabled = source.Enabled;
            // A null counter is copied as null, so a clone of a configuration that used the
            // project's counter uses the new project's counter.
            clone.NextBuildNumber = source.NextBuildNumber;
            clone.EnableQueueBuildButton = source.EnableQueueBuildButton;
            clone.EnableQuickStartBuildButton = source.EnableQuickStartBuildButton;
            clone.EnableRequeueBuildButton = source.EnableRequeueBuildButton;
            clone.DefaultForceRepositoryCheck = source.DefaultForceRepositoryCheck;
            clone.DefaultAccumulateChanges = source.DefaultAccumulateChanges;
            clone.DecrementBuildNumberOnDiscard = source.DecrementBuildNumberOnDiscard;
            clone.DailyBuildNumberResetNumber = source.DailyBuildNumberResetNumber;
            clone.DefaultChangesetAssociation = source.DefaultChangesetAssociation;

            // Variables are copied before the prompts because each prompt copy is relinked by
            // variable name; First throws if no copied variable has that name.
            foreach (var variable in source.VariableNamespace.Variables)
                clone.VariableNamespace.Add(variable.Copy());
            foreach (var prompt in source.VariablePrompts)
            {
                var copy = prompt.Copy();
                copy.Variable = clone.VariableNamespace.Variables.First(v => v.Name == prompt.Variable.Name);
                // Validation expressions are rebuilt rather than shared, so each points back at
                // the copied prompt.
                copy.ValidationExpressions = prompt.ValidationExpressions.Select(e => new VariablePromptValidationExpression
                    { VariablePrompt = copy, Message = e.Message, Expression = e.Expression, Operator = e.Operator }).ToList();
                clone.VariablePrompts.Add(copy);
            }

            source.Latest.CopyForNewConfiguration(clone);
            // The copied stages are then assigned to the target project, which differs from the
            // source's project when a whole project is cloned.
            foreach (var stage in clone.Latest.Stages)
                stage.Project = project;
            foreach (var condition in source.Conditions)
                clone.Conditions.Add(condition.Copy());
            // Archived report definitions are not copied.
            foreach (var report in source.BuildReportDefinitions.Where(r => !r.Archived))
                clone.BuildReportDefinitions.Add(report.Copy(clone));

            // Ids of repositories whose triggers must not be copied, either because the repository
            // is left out or because its action turns trigger cloning off.
            var leftOut = new List<Guid>();
            foreach (var repository in source.Repositories.Where(r => !r.Archived))
            {
                var action = repositoryCloneActions?.FirstOrDefault(a => a.Id == repository.Id);
                // These assignments change the repository entity itself, and the clone lists the
                // same object as the source. Promotion to global clears both scopes.
                if (action?.Action == RepositoryCloneActions.PromoteToGlobal)
                {
                    repository.Configuration = null;
                    repository.Project = null;
                }
                else if (action?.Action == RepositoryCloneActions.PromoteToProject || (action == null && repository.Configuration != null && project.Id == source.Project.Id))
                {
                    repository.Configuration = null;
                }
                // Left out when its action says so, when it is still scoped to a configuration, or
                // when it belongs to a different project. For example, a project-scoped repository
                // of project A, cloned into project B without an action, is left out together with
                // its triggers.
                if (action?.Action == RepositoryCloneActions.RemoveFromClone || repository.Configuration != null
                    || (repository.Project != null && repository.Project.Id != project.Id))
                {
                    leftOut.Add(repository.Id);
                    continue;
                }
                // The repository is kept but its triggers are dropped.
                if (action != null && !action.CloneTriggers)
                    leftOut.Add(repository.Id);
                clone.Repositories.Add(repository);
            }

            // Archived triggers are skipped, and so are repository triggers whose repository id is
            // in leftOut. Triggers of any other plug-in type are copied.
            foreach (var trigger in source.Triggers.Where(t => !t.Archived && !(t.PlugIn is RepositoryTriggerPlugIn r && leftOut.Contains(r.RepositoryId))))
                clone.Triggers.Add(trigger.Copy(clone));

            // Access-control entries are copied by id from the source to the clone only when
            // clonePermissions is set.
            if (clonePermissions)
                _session.Resolve<IAclManager>().CopyAclEntries(source.Id, clone.Id);
            return clone;
        }

        public IEnumerable<string> GetConfigurationTags(Guid configId) => throw new NotSupportedException();

        #endregion

        #region Versions, stages and build numbers

        public StageDefinition GetStageDefinitionById(Guid stageDefinitionId) => throw new NotSupportedException();

        /// <summary>
        /// A stage keeps its edit id across versions; a stage never edited is found by its id.
        /// </summary>
        public StageDefinition GetStageDefinitionByEditId(Guid stageDefinitionEditId, Guid configurationVersionId) =>
            Database.Query<StageDefinition>().FirstOrDefault(s => s.ConfigurationVersion.Id == configurationVersionId
                                                                  && (s.StageEditId == stageDefinitionEditId || s.Id == stageDefinitionEditId));

        public IList<ConfigurationVersion> GetConfigurationVersionsThatDoNotHaveBuilds(Configuration config)
        {
            // Gets the distinct version ids used by any of the configuration's builds, then
            // filters the in-memory Versions list against them.
            var used = Database.Query<Build>().Where(b => b.Configuration.Id == config.Id).Select(b => b.ConfigurationVersion.Id).Distinct().ToList();
            return config.Versions.Where(v => !used.Contains(v.Id)).ToList();
        }

        /// <summary>
        /// The configuration's own counter if it has one, else the project's. With a daily reset
        /// number, the first build of a day starts again from it.
        /// </summary>
        public int GetNextBuildNumber(Guid configId, Guid projectId, int dailyBuildNumberResetNumber)
        {
            // Throws if the configuration is missing or archived; no permission check. Nothing is
            // saved here, so the caller must save the advanced counter.
            var configuration = GetConfigurationById(configId, false);
            var project = configuration.Project;
            // The configuration's counter wins, then the project's, then 1. For example, with no
            // configuration counter and a project counter of 42, the build gets 42.
            var number = configuration.NextBuildNumber ?? project.NextBuildNumber ?? 1;
            var today = DateTime.UtcNow.Date;
            // Resets only when no build of this configuration with a number above zero was created
            // since UTC midnight. With a reset number of 1, the day's first build gets 1 and the
            // counter moves to 2.
            if (dailyBuildNumberResetNumber > 0 &&
                !Database.Query<Build>().Any(b => b.Configuration.Id == configId && b.BuildNumber > 0 && b.Created >= today))
            {
                number = dailyBuildNumberResetNumber;
            }
            // The counter that supplied the number is advanced. When neither had one, the
            // configuration gets its own: from 1 it moves to 2. In the example above the project's
            // counter moves to 43.
            if (configuration.NextBuildNumber.HasValue || !project.NextBuildNumber.HasValue)
                configuration.NextBuildNumber = number + 1;
            else
                project.NextBuildNumber = number + 1;
            return number;
        }

        /// <summary>
        /// Gives the number back when it was the last one handed out.
        /// </summary>
        public bool DecrementBuildNumber(Guid configId, Guid projectId, int currentBuildNumber)
        {
            var configuration = GetConfigurationById(configId, false);
            // Only the number handed out last can be given back. With a next number of 8 and a
            // current number of 7, the counter goes back to 7 and the method returns true; with a
            // next number of 9 it returns false. The project's counter is used only when the
            // configuration has none. Nothing is saved.
            if (configuration.NextBuildNumber == currentBuildNumber + 1)
                configuration.NextBuildNumber = currentBuildNumber;
            else if (!configuration.NextBuildNumber.HasValue && configuration.Project.NextBuildNumber == currentBuildNumber + 1)
                configuration.Project.NextBuildNumber = currentBuildNumber;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Configurations that followed the project's versioning keep the project's former
        /// settings when the project's own are removed.
        /// </summary>
        public void UpdateMissingProjectConfigurationVersioning(Guid projectId, int? nextBuildNumber, string versionFormat,
            bool decrementBuildNumberOnDiscard, int dailyBuildNumberResetNumber)
        {
            // Only configurations without their own counter change. A version format they already
            // have is kept; the other settings are overwritten.
            foreach (var configuration in Configurations.Where(c => c.Project.Id == projectId && c.NextBuildNumber == null).ToList())
            {
                configuration.NextBuildNumber = nextBuildNumber;
                configuration.VersionFormat = string.IsNullOrEmpty(configuration.VersionFormat) ? versionFormat : configuration.VersionFormat;
                configuration.DecrementBuildNumberOnDiscard = decrementBuildNumberOnDiscard;
                configuration.DailyBuildNumberResetNumber = dailyBuildNumberResetNumber;
            }
            Database.SaveChanges();
        }

        /// <summary>
        /// A configuration overrides the project when it has its own counter or a non-empty version
        /// format.
        /// </summary>
        public IEnumerable<Configuration> GetOverridingConfigurationsForProject(Guid projectId) =>
            Configurations.Where(c => c.Project.Id == projectId && (c.NextBuildNumber != null || (c.VersionFormat != null && c.VersionFormat != ""))).ToList();

        public IEnumerable<Configuration> ClearVersioningOverridesForProject(Guid projectId)
        {
            // Both overrides are cleared, so these configurations fall back to the project's
            // counter and format. The affected list is returned after saving; no change message is
            // published.
            var configurations = GetOverridingConfigurationsForProject(projectId).ToList();
            foreach (var configuration in configurations)
            {
                configuration.NextBuildNumber = null;
                configuration.VersionFormat = null;
            }
            Database.SaveChanges();
            return configurations;
        }

        public IList<PlugInDescription> GetActions(Configuration configuration) =>
            ActionPlugIns(configuration).GetPlugInDescriptions();

        public PlugInDescription GetActionByName(Configuration configuration, string name) =>
            ActionPlugIns(configuration).GetPlugInDescription(name);

        /// <summary>
        /// A new plug-in manager is built on each call, around the configuration's variable
        /// namespace.
        /// </summary>
        private PlugInManager<Continua.Stepping.Common.Action> ActionPlugIns(Configuration configuration) =>
            new PlugInManager<Continua.Stepping.Common.Action>(
                new BuildActionPluginPropertyValueOptionsGetterFactory(_session.Resolve<IPropertyCollectorManager>(), configuration.VariableNamespace));

        /// <summary>
        /// Every variable the configuration's stages, triggers and version format refer to.
        /// </summary>
        public IEnumerable<NamespacedEntityDTO> FindAllVariableReferences(Configuration configuration)
        {
            var variables = new Dictionary<string, NamespacedEntityDTO>();
            // Four texts are taken from each stage of the latest version (none when there is no
            // Latest), then the plug-in string of each non-archived trigger, then the version
            // format.
            var texts = (configuration.Latest?.Stages ?? new List<StageDefinition>()).SelectMany(s => new[] { s.Actions, s.WorkspaceRules, s.WorkspaceRepositoryRules, s.ArtifactRules })
                .Concat(configuration.Triggers.Where(t => !t.Archived).Select(t => t.Data.PlugInString))
                .Concat(new[] { configuration.VersionFormat });
            foreach (var text in texts)
                VariableUtilities.AddVariablesFromText(variables, configuration.VariableNamespace, text);
            return variables.Values;
        }

        #endregion

        #region Viewable configurations, projects and statistics

        /// <summary>
        /// Comes from the cache rather than the database; a null projectId gives every project's
        /// entries.
        /// </summary>
        private IEnumerable<ViewableConfig> ViewableConfigs(Guid? projectId) =>
            _viewableConfigurationCache.GetViewableConfigurations().Where(v => projectId == null || v.ProjectId == projectId);

        /// <summary>
        /// Authorization needs a securable, so one is built from the cached values and checked for
        /// View.
        /// </summary>
        private bool CanView(ViewableConfig config) =>
            _authorizationManager.HasAllPermissions(new BuildUI.ViewableConfig(config.Id, config.ConfigurationName, config.Enabled, Guid.Empty,
                config.ProjectId, config.ProjectName, config.SlugName), View);

        public IList<ViewableConfig> GetAllViewableConfigs() => ViewableConfigs(null).Where(CanView).ToList();

        public IEnumerable<ViewableConfig> GetViewableConfigs(Guid? projectId, int timeoutInMillisecs = -1) =>
            ViewableConfigs(projectId).Where(CanView).ToList();

        public IPageableEnumeration<ViewableConfig> GetViewableConfigs(Guid? projectId, Paging paging, int timeoutInMillisecs = -1) =>
            GetViewableConfigs(projectId, paging, out _, timeoutInMillisecs);

        /// <summary>
        /// hiddenCount is the number of the project's configurations the user may not view; the
        /// page's total count is then not the configurations' total.
        /// </summary>
        public IPageableEnumeration<ViewableConfig> GetViewableConfigs(Guid? projectId, Paging paging, out int hiddenCount, int timeoutInMillisecs = -1)
        {
            // Example: 10 cached configurations of which 7 may be viewed give a hiddenCount of 3.
            // The page is built from the 7, and IsTotalCountCorrect is false.
            var all = ViewableConfigs(projectId).ToList();
            var visible = all.Where(CanView).ToList();
            hiddenCount = all.Count - visible.Count;
            var page = visible.Paged(paging);
            page.IsTotalCountCorrect = hiddenCount == 0;
            return page;
        }

        public IEnumerable<ViewableConfig> GetConfigurationsLite(Guid? projectId, bool includeArchived = false, bool checkPermissions = true) =>
            ViewableConfigs(projectId).Where(v => !checkPermissions || CanView(v)).ToList();

        /// <summary>
        /// The projects in which the user may view a configuration.
        /// </summary>
        public IPageableEnumeration<EntityDTO> GetProjectEntities(Paging paging, int timeoutInMillisecs = -1) =>
            GetAllViewableConfigs().GroupBy(v => v.ProjectId).Select(g => new EntityDTO(g.Key, g.First().ProjectName)).Paged(paging);

        public IEnumerable<RepositoryScopeDTO> GetRelatedRepositories(Guid projectId, IList<Guid> configurationIds) =>
            ConfigurationData.GetRelatedRepositories(projectId, configurationIds);

        public ConfigurationStatistics GetConfigurationStatistics(Guid configId) => ConfigurationData.GetConfigurationStatistics(configId);

        public Dictionary<Guid, ConfigurationStatistics> GetStatisticsForConfigurations(IEnumerable<Guid> nonCachedConfigIds) =>
            ConfigurationData.GetStatisticsForConfigurations(nonCachedConfigIds);

        /// <summary>
        /// Counts the finished builds into the statistics: each success ends the fail streak, each
        /// failure lengthens it.
        /// </summary>
        public void UpdateConfigurationStatistics(Configuration configuration, IList<Build> build)
        {
            var statistics = configuration.Statistics;
            // Every build in the list counts as completed. Example: a fail streak of 2 followed by
            // builds that fail, succeed and fail gives 3, then 0, then 1.
            foreach (var finished in build)
            {
                statistics.Total++;
                statistics.Completed++;
                if (finished.BuildSuccess)
                {
                    statistics.Success++;
                    statistics.FailStreak = 0;
                }
                else
                {
                    statistics.Failure++;
                    statistics.FailStreak++;
                }
            }
            // Publishes a DTO mapped from the statistics; the changed statistics are not saved
            // here.
            _messaging.Publish(new ConfigurationStatisticsUpdatedMessage(configuration.Id, Mapping<ConfigurationStatistics, ConfigurationStatisticsDTO>.Map(statistics)));
        }

        public void UpdateConfigurationStatistics(Build build, BuildState finalState) => throw new NotSupportedException();

        public void UpdateConfigurationStatistics(Guid configurationId, Guid statisticsId) => throw new NotSupportedException();

        public IList<IssueDTO> GetIssuesForBuild(int buildId) =>
            Database.Get<Build>(buildId).Changesets.Where(c => c.Changeset != null)
                .SelectMany(c => Mapping<Issue, IssueDTO>.Map(c.Changeset.Issues)).ToList();

        public IList<Build> GetConfigurationBuildsForChangesets(Guid configurationId, List<Guid> changesetIds, bool successfulBuildsOnly = true) =>
            Database.Query<Build>().Where(b => b.Configuration.Id == configurationId && (b.BuildSuccess || !successfulBuildsOnly)
                                               && b.Changesets.Any(c => changesetIds.Contains(c.Changeset.Id))).ToList();

        /// <summary>
        /// Whether a build of the configuration (started by the trigger, when given) already
        /// has the changeset of that revision.
        /// </summary>
        public bool BuildAlreadyExistsForChangeset(Guid configurationId, string revision, Guid? triggerId) =>
            Database.Query<Build>().Any(b => b.Configuration.Id == configurationId && (triggerId == null || b.StartedByTrigger.Id == triggerId)
                                             && b.Changesets.Any(c => c.Changeset.VCSRevision == revision));

        #endregion

        #region Repositories and shared resources

        public IList<EntityWithProjectDTO> GetConfigurationsUsingSharedResourceItems(List<Guid> sharedResourceItemIds) =>
            ConfigurationData.GetConfigurationsUsingSharedResourceItems(sharedResourceItemIds)
                .Select(c => new EntityWithProjectDTO(c.Id, c.Name) { Project = new EntityDTO(c.Project.Id, c.Project.Name) }).ToList();

        /// <summary>
        /// Removes the locks on the shared resource items from the configurations' conditions and
        /// stages.
        /// </summary>
        public void RemoveSharedResourceItemUsage(List<Guid> sharedResourceItemIds, SharedResourceLocation sharedResourceLocation)
        {
            var data = new Data.NHibernate.ConfigurationData(Database);
            foreach (var sharedResourceLock in data.GetConfigurationSharedResourceLocks(sharedResourceItemIds))
            {
                sharedResourceLock.ConfigurationCondition.SharedResourceLocks.Remove(sharedResourceLock);
                Database.Delete(sharedResourceLock);
            }
            foreach (var sharedResourceLock in data.GetStageSharedResourceLocks(sharedResourceItemIds))
            {
                sharedResourceLock.StageDefinition.SharedResourceLocks.Remove(sharedResourceLock);
                Database.Delete(sharedResourceLock);
            }
            Database.SaveChanges();
        }

        /// <summary>
        /// Sets the default branch (or branch expression) of the repository for the configuration
        /// and replaces the branch mappings from that repository.
        /// </summary>
        public void SaveRepositoryBranchMappings(ConfigurationRepositoryBranchMappingsDTO configRepoBranchMappingsDTO, Configuration configuration, Guid repositoryId)
        {
            var repositoryManager = _session.Resolve<IRepositoryManager>();
            // Gets the branch with that path, or creates it when the repository has no such branch
            // yet.
            RepositoryBranch Branch(Guid id, string path) => repositoryManager.GetRepositoryBranch(id, path) ?? repositoryManager.CreateRepositoryBranch(id, path);

            var dto = configRepoBranchMappingsDTO;
            var defaultBranch = configuration.DefaultRepositoryBranches.FirstOrDefault(d => d.RepositoryId == repositoryId);
            // A configuration without a default branch record for this repository gets a new one
            // before the fields are set.
            if (defaultBranch == null)
            {
                defaultBranch = new ConfigurationRepositoryDefaultBranch(configuration.Id, repositoryId, null, false, null);
                configuration.DefaultRepositoryBranches.Add(defaultBranch);
            }
            defaultBranch.DefaultBranchExpression = dto.DefaultBranchExpression;
            // An expression takes precedence. A concrete branch is stored only when the expression
            // is blank and a path is given. For example, no expression and the path "main" store
            // that branch; any expression stores a null branch.
            defaultBranch.DefaultBranch = string.IsNullOrWhiteSpace(dto.DefaultBranchExpression) && !string.IsNullOrEmpty(dto.DefaultBranchPath)
                ? Branch(repositoryId, dto.DefaultBranchPath)
                : null;
            defaultBranch.AutoMatchBranchesToTriggeringBranch = dto.AutoMatchBranchesToTriggeringBranch;

            // Only mappings triggered from this repository are replaced. The list is copied first,
            // so removing from the collection cannot disturb the enumeration.
            foreach (var mapping in configuration.RepositoryBranchMappings.Where(m => m.TriggeringRepositoryBranch.Repository.Id == repositoryId).ToList())
                configuration.RepositoryBranchMappings.Remove(mapping);
            // A null mapping list removes this repository's mappings and adds none.
            foreach (var mapping in dto.RepositoryBranchMappings ?? new List<RepositoryBranchLinkageDTO>())
            {
                configuration.RepositoryBranchMappings.Add(new RepositoryBranchLinkage(configuration,
                    Branch(repositoryId, mapping.TriggeringRepositoryBranch.Path),
                    Branch(mapping.OtherRepositoryBranch.RepositoryId, mapping.OtherRepositoryBranch.Path)));
            }
            Database.SaveChanges();
            _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Updated));
        }

        public IList<Repositories.Branches.RepositoryBranchLinkage> GetBranchMappingsForRepo(Guid repositoryId) => throw new NotSupportedException();

        public IList<ConfigurationRepositoryDefaultBranch> GetConfigurationDefaultBranchesForRepo(Guid repositoryId) => throw new NotSupportedException();

        #endregion

        #region Triggers

        public Trigger GetTrigger(Guid triggerId, bool checkPermissions = true)
        {
            // Returns null for an unknown id and does not hide archived triggers. Permissions are
            // checked on the trigger's configuration.
            var trigger = Database.Get<Trigger>(triggerId);
            if (trigger != null && checkPermissions)
                _authorizationManager.EnsureHasAllPermissions(trigger.Configuration, View);
            return trigger;
        }

        public IList<Trigger> GetTriggers(List<Guid> configIds = null, bool returnDisabled = true)
        {
            // Archived triggers, and triggers of archived configurations, are excluded. With
            // returnDisabled false, both the trigger and its configuration must be enabled.
            var triggers = Database.Query<Trigger>().Where(t => !t.Archived && !t.Configuration.Archived && (returnDisabled || (t.Enabled && t.Configuration.Enabled)));
            return (configIds == null ? triggers : triggers.Where(t => configIds.Contains(t.Configuration.Id))).ToList();
        }

        public List<Trigger> GetEnabledTriggersToRun(IEnumerable<Guid> list)
        {
            var ids = list.ToList();
            // A trigger runs only when both it and its configuration are enabled and not archived;
            // unknown ids are ignored.
            return Database.Query<Trigger>().Where(t => ids.Contains(t.Id) && t.Enabled && !t.Archived && t.Configuration.Enabled && !t.Configuration.Archived).ToList();
        }

        public IPageableEnumeration<Trigger> GetTriggersPaged(Guid? projectId, Paging paging, bool? enabledOnly = null) =>
            Database.Query<Trigger>().Where(t => !t.Archived && !t.Configuration.Archived && (projectId == null || t.Configuration.Project.Id == projectId)
                                                 && (enabledOnly != true || t.Enabled))
                .OrderBy(t => t.Name).ToList().Paged(paging);

        public Trigger CreateTrigger(string name, bool enabled, BuildPriority priority, bool forceRepoCheck, TrueFalseDefault accumulateChangesets,
            Configuration config, string pluginName, Dictionary<string, string> pluginProperties, IEnumerable<TriggerVariable> triggerVars,
            IList<ExpressionDTO> triggerConditions, Dictionary<string, string> repoBranches, bool overrideRepositoryBranchMappings)
        {
            // Invalid plug-in properties throw here, before any trigger exists.
            var plugIn = PlugInManager<TriggerPlugIn>.CreatePlugInInstance(pluginName, pluginProperties, throwValidationExceptions: true);
            var trigger = new Trigger(config, name, plugIn, repoBranches)
            {
                Enabled = enabled,
                Priority = priority,
                ForceRepositoryCheck = forceRepoCheck,
                AccumulateChangesets = accumulateChangesets,
                OverrideRepositoryBranchMappings = overrideRepositoryBranchMappings,
                LastModified = DateTime.UtcNow
            };
            trigger.TriggerVariables.AddRange(triggerVars ?? Enumerable.Empty<TriggerVariable>());
            trigger.TriggerConditions.AddRange(Mapping<ExpressionDTO, Expression>.Map(triggerConditions ?? new List<ExpressionDTO>()));
            trigger.Description = GetPluginDescription(plugIn, config.Latest.Id);
            // Validated before being added to the configuration, so an invalid trigger is never
            // attached. The monitor's Created message follows the save.
            Validate(trigger);
            config.Triggers.Add(trigger);
            Database.Insert(trigger);
            Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Trigger>(trigger.Id, ChangeType.Created));
            return trigger;
        }

        public Trigger UpdateTrigger(Trigger trigger, List<TriggerVariable> overrideVariables, Configuration config)
        {
            // Trigger variables are replaced wholesale. No permission check is done here.
            trigger.TriggerVariables.Clear();
            trigger.TriggerVariables.AddRange(overrideVariables);
            trigger.LastModified = DateTime.UtcNow;
            trigger.Description = GetPluginDescription(trigger.PlugIn, config.Latest.Id);
            Validate(trigger);
            Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Trigger>(trigger.Id, ChangeType.Updated));
            return trigger;
        }

        /// <summary>
        /// Archives the trigger; builds it started keep pointing at it.
        /// </summary>
        public Trigger DeleteTrigger(Guid triggerId)
        {
            // GetTrigger checks View, and deleting also requires Edit on the configuration. An
            // unknown id throws ResourceNotFoundException.
            var trigger = GetTrigger(triggerId) ?? throw new ResourceNotFoundException("trigger", "id", triggerId);
            _authorizationManager.EnsureHasAllPermissions(trigger.Configuration, Edit);
            trigger.Archived = true;
            Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Trigger>(triggerId, ChangeType.Deleted));
            return trigger;
        }

        /// <summary>
        /// A trigger plug-in describes itself with the names of the repositories and
        /// configurations it refers to.
        /// </summary>
        public string GetPluginDescription(IPlugIn plugin, Guid configurationVersionId, string type = null) =>
            (plugin as TriggerPlugIn)?.GetDescription(new TriggerDescriptionContext(_session.Resolve<IRepositoryManager>(), this));

        #endregion

        #region Build event handlers

        public BuildEventHandler CreateBuildEventHandler(ConfigurationVersion configVersion, BuildEventHandlerDTO dto)
        {
            // A DTO without a plug-in passes a null name and null properties to the plug-in
            // manager.
            var plugIn = PlugInManager<BuildEventHandlerPlugIn>.CreatePlugInInstance(dto.PlugIn?.Name,
                dto.PlugIn?.Properties.ToDictionary(p => p.Name, p => p.Value), throwValidationExceptions: true);
            // The DTO's values are mapped onto a handler built with the version, name and plug-in.
            // It is validated before being attached and inserted; saving is left to the caller.
            var handler = Mapping<BuildEventHandlerDTO, BuildEventHandler>.Map(dto, new BuildEventHandler(configVersion, dto.Name, plugIn));
            Validate(handler);
            configVersion.BuildEventHandlers.Add(handler);
            Database.Insert(handler);
            return handler;
        }

        public BuildEventHandler UpdateBuildEventHandler(BuildEventHandler buildEventHandler)
        {
            // Only validates; the caller saves the handler.
            Validate(buildEventHandler);
            return buildEventHandler;
        }

        /// <summary>
        /// The handler is archived in the configuration's new version; older versions keep it for
        /// their builds.
        /// </summary>
        public void DeleteBuildEventHandler(BuildEventHandler buildEventHandler)
        {
            // Archives the handler it is given and saves.
            buildEventHandler.Archived = true;
            Database.SaveChanges();
        }

        /// <summary>
        /// The handler of the version that was copied from the given one (or is it).
        /// </summary>
        public BuildEventHandler GetBuildEventHandlerByCloneId(Guid buildEventHandlerCloneId, Guid configVersionId) =>
            Database.Query<BuildEventHandler>().FirstOrDefault(h => h.ConfigurationVersion.Id == configVersionId && !h.Archived
                                                                     && (h.CloneId == buildEventHandlerCloneId || h.Id == buildEventHandlerCloneId));

        /// <summary>
        /// Lists the build event handlers whose stage properties name a stage the latest version
        /// no longer has.
        /// </summary>
        public string CheckBuildEventHandlerStageDefinitions(Configuration configuration, bool fix = false)
        {
            // A stage may be named by its id or by its edit id, so both are accepted.
            var stageIds = configuration.Latest.Stages.SelectMany(s => new[] { s.Id, s.StageEditId }).ToList();
            var manager = new PlugInManager<BuildEventHandlerPlugIn>();
            var problems = new List<string>();
            foreach (var handler in configuration.Latest.BuildEventHandlers.Where(h => !h.Archived && h.PlugIn != null))
            {
                // Only the properties whose value options come from the stage options getter are
                // checked.
                var stageProperties = manager.GetPlugInDescriptionFromInstance(handler.PlugIn).Properties
                    .Where(p => p.ValueOptionsGetterTypeName == "StagePropertyValueOptionsGetterType").Select(p => p.PropertyName).ToList();
                var values = manager.GetPlugInPropertiesFromInstance(handler.PlugIn, stageProperties);
                // A value points to a missing stage only when it parses as a non-empty Guid that
                // no stage has. Values that are not Guids are ignored.
                if (values.Values.Any(v => Guid.TryParse(v, out var id) && id != Guid.Empty && !stageIds.Contains(id)))
                    problems.Add($"Build event handler '{handler.Name}' refers to a stage that no longer exists.");
            }
            // Returns an empty string when no problem is found, or else the messages joined by
            // spaces.
            return string.Join(" ", problems);
        }

        public void UpdateBuildEventHandlerDescriptions(BuildEventHandler buildEventHandler) => throw new NotSupportedException();

        #endregion

        #region Variable prompts and report definitions

        /// <summary>
        /// A variable with a prompt type is prompted for when a build is queued; without one, its
        /// prompt is removed and null returned.
        /// </summary>
        public VariablePrompt AddOrUpdateVariablePrompt(Configuration configuration, Variable variable, string[] optionListValues, string[] optionListLabels,
            PlugInPropertyType? promptType, int promptDisplayOrder, bool required, bool expandExpressionInOptions, bool readOnly, bool readOnlyOnPromotion,
            List<VariablePromptValidationExpressionDTO> validationExpressions)
        {
            // Matched first by variable id, skipping empty ids, then by reference, so a variable
            // not saved yet still finds its prompt.
            var prompt = configuration.VariablePrompts.FirstOrDefault(p => p.Variable.Id == variable.Id && p.Variable.Id != Guid.Empty)
                         ?? configuration.VariablePrompts.FirstOrDefault(p => p.Variable == variable);
            if (promptType == null)
            {
                if (prompt != null)
                    configuration.VariablePrompts.Remove(prompt);
                return null;
            }
            if (prompt == null)
            {
                prompt = new VariablePrompt { Variable = variable };
                configuration.VariablePrompts.Add(prompt);
            }
            prompt.PromptType = promptType.Value;
            prompt.OptionListValues = optionListValues;
            prompt.OptionListLabels = optionListLabels;
            prompt.DisplayOrder = promptDisplayOrder;
            prompt.Required = required;
            prompt.ExpandExpressionsInOptions = expandExpressionInOptions;
            prompt.ReadOnly = readOnly;
            prompt.ReadOnlyOnPromotion = readOnlyOnPromotion;
            // Validation expressions are replaced rather than merged. The prompt is validated but
            // not saved.
            prompt.ValidationExpressions.Clear();
            foreach (var expression in validationExpressions ?? new List<VariablePromptValidationExpressionDTO>())
            {
                prompt.ValidationExpressions.Add(new VariablePromptValidationExpression
                    { VariablePrompt = prompt, Message = expression.Message, Expression = expression.Expression, Operator = expression.Operator });
            }
            Validate(prompt);
            return prompt;
        }

        public void DeleteVariablePrompt(Configuration configuration, Guid variableId)
        {
            // Removes every prompt for that variable id; nothing is saved here.
            foreach (var prompt in configuration.VariablePrompts.Where(p => p.Variable.Id == variableId).ToList())
                configuration.VariablePrompts.Remove(prompt);
        }

        public IEnumerable<BuildReportDefinition> GetReportDefinitions(Guid configurationId) => throw new NotSupportedException();

        public BuildReportDefinition GetReportDefinition(Guid reportId) =>
            Database.Get<BuildReportDefinition>(reportId) ?? throw new ResourceNotFoundException("report definition", "id", reportId);

        public BuildReportDefinition GetReportDefinitionByName(Guid configurationId, string reportName) =>
            Database.Query<BuildReportDefinition>().FirstOrDefault(r => r.Configuration.Id == configurationId && r.Name == reportName && !r.Archived);

        public BuildReportDefinition CreateBuildReportDefinition(Configuration configuration, string name, string description, string index, bool enabled,
            int runOrder, string includeFiles)
        {
            var report = new BuildReportDefinition(configuration, name, description, index, enabled, false, runOrder, includeFiles);
            // Validated before being attached and inserted, then saved; no change message is
            // published.
            Validate(report);
            configuration.BuildReportDefinitions.Add(report);
            Database.Insert(report);
            Database.SaveChanges();
            return report;
        }

        public BuildReportDefinition UpdateBuildReportDefinition(BuildReportDefinition report)
        {
            Validate(report);
            Database.SaveChanges();
            return report;
        }

        public void DeleteBuildReportDefinition(BuildReportDefinition report)
        {
            // Requires Edit on the definition's configuration; the definition is archived, not
            // removed.
            _authorizationManager.EnsureHasAllPermissions(report.Configuration, Edit);
            report.Archived = true;
            Database.SaveChanges();
        }

        #endregion

        #region Members nothing in the build calls

        public void UpdateStageDefinitionRequirements() => throw new NotSupportedException();

        public void ArchiveAnyOrphanedProjectChildEntities() => throw new NotSupportedException();

        public void ArchiveProjectsChildEntities(Guid guid) => throw new NotSupportedException();

        public List<ISecurable> GetConfigurationSecurables(ISecurable securable) => throw new NotSupportedException();

        public void AddMissingNameSortCodes() => throw new NotSupportedException();

        public void FixBuildEventHandlerStageDefinitionIds() => throw new NotSupportedException();

        public void AddStageIsSuccessfulConditionToAllStages() => throw new NotSupportedException();

        public int UpdateLastExecutedForPolicyList(List<Guid> policyIds, DateTime lastExecuted) => throw new NotSupportedException();

        public void FixIncorrectConfigurationVariableNamespaceParents() => throw new NotSupportedException();

        public void FixIncorrectProjectVariableNamespaceParents() => throw new NotSupportedException();

        #endregion
    }
}
