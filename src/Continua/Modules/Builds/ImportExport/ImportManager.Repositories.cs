/*
 * Imports the repositories the user selected from a parsed import document into one scope (global,
 * project or configuration). Each selected repository either overwrites a matched existing one or
 * is created as new. ImportRepositories picks the scope from the owner arguments and finds each
 * selection in the document section for its original scope. It then hands the repository to
 * UpdateRepository or CreateNewRepository and adjusts project and configuration ownership. Name
 * mappings go into the shared _repositoryImportNameMap and _repositoryRenameNameMap fields. Items
 * that fail a check are reported through ThrowOrWarn or the validation-error action, then skipped
 * unless the import aborts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.ImportExport.Import;
using ImportedDetails = Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Exceptions;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        /// <summary>
        /// Returns one details entry per repository actually imported; skipped selections add
        /// nothing. allRepositories is changed in place: created repositories are appended and
        /// overwritten ones are moved to the end. Selections whose NewScope is None are changed to
        /// this call's scope.
        /// </summary>
        private IList<ImportedDetails.ImportedRepositoryDetails> ImportRepositories(ImportedDocument importedDocument,
            IEnumerable<ImportEntitySelectionDTO> repositorySelections, IList<Repository> allRepositories,
            Core.Entities.Project project = null, Configuration configuration = null)
        {
            var importedRepositoryDetails = new List<ImportedDetails.ImportedRepositoryDetails>();
            // Configuration wins over project, which wins over global. A call passing both a
            // project and a configuration therefore imports configuration-scoped selections only.
            var scopeToImport = (configuration != null) ? ScopeType.Configuration :
                (project != null) ? ScopeType.Project : ScopeType.Global;
            // Suffix appended to every status message; it is empty for global and project imports,
            // so only configuration imports name their owner.
            var ownerInfo = (configuration == null) ? string.Empty : " for '" + configuration.Name + "'";
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing,
                $"Importing '{scopeToImport}' repositories{ownerInfo}");
            // These lookup tables are built lazily, at most once per call, and only if a selection
            // needs them. ToDictionary would throw if the document held two repositories with the
            // same ImportId.
            Dictionary<Guid, ImportedRepository> globalRepos = null;
            Dictionary<Guid, ImportedRepository> projectRepos = null;
            Dictionary<Guid, Repository> allReposDic = null;

            foreach (var repositorySelection in repositorySelections)
            {
                // A selection with no target scope is claimed by whichever call sees it first.
                // Because NewScope is written back, a later call for a different scope skips it.
                if (repositorySelection.NewScope == ScopeType.None)
                {
                    repositorySelection.NewScope = scopeToImport;
                }
                // Only selected items whose target scope equals this call's scope are handled. For
                // example, a selection with NewScope Project is ignored when this method runs for
                // a configuration.
                if (!repositorySelection.Selected || repositorySelection.NewScope != scopeToImport)
                {
                    continue;
                }
                ImportedRepository repositoryToImport = null;
                // The lookup uses the original ImportScope, not NewScope, so a repository exported
                // at one scope can be imported into another.
                switch (repositorySelection.ImportScope)
                {
                    case ScopeType.Global:
                        if (importedDocument.Repositories != null)
                        {
                            if (globalRepos == null)
                            {
                                globalRepos =
                                    importedDocument.Repositories.ToDictionary(r => r.ImportId, r => r);
                            }
                            globalRepos.TryGetValue(repositorySelection.ImportId, out repositoryToImport);
                        }
                        break;
                    case ScopeType.Project:
                        if (importedDocument.Project != null && importedDocument.Project.Repositories != null)
                        {
                            if (projectRepos == null)
                            {
                                projectRepos =
                                    importedDocument.Project.Repositories.ToDictionary(r => r.ImportId, r => r);
                            }
                            projectRepos.TryGetValue(repositorySelection.ImportId, out repositoryToImport);
                        }
                        break;
                    // Searches every configuration in the document and takes the first repository
                    // with a matching ImportId, not just the one matching the configuration
                    // argument.
                    case ScopeType.Configuration:
                        if (importedDocument.Project != null && importedDocument.Project.Configurations != null)
                        {
                            foreach (var importedConfiguration in importedDocument.Project.Configurations)
                            {
                                if (importedConfiguration.Repositories != null)
                                {
                                    repositoryToImport = importedConfiguration.Repositories.FirstOrDefault(v => v.ImportId == repositorySelection.ImportId);
                                }
                                if (repositoryToImport != null)
                                {
                                    break;
                                }
                            }
                        }
                        break;
                }
                // A selection that cannot be located in the document is reported and skipped;
                // nothing is recorded for it.
                if (repositoryToImport == null)
                {
                    ThrowOrWarn(
                        $"Could not find repository with id '{repositorySelection.ImportId}' and original scope '{repositorySelection.ImportScope}'{ownerInfo} in imported document. Original repository name is '{repositorySelection.Name}'", "repository");
                    continue;
                }

                // NewName, when given, replaces the exported name; it is null when the user did
                // not rename.
                var importedName = repositorySelection.NewName ?? repositorySelection.Name;
                string msg;
                // The simpler message is used when there is no rename or the new name equals the
                // old one.
                if (repositorySelection.NewName == null || repositorySelection.NewName == repositorySelection.Name)
                {
                    msg = $"Importing {scopeToImport} repository '{importedName}'{ownerInfo}";
                }
                else
                {
                    msg = $"Importing {scopeToImport} repository with imported name '{repositorySelection.Name}' and new name '{repositorySelection.NewName}'{ownerInfo}";
                }
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, msg);
                var importRepoDetails = new ImportedDetails.ImportedRepositoryDetails();
                if (allReposDic == null)
                {
                    // Built once from the list as it stands at the first import. Repositories
                    // without a plugin are left out, so they can never be matched for overwriting.
                    allReposDic = allRepositories.Where(x => x.PlugIn != null).ToDictionary(r => r.Id, r => r);
                }

                Repository newRepository = null;
                // Overwriting needs all three: the user asked for it, a matching id was chosen,
                // and that id is among the plugin-bearing repositories.
                if (repositorySelection.OverwriteExisting && repositorySelection.MatchingId != null &&
                    allReposDic.TryGetValue(repositorySelection.MatchingId.Value, out newRepository))
                {
                    // Later lookups by the exported name resolve to the existing repository's id.
                    _repositoryImportNameMap[repositoryToImport.Name] = newRepository.Id;
                    bool requiresReset;
                    // A false result means the overwrite was rejected and reported; the selection
                    // is then skipped without a details entry.
                    if (!UpdateRepository(repositorySelection, repositoryToImport, importedName, scopeToImport, newRepository, out requiresReset))
                    {
                        continue;
                    }
                    importRepoDetails.RequiresReset = requiresReset;
                    // Avoids adding the same repository to the configuration twice when it already
                    // belongs there.
                    if (configuration != null && !configuration.Repositories.Any(r => r.Id == newRepository.Id))
                    {
                        configuration.Repositories.Add(newRepository);
                    }
                    // Removing and re-adding the same instance keeps a single entry while moving
                    // it to the end of the list.
                    allRepositories.Remove(newRepository);
                    allRepositories.Add(newRepository);
                }
                else
                {
                    // A null result means creation did not succeed; the selection is skipped.
                    newRepository = CreateNewRepository(repositoryToImport, importedName, scopeToImport, allRepositories);
                    if (newRepository == null)
                    {
                        continue;
                    }
                    if (configuration != null && !configuration.Repositories.Any(r => r.Id == newRepository.Id))
                    {
                        configuration.Repositories.Add(newRepository);
                    }
                    _repositoryImportNameMap[repositoryToImport.Name] = newRepository.Id;
                    // Created marks this entry as new rather than overwritten; RequiresReset is
                    // only set on the overwrite path.
                    importRepoDetails.Created = true;
                    allRepositories.Add(newRepository);
                }

                // For non-global scopes, the project comes from the project argument or, failing
                // that, from the configuration's project.
                if (scopeToImport != ScopeType.Global)
                {
                    newRepository.Project = project ?? configuration?.Project;
                    if (scopeToImport == ScopeType.Configuration)
                    {
                        // A repository owned by a different configuration is not taken over. It
                        // loses its configuration, with a warning, and ends up project-scoped.
                        if (newRepository.Configuration == null)
                        {
                            newRepository.Configuration = configuration;
                        }
                        else
                        {
                            var existingOwnerId = newRepository.Configuration.Id;
                            if (configuration == null || existingOwnerId != configuration.Id)
                            {
                                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Existing repository " +
                                                                      newRepository.Name +
                                                                      " is owned by another configuration named '" +
                                                                      newRepository.Configuration.Name + "' changing to project scope.");
                                newRepository.Configuration = null;
                            }

                        }
                    }
                }
                // Records renames so that references by the exported name can be mapped to the new
                // name.
                if (importedName != repositoryToImport.Name)
                {
                    _repositoryRenameNameMap[repositoryToImport.Name] = importedName;
                }
                importRepoDetails.Repository = newRepository;
                importedRepositoryDetails.Add(importRepoDetails);
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing,
                    $"Imported {scopeToImport} repository '{repositorySelection.Name}'{ownerInfo}");
                // Set as soon as any repository is imported in this call.
                _itemsImported = true;
            }
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing,
                $"Finished importing {scopeToImport} repositories{ownerInfo}");
            return importedRepositoryDetails;
        }

        /// <summary>
        /// Copies the imported settings onto the stored repository matched for overwriting. It
        /// returns false, after reporting through ThrowOrWarn, when the plugin type differs, a
        /// special property needs permissions the user lacks, or the change would alter the
        /// repository's identity. requiresReset reports whether the change needs a reset.
        /// </summary>
        private bool UpdateRepository(ImportEntitySelectionDTO repositorySelection,
            ImportedRepository repositoryToImport, string newName, ScopeType newScope,
            Repository existingRepository, out bool requiresReset)
        {
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing,
                $"Overwriting existing repository '{existingRepository.Name}' with imported repository '{newName}' with new {newScope} scope.");
            var existingRepositoryPlugin = existingRepository.PlugIn;
            var pluginManager = new Continua.API.PlugIns.PlugInManager<Continua.API.PlugIns.IPlugIn>();
            var existingRepositoryPluginName = existingRepositoryPlugin.GetType().Name;
            // Plugin descriptions are cached per plugin type name in _plugInDescriptionCache, so
            // repeated overwrites of the same type create the description only once.
            var pluginDescriptionCacheKey = $"RepositoryPlugIn::{existingRepositoryPluginName}";
            if (!_plugInDescriptionCache.ContainsKey(pluginDescriptionCacheKey))
            {
                _plugInDescriptionCache[pluginDescriptionCacheKey] =
                    pluginManager.CreatePlugInDescription(existingRepositoryPluginName, false);
            }
            // A cached null description falls back to a description built from the live plugin
            // instance.
            var specificPlugInDesc = _plugInDescriptionCache[pluginDescriptionCacheKey] ??
                               pluginManager.GetPlugInDescriptionFromInstance(existingRepositoryPlugin);
            // Overwriting is allowed only when the imported plugin name equals the existing
            // repository's plugin description name.
            if (specificPlugInDesc == null ||
                repositoryToImport.PlugIn.Name != specificPlugInDesc.Name)
            {
                requiresReset = false;
                ThrowOrWarn(
                    "Cannot import repository '" + repositorySelection.Name +
                    "' as type of imported repository '" + (specificPlugInDesc?.Name ?? "null") +
                    "' is different to type of existing repository '" +
                    repositoryToImport.PlugIn.Name + "' .", "repository");
                return false;
            }
            // The repository that is changed and validated from here on is the one returned by the
            // repository manager, not the instance passed in.
            var repository = _repositoryManager.GetRepositoryById(existingRepository.Id, true);
            var newRepositoryPlugin = repository.PlugIn;
            // Turning CheckoutFiles off on a repository that currently checks out files requires a
            // reset; turning it on does not.
            requiresReset = repository.CheckoutFiles && !repositoryToImport.CheckoutFiles;

            // Set the imported settings
            bool identityChanged = false;

            // Plugin properties are overwritten only when the import carries any. Otherwise the
            // existing plugin settings are kept and no permission or identity checks run.
            if (existingRepositoryPlugin != null &&
                repositoryToImport.PlugIn.Properties.Any())
            {
                // Special properties are read from the loaded repository's plugin before the
                // imported values are written onto the existing plugin instance, so the two
                // plugins can be compared afterwards.
                var specialProps = newRepositoryPlugin.GetSpecialPluginProperties();
                pluginManager.OverwriteInstanceProperties(existingRepositoryPlugin, repositoryToImport.PlugIn.Properties,
                    Continua.API.PlugIns.MultiSelectArrayFormat.None, true, specificPlugInDesc);
                // Each special property with a permission list, a PropertyInfo and a non-null
                // value must pass a permission check. For example, "a,b" splits into ["a","b"],
                // and both are required.
                foreach (var specialProp in specialProps)
                {
                    var property = specialProp.PropertyInfo;
                    if (string.IsNullOrWhiteSpace(specialProp.PermissionsRequired) || property == null)
                    {
                        continue;
                    }
                    if (!specialProp.ValueLoaded)
                    {
                        specialProp.Value = property.GetValue(newRepositoryPlugin, null);
                    }
                    if (specialProp.Value == null)
                    {
                        continue;
                    }
                    var perms = specialProp.PermissionsRequired.Split(new[] {','},
                        StringSplitOptions.RemoveEmptyEntries);
                    if (!_authorizationManager.HasAllPermissions(perms))
                    {
                        ThrowOrWarn(
                            "Cannot import repository '" + repositorySelection.Name +
                            $"' as the imported repository has a property that requires '{specialProp.PermissionsRequired}' permissions to update.",
                            "repository");
                        return false;
                    }
                }
                identityChanged = false;
                bool propChanged = false;
                // Only identifying, URL-identifying or reset-requiring properties take part in
                // this comparison.
                foreach (var specialProp in specialProps)
                {
                    if (!specialProp.Identifying && !specialProp.IdentifyingUrl && !specialProp.RequiresReset)
                    {
                        continue;
                    }
                    if (specialProp.HasPropertyChanged(newRepositoryPlugin, existingRepositoryPlugin, ref propChanged))
                    {
                        // For URL-identifying properties, the propChanged flag set by
                        // HasPropertyChanged decides. Otherwise any change to an Identifying
                        // property counts as an identity change, and the loop stops at the first
                        // one. A change to a property that only requires a reset sets
                        // requiresReset instead.
                        identityChanged = specialProp.IdentifyingUrl ? propChanged : specialProp.Identifying;
                        if (identityChanged)
                        {
                            break;
                        }
                        requiresReset = requiresReset || specialProp.RequiresReset;
                    }
                }
                // An identity change rejects the overwrite. The user has to import the repository
                // under a new name instead.
                if (identityChanged)
                {
                    ThrowOrWarn("Cannot import repository '" + repositorySelection.Name +
                                "' as the imported repository plugin properties would cause the existing repository to change identity. This must be imported as a new repository with a new name.",
                        "repository");
                    return false;
                }
            }

            // Global clears both owners and Project clears only the configuration. Configuration
            // keeps both, because the caller assigns them afterwards.
            if (newScope != ScopeType.Configuration)
            {
                repository.Configuration = null;
                if (newScope != ScopeType.Project)
                {
                    repository.Project = null;
                }
            }

            repository.Name = newName;
            repository.Interval = repositoryToImport.Interval;
            repository.ChangesetExcludePatterns = repositoryToImport.ChangesetExcludePatterns;
            repository.PathIncludePatterns = repositoryToImport.PathIncludePatterns;
            repository.PathExcludePatterns = repositoryToImport.PathExcludePatterns;
            // Validation is always re-enabled for imported settings, whatever the stored
            // repository had.
            repository.SkipValidation = false;
            repository.Enabled = repositoryToImport.Enabled;
            repository.Timeout = repositoryToImport.Timeout;
            // A repository set to poll once keeps that mode. Otherwise the imported interval
            // decides: 0 gives Manual and any other value, such as 15, gives Interval.
            if (repository.PollingType != RepositoryPollingType.Once)
            {
                repository.PollingType = (repository.Interval == 0) ? RepositoryPollingType.Manual : RepositoryPollingType.Interval;
            }

            // Import disabled times
            if (repositoryToImport.DisabledTimes != null)
            {
                // A non-null imported list replaces the stored disabled times entirely. An empty
                // imported list therefore deletes all of them, while a null list leaves them
                // untouched.
                foreach (RepositoryDisabledTime disabledTime in repository.DisabledTimes)
                {
                    _session.Database.Delete(disabledTime);
                }
                repository.DisabledTimes.Clear();
                foreach (var disableTimeToImport in repositoryToImport.DisabledTimes)
                {
                    RepositoryDisabledDays disabledDaysEnum;
                    var baseExceptionMessage = $"Cannot import disabled time period '{disableTimeToImport.FromTime} to {disableTimeToImport.ToTime}' for repository '{repositoryToImport.Name}' as it has invalid fields";
                    // An unparsable DisabledDays value aborts the whole import when the action is
                    // Abort; otherwise that period is skipped with a warning.
                    if (!Enum.TryParse(disableTimeToImport.DisabledDays, out disabledDaysEnum))
                    {
                        var disDaysMessage = $"Disabled days '{disableTimeToImport.DisabledDays}' is not valid";
                        if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                        {
                            throw new ImportException(
                                $"{baseExceptionMessage}: {disDaysMessage}");
                        }
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"{baseExceptionMessage}: {disDaysMessage}");
                        continue;
                    }
                    
                    var repoDisabledTime = new RepositoryDisabledTime(repository, disableTimeToImport.FromTime,
                        disableTimeToImport.ToTime, disabledDaysEnum);
                    // Each period is validated before it is inserted, so only valid periods are
                    // stored and attached.
                    if (!ValidateOrThrowOrWarn(repoDisabledTime, baseExceptionMessage))
                    {
                        continue;
                    }
                    
                    _session.Database.Insert(repoDisabledTime);
                    repository.DisabledTimes.Add(repoDisabledTime);
                }
            }

            // Import user mappings
            if (repositoryToImport.UserMappings != null && repositoryToImport.UserMappings.Any())
            {
                // Users are looked up once for all distinct mapped names and keyed by lower-cased
                // user name, so matching ignores case.
                var userNames = repositoryToImport.UserMappings.Select(um => um.UserName).Distinct();
                var dicUsers = _userManager.GetUsersByRepoUserNames(userNames).ToDictionary(u => u.UserName.ToLower(), u => u);
                foreach (var importedUserMapping in repositoryToImport.UserMappings)
                {
                    Core.Entities.User user;
                    var userNameToMapLC = importedUserMapping.UserName.ToLower();
                    // A mapping for a user name with no matching account is reported and skipped.
                    if (!dicUsers.TryGetValue(userNameToMapLC, out user))
                    {
                        ThrowOrWarn("Could not import user mapping '" + importedUserMapping.RepositoryUserName +
                                    "' for repository '" + repositoryToImport.Name + "' as the user does not exist", "repository");
                        continue;
                    }
                    var lcPlugInName = repositoryToImport.PlugIn.Name.ToLower();
                    // An existing mapping is reused when it has the same user and the same plugin
                    // type, compared case-insensitively. Only mappings that do not yet exist are
                    // created.
                    var existingRepoMap =
                        repository.Mappings.FirstOrDefault(
                            um => um.User != null && um.User.Id == user.Id && um.RepositoryType.ToLower() == lcPlugInName);
                    var newMap = false;
                    if (existingRepoMap == null)
                    {
                        existingRepoMap = new RepositoryUserMap()
                        {
                            RepositoryType = repositoryToImport.PlugIn.Name,
                            User = user
                        };
                        newMap = true;
                    }
                    // Reused mappings are updated in place; only new ones are inserted and added
                    // to the repository's collection below.
                    existingRepoMap.Repository = repository;
                    existingRepoMap.Username = importedUserMapping.RepositoryUserName;
                    // Invalid mappings are skipped; a new mapping is then never inserted.
                    if (!ValidateOrThrowOrWarn(existingRepoMap, "Cannot import user mapping for repository '" + repositoryToImport.Name + "' as it has invalid fields"))
                    {
                        continue;
                    }
                    if (newMap)
                    {
                        _session.Database.Insert(existingRepoMap);
                        repository.Mappings.Add(existingRepoMap);
                    }

                }
            }
            // The description is refreshed before the final validation of the whole repository.
            repository.UpdateDescription();
            try
            {
                _repositoryManager.Validate(repository, true, false);
            }
            catch (ValidationException ex)
            {
                string msg = "Cannot import user mapping for repository '" + repositoryToImport.Name + "' as it has invalid fields. " + ex.Message;
                // With Abort, validation failure ends the import. Otherwise the failure is
                // recorded in _validationErrorsOccurred, a warning is added, and the overwrite
                // still counts as successful.
                if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                {
                    throw new ImportException(msg);
                }
                _validationErrorsOccurred = true;
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, msg);
            }
            return true;
        }

    }
}
