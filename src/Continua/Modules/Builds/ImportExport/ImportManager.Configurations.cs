/*
 * Imports the selected configurations from a parsed import document into a target project, either
 * overwriting a matched existing configuration or creating a new one. ImportConfigurations makes a
 * first pass over the selections that copies settings, appends a new configuration version and
 * then passes stages, report definitions, conditions, variables, repositories, default branches
 * and event handlers to the other import methods in a fixed order. A second pass imports triggers
 * only after every selected configuration has been saved, so that triggers can find configurations
 * by a "projectSlug::name" key. Throughout, progress and warnings are posted to the session
 * manager for the current user, and the shared fields _itemsImported and
 * _configurationRenameNameMap record what changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Shared.Extensions;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using ISession = Continua.ISession;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Messaging;
using NHibernate.Linq;
using ScopeType = Continua.Modules.Builds.Common.ScopeType;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        #region Private Methods

        /// <summary>
        /// Returns one details entry for each configuration that was actually imported. A selection
        /// is skipped and adds nothing when it is missing from the document, when permission is
        /// lacking, or when creation fails. The out list collects repository details from all
        /// configurations, so a later configuration can reuse a repository that was imported for an
        /// earlier one.
        /// </summary>
        IList<ImportedConfigurationDetails> ImportConfigurations(ImportedDocument importedDocument,
            Project project,
            IList<ImportEntitySelectionDTO> configurationSelections,
            IEnumerable<ImportEntitySelectionDTO> configVariableSelections,
            IEnumerable<ImportEntitySelectionDTO> configRepositorySelections,
            IList<Repository> allRepositories,
            out IList<ImportedRepositoryDetails> importedRepositoryDetailsList,
            bool overwriteConfigurationPermissions)
        {
            var configurationImportDetailsList = new List<ImportedConfigurationDetails>();
            // Both lists are assigned before the early return, so callers always get non-null
            // results.
            importedRepositoryDetailsList = new List<ImportedRepositoryDetails>();
            // A document without a project has no configurations to import, so empty lists are
            // returned and no status message is posted.
            if (importedDocument.Project == null)
            {
                return configurationImportDetailsList;
            }

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing configurations");
            // Keyed by ImportId so that selections in both passes can be matched to document
            // entries. ToDictionary throws if two document configurations share an ImportId.
            var importedConfigurationDictionary = importedDocument.Project.Configurations.ToDictionary(c => c.ImportId, c => c);
            // Built lazily from allRepositories and keyed by name. It is rebuilt after each
            // ImportRepositories call, which receives allRepositories, and is otherwise built once
            // on first use below.
            Dictionary<string, Repository> allConfigurationRepositories = null;

            var originalConfigurations = new List<Configuration>();
            // Only a saved project, one with a non-empty Id, can have configurations to overwrite.
            // For a new project the list stays empty, so every selection takes the creation path.
            if (project != null && project.Id != Guid.Empty)
            {
                var projectConfigurations = _configurationManager.GetConfigurationsByProjectId(project.Id, false);
                originalConfigurations.AddRange(projectConfigurations);
            }

            // Tri-state cache where null means not yet asked. The Create permission check
            // therefore runs at most once per call, and only when a new configuration is actually
            // needed.
            bool? canCreateConfiguration = null;
            // Built only when the first overwrite selection with a MatchingId is reached.
            Dictionary<Guid, Configuration> originalConfigurationsLookup = null;
            // This is a deferred query, so each Count() call below enumerates the selections
            // again.
            var selectedConfigurationSelections = configurationSelections.Where(c => c.Selected);
            foreach (var configurationSelection in selectedConfigurationSelections)
            {
                ImportedConfiguration configurationToImport;
                // ThrowOrWarn reports the missing entry. If it returns rather than throws, the
                // selection is skipped.
                if (!importedConfigurationDictionary.TryGetValue(configurationSelection.ImportId, out configurationToImport))
                {
                    ThrowOrWarn(string.Format("Could not find configuration with id '{0}' in imported document. Original configuration name is '{1}'", configurationSelection.ImportId, configurationSelection.Name), "configuration");
                    continue;
                }

                // For example, Name "Nightly" with NewName "Nightly-Copy" gives the final name
                // "Nightly-Copy" and a message showing both names. A null NewName, or one equal to
                // Name, gives the single-name message.
                var configFinalName = configurationSelection.NewName ?? configurationSelection.Name;
                var configMessage = configurationSelection.NewName == null || configurationSelection.NewName == configurationSelection.Name ? "Importing configuration '" + configFinalName + "'" : "Importing configuration with imported name '" + configurationSelection.Name + "' and new name '" + configurationSelection.NewName + "'";
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, configMessage);
                var importedConfigurationDetails = new ImportedConfigurationDetails();
                importedConfigurationDetails.ImportId = configurationSelection.ImportId;

                Configuration existingConfiguration = null;

                // An overwrite happens only when the flag is true and MatchingId names a
                // configuration in this project. An unknown MatchingId leaves
                // existingConfiguration null, so the selection is created as new instead.
                if (configurationSelection.OverwriteExisting == true)
                {
                    if (configurationSelection.MatchingId.HasValue)
                    {
                        if (originalConfigurationsLookup == null)
                        {
                            originalConfigurationsLookup = originalConfigurations.ToDictionary(c => c.Id, c => c);
                        }

                        originalConfigurationsLookup.TryGetValue(configurationSelection.MatchingId.Value, out existingConfiguration);
                    }
                }

                ConfigurationVersion previousConfigurationVersion = null;
                if (existingConfiguration == null)
                {
                    if (canCreateConfiguration == null)
                    {
                        // Permission is checked against the project, because no configuration
                        // exists yet.
                        canCreateConfiguration = _authorizationManager.HasAllPermissions(project, new[] { "Configurations.Create" });
                    }

                    if (canCreateConfiguration == false)
                    {
                        ThrowOrWarn("Cannot import new configuration with name '" + configFinalName + "' as you do not have Create Configuration permission.", "configuration");
                        continue;
                    }
                    existingConfiguration = CreateNewConfiguration(project, configurationToImport, configFinalName);
                    // A null result means CreateNewConfiguration did not produce a configuration.
                    // Nothing is recorded for this selection and no version is created.
                    if (existingConfiguration == null)
                    {
                        continue;
                    }

                    importedConfigurationDetails.Created = true;
                }
                else
                {
                    // Edit permission is asked of each existing configuration, so it is not cached
                    // the way the Create check is.
                    if (!_authorizationManager.HasAllPermissions(existingConfiguration, new[] { "Configurations.Edit" }))
                    {
                        ThrowOrWarn("Cannot import configuration with original name '" + configurationSelection.Name + "' in imported document overwriting configuration with name '" + existingConfiguration.Name + "' as you do not have Edit Configuration permission.", "configuration");
                        continue;
                    }
                    UpdateExistingConfigurationDetails(configurationToImport, existingConfiguration, configFinalName, configurationSelection.OverwriteExistingName);
                    // Latest is read before the new version is appended below, so ImportStages
                    // receives the version being replaced. For a new configuration it stays null.
                    previousConfigurationVersion = existingConfiguration.Latest;
                }

                //Copy Settings To Configuration
                var enabledChange = existingConfiguration.Enabled;
                // Enabled is read before and after the settings copy. For example, true before and
                // false after yields an EnabledChanged value built from that pair.
                UpdateConfigurationSettings(configurationToImport, existingConfiguration);
                importedConfigurationDetails.EnabledChanged = EnabledChangeTypeFactory.From(enabledChange, existingConfiguration.Enabled);
                //If the configuration is disabled after import - add a warning about this
                if (!existingConfiguration.Enabled)
                {
                    // The warning reuses the same one-name or two-name wording as the start
                    // message.
                    var newConfigMessage = configurationSelection.NewName == null || configurationSelection.NewName == configurationSelection.Name
                        ? "Imported configuration '" + configFinalName + "' is disabled. You will need to enable it before you can run builds."
                        : "Imported configuration with name '" + configurationSelection.Name + "' and new name '" + configurationSelection.NewName + "' is disabled. You will need to enable it before you can run builds.";
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, newConfigMessage);
                }

                //Create Configuration Version
                ConfigurationVersion configurationVersion = new ConfigurationVersion( existingConfiguration,false);
                // Every import appends a fresh version, including overwrites. The version is
                // inserted before stages are imported, so stages and event handlers attach to a
                // persisted version.
                _session.Database.Insert(configurationVersion);
                existingConfiguration.AppendVersion(configurationVersion);

                //Import Stages
                ImportStages(configurationToImport.StageDefinitions,
                    configurationVersion,
                    previousConfigurationVersion);

                //Import Report Definitions
                ImportBuildReportDefinitions(configurationToImport.BuildReportDefinitions,
                    existingConfiguration);

                //Import Conditions
                ImportConfigurationConditions(configurationToImport.Conditions,
                    existingConfiguration);

                // Variable selections cover every configuration in the import. When more than one
                // configuration is selected, they are narrowed to those whose ParentName matches
                // this configuration's document name, ignoring case; the final name is not used.
                // With a single selection, all of them apply.
                if (configVariableSelections != null && configVariableSelections.Any())
                {
                    var filteredVariables = configVariableSelections;
                    if (selectedConfigurationSelections.Count() > 1)
                    {
                        filteredVariables = filteredVariables.Where(v => v.ParentName.ToLower() == configurationToImport.Name.ToLower());
                    }
                    ImportVariables(importedDocument,
                        existingConfiguration.VariableNamespace,
                        filteredVariables,
                        configurationToImport,
                        existingConfiguration);
                }

                // Repository selections are filtered the same way, by the document name compared
                // case-insensitively, and only when more than one configuration is selected.
                if (configRepositorySelections != null && configRepositorySelections.Any())
                {
                    var filteredRepositories = configRepositorySelections;
                    if (selectedConfigurationSelections.Count() > 1)
                    {
                        filteredRepositories = filteredRepositories.Where(r => r.ParentName.ToLower() == configurationToImport.Name.ToLower());
                    }
                    var configImportedRepositories = ImportRepositories(importedDocument,
                        filteredRepositories,
                        allRepositories,
                        project,
                        existingConfiguration);
                    // Accumulated across configurations, so the association loop below can find
                    // repositories imported under their old names in earlier iterations.
                    importedRepositoryDetailsList.AddRange(configImportedRepositories);

                    // Rebuilt after the import so that later name lookups work from the current
                    // allRepositories. Repository names must be unique, because ToDictionary
                    // throws on a duplicate key.
                    allConfigurationRepositories = allRepositories.ToDictionary(r => r.Name, r => r);
                }
                // Lookup order is: a repository imported in this call under its old document name,
                // then any repository in allRepositories by name, after mapping through
                // _repositoryRenameNameMap. For example, "Core" renamed to "Core2" is looked up as
                // "Core2". A repository that is not found is silently left unassociated.
                foreach (var selectedRepositoryName in configurationToImport.AssociatedRepositoryNames)
                {
                    var matchingRepository = importedRepositoryDetailsList.FirstOrDefault(r => r.OldName == selectedRepositoryName)?.Repository;
                    if (matchingRepository == null)
                    {
                        if (allConfigurationRepositories == null)
                        {
                            allConfigurationRepositories = allRepositories.ToDictionary(r => r.Name, r => r);
                        }

                        var selectedRepositoryFinalName = selectedRepositoryName;
                        if (_repositoryRenameNameMap != null
                            && _repositoryRenameNameMap.ContainsKey(selectedRepositoryName))
                        {
                            selectedRepositoryFinalName = _repositoryRenameNameMap[selectedRepositoryName];
                        }
                        allConfigurationRepositories.TryGetValue(selectedRepositoryFinalName, out matchingRepository);
                    }
                    // The Id check keeps a repository from being attached twice when it is already
                    // on the configuration.
                    if (matchingRepository != null && !existingConfiguration.Repositories.Any(r => r.Id == matchingRepository.Id))
                    {
                        existingConfiguration.Repositories.Add(matchingRepository);
                    }
                }

                // Must run after repository association, because default branches are matched only
                // against repositories already on the configuration.
                ImportConfigurationDefaultRepositoryBranches(configurationToImport.DefaultRepositoryBranches, existingConfiguration);

                // Both maps are taken after every repository and stage change, so event handlers
                // can resolve references by name. Names must be unique within each collection.
                var configurationRepositoryNameAndIdMap = existingConfiguration.Repositories
                    .ToDictionary(r => r.Name, r => r.Id);
                var configurationStageNameAndIdMap = configurationVersion.Stages
                    .ToDictionary(s => s.Name, s => s.Id);

                ImportBuildEventHandlers(
                    configurationToImport.BuildEventHandlers,
                    configurationVersion,
                    configurationRepositoryNameAndIdMap,
                    configurationStageNameAndIdMap);

                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Imported configuration '" + configFinalName + "'");
                // Marks that at least one item was imported in this run.
                _itemsImported = true;
                importedConfigurationDetails.Configuration = existingConfiguration;

                if (overwriteConfigurationPermissions)
                {
                    // Security entries are carried over only when overwriting permissions is
                    // requested. Otherwise they are left unset on the details.
                    importedConfigurationDetails.SecurityEntries = configurationToImport.SecurityEntries;
                }
                configurationImportDetailsList.Add(importedConfigurationDetails);
                // Records "docSlug::oldName" mapped to "projectSlug::newName", for example
                // "web::Nightly" to "web2::Nightly-Copy". Later steps that resolve configurations
                // by this key can then follow the rename.
                if (configFinalName != configurationToImport.Name)
                {
                    _configurationRenameNameMap[importedDocument.Project.Slug + "::" + configurationToImport.Name] = project.Slug + "::" + configFinalName;
                }
            }

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing configuration triggers");
            // Built after the first pass so it includes configurations just created, drawn from
            // all projects rather than only this one. A configuration without a project gets the
            // key "::name". ToDictionary throws if two configurations produce the same key.
            var existingConfigurationNameAndIdMap = _configurationManager.GetConfigurations(false, false).ToList()
                .ToDictionary(c => c.Project?.Slug + "::" + c.Name, c => c.Id);
            foreach (var importedConfigurationDetails in configurationImportDetailsList)
            {
                ImportedConfiguration configurationToImport;
                // Each details entry was created only after a successful lookup with the same
                // ImportId, so this finds its document entry.
                if (importedConfigurationDictionary.TryGetValue(importedConfigurationDetails.ImportId, out configurationToImport))
                {
                    var importedConfiguration = importedConfigurationDetails.Configuration;
                    // Re-read from the saved configuration, so trigger repository references
                    // resolve against the associations made in the first pass.
                    var configurationRepositoryNameAndIdMap = importedConfiguration.Repositories
                        .ToDictionary(r => r.Name, r => r.Id);
                    var projectSlug = importedDocument.Project?.Slug;
                    // The document's project slug is passed, not the target project's.
                    ImportTriggers(configurationToImport.Triggers, importedConfiguration,
                        configurationRepositoryNameAndIdMap, existingConfigurationNameAndIdMap, projectSlug);
                }
            }
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing configurations");
            return configurationImportDetailsList;
        }

        /// <summary>
        /// Description and VersionFormat are always replaced. The name changes only when
        /// overwriteExistingName is set; otherwise the existing name is kept, even though both
        /// messages show newName.
        /// </summary>
        private void UpdateExistingConfigurationDetails(ImportedConfiguration configurationToImport, Configuration existingConfiguration, string newName, bool overwriteExistingName)
        {
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Overwriting existing configuration '" + existingConfiguration.Name + "' with imported configuration '" + newName + "'");
            if (overwriteExistingName)
            {
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Overwriting name of existing configuration '" + existingConfiguration.Name + "' with imported configuration name '" + newName + "'");
                existingConfiguration.Name = newName;
            }

            existingConfiguration.Description = configurationToImport.Description;
            existingConfiguration.VersionFormat = configurationToImport.VersionFormat;
        }

        /// <summary>
        /// Copies build numbering and button settings without conditions. NextBuildNumber is
        /// overwritten, so the imported value replaces the existing counter.
        /// </summary>
        private void UpdateConfigurationSettings(ImportedConfiguration configurationToImport, Configuration existingConfiguration)
        {
            existingConfiguration.NextBuildNumber = configurationToImport.NextBuildNumber;
            existingConfiguration.Enabled = configurationToImport.Enabled;
            existingConfiguration.EnableQueueBuildButton = configurationToImport.EnableQueueBuildButton;
            existingConfiguration.EnableQuickStartBuildButton = configurationToImport.EnableQuickStartBuildButton;
            existingConfiguration.EnableRequeueBuildButton = configurationToImport.EnableRequeueBuildButton;
            existingConfiguration.DecrementBuildNumberOnDiscard = configurationToImport.DecrementBuildNumberOnDiscard;
            existingConfiguration.DailyBuildNumberResetNumber = configurationToImport.DailyBuildNumberResetNumber;

            var changesetAssociationOption = BuildChangesetAssociationOptions.Latest;
            // Enum.TryParse is case-sensitive here and sets the out value to its default on
            // failure, so Latest is assigned again explicitly below. For example, "Newest" fails,
            // logs a warning and results in Latest; a null value also fails.
            var isDefaultChangesetOptionParsable = Enum.TryParse(configurationToImport.DefaultChangesetAssociation, out changesetAssociationOption);
            if (!isDefaultChangesetOptionParsable)
            {
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning,
                    "Default changeset association '" + configurationToImport.DefaultChangesetAssociation + "' for configuration " + configurationToImport.Name +
                    " is invalid. Setting default changeset association to 'Latest'");
                changesetAssociationOption = BuildChangesetAssociationOptions.Latest;
            }
            existingConfiguration.DefaultChangesetAssociation = changesetAssociationOption;

            existingConfiguration.DefaultForceRepositoryCheck = configurationToImport.DefaultForceRepositoryCheck;
            existingConfiguration.DefaultAccumulateChanges = configurationToImport.DefaultAccumulateChanges;
        }

        /// <summary>
        /// Searches the document by ImportId from widest to narrowest scope and returns the first
        /// match, or null. The document-level list is always searched. The project list is searched
        /// when minimumScope is at least Project, and the per-configuration lists only at
        /// Configuration. The result therefore depends on ScopeType ordering, and None or values
        /// above Configuration return null immediately.
        /// </summary>
        private ImportedRepository GetMatchingImportedRepository(ImportedDocument importedDocument, ScopeType minimumScope, Guid ImportedRepositoryId)
        {
            if (minimumScope == ScopeType.None || minimumScope > ScopeType.Configuration)
            {
                // Does not support those Scopes
                return null;
            }

            foreach (var documentRepository in importedDocument.Repositories)
            {
                if (documentRepository.ImportId == ImportedRepositoryId)
                {
                    return documentRepository;
                }
            }

            if (minimumScope >= ScopeType.Project)
            {
                foreach (var documentRepository in importedDocument.Project.Repositories)
                {
                    if (documentRepository.ImportId == ImportedRepositoryId)
                    {
                        return documentRepository;
                    }
                }
            }

            if (minimumScope == ScopeType.Configuration)
            {
                foreach (var documentConfiguration in importedDocument.Project.Configurations)
                {
                    foreach (var repository in documentConfiguration.Repositories)
                    {
                        if (repository.ImportId == ImportedRepositoryId)
                        {
                            return repository;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each imported entry is resolved to a repository on the configuration. It then either
        /// updates that repository's existing default branch in place or creates and inserts a new
        /// one. Entries with all three fields blank are skipped silently, and other rejected
        /// entries are reported through ThrowOrWarn.
        /// </summary>
        private void ImportConfigurationDefaultRepositoryBranches(IList<ImportedDefaultRepositoryBranch> importedDefaultRepositoryBranches, Configuration configuration)
        {
            if (importedDefaultRepositoryBranches == null || !importedDefaultRepositoryBranches.Any())
            {
                return;
            }
            // The repository list is copied once, and the Id and name lookups below are built
            // lazily from it.
            var repositories = configuration.Repositories.ToList();
            Dictionary<Guid, Repository> repositoriesById = null;
            Dictionary<string, Repository> repositoriesByName = null;
            // Existing defaults are keyed by RepositoryId, with one per repository, to decide
            // between update and insert.
            var currentDefaultBranchesByRepository = configuration.DefaultRepositoryBranches
                .ToList().ToDictionary(r => r.RepositoryId, r => r);
            foreach (var importedConfigurationDefaultBranch in importedDefaultRepositoryBranches)
            {
                if (string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.RepositoryName)
                    && string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.DefaultBranch)
                    && string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.DefaultBranchExpression))
                {
                    continue;
                }
                var defaultBranchDescription = string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.DefaultBranchExpression)
                    ? importedConfigurationDefaultBranch.DefaultBranch
                    : importedConfigurationDefaultBranch.DefaultBranchExpression;

                if (string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.RepositoryName))
                {
                    ThrowOrWarn("Cannot import default repository branch '" + defaultBranchDescription + "' for configuration '" + configuration.Name + "' as the repository as it has empty repository name", "repository branch");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.RepositoryName)
                    || string.IsNullOrWhiteSpace(defaultBranchDescription))
                {
                    ThrowOrWarn("Cannot import default repository branch for repository '" + importedConfigurationDefaultBranch.RepositoryName + "' for configuration '" 
                                          + configuration.Name + "' as the repository as it has empty default branch path", "repository branch");
                    continue;
                }
                Repository matchingRepository = null;
                // Prefers the Id recorded in _repositoryImportNameMap for this name. If that Id is
                // not on this configuration, it falls back to matching the configuration's
                // repositories by name.
                if (_repositoryImportNameMap.ContainsKey(importedConfigurationDefaultBranch.RepositoryName))
                {
                    var matchingRepositoryId = _repositoryImportNameMap[importedConfigurationDefaultBranch.RepositoryName];
                    if (repositoriesById == null)
                    {
                        repositoriesById = repositories.ToDictionary(r => r.Id, r => r);
                    }
                    repositoriesById.TryGetValue(matchingRepositoryId, out matchingRepository);
                }
                if (matchingRepository == null)
                {
                    if (repositoriesByName == null)
                    {
                        repositoriesByName = repositories.ToDictionary(r => r.Name, r => r);
                    }
                    repositoriesByName.TryGetValue(importedConfigurationDefaultBranch.RepositoryName, out matchingRepository);
                }
                if (matchingRepository == null)
                {
                    ThrowOrWarn("Cannot import default repository branch '" + defaultBranchDescription + " for repository '" 
                                          + importedConfigurationDefaultBranch.RepositoryName + "' for configuration '"
                                          + configuration.Name + "' as the repository does not exist", "repository branch");
                    continue;
                }
                RepositoryBranch repositoryBranch = null;
                // A concrete branch is resolved only when no expression is given. An entry with an
                // expression keeps repositoryBranch null. A named branch that does not exist yet
                // is created on the repository.
                if (string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.DefaultBranchExpression) && !string.IsNullOrWhiteSpace(importedConfigurationDefaultBranch.DefaultBranch))
                {
                    repositoryBranch = _repositoryManager.GetRepositoryBranch(matchingRepository.Id, importedConfigurationDefaultBranch.DefaultBranch);
                    if (repositoryBranch == null)
                    {
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Creating repository branch '" + importedConfigurationDefaultBranch.DefaultBranch + "' for repository '" + importedConfigurationDefaultBranch.RepositoryName + "'");
                        repositoryBranch = _repositoryManager.CreateRepositoryBranch(matchingRepository.Id, importedConfigurationDefaultBranch.DefaultBranch);
                    }
                }
                
                var isNew = false;
                ConfigurationRepositoryDefaultBranch currentDefaultBranch;
                // An existing default for the repository is modified in place; otherwise a new
                // entity is built but not yet persisted.
                if (!currentDefaultBranchesByRepository.TryGetValue(matchingRepository.Id, out currentDefaultBranch))
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Adding new default repository branch '" + defaultBranchDescription + "' for repository '"
                                                                                               + importedConfigurationDefaultBranch.RepositoryName + "' and configuration '" + configuration.Name + "'");
                    currentDefaultBranch = new ConfigurationRepositoryDefaultBranch(configuration.Id, matchingRepository.Id, repositoryBranch, importedConfigurationDefaultBranch.AutoMatchBranchesToTriggeringBranch, importedConfigurationDefaultBranch.DefaultBranchExpression);
                    isNew = true;
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Overwriting default repository branch for repository '" + importedConfigurationDefaultBranch.RepositoryName + "' and configuration '" + configuration.Name + "'");
                    currentDefaultBranch.DefaultBranch = repositoryBranch;
                    currentDefaultBranch.DefaultBranchExpression = importedConfigurationDefaultBranch.DefaultBranchExpression;
                    currentDefaultBranch.AutoMatchBranchesToTriggeringBranch = importedConfigurationDefaultBranch.AutoMatchBranchesToTriggeringBranch;
                }

                // Validation runs before insert, so an invalid new entry is never persisted. An
                // existing entry that fails has already been modified above, so it is reloaded.
                if (!ValidateOrThrowOrWarn(currentDefaultBranch, "Cannot import default repository branch '" + defaultBranchDescription
                                                                             + "' for repository '" + importedConfigurationDefaultBranch.RepositoryName + "' and configuration '"
                                                                             + configuration.Name + "' as it has invalid fields"))
                {
                    if (!isNew)
                        _session.Database.Refresh(currentDefaultBranch);
                    continue;
                }
                // Only new entries need an insert and a collection add. Modified existing entries
                // are already tracked.
                if (isNew)
                {
                    _session.Database.Insert(currentDefaultBranch);
                    configuration.DefaultRepositoryBranches.Add(currentDefaultBranch);
                }

                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Imported default repository branch '" + defaultBranchDescription + "' for repository '" 
                                                                                           + importedConfigurationDefaultBranch.RepositoryName + "' and configuration '" 
                                                                                           + configuration.Name + "'");
                // Marks that at least one item was imported in this run.
                _itemsImported = true;
                

            }
            // Posted even when every entry was skipped.
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing default repository branches for configuration '" + configuration.Name + "'");
        }
        #endregion
    }
}
