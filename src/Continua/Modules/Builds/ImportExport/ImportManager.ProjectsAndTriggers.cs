/*
 * Imports a project's definition and its triggers into the application. GetOrCreateProject
 * resolves the target project from the chosen import option and inserts a new one when needed. The
 * validation helpers either throw an ImportException or record a warning, depending on
 * _actionOnValidationError. ImportTriggers matches each imported trigger to a non-archived trigger
 * of the configuration by name, then creates or overwrites its plugin, sets its fields and
 * validates it, and only then persists it, its variables and its conditions. Progress and problems
 * are reported as status messages keyed by _userId. State shared across calls includes
 * _plugInDescriptionCache, _repositoryImportNameMap, _itemsImported and _validationErrorsOccurred.
 */
using Continua.Core;
using EntityValidation = Continua.Core.EntityValidation;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Extensions;
using Continua.DTO;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.ImportExport.Export;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Projects;
using Continua.Shared.Application;
using Continua.Shared.Collections;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.StateMachine;
using Continua.Variables;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using YamlDotNet.Serialization;
using Continua.Shared.Variables;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization.TypeInspectors;
using System.Linq;
using Continua.API.PlugIns;
using System.ComponentModel.DataAnnotations;
using Dapper;
using NHibernate.SqlCommand;
using Continua.Shared.Descriptors;
using NHibernate.Context;
using Continua.API.Notifications;
using Continua.Membership;
using Continua.Shared.Data;
using System.Security.Cryptography;
using Continua.Shared;
using Continua.Stepping;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        /// <summary>
        /// Returns true only when a brand-new project was inserted. In both existing-project
        /// branches it returns false with project set to the found project. A missing project or a
        /// name/slug clash ends in an ImportException instead.
        /// </summary>
        bool GetOrCreateProject(ImportProjectDetailsDTO projectDetails, out Project project)
        {
            bool createdNewProject = false;
            // The import option alone decides how the target is located: by id, by slug, or (for
            // any other value) by creating it.
            switch (projectDetails.ProjectImportSelection)
            {
                // The id comes from the import details, so a project deleted since the import was
                // prepared is reported here rather than failing later on a null project.
                case ProjectImportOption.ImportToExisting:
                    //See if Project still exists
                    if (!_projectManager.TryGetProjectById(projectDetails.MatchingProjectId, out project))
                        throw new ImportException($"Existing project with id {projectDetails.MatchingProjectId} no longer exists.");
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Importing into existing project: '{project.Name}'");
                    // The edit permission is checked against the located project, so it can only
                    // run after the lookup succeeds.
                    _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                    break;
                // The same as importing into an existing project, except that the target is found
                // by slug instead of id.
                case ProjectImportOption.ImportToAnotherProject:
                    //See if Project still exists
                    if (!_projectManager.TryGetProjectBySlug(projectDetails.ExistingProjectSlug, out project))
                        throw new ImportException($"Existing project with slug {projectDetails.ExistingProjectSlug} no longer exists.");
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Importing into existing project: '{project.Name}'");
                    _authorizationManager.EnsureHasAllPermissions(project, "Projects.Edit");
                    break;
                // Any other selection creates a new project, and both its slug and its name must
                // be unused.
                default:
                    // Check if we have permission to import a new project
                    var appNamespace = _variableNamespaceManager.GetApplicationNamespace();
                    //See if Project still exists
                    if (_projectManager.TryGetProjectBySlug(projectDetails.NewProjectSlug, out _))
                        throw new ImportException($"There is an existing project with slug {projectDetails.NewProjectSlug}.");
                    if (_projectManager.TryGetProjectByName(projectDetails.NewProjectName, out _))
                        throw new ImportException($"There is an existing project with name {projectDetails.NewProjectName}.");

                    // The create permission is checked only after both uniqueness checks pass, so
                    // a clash is reported before a permission problem.
                    _authorizationManager.EnsureHasAllPermissions("Projects.Create");

                    project = new Project(projectDetails.NewProjectName, appNamespace);
                    project.Slug = projectDetails.NewProjectSlug;

                    // This uses the always-throwing variant, so an invalid new project stops the
                    // import even when warnings are allowed, and nothing is inserted.
                    ValidateOrThrow(project, $"Cannot import new project '{project.Name}' as it has invalid fields");

                    // The project is inserted immediately so later import steps have a persisted
                    // project to attach to.
                    _session.Database.Insert(project);
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Importing a new project: '{projectDetails.NewProjectName}'");
                    createdNewProject = true;
                    break;
            }

            return createdNewProject;
        }

        /// <summary>
        /// Returns true when PluginValidation accepts the plugin. If Validate returns false without
        /// throwing, the message stays generic. A ValidationException's message is folded into the
        /// reported text. Under Abort it throws; otherwise it flags that errors occurred, warns and
        /// returns false.
        /// </summary>
        bool ValidatePlugInOrThrowOrWarn<T>(T plugIn, string message) where T : class, IPlugIn
        {
            string validationMsg = "Plugin validation issue";
            try
            {
                if (PluginValidation<T>.Validate(plugIn))
                    return true;
            }
            catch (Continua.Shared.Exceptions.ValidationException ex)
            {
                validationMsg = "The following fields failed validation: " + ex.Message;
            }

            // Under Abort the first invalid plugin ends the whole import; in any other mode the
            // caller gets false and skips saving.
            if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                throw new ImportException($"{message}. '{validationMsg}'");
            else
            {
                _validationErrorsOccurred = true;
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, message + ". The following field failed validation: " + validationMsg);
                return false;
            }
        }
        /// <summary>
        /// Formats one result as the error message followed by its member names in parentheses. For
        /// example, "Name is required" for member Name gives "Name is required (Name)". A null
        /// result gives an empty string.
        /// </summary>
        string GetValidationMessage(ValidationResult result)
        {
            if (result == null)
                return string.Empty;
            return $"{result!.ErrorMessage} ({result.MemberNames.ToCommaDelimitedEnglishSentance(showAndWhenTwoItems: false, useSerialComma: false)})";
        }

        /// <summary>
        /// Runs entity validation and returns true when it passes. On failure it always sets
        /// _validationErrorsOccurred, then either throws under Abort or warns and returns false.
        /// </summary>
        bool ValidateOrThrowOrWarn<T>(T instance, string message)
        {
            if (!EntityValidation.Validation.Validate(instance, out var results))
            {
                _validationErrorsOccurred = true;
                // One result gives "One field failed validation. X (A)". Two results give "2
                // fields failed validation. X (A); Y (B)", with the results joined by "; ".
                string validationMsg = results.Count == 1
                    ? "One field failed validation. " + GetValidationMessage(results.First())
                    : $"{results.Count} fields failed validation. {string.Join("; ", results.Select(x => GetValidationMessage(x)))}";

                if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                    throw new ImportException($"{message}: '{validationMsg}'");
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, message + ": " + validationMsg);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same message building as ValidateOrThrowOrWarn, but it ignores _actionOnValidationError
        /// and always throws on failure.
        /// </summary>
        void ValidateOrThrow<T>(T instance, string message)
        {
            if (!EntityValidation.Validation.Validate(instance, out var results))
            {
                _validationErrorsOccurred = true;
                string validationMsg = results.Count == 1
                    ? "One field failed validation. " + GetValidationMessage(results.First())
                    : $"{results.Count} fields failed validation. {string.Join("; ", results.Select(x => GetValidationMessage(x)))}";

                throw new ImportException($"{message}: '{validationMsg}'");
            }
        }

        /// <summary>
        /// Imports triggers for one configuration. Repository and configuration link keys inside
        /// plugin properties are remapped from importedProjectSlug to the configuration's project
        /// slug using the two lookup dictionaries. Each trigger is handled independently: a problem
        /// with one skips it (or aborts) without undoing earlier triggers.
        /// </summary>
        void ImportTriggers(IList<ImportedTrigger> importedTriggers, Configuration configuration, Dictionary<string, Guid> existingRepositoriesByName, Dictionary<string, Guid> existingConfigurationsByKey, string importedProjectSlug)
        {
            // With nothing to import it returns before any status message, including the final
            // "Finished" one.
            if (importedTriggers == null || !importedTriggers.Any()) return;
            // Archived repositories and triggers are excluded, so an imported trigger is never
            // matched against or mapped onto an archived entity.
            var repoList = configuration.Repositories.Where(r => !r.Archived).ToList();
            // The lookup dictionaries start as null and are built from the filtered lists on first
            // use, then reused for every later trigger in this call. ToDictionary throws if two
            // non-archived items share the key.
            Dictionary<Guid, Repository> idRepoDic = null;
            Dictionary<string, Repository> nameRepoDic = null;
            var triggerList = configuration.Triggers.Where(t => !t.Archived).ToList();
            Dictionary<string, Trigger> triggerNameDict = null;
            // One plugin manager serves every trigger in this call.
            var pluginManager = new PlugInManager<TriggerPlugIn>();
            foreach (var importedTrigger in importedTriggers)
            {
                // A missing plugin or plugin name is passed to ThrowOrWarn. When that returns,
                // continue skips this trigger entirely.
                if (importedTrigger.PlugIn == null) //This can occur if the imported file is malformed
                {
                    ThrowOrWarn($"Cannot import trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' as the plugin is missing", "trigger");
                    continue;
                }
                var pluginName = importedTrigger.PlugIn.Name;
                if (string.IsNullOrWhiteSpace(pluginName))
                {
                    ThrowOrWarn($"Cannot import trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' as the plugin name is missing", "trigger");
                    continue;
                }
                // Maps each resolved repository id to its branch path. Branches whose repository
                // cannot be resolved are left out.
                var branchedRepos = new Dictionary<Guid, string>();

                if (importedTrigger.RepositoryBranches != null)
                {
                    foreach (var repoBranch in importedTrigger.RepositoryBranches)
                    {
                        var branchPath = repoBranch.BranchPath;
                        Repository repo = null;

                        //First, check if there are any repos that were imported. Import names with be mapped to repo ids
                        if (!string.IsNullOrWhiteSpace(repoBranch.RepositoryName) && _repositoryImportNameMap.ContainsKey(repoBranch.RepositoryName))
                        {
                            //Map triggers to the imported repositories
                            var importedRepoId = _repositoryImportNameMap[repoBranch.RepositoryName];
                            idRepoDic = idRepoDic ?? repoList.ToDictionary(r => r.Id, r => r);
                            // If the mapped id is not among the non-archived repositories, repo
                            // stays null and the name lookup below is tried.
                            idRepoDic.TryGetValue(importedRepoId, out repo);
                            //if the importedRepoId is no longer valid, it could be a new repo. Fall through
                        }
                        // The name fallback runs only when the import-map lookup found nothing or
                        // was not applicable.
                        if (repo == null)
                        {
                            //Only map to names if the repo wasn't found in the import mapping
                            nameRepoDic = nameRepoDic ?? repoList!.ToDictionary(r => r.Name, r => r);
                            nameRepoDic.TryGetValue(repoBranch.RepositoryName, out repo);
                        }

                        if (repo == null)
                        {
                            ThrowOrWarn($"Cannot import repository branch for repository '{repoBranch.RepositoryName}' for trigger '{importedTrigger.Name}' configuration '{configuration.Name}' as the repository does not exist", "repository branch");
                            continue;
                        }

                        Guid repoId = repo.Id;
                        // A repository listed twice keeps the later branch path. For example,
                        // "main" then "dev" for the same repository leaves "dev", with a warning.
                        if (branchedRepos.ContainsKey(repoId))
                        {
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"Imported trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' has more than one branch path for the same repository. Using latest.");
                        }
                        branchedRepos[repoId] = branchPath;
                    }
                }

                // Link keys are rewritten on the raw properties first, and the result is then
                // decrypted for use in building or overwriting the plugin.
                var properties = importedTrigger.PlugIn.Properties;

                string projectSlug = configuration.Project?.Slug;
                MatchAndUpdateLinkKeyProperties(properties, $"trigger '{importedTrigger.Name}' for configuration '{configuration.Name}'", importedProjectSlug, projectSlug, existingConfigurationsByKey, existingRepositoriesByName);

                var decryptedProperties = DecryptPlugInPropertyValues(properties, $"trigger '{importedTrigger.Name}' for configuration '{configuration.Name}'");

                // Existing triggers are matched by exact name among the non-archived triggers
                // captured at the start.
                triggerNameDict = triggerNameDict ?? triggerList!.ToDictionary(t => t.Name, t => t);
                triggerNameDict.TryGetValue(importedTrigger.Name, out var trigger);
                bool isNew = false;
                PlugInDescription? pluginDescription = null;
                // The cache key combines the plugin type and plugin name, e.g.
                // "TriggerPlugIn::Foo". Each plugin description is therefore built once per name
                // and shared across triggers and calls.
                string pluginDescriptionCacheKey = $"{nameof(TriggerPlugIn)}::{pluginName}";

                if (trigger == null)
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Adding new trigger '{importedTrigger.Name}'");

                    // None found so lets build from scratch
                    TriggerPlugIn plugIn = null;
                    string failureMessage = $"Cannot import trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' as it has an invalid plugin";
                    try
                    {
                        if (!_plugInDescriptionCache.ContainsKey(pluginDescriptionCacheKey))
                            _plugInDescriptionCache[pluginDescriptionCacheKey] = pluginManager.CreatePlugInDescription(pluginName, false);
                        pluginDescription = _plugInDescriptionCache[pluginDescriptionCacheKey];
                        // Any exception from building the description or instance is caught and
                        // appended to the failure message. plugIn then stays null and the trigger
                        // is skipped through ThrowOrWarn.
                        plugIn = pluginManager.CreateDefaultInstance(pluginName, decryptedProperties, default(MultiSelectArrayFormat), true, false, pluginDescription);
                    }
                    catch (Exception ex)
                    {
                        failureMessage = failureMessage + ": " + ex.Message;
                    }

                    if (plugIn == null)
                    {
                        ThrowOrWarn(failureMessage, "trigger");
                        continue;
                    }

                    // The new trigger is only constructed here; it is inserted later and only if
                    // validation passes.
                    trigger = new Trigger(configuration, importedTrigger.Name, plugIn);
                    isNew = true;
                }
                else
                {
                    // Found a match based on name so update
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Overwriting existing trigger '{importedTrigger.Name}' for configuration '{configuration.Name}'");

                    try
                    {
                        TriggerPlugIn triggerPlugIn = trigger.PlugIn;

                        // If the existing plugin's description is unavailable or names a different
                        // plugin, a fresh instance replaces it. Otherwise the imported properties
                        // overwrite the current instance in place.
                        PlugInDescription tpDescription = pluginManager.GetPlugInDescriptionFromInstance(triggerPlugIn);
                        if (tpDescription == null || pluginName != tpDescription.Name)
                        {
                            //Recreate the plugin if it has changed
                            if (!_plugInDescriptionCache.ContainsKey(pluginDescriptionCacheKey))
                                _plugInDescriptionCache[pluginDescriptionCacheKey] = pluginManager.CreatePlugInDescription(pluginName, false);
                            pluginDescription = _plugInDescriptionCache[pluginDescriptionCacheKey];
                            triggerPlugIn = pluginManager.CreateDefaultInstance(pluginName, decryptedProperties, default(MultiSelectArrayFormat), true, true, pluginDescription);
                            trigger.PlugIn = triggerPlugIn;
                        }
                        else
                            pluginManager.OverwriteInstanceProperties(triggerPlugIn, decryptedProperties, default(MultiSelectArrayFormat), true, tpDescription);
                    }
                    catch (Exception ex)
                    {
                        string failureMessage = $"Cannot import trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' as it has an invalid plugin: {ex.Message}";
                        ThrowOrWarn(failureMessage, "trigger");
                        continue;
                    }
                }

                // Repository branches are replaced wholesale, so a trigger whose branches all
                // failed to resolve ends up with none.
                trigger.RepoBranches.Clear();
                foreach (var repoBranch in branchedRepos)
                {
                    trigger.RepoBranches[repoBranch.Key] = repoBranch.Value;
                }

                // The description is regenerated from the plugin as it stands now, against the
                // configuration's latest version id.
                trigger.Description = _configurationManager.GetPluginDescription(trigger.PlugIn, configuration.Latest.Id);

                trigger.Enabled = importedTrigger.Enabled;

                // Enum.TryParse here is case-sensitive and also accepts numeric strings.
                // Unparseable text falls back to Normal with a warning instead of failing the
                // trigger.
                if (Enum.TryParse<BuildPriority>(importedTrigger.Priority, out var parsedPriority))
                {
                    trigger.Priority = parsedPriority;
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"Priority '{importedTrigger.Priority}' for trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' is invalid. Setting priority to 'Normal'");
                    trigger.Priority = BuildPriority.Normal;
                }

                trigger.ForceRepositoryCheck = importedTrigger.ForceRepositoryCheck;

                // The same fallback pattern as priority, with Default used when the text does not
                // parse.
                if (Enum.TryParse<TrueFalseDefault>(importedTrigger.AccumulateChangesets, out var accumChange))
                {
                    trigger.AccumulateChangesets = accumChange;
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"AccumulateChangesets '{importedTrigger.AccumulateChangesets}' for trigger '{importedTrigger.Name}' for configuration '{configuration.Name}' is invalid. Setting AccumulateChangesets to 'Default'");
                    trigger.AccumulateChangesets = TrueFalseDefault.Default;
                }
                trigger.OverrideRepositoryBranchMappings = importedTrigger.OverrideRepositoryBranchMappings;

                // The triggered flag is reset when there is no plugin or when the plugin asks for
                // a reset on change.
                if (trigger.PlugIn == null || trigger.PlugIn.ShouldResetLastTriggered)
                    trigger.TriggeredSinceModification = false;

                // The modification time is stamped in UTC for every imported trigger, whether it
                // is new or overwritten.
                trigger.LastModified = DateTime.UtcNow;

                // The && short-circuits, so the plugin is validated only when the trigger itself
                // passed, giving at most one warning per trigger. Either failure under Abort
                // throws.
                var saveAndSchedule = ValidateOrThrowOrWarn(trigger, $"Cannot import trigger '{trigger.Name}' for configuration '{configuration.Name}' as it has invalid fields");
                saveAndSchedule = saveAndSchedule && ValidatePlugInOrThrowOrWarn(trigger.PlugIn, $"Cannot import trigger '{trigger.Name}' for configuration '{configuration.Name}' as the plugin has invalid fields");

                if (saveAndSchedule)
                {
                    // Only new triggers are inserted and added to the configuration's collection;
                    // an existing trigger is already in it.
                    if (isNew)
                    {
                        _session.Database.Insert(trigger);
                        configuration.Triggers.Add(trigger);
                    }

                    // Examine list of variables and remove any that are not in import
                    foreach (var trigVar in trigger.TriggerVariables.ToList())
                    {
                        if (!importedTrigger.TriggerVariables.Any(v => v.Name == trigVar.Name))
                        {
                            trigger.TriggerVariables.Remove(trigVar);
                        }
                    }

                    // Keyed by name, so each imported variable either updates the matching
                    // existing one or creates a new one.
                    var trigVarLookup = trigger.TriggerVariables.ToDictionary(tv => tv.Name, tv => tv);

                    foreach (var pair in importedTrigger.TriggerVariables)
                    {
                        // New variables are inserted individually; existing ones have only their
                        // value changed.
                        if (!trigVarLookup.TryGetValue(pair.Name, out var varToPersist))
                        {
                            var newVariable = new TriggerVariable(pair.Name, pair.Value);
                            trigger.TriggerVariables.Add(newVariable);
                            _session.Database.Insert(newVariable);
                        }
                        else
                        {
                            varToPersist.Value = pair.Value;
                        }
                    }

                    // Clear any existing conditions
                    trigger.TriggerConditions.Clear();

                    foreach (var importedExpression in importedTrigger.TriggerConditions)
                    {
                        // An unparseable operator aborts the import under Abort. Otherwise only
                        // that condition is dropped with a warning and the rest are kept.
                        if (!Enum.TryParse<Continua.Common.Expressions.Operator>(importedExpression.Operator, out var expOperator))
                        {
                            string failureMessage = $"Cannot import condition for trigger '{trigger.Name}' for configuration '{configuration.Name}' as it has invalid fields";
                            string expressionOperatorMessage = $"Expression operator '{importedExpression.Operator}' is not valid";

                            if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                                throw new ImportException($"{failureMessage}: {expressionOperatorMessage}");
                            else
                                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"{failureMessage}: {expressionOperatorMessage}");

                            continue;
                        }

                        var exp = new Continua.Shared.Expressions.Expression(importedExpression.Left, expOperator, importedExpression.Right);

                        trigger.TriggerConditions.Add(exp);
                    }

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Imported trigger '{importedTrigger.Name}' for configuration '{configuration.Name}'");
                    // _itemsImported becomes true only when at least one trigger passed validation
                    // and was saved.
                    _itemsImported = true;
                }
            }
            // Reported after the loop even when every trigger was skipped, as long as the import
            // list was non-empty.
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Finished importing triggers for configuration '{configuration.Name}'");
        }
    }
}
