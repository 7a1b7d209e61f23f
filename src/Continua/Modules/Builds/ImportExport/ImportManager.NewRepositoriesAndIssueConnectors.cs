/*
 * Builds new repositories and issue connectors from an imported document, and decrypts encrypted
 * values carried in the import. A repository is checked for name and plugin details, given a
 * plugin built from decrypted properties and a cached plugin description, and validated. It is
 * then given an id whose ShortId is unused and inserted, followed by its disabled times and user
 * mappings. Issue connector selections are matched to the document's connectors and either
 * overwrite an existing connector or create a new one. Failing items are reported through
 * ThrowOrWarn or the validation helpers and then skipped, so callers get null or a shorter list.
 * All of this shares the session, the status messages for _userId and _actionOnValidationError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Core.EntityValidation;
using Continua.Membership;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.ImportExport.Export;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Interfaces;
using Continua.Common.SharedResources;
using Continua.Modules.Builds.Issues;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using NuGet.Versioning;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using Continua.Shared.Constants;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
	{
        #region Repositories
        /// <summary>
        /// Returns null whenever a check fails without throwing, so the caller must expect null.
        /// Checks run in order: name present, name unused in allRepositories, plugin details
        /// present, plugin created and valid, repository valid. Only after all of them does
        /// anything reach the database.
        /// </summary>
        private Repository CreateNewRepository(ImportedRepository repositoryToImport, string newName, ScopeType newScope, IEnumerable<Repository> allRepositories)
        {
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing,  $"Adding new {newScope} repository '{newName}'");

            if (string.IsNullOrWhiteSpace(newName))
            {
                ThrowOrWarn("Cannot import repository as the name is missing", "repository");
                return null;
            }

            // The comparison ignores case, so importing "Main" fails when "main" already exists.
            if (allRepositories.Any(r => r.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
            {
                ThrowOrWarn($"Cannot import repository '{newName}' as the name is in use", "repository");
                return null;      
            }

            if (repositoryToImport.PlugIn == null || string.IsNullOrWhiteSpace(repositoryToImport.PlugIn.Name) || repositoryToImport.PlugIn.Properties == null)
            {
                ThrowOrWarn($"Cannot {newScope} repository '{newName}' as plugin details are missing", "repository");
                return null;
            }

            var pim = new PlugInManager<RepositoryPlugIn>();

            // Properties are decrypted before the plugin instance is created, so the plugin is
            // built and validated with plain values. The description string ends up in any
            // decryption error message.
            var decryptedPropertyValues = DecryptPlugInPropertyValues(repositoryToImport.PlugIn.Properties, $"repository '{newName}''");

            // The cache key combines a fixed prefix with the plugin name. Later repositories that
            // use the same plugin type reuse one description instead of creating it again.
            var plugInDescKey = $"RepositoryPlugIn::{repositoryToImport.PlugIn.Name}";
            if (!_plugInDescriptionCache.ContainsKey(plugInDescKey))
                _plugInDescriptionCache[plugInDescKey] = pim.CreatePlugInDescription(repositoryToImport.PlugIn.Name, false);
            var descriptions = _plugInDescriptionCache[plugInDescKey];

            // Returns null when the plugin name does not resolve to a known plugin type; that case
            // is reported just below.
            var plugIn = pim.CreateDefaultInstance(repositoryToImport.PlugIn.Name, decryptedPropertyValues, MultiSelectArrayFormat.Delimited, true, true, descriptions);
            if (plugIn == null)
            {
                ThrowOrWarn($"Could not import {newScope} repository '{newName}' as the plugin type is invalid or missing", "repository");
                return null;
            }

            if(!ValidatePlugInOrThrowOrWarn(plugIn, $"Cannot import plugin for repository '{newName}' as it has invalid fields"))
            {
                return null;
            }

            var repository = new Repository(newName, plugIn)
            {
                Interval       = repositoryToImport.Interval,
                ChangesetExcludePatterns = repositoryToImport.ChangesetExcludePatterns,
                PathExcludePatterns = repositoryToImport.PathExcludePatterns,
                PathIncludePatterns = repositoryToImport.PathIncludePatterns,
                SkipValidation = false
            };
            // The repository is marked as Creating before it is validated and inserted.
            repository.SetState(RepositoryState.Creating);

            // A zero interval cannot drive polling, so any polling type other than Once becomes
            // Manual. For example, Interval 0 with any other type gives Manual, and Interval 0
            // with Once stays Once.
            if (repository.Interval == 0 && repository.PollingType != RepositoryPollingType.Once )
            {
                repository.PollingType = RepositoryPollingType.Manual;
            }

            repository.Enabled       = repositoryToImport.Enabled;
            repository.CheckoutFiles = repositoryToImport.CheckoutFiles;
            repository.Timeout       = repositoryToImport.Timeout;

            // The description is refreshed from the fields set above before validation, so
            // validation sees the final values.
            repository.UpdateDescription();

            if (!ValidateOrThrowOrWarn(repository, $"Cannot import repository '{repository.Name}' as it has invalid fields"))
            {
                return null;
            }

            if (repository.PlugIn == null)
            {
                ThrowOrWarn($"Could not import repository '{repositoryToImport.Name}' the plugin type is invalid or missing", "repository");
                return null;
            }

            if (!ValidatePlugInOrThrowOrWarn(repository.PlugIn, $"Cannot import plugin for repository '{repositoryToImport.Name}' as it has invalid fields"))
            {
                return null;
            }

            // Disabled times are collected here and inserted after the repository row itself. Each
            // one references the repository object, and the repository's id is assigned further down.
            // A bad entry is either thrown or logged and skipped, and the repository is still
            // imported.
            if (repositoryToImport.DisabledTimes != null)
            {
                foreach (var disabledTimeToImport in repositoryToImport.DisabledTimes)
                {
                    var initialMessage = $"Cannot import disabled time period '{disabledTimeToImport.FromTime} to {disabledTimeToImport.ToTime}' for repository '{repositoryToImport.Name}' as it has invalid fields";

                    // Enum.TryParse also accepts numeric strings, so a number passes this check as
                    // well as a member name.
                    if (!System.Enum.TryParse(disabledTimeToImport.DisabledDays, out RepositoryDisabledDays disabledDays))
                    {
                        var disabledDaysValidationMessage = $"Disabled days '{disabledTimeToImport.DisabledDays}' is not valid";

                        // Under Abort the whole import stops here. Under any other setting the bad
                        // entry is logged as Errored and skipped, and the loop continues.
                        if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                        {
                            throw new ImportException($"{initialMessage}: {disabledDaysValidationMessage}");
                        }

                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, $"{initialMessage}: {disabledDaysValidationMessage}");
                        continue;
                    }

                    var disabledTimeToAdd = new RepositoryDisabledTime(repository, disabledTimeToImport.FromTime, disabledTimeToImport.ToTime, disabledDays);

                    // An entry that fails validation is not added, so it is never inserted below.
                    if (ValidateOrThrowOrWarn(disabledTimeToAdd, initialMessage))
                    {
                        repository.DisabledTimes.Add(disabledTimeToAdd);
                    }
                }
            }

            // A fresh Guid is generated until no stored repository has a ShortId equal to
            // ToQuarterString of it, which keeps ShortId unique. Each attempt runs one database
            // query.
            do
            {
                repository.Id = Guid.NewGuid();
            }
            while (_session.Database.Query<Repository>()
                                    .Count(x => x.ShortId == repository.Id.ToQuarterString()) > 0);
            repository.ShortId = repository.Id.ToQuarterString();

            // The repository row is inserted first because the disabled times and user mappings
            // inserted after it reference it.
            _session.Database.Insert(repository);

            foreach (var disabledTime in repository.DisabledTimes)
            {
                _session.Database.Insert(disabledTime);
            }

            if (repositoryToImport.UserMappings != null && repositoryToImport.UserMappings.Any())
            {
                // Users are fetched in one call for the distinct names. They are keyed by
                // lowercased UserName, so the lookup below ignores case.
                var desiredUserNames = repositoryToImport.UserMappings.Select(um => um.UserName).Distinct();
                var usersBySourceUserName = _userManager.GetUsersByRepoUserNames(desiredUserNames)
                                                        .ToDictionary(u => u.UserName.ToLower(), u => u);

                foreach (var userMappingToImport in repositoryToImport.UserMappings)
                {
                    // The mapping's name is lowercased to match the dictionary keys. For example,
                    // "JSmith" finds a user stored as "jsmith".
                    var userName = userMappingToImport.UserName.ToLower();
                    if (!usersBySourceUserName.TryGetValue(userName, out User user))
                    {
                        ThrowOrWarn($"Could not import user mapping '{userMappingToImport.RepositoryUserName}' for repository '{repositoryToImport.Name}' as the user does not exist", "repository");
                        continue;
                    }

                    var lcPlugInName = repositoryToImport.PlugIn.Name.ToLower();
                    // Two mappings clash when they name the same user and the same plugin type,
                    // ignoring case. The check covers mappings added earlier in this loop, which
                    // catches duplicates inside the import file.
                    if (repository.Mappings.Any(um => um.User != null && um.User.Id == user.Id && um.RepositoryType.ToLower() == lcPlugInName))
                    {
                        ThrowOrWarn($"Could not import user mapping '{userMappingToImport.RepositoryUserName}' for repository '{repositoryToImport.Name}' as it has already been added. Is there a duplicate in the import file?", "repository");
                        continue;
                    }

                    var userMapping = new RepositoryUserMap();
                    userMapping.Repository     = repository;
                    userMapping.RepositoryType = repositoryToImport.PlugIn.Name;
                    userMapping.Username       = userMappingToImport.RepositoryUserName;
                    userMapping.User           = user;

                    if (!ValidateOrThrowOrWarn(userMapping, $"Cannot import user mapping for repository '{repositoryToImport.Name}' as it has invalid fields"))
                    {
                        continue;
                    }

                    // The mapping is inserted and also added to repository.Mappings, so the
                    // duplicate check above sees it on later iterations.
                    _session.Database.Insert(userMapping);
                    repository.Mappings.Add(userMapping);
                }
            }

            return repository;
        }
        #endregion



        #region Issue connectors
        /// <summary>
        /// Processes each selection on its own and returns details only for connectors created or
        /// overwritten. Selections that are skipped leave nothing in the result. A new connector is
        /// inserted here, but an existing one is only updated in memory by this method.
        /// </summary>
        private List<ImportedIssueConnectorDetails> ImportIssueConnectors(ImportedDocument importedDocument, IEnumerable<ImportEntitySelectionDTO> issueConnectorSelections)
        {
            var result = new List<ImportedIssueConnectorDetails>();

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing issue connectors");

            // Imported connectors are indexed by ImportId, which is the key the selections refer
            // to.
            var importedIssueConnectorsByImportId = importedDocument.IssueConnectors.ToDictionary(ic => ic.ImportId, ic => ic);
            var allIssueConnectors = _issueManager.GetIssueConnectors();

            // These lookups are built lazily, and only when some selection asks to overwrite an
            // existing connector.
            Dictionary<Guid, IssueConnector> allIssueConnectorsOnId = null;
            Dictionary<string, IssueConnector> allIssueConnectorsOnName = null;

            foreach (var issueConnectorSelection in issueConnectorSelections)
            {
                try
                {
                    if (!importedIssueConnectorsByImportId.TryGetValue(issueConnectorSelection.ImportId, out ImportedIssueConnector issueConnectorToImport))
                    {
                        ThrowOrWarn($"Could not find issue connector with id '{issueConnectorSelection.ImportId}' in imported document. Original issue connector name is '{issueConnectorSelection.Name}' ", "issue connector");
                        continue;
                    }

                    // When no new name is given, the connector keeps its imported name.
                    var newName = issueConnectorSelection.NewName ?? issueConnectorSelection.Name;

                    var importMessage = issueConnectorSelection.NewName == null || issueConnectorSelection.NewName == issueConnectorSelection.Name
                        ? $"Importing issue connector '{newName}'"
                        : $"Importing issue connector with imported name '{issueConnectorSelection.Name}' and new name '{issueConnectorSelection.NewName}'";

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, importMessage);

                    // Find existing issue connector if one exists
                    IssueConnector issueConnector = null;
                    if (issueConnectorSelection.OverwriteExisting)
                    {
                        if (allIssueConnectorsOnId == null)
                            allIssueConnectorsOnId = allIssueConnectors.ToDictionary(ic => ic.Id, ic => ic);

                        // A MatchingId that finds a connector is used first. Otherwise the
                        // imported connector's own name is looked up, not the selection's new
                        // name, and that lookup is an exact dictionary match. If neither finds a
                        // connector, issueConnector stays null and a new one is created.
                        if (!issueConnectorSelection.MatchingId.HasValue || !allIssueConnectorsOnId.TryGetValue(issueConnectorSelection.MatchingId.Value, out issueConnector))
                        {
                            if (allIssueConnectorsOnName == null)
                                allIssueConnectorsOnName = allIssueConnectors.ToDictionary(ic => ic.Name, ic => ic);

                            allIssueConnectorsOnName.TryGetValue(issueConnectorToImport.Name, out issueConnector);
                        }
                    }

                    //Check if another issue connector already exists (except the selected matched on)
                    if (allIssueConnectors.Any(ic => (issueConnector == null || ic.Id != issueConnector.Id) && ic.Name.Equals(newName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The clash check ignores case and skips the connector being overwritten.
                        // For example, overwriting connector A and renaming it to "jira" fails
                        // when a different connector B is named "Jira".
                        importMessage = !string.IsNullOrWhiteSpace(issueConnectorSelection.NewName) && !issueConnectorSelection.NewName.Equals(issueConnectorSelection.Name, StringComparison.InvariantCultureIgnoreCase)
                            ? $"Cannot import issue connector '{issueConnectorSelection.Name}' as another issue connector exists with the specified new name '{issueConnectorSelection.NewName}'"
                            : $"Cannot import issue connector '{issueConnectorSelection.Name}' as another issue connector exists with the same name";

                        ThrowOrWarn(importMessage, "issue connector");
                        continue;
                    }

                    // There are three outcomes: no match creates a connector with newName; a match
                    // with OverwriteExistingName renames it; any other match keeps its existing
                    // name.
                    if (issueConnector == null)
                    {
                        issueConnector = new IssueConnector();
                        issueConnector.Name = newName;
                        importMessage = $"Adding new issue connector '{newName}'";
                    }
                    else if (issueConnectorSelection.OverwriteExistingName)
                    {
                        importMessage = $"Overwriting existing issue connector '{issueConnector.Name}' with imported issue connector '{issueConnectorSelection.Name}' - renaming to name '{newName}'";
                        issueConnector.Name = newName;
                    }
                    else
                    {
                        importMessage = $"Overwriting existing issue connector '{issueConnector.Name}' with imported issue connector '{issueConnectorSelection.Name}'";
                    }

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, importMessage);

                    // Only RegEx and ServerUrl are copied from the import. The overwritten
                    // connector keeps all its other fields.
                    issueConnector.RegEx = issueConnectorToImport.RegEx;
                    issueConnector.ServerUrl = issueConnectorToImport.ServerUrl;

                    if (!ValidateOrThrowOrWarn(issueConnector, $"Cannot import issue connector '{issueConnectorSelection.Name}' as it has invalid fields"))
                        continue;

                    // An empty Id marks a connector created above, and only those are inserted
                    // here.
                    if (issueConnector.Id == Guid.Empty)
                    {
                        _session.Database.Insert(issueConnector);
                    }

                    var issueConnectorDetails = new ImportedIssueConnectorDetails();
                    issueConnectorDetails.IssueConnector = issueConnector;

                    result.Add(issueConnectorDetails);

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Imported issue connector '{issueConnector.Name}'");

                    // This records that the import changed something.
                    _itemsImported = true;
                }
                catch (ImportException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _validationErrorsOccurred = true;

                    var errorMessage = $"An error occurred while importing issue connector '{issueConnectorSelection.Name}': {ex.Message}";
                    if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                    {
                        throw new ImportException(errorMessage);
                    }
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, $"{errorMessage}. Skipping this variable.");
                }
            }

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing issue connectors");

            return result;
        }
        #endregion



		#region Encryption
        /// <summary>
        /// Passes this import's encryption details, user and session manager to the static
        /// overload, so decryption failures are reported to the current user.
        /// </summary>
        private string DecryptImportedValue(string value, string description)
        {
            return DecryptImportedValue(value, description, null, _encryptionDetails, _userId, _importExportSessionManager);
        }

        /// <summary>
        /// A value that does not match _encryptedValueRegex is returned unchanged, so plain values
        /// pass through. A caller may pass a match it already has to skip the regex. Group 1 holds
        /// the base64 payload, and a blank payload also returns the original value.
        /// </summary>
        private static string DecryptImportedValue(string value, string description, Match match, EncryptionDetailsDTO encryptionDetails = null, Guid? userId = null, IImportExportSessionManager importExportSessionManager = null)
        {
            if (value == null) return value;

            if (match == null)
            {
                match = _encryptedValueRegex.Match(value);
                if (!match.Success || match.Groups.Count < 2)
                    return value;
            }

            // When sensitive values are ignored, encrypted values come back as null. Plain values
            // have already been returned above.
            if (encryptionDetails?.IgnoreSensitiveVariables == true)
                return null;

            var base64Value   = match.Groups[1].Value;
            if (string.IsNullOrWhiteSpace(base64Value))
                return value;

            // A supplied key is the only key tried; on failure there is no fallback to the server
            // key. The failure is logged only when both a session manager and a user id were
            // passed, and null is returned so the value is dropped.
            if (!string.IsNullOrWhiteSpace(encryptionDetails?.EncryptionKey))
            {
                if (base64Value.TryDecrypt(encryptionDetails?.EncryptionKey, encryptionDetails?.EncryptionVector, out string result, out string error))
                    return result;

                string errorDetails = string.IsNullOrWhiteSpace(error) ? string.Empty : $" Error: {error}";

                if (importExportSessionManager != null && userId.HasValue)
                    importExportSessionManager.AddStatusMessage(userId.Value, ImportStatus.Errored, $"Failed to decrypt {description} using supplied encryption key and vector. Skipping value.{errorDetails}");

                return null;
            }

            // With no supplied key, the payload is decrypted with the server's current key and
            // vector. As above, a failure is logged if possible and returns null.
            if (base64Value.TryDecrypt(out string decrypted, out string decryptError))
                return decrypted;

            string decryptErrorDetails = string.IsNullOrWhiteSpace(decryptError) ? string.Empty : $" Error: {decryptError}";

            if (importExportSessionManager != null && userId.HasValue)
                importExportSessionManager.AddStatusMessage(userId.Value, ImportStatus.Errored, $"Failed to decrypt {description} with the current server encryption key and vector. Skipping value.{decryptErrorDetails}");

            return null;
        }

		#endregion
    }
}
