/*
 * Imports the shared resources a user selected from an imported document into the database,
 * together with their labelled items and per-agent quotas. ImportSharedResources walks the
 * selections, finds each one in the document, optionally matches an existing resource to
 * overwrite, works out its name and namespace, checks for key clashes and a valid type, then
 * inserts it and passes it to ImportSharedResourceItemsAndQuotas for its items. Problems go
 * through ThrowOrWarn, which either aborts the whole import with an ImportException or records a
 * warning so the loop skips that entry, depending on _actionOnValidationError. Progress is
 * reported as status messages keyed by _userId. The instance keeps maps from import keys and item
 * import ids to stored ids, plus flags saying whether anything was imported or any validation
 * error occurred.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Projects;
using Continua.SharedResources;
using Continua.Shared.Extensions;
using Continua.Variables;
using Continua.Membership;
using Continua.ActivityStream;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using Continua.Shared.Exceptions;
using SharedResourceType = Continua.Common.SharedResources.SharedResourceType;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.ImportExport
{

    public partial class ImportManager : IImportManager
    {
        private readonly ISession _session;
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        private readonly IRepositoryManager _repositoryManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly IAclManager _aclManager;
        private readonly IImportExportSessionManager _importExportSessionManager;
        private readonly IIssueManager _issueManager;
        private readonly IRoleManager _roleManager;
        private readonly IServerAgentManager _serverAgentManager;
        private readonly IUserManager _userManager;
        private readonly IGroupManager _groupManager;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly IMessageBroker _messaging;
        private readonly IActivityStreamManager _activityStreamManager;

        /// <summary>
        /// Maps a shared resource key from the imported document to the Id of the resource it was
        /// stored as, written once that resource has an Id.
        /// </summary>
        private readonly Dictionary<string, Guid> _sharedResourceImportKeyMap = new Dictionary<string, Guid>();
        /// <summary>
        /// Maps each imported item's ImportId to the Id of the stored item it was merged into or
        /// created as.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _sharedResourceItemImportIdMap = new Dictionary<Guid, Guid>();
        private readonly Dictionary<string, Guid> _repositoryImportNameMap = new Dictionary<string, Guid>();
        private readonly Dictionary<string, string> _repositoryRenameNameMap = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _configurationRenameNameMap = new Dictionary<string, string>();
        private readonly Dictionary<string, PlugInDescription> _plugInDescriptionCache = new Dictionary<string, PlugInDescription>();

        #region Fields

        /// <summary>
        /// Abort makes every reported problem throw an ImportException; any other value turns
        /// problems into warnings and skips the entry.
        /// </summary>
        private ActionOnImportValidationError _actionOnValidationError;
        private EncryptionDetailsDTO _encryptionDetails = null;
        /// <summary>
        /// Every status message in this file is recorded against this user id.
        /// </summary>
        private Guid _userId;

        /// <summary>
        /// Set to true once any shared resource or item has been imported successfully.
        /// </summary>
        private bool _itemsImported = false;
        /// <summary>
        /// Set to true by ThrowOrWarn and by the generic catch, including in warn-and-skip mode.
        /// </summary>
        public bool _validationErrorsOccurred = false;

        private Dictionary<string, Role> _rolesDictionary;

        #endregion

        #region Ctors
        
        /// <summary>
        /// Only stores the collaborators; the maps and flags get their starting values from their
        /// field initialisers, not here.
        /// </summary>
        public ImportManager(ISession session,
            IConfigurationManager configManager,
            IProjectManager projectManager,
            IRepositoryManager repositoryManager,
            ISharedResourceManager sharedResourceManager,
            IVariableNamespaceManager variableNamespaceManager,
            IAclManager aclManager,
            IImportExportSessionManager importExportSessionManager,
            IIssueManager issueManager,
            IServerAgentManager serverAgentManager,
            IUserManager userManager,
            IMessageBroker messaging,
            IActivityStreamManager activityStreamManager,
            IRoleManager roleManager,
            IGroupManager groupManager,
            IAuthorizationManager authorizationManager)
        {
            this._configurationManager = configManager;
            this._projectManager = projectManager;
            this._repositoryManager = repositoryManager;
            this._sharedResourceManager = sharedResourceManager;
            this._variableNamespaceManager = variableNamespaceManager;
            this._aclManager = aclManager;
            this._importExportSessionManager = importExportSessionManager;
            this._issueManager = issueManager;
            this._serverAgentManager = serverAgentManager;
            this._userManager = userManager;
            this._session = session;
            this._messaging = messaging;
            this._activityStreamManager = activityStreamManager;
            this._roleManager = roleManager;
            this._groupManager = groupManager;
            this._authorizationManager = authorizationManager;
        }

        #endregion

        #region Shared Resources

        /// <summary>
        /// Returns details only for resources that got through every check; a skipped selection
        /// adds nothing to the list. Unselected entries are ignored.
        /// </summary>
        private IList<ImportedSharedResourceDetails> ImportSharedResources(ImportedDocument importedDocument, IEnumerable<ImportEntitySelectionDTO> sharedResourceSelections)
        {
            List<ImportedSharedResourceDetails> importedSharedResources = new List<ImportedSharedResourceDetails>();
            
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing shared resources.");

            // ToDictionary throws if two shared resources in the document share an ImportId, and
            // this happens outside the per-selection try, so such a document fails before any
            // selection is handled.
            var sharedResourcesToImportMap = importedDocument.SharedResources.ToDictionary(sr => sr.ImportId, sr => sr);
            // Existing resources and registered agents are loaded once, before the loop, and
            // reused by every selection and by the item import.
            var allExistingSharedResources = _sharedResourceManager.GetSharedResources(SharedResourceLocation.All);
            var allRegisteredAgents = _serverAgentManager.GetRegisteredAgents(null);

            // Built lazily, only when a selection asks to overwrite, so imports that only add new
            // resources never build them.
            Dictionary<Guid, SharedResource> allExistingSharedResourcesIdMap = null;
            Dictionary<string, SharedResource> allExistingSharedResourcesKeyMap = null;
            foreach (var sharedResourceSelection in sharedResourceSelections)
            {
                if (!sharedResourceSelection.Selected)
                    continue;

                try
                {
                    // Ok, make sure this shared resource was in the document
                    ImportedSharedResource sharedResourceToImport = null;
                    // A selection whose ImportId is not in the document is reported and skipped.
                    if (!sharedResourcesToImportMap.TryGetValue(sharedResourceSelection.ImportId, out sharedResourceToImport))
                    {
                        ThrowOrWarn($"Could not find shared resource with id '{sharedResourceSelection.ImportId}' in imported document. Original shared resource name is '{sharedResourceSelection.Name}'", "shared resource");
                        continue;
                    }

                    // A resource with a null or empty item list has nothing to import, so it is
                    // rejected rather than stored without items.
                    if (sharedResourceToImport.Items == null || sharedResourceToImport.Items.Count < 1)
                    {
                        ThrowOrWarn($"Shared resource with id '{sharedResourceSelection.ImportId}' and name '{sharedResourceSelection.Name}' has no quota items in imported document.", "shared resource");
                        continue;
                    }

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Importing shared resource '{sharedResourceSelection.Name}'");

                    ImportedSharedResourceDetails importedSharedResourceDetails = new ImportedSharedResourceDetails();

                    SharedResource sharedResource = null;
                    // An existing resource is found first by the selection's MatchingId and, if
                    // there is none or it no longer exists, by the imported resource's Key. If
                    // neither matches, sharedResource stays null and a new resource is created
                    // below.
                    if (sharedResourceSelection.OverwriteExisting)
                    {
                        if (allExistingSharedResourcesIdMap == null)
                        {
                            allExistingSharedResourcesIdMap = allExistingSharedResources.ToDictionary(sr => sr.Id, sr => sr);
                        }
                        if (sharedResourceSelection.MatchingId == null || !allExistingSharedResourcesIdMap.TryGetValue(sharedResourceSelection.MatchingId.Value, out sharedResource))
                        {
                            if (allExistingSharedResourcesKeyMap == null)
                            {
                                // ToDictionary throws on duplicate keys among existing resources;
                                // the generic catch below turns that into an error for this
                                // selection.
                                allExistingSharedResourcesKeyMap = allExistingSharedResources.ToDictionary(sr => sr.Key, sr => sr);
                            }
                            allExistingSharedResourcesKeyMap.TryGetValue(sharedResourceToImport.Key, out sharedResource);
                        }
                    }

                    // Get names
                    string name = sharedResourceSelection.NewName;
                    string @namespace;
                    string sharedResourceLocation;
                    // With no new name, the selection's name and the document's namespace are used
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // New name will have been computed if name+namespace already exist - so if it hasn't been computed then no need to compute it
                        name = sharedResourceSelection.Name;
                        @namespace = sharedResourceToImport.Namespace;
                    }
                    else
                    {
                        string newName;
                        // The returned part is used as the namespace and the out part as the name.
                        // A blank part on either side keeps the document's namespace, and the name
                        // is replaced only when the out part is non-blank.
                        @namespace = name.SplitOnLastMatch(".", out newName);
                        if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(@namespace))
                        {
                            @namespace = sharedResourceToImport.Namespace;
                        }
                        if (!string.IsNullOrWhiteSpace(newName))
                        {
                            name = newName;
                        }
                    }

                    // The location prefix makes agent and server resources separate key spaces.
                    // For example, a server resource in namespace "Build" named "Lock" gives
                    // "Server.Build.Lock" and the key "server.build.lock".
                    sharedResourceLocation = sharedResourceToImport.ForAgent ? "Agent" : "Server";
                    string newFullName = sharedResourceLocation + "." + @namespace + "." + name;
                    string newLcKey = newFullName.ToLower();

                    // make sure no other resource has the new name
                    if (allExistingSharedResources.Any(sr => (sharedResource == null || sr.Id != sharedResource.Id) && sr.Key == newLcKey))
                    {
                        string message;
                        // The message names the new name only when one was given and it differs
                        // from the original name, ignoring case. Otherwise the clash is with the
                        // original name.
                        if (!string.IsNullOrWhiteSpace(sharedResourceSelection.NewName) && !sharedResourceSelection.NewName.Equals(sharedResourceSelection.Name, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The new name caused a clash
                            message = "Cannot import shared resource '" + sharedResourceSelection.Name + "' as another " + sharedResourceLocation + " shared resource exists with the specified new name '" + sharedResourceSelection.NewName + "' in the namespace '" + @namespace + "'";
                        }
                        else
                        {
                            message = "Cannot import shared resource '" + sharedResourceSelection.Name + "' as another " + sharedResourceLocation + " shared resource exists with the same name in the namespace '" + @namespace + "'";
                        }

                        ThrowOrWarn(message, "shared resource");
                        continue;
                    }

                    string statusMessage;
                    // A new resource gets the computed name. An existing one is renamed only when
                    // OverwriteExistingName is set; otherwise it keeps its current name even
                    // though the namespace below is still replaced.
                    if (sharedResource == null)
                    {
                        sharedResource = new SharedResource();
                        sharedResource.Name = name;
                        statusMessage = "Adding new shared resource '" + newFullName + "'";
                    }
                    else
                    {
                        if (sharedResourceSelection.OverwriteExistingName)
                        {
                            statusMessage = "Overwriting existing shared resource '" + sharedResource.FullName + "' with imported shared resource '" + sharedResourceSelection.Name + "' - renaming to name '" + name + "'";
                            sharedResource.Name = name;
                        }
                        else
                        {
                            statusMessage = "Overwriting shared resource '" + sharedResource.FullName + "' with imported variable '" + sharedResourceSelection.Name + "'";
                        }
                    }
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, statusMessage);

                    importedSharedResourceDetails.SharedResource = sharedResource;

                    SharedResourceType sharedResourceType;
                    // An unknown type string cannot be mapped to SharedResourceType. Abort mode
                    // throws; otherwise a warning is logged and the selection is skipped.
                    if (!Enum.TryParse(sharedResourceToImport.Type, out sharedResourceType))
                    {
                        string message1 = "Cannot import shared resource '" + sharedResourceSelection.Name + "' with namespace '" + @namespace + "' as it has invalid fields";
                        string message2 = "Shared resource type '" + sharedResourceToImport.Type + "' is not valid";
                        if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                        {
                            throw new ImportException(message1 + ": " + message2);
                        }
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, message1 + ": " + message2);
                        continue;
                    }
                    sharedResource.Type = sharedResourceType;

                    // Agent quota and quota list resources need quotas per agent on every item.
                    // Any stops at the first item without quotas, so at most one warning is
                    // reported before the whole resource is skipped.
                    if (sharedResourceToImport.ForAgent && (sharedResourceType == SharedResourceType.QuotaList || sharedResourceType == SharedResourceType.Quota))
                    {
                        bool hasItemWithoutQuotas = sharedResourceToImport.Items.Any(item =>
                        {
                            if (item.Quotas == null || !item.Quotas.Any())
                            {
                                string quotaMessage = sharedResourceType == SharedResourceType.QuotaList
                                    ? "Cannot import quota list agent shared resource '" + sharedResourceSelection.Name + "' as label '" + item.Label + "' has no agent quotas"
                                    : "Cannot import quota agent shared resource '" + sharedResourceSelection.Name + "' as it has no agent quota";
                                // In abort mode this throws out of the lambda, and the
                                // ImportException catch below rethrows it.
                                ThrowOrWarn(quotaMessage, "shared resource");
                                return true;
                            }
                            return false;
                        });
                        if (hasItemWithoutQuotas)
                            continue;
                    }

                    // These fields are copied only after every early check has passed, so a
                    // skipped selection does not leave these changes on an existing resource.
                    sharedResource.Namespace = @namespace;
                    sharedResource.ForAgent = sharedResourceToImport.ForAgent;
                    sharedResource.AllowAutomaticLabelCreation = sharedResourceToImport.AllowAutomaticLabelCreation;
                    sharedResource.AllowBuildCompletedTriggersToExceededQuota = sharedResourceToImport.AllowBuildCompletedTriggersToExceededQuota;

                    var validationMessage = "Cannot import the shared resource '" + sharedResourceSelection.Name + "' with namespace '" + @namespace + "' as it has invalid fields.";
                    // When validation fails in warn mode the resource is skipped before it is
                    // inserted or mapped.
                    if (!ValidateOrThrowOrWarn(sharedResource, validationMessage))
                        continue;

                    // An empty Id marks a resource created above in this pass, so only that one is
                    // inserted. The key map below needs its Id, which is why the insert comes
                    // first.
                    if (sharedResource.Id == Guid.Empty)
                    {
                        _session.Database.Insert(sharedResource);
                    }

                    // Register the key->id mapping
                    _sharedResourceImportKeyMap[sharedResourceToImport.Key] = sharedResource.Id;

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Importing labels and quotas for shared resource '{sharedResourceSelection.Name}'.");
                    // Items are imported after the resource is stored, because new items refer to
                    // it through their SharedResource property.
                    ImportSharedResourceItemsAndQuotas(allRegisteredAgents, sharedResourceSelection, sharedResourceToImport, sharedResource, sharedResourceType);
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Imported shared resource '{sharedResourceSelection.Name}'");
                    _itemsImported = true;
                    importedSharedResources.Add(importedSharedResourceDetails);
                }
                catch (ImportException)
                {
                    // Continue bubbling up
                    throw;
                }
                catch (Exception exception)
                {
                    _validationErrorsOccurred = true;
                    var message = $"An error occurred while importing variable {sharedResourceSelection.Name}: {exception.Message}";
                    if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                    {
                        throw new ImportException(message);
                    }
                    else
                    {
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, $"{message}. Skipping this shared resource.");
                    }
                }
            }
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing shared resources");
            return importedSharedResources;
        }

        /// <summary>
        /// Merges each imported item into the resource's existing items or creates new ones, then
        /// sets their quotas. For agent resources the quotas are per registered agent; otherwise
        /// there is one quota per item.
        /// </summary>
        private void ImportSharedResourceItemsAndQuotas(IEnumerable<RegisteredAgent> allRegisteredAgents, ImportEntitySelectionDTO sharedResourceSelection, ImportedSharedResource sharedResourceToImport, SharedResource sharedResource, SharedResourceType sharedResourceType)
        {
            foreach (var importedSharedResourceItem in sharedResourceToImport.Items)
            {
                // sanity check
                if (importedSharedResourceItem.ForAgent != sharedResourceToImport.ForAgent)
                {
                    continue;
                }
                // The existing item is looked up by ForAgent and, for labelled quotas, by label,
                // so each imported label updates its own item.
                var sharedResourceItem = sharedResource.Items.FirstOrDefault(i => i.ForAgent == sharedResourceToImport.ForAgent
                    && (sharedResourceType != SharedResourceType.QuotaList || i.Label == importedSharedResourceItem.Label));
                bool sharedResourceItemIsNew = false;
                // With no matching item, a new one is built in memory and inserted only if it
                // passes validation below.
                if (sharedResourceItem == null)
                {
                    sharedResourceItem = new SharedResourceItem { ForAgent = sharedResourceToImport.ForAgent, SharedResource = sharedResource };
                    sharedResourceItemIsNew = true;
                }

                if (sharedResourceToImport.ForAgent)
                {
                    foreach (var itemQuotaNode in importedSharedResourceItem.Quotas)
                    {
                        // An agent matches by host name (ignoring case) plus port, or by its Id
                        // equal to the quota's ImportId, so agents can be found on a different
                        // server as long as host and port agree.
                        var matchingAgent = allRegisteredAgents.FirstOrDefault(a => (a.Hostname.Equals(itemQuotaNode.AgentHostName, StringComparison.InvariantCultureIgnoreCase) && a.Port == itemQuotaNode.AgentPort) || a.Id == itemQuotaNode.ImportId);
                        if (matchingAgent == null)
                        {
                            ThrowOrWarn($"Cannot import shared resource item quota for agent '{itemQuotaNode.AgentHostName}:{itemQuotaNode.AgentPort}' for shared resource '{sharedResourceSelection.Name}' as agent is not found", "shared resource");
                            continue;
                        }

                        // An existing quota matches the agent by Id or by stored host name and
                        // port, so re-importing updates that quota rather than adding a duplicate.
                        var sharedResourceItemQuota = sharedResourceItem.Quotas.FirstOrDefault(q =>
                            q.AgentId == matchingAgent.Id ||
                            (string.Equals(q.AgentHostName, matchingAgent.Hostname, StringComparison.InvariantCultureIgnoreCase) && q.AgentPort == matchingAgent.Port)
                           );

                        if (sharedResourceItemQuota == null)
                        {
                            sharedResourceItemQuota = new SharedResourceItemQuota();
                            sharedResourceItemQuota.AgentId = matchingAgent.Id;
                            sharedResourceItemQuota.SharedResourceItem = sharedResourceItem;
                            // A new quota of an existing item is inserted before the item's
                            // validation below runs, so it is stored even if that validation later
                            // skips the item. A new item's quotas are saved with the item.
                            if (!sharedResourceItemIsNew)
                                _session.Database.Insert(sharedResourceItemQuota);
                            sharedResourceItem.Quotas.Add(sharedResourceItemQuota);
                        }

                        // Infinite resources get int.MaxValue and Single resources get 1, whatever
                        // the document says; only other types take the imported quota. For
                        // example, a Single resource imported with quota 5 stores 1.
                        sharedResourceItemQuota.Quota = sharedResourceType == SharedResourceType.Infinite ? int.MaxValue : sharedResourceType == SharedResourceType.Single ? 1 : itemQuotaNode.Quota;
                        // Host name and port are copied from the document even when the agent was
                        // matched by Id.
                        sharedResourceItemQuota.AgentHostName = itemQuotaNode.AgentHostName;
                        sharedResourceItemQuota.AgentPort = itemQuotaNode.AgentPort;
                    }
                }
                else
                {
                    // Server items use the same rule as agent quotas: int.MaxValue for Infinite, 1
                    // for Single, otherwise the imported value.
                    sharedResourceItem.Quota = sharedResourceType == SharedResourceType.Infinite ? int.MaxValue : sharedResourceType == SharedResourceType.Single ? 1 : importedSharedResourceItem.Quota;
                }

                // Only quota lists keep their imported labels. Every other type stores its single
                // item under the label "default".
                sharedResourceItem.Label = (sharedResourceType == SharedResourceType.QuotaList) ? importedSharedResourceItem.Label : "default";
                var validationMessage = "Cannot import the shared resource item with label '" + importedSharedResourceItem.Label + "' for shared resource '" + sharedResourceSelection.Name + "' as it has invalid fields.";
                // A failed validation in warn mode skips inserting a new item, but quotas already
                // set on an existing item stay changed in memory.
                if (ValidateOrThrowOrWarn(sharedResourceItem, validationMessage))
                {
                    // Only new items are inserted and added to the resource's list; existing items
                    // were changed in place.
                    if (sharedResourceItemIsNew)
                    {
                        _session.Database.Insert(sharedResourceItem);
                        sharedResource.Items.Add(sharedResourceItem);
                    }
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, $"Imported shared resource item with label '{importedSharedResourceItem.Label}' for shared resource '{sharedResourceSelection.Name}'");
                    _itemsImported = true;
                }

                // map import ids, once a new item has its id from the insert
                _sharedResourceItemImportIdMap[importedSharedResourceItem.ImportId] = sharedResourceItem.Id;
            }
        }

        /// <summary>
        /// Always marks that a validation error occurred. In abort mode it throws an
        /// ImportException with the message. Otherwise it removes one trailing period and adds a
        /// skip notice; for example, "Agent not found." with skipItem "shared resource" is logged
        /// as "Agent not found. Skipping this shared resource". Callers must skip the entry
        /// themselves after it returns.
        /// </summary>
        private void ThrowOrWarn(string message, string skipItem = null)
        {
            _validationErrorsOccurred = true;
            if (_actionOnValidationError == ActionOnImportValidationError.Abort)
            {
                throw new ImportException(message);
            }
            else
            {
                // The trailing period is removed so the ". " joining the skip notice does not give
                // a double period.
                if (!string.IsNullOrEmpty(message) && message.EndsWith("."))
                {
                    message = message.Substring(0, message.Length - 1);
                }
                string skipMsg = string.IsNullOrWhiteSpace(skipItem) ? "Skipping" : "Skipping this " + skipItem;
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, message + ". " + skipMsg);
            }
        }

        #endregion
    }
}
