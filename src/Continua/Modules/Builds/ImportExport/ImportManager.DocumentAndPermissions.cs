/*
 * Imports the parts of an imported document that the user selected, checks the administration
 * permission for global items, and then either rolls everything back or commits and notifies the
 * rest of the server. ImportDocument drives the flow in a fixed order. Global variables, shared
 * resources, issue connectors and global repositories come first, then the project's variables,
 * repositories, details and configurations, with results gathered into an ImportedItems. After
 * that, SetPermissions writes the collected security entries before the save, and
 * SendMessagesAndInitialiseRepositories publishes change messages and starts repository
 * initialisation or reset after it. Shared state lives in instance fields (lookup maps, the user
 * id, the imported and validation-error flags, a cached roles dictionary), some of which
 * ImportDocument clears or sets at its start, and every outcome is reported to the session manager
 * as status messages for the importing user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common.Membership;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.DTO;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.Repositories;
using Continua.Plugins.DTO;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Messaging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Variables;
using ChangeType = Continua.Shared.Messaging.ChangeType;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        /// <summary>
        /// Any exception or rollback ends with a new ImportedItems being returned instead of the
        /// populated one, so the result alone does not show what was written before a failure.
        /// Errors are reported as status messages rather than rethrown.
        /// </summary>
        public ImportedItems ImportDocument(Guid userId, ImportSelectionDTO selections, ImportedDocument importedDocument)
        {
            var importedItems = new ImportedItems();
            try
            {
                // These lookup maps are instance fields used across the import steps, so they are
                // cleared here to stop entries from an earlier import on the same instance
                // affecting this one.
                _repositoryImportNameMap.Clear();
                _sharedResourceImportKeyMap.Clear();
                _sharedResourceItemImportIdMap.Clear();
                _configurationRenameNameMap.Clear();
                _repositoryImportNameMap.Clear();

                // Kept in fields so the later steps and helpers, including every status message
                // call below, can use them without passing them along.
                _actionOnValidationError = selections.ActionOnValidationError;
                _encryptionDetails = selections.EncryptionDetails;
                _userId = userId;

                // Tri-state cache: null means the Manage CI Server permission has not been checked
                // yet. Each group below only queries it while it is still null, so it is looked up
                // at most once per import, and only if some global group is actually selected.
                bool? hasManageCiServerPermission = null;

                var project = selections.ProjectDetails;
                Project importedProject = null;
                var createdProject = false;
                if (project != null)
                {
                    // Returns whether a new project was created and hands the project back through
                    // importedProject, whose non-null value gates every project-scoped step
                    // further down.
                    createdProject = GetOrCreateProject(project, out importedProject);
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning,  "Project details not provided. Importing global items only");
                    // Without a project only global items can be imported, so the administration
                    // permission is demanded up front, and the cache is set to true once this call
                    // returns.
                    _authorizationManager.EnsureHasAllPermissions("Administration.ManageCIServer");
                    hasManageCiServerPermission = true;
                }

                var variables = selections.Variables;
                if (variables != null)
                {
                    // NewScope <= Global takes every scope ordered at or below Global in the enum.
                    // Project and configuration variables are matched exactly later, once the
                    // project exists.
                    var selectedGlobalVariables = variables.Where(v => (v.NewScope <= ScopeType.Global) && v.Selected);
                    if (selectedGlobalVariables.Any())
                    {
                        if (!hasManageCiServerPermission.HasValue)
                        {
                            hasManageCiServerPermission = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
                        }

                        if (!hasManageCiServerPermission.Value)
                        {
                            // If ThrowOrWarn returns instead of throwing, this group is skipped
                            // and the import carries on with the next group.
                            ThrowOrWarn("Cannot import global variables as you do not have Manage CI Server permission.");
                        }
                        else
                        {
                            var applicationVariableNamespace = _variableNamespaceManager.GetApplicationNamespace();
                            // Global variables go into the application namespace, which is also
                            // handed back through the result.
                            ImportVariables(importedDocument, applicationVariableNamespace, selectedGlobalVariables);
                            importedItems.ApplicationVariableNamespace = applicationVariableNamespace;
                        }
                    }
                }

                var sharedResources = selections.SharedResources;
                if (sharedResources != null)
                {
                    var selectedResources = sharedResources.Where(sr => sr.Selected);
                    if (selectedResources.Any())
                    {
                        if (!hasManageCiServerPermission.HasValue)
                        {
                            hasManageCiServerPermission = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
                        }

                        if (!hasManageCiServerPermission.Value)
                        {
                            ThrowOrWarn("Cannot import shared resources as you do not have Manage CI Server permission.");
                        }
                        else
                        {
                            // Only the selected shared resources are passed, and the returned list
                            // becomes the result's SharedResources.
                            importedItems.SharedResources = ImportSharedResources(importedDocument, selectedResources);
                        }
                    }
                }

                var issueConnectors = selections.IssueConnectors;
                if (issueConnectors != null)
                {
                    var selectedIssueConnectors = issueConnectors.Where(sr => sr.Selected);
                    if (selectedIssueConnectors.Any())
                    {
                        if (!hasManageCiServerPermission.HasValue)
                        {
                            hasManageCiServerPermission = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
                        }

                        if (!hasManageCiServerPermission.Value)
                        {
                            ThrowOrWarn("Cannot import issue connectors as you do not have Manage CI Server permission.");
                        }
                        else
                        {
                            importedItems.IssueConnectors = ImportIssueConnectors(importedDocument, selectedIssueConnectors);
                        }
                    }
                }

                // Materialised once, so every ImportRepositories and ImportConfigurations call
                // below works against the same list instance.
                var allRepositories = _repositoryManager.GetAllRepositories().ToList();

                var repositories = selections.Repositories;
                if (repositories != null)
                {
                    var selectedGlobalRepositories = repositories.Where(v => (v.NewScope <= ScopeType.Global) && v.Selected);
                    if (selectedGlobalRepositories.Any())
                    {
                        if (!hasManageCiServerPermission.HasValue)
                        {
                            hasManageCiServerPermission = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
                        }

                        if (!hasManageCiServerPermission.Value)
                        {
                            ThrowOrWarn("Cannot import global repositories as you do not have Manage CI Server permission.");
                        }
                        else
                        {
                            // This assignment sets the result's repository list, and the project
                            // and configuration steps below append to it with AddRange.
                            importedItems.Repositories = ImportRepositories(importedDocument, selectedGlobalRepositories, allRepositories);
                        }
                    }
                }

                //Now that the repository security has imported we can import project variables that may use those repositories
                if (importedProject != null)
                {
                    // The project name is passed here before the possible rename below, and
                    // SendMessagesAndInitialiseRepositories later compares projectDetails.OldName
                    // with the final name to decide whether to record a rename.
                    var importedProjectDetails = new ImportedProjectDetails(importedProject.Name, createdProject);
                    // The imported flag accumulates across steps. Creating a project is enough on
                    // its own to make the import commit.
                    _itemsImported = _itemsImported || createdProject;

                    // A rename needs all three conditions. For example, overwrite set with a
                    // current name "Web" and a new name "Web" changes nothing and does not mark
                    // the import as having changed anything.
                    if (project.OverwriteProjectName && (project.NewProjectName != null) && (importedProject.Name != project.NewProjectName))
                    {
                        importedProject.Name = project.NewProjectName;
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Renaming project to: '" + importedProject.Name + "'");
                        _itemsImported = true;
                    }

                    //Project Variables
                    if (variables != null)
                    {
                        // Unlike the global filter, project scope is matched exactly, so
                        // configuration-scoped variables are not taken here.
                        var selectedProjectVariables = variables.Where(v => (v.NewScope == ScopeType.Project) && v.Selected);
                        if (selectedProjectVariables.Any())
                        {
                            ImportVariables(importedDocument, importedProject.Variables, selectedProjectVariables);
                        }
                    }

                    //Project Repositories
                    if (repositories != null)
                    {
                        var selectedProjectRepositories = repositories.Where(r => (r.NewScope == ScopeType.Project) && r.Selected);
                        if (selectedProjectRepositories.Any())
                        {
                            // Passing importedProject makes these repositories project-scoped.
                            // They are appended after the global ones, so both appear in the
                            // result.
                            importedItems.Repositories.AddRange(ImportRepositories(importedDocument, selectedProjectRepositories, allRepositories, importedProject, null));
                        }
                    }

                    //Now that the security has imported we can import the project details
                    if (project.OverwriteProjectDetails || (project.ProjectImportSelection == ProjectImportOption.ImportToExisting))
                    {
                        // Details are copied only when the user chose to overwrite them or to
                        // import into an existing project, and the document actually carries them.
                        // Otherwise the existing description, build-number and version settings
                        // stay as they are.
                        if ((importedDocument.Project != null) && importedDocument.Project.DetailsIncluded)
                        {
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing project details");

                            importedProject.Description = importedDocument.Project.Description;
                            importedProject.DecrementBuildNumberOnDiscard = importedDocument.Project.DecrementBuildNumberOnDiscard;
                            importedProject.DailyBuildNumberResetNumber = importedDocument.Project.DailyBuildNumberResetNumber;
                            importedProject.VersionFormat = importedDocument.Project.VersionFormat;

                            _itemsImported = true;
                        }
                    }

                    //Configurations depend on project variables 
                    //(configuration variables always depend on project variables, but if the project variables were not imported for the project, these will be the existing project variables)
                    //Configurations depend on repositories and issue connectors

                    var configurations = selections.Configurations;
                    if (configurations != null)
                    {
                        if (configurations.Any(r => r.Selected))
                        {
                            // Configuration-scoped variables and repositories are passed as lazy
                            // filters, or as null when the selection list is absent. The whole
                            // configurations list is passed below, not just the selected entries.
                            var selectedConfigurationVariables = variables == null ? null : variables.Where(v => (v.NewScope == ScopeType.Configuration) && v.Selected);
                            var selectedConfigurationRepositories = repositories == null ? null : repositories.Where(r => (r.NewScope == ScopeType.Configuration) && r.Selected);

                            IList<ImportedRepositoryDetails> newlyCreatedRepositories;
                            // Repositories created while importing configurations come back
                            // through newlyCreatedRepositories and are appended, so they also get
                            // creation messages and initialisation after the commit.
                            importedItems.Configurations = ImportConfigurations(importedDocument, importedProject, configurations, selectedConfigurationVariables, selectedConfigurationRepositories, allRepositories, out newlyCreatedRepositories, project.OverwriteConfigurationPermissions);
                            importedItems.Repositories.AddRange(newlyCreatedRepositories);
                        }
                    }

                    // SetPermissions and SendMessagesAndInitialiseRepositories read the project
                    // from here, not from the local variable.
                    importedProjectDetails.Project = importedProject;

                    //Project Security
                    if (project.OverwriteProjectPermissions && (importedDocument.Project != null))
                    {
                        // The entries are only carried here. They are written later by
                        // SetPermissions, after every item has been imported.
                        importedProjectDetails.SecurityEntries = importedDocument.Project.SecurityEntries;
                        _itemsImported = true;
                    }

                    importedItems.ProjectDetails = importedProjectDetails;
                }

                // Under SkipContinueAndFail, validation errors let the import run to the end, and
                // then every change is discarded here instead of being committed.
                if (_validationErrorsOccurred && (_actionOnValidationError == ActionOnImportValidationError.SkipContinueAndFail))
                {
                    //Revert everything
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Rolling back transaction");

                    _session.Database.RollbackTransaction(false);

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Failed, "Import failed!");

                    // A rolled-back import returns a new ImportedItems, so nothing is reported as
                    // imported.
                    return new ImportedItems();
                }
                else
                {
                    //We will only commit if changes were made
                    if (_itemsImported)
                    {
                        //Now everything is done, set all the permissions
                        var clearedPermissions = SetPermissions(importedItems);

                        // Permissions are applied before the save. If nothing was imported, no
                        // save happens and the method still reports completion and returns
                        // importedItems.
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Committing changes...");
                        // Once this returns the import is committed. Failures from here on are
                        // handled by the inner catch and no longer roll back.
                        _session.Database.SaveChanges();

                        //It is important to send these message after the Commit so that if the client queries for
                        //the item it will already be there

                        try
                        {
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Import committed!");

                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Sending change messages to clear caches and initialise any new repositories...");
                            // Runs only after the commit, so anything reacting to these messages
                            // finds the new or updated items already stored.
                            SendMessagesAndInitialiseRepositories(importedItems);

                            if (clearedPermissions)
                            {
                                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Clearing the permissions cache...");
                                // The permissions cache is cleared only when SetPermissions wrote
                                // at least one security entry.
                                _aclManager.ClearPermissionsCache();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reports the failure, but the committed data stays in place even
                            // though a new ImportedItems is returned below.
                            if (ex is ImportException)
                            {
                                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, ex.Message);
                            }
                            else
                            {
                                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "An unexpected error occurred: " + ex.ToDetailedString());
                            }
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "An error occurred while sending change messages to clear caches and initialise any new repositories.");
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "The import has already completed and is committed.");
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "It is recommended that you restart Continua CI Server service to clear the caches.");
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "Please report this to error to RentaRel.");
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Complete, "Import complete");

                            return new ImportedItems();
                        }
                    }
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Complete, "Import complete");
                }
                return importedItems;
            }
            catch (Exception ex)
            {
                // ImportException messages are shown as they are, while other exceptions are
                // reported with their full detail through ToDetailedString.
                if (ex is ImportException)
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, ex.Message);
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, "An unexpected error occurred: " + ex.ToDetailedString());
                }
                // A rollback is attempted only while a transaction is still open.
                if (_session.Database.HasTransaction())
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Rolling back transaction");
                    _session.Database.RollbackTransaction(false);
                }

                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Failed, "Import failed!");

                return new ImportedItems();
            }
        }

        /// <summary>
        /// Writes the imported security entries for each imported configuration and then for the
        /// project, and returns true if any entry was created or updated so the caller knows to
        /// clear the permissions cache. A global-only import has no ProjectDetails, so nothing is
        /// written. For example, with three entries where one names an unknown user and two
        /// succeed, the result is true.
        /// </summary>
        private bool SetPermissions(ImportedItems importedItems)
        {
            var clearedPermissions = false;

            var projectDetails = importedItems.ProjectDetails;
            if (projectDetails != null)
            {
                var project = projectDetails.Project;

                //Configurations
                foreach (var configurationDetails in importedItems.Configurations)
                {
                    var configuration = configurationDetails.Configuration;

                    // A created configuration also gets the current user's administrator role
                    // added to its imported list before its entries are written.
                    if (configurationDetails.Created)
                    {
                        //always add configuration administrator for current user if needed (this is because being configuration administrator is not enough to import a configuration) 

                        //First try to find in the import XML
                        AddRoleForCurrentUserIfMissing(configurationDetails, "Configuration Administrator");
                    }

                    //Apply the configuration permissions
                    foreach (var securityEntry in configurationDetails.SecurityEntries)
                    {
                        // The call comes first in the expression so it always runs. Written as
                        // clearedPermissions || Create..., short-circuiting would skip every entry
                        // after the first successful write.
                        clearedPermissions = CreateOrUpdateSecurityEntry(configuration, securityEntry) || clearedPermissions;
                    }
                }

                //Project

                if (projectDetails.Created)
                {
                    //first try to find in the import XML
                    AddRoleForCurrentUserIfMissing(projectDetails, "Project Administrator");
                }

                // Project entries are written after all configuration entries, including any
                // administrator role added just above for a created project.
                foreach (var securityEntry in projectDetails.SecurityEntries)
                {
                    clearedPermissions = CreateOrUpdateSecurityEntry(project, securityEntry) || clearedPermissions;
                }
            }
            return clearedPermissions;
        }


        /// <summary>
        /// Sends the post-commit notifications: activity records for the project and new
        /// configurations, configuration change messages, one agent compatibility message, and
        /// repository messages with initialisation or reset. It returns early for global-only
        /// imports, so global repositories imported without a project get no messages or
        /// initialisation here.
        /// </summary>
        private void SendMessagesAndInitialiseRepositories(ImportedItems importedItems)
        {
            var projectDetails = importedItems.ProjectDetails;
            if (projectDetails == null)
                return;

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Recording project update/creation activity...");

            var project = projectDetails.Project;

            if (projectDetails.Created)
            {
                // The project link is formatted as "name (slug)".
                _activityStreamManager.Record(projectDetails.Project, null, "Create", "The project '{0}' has been created.", Link.Tag(Continua.Common.ActivityStream.EntityType.Project, project.Id, "{0} ({1})", project.Name, project.Slug));
            }
            else
            {
                // For an existing project, a rename is recorded only when the name captured before
                // the rename differs from the final name.
                if (projectDetails.OldName != project.Name)
                {
                    _activityStreamManager.Record(projectDetails.Project, null, "Update", "The project '{0}' has been changed to '{1}'.", projectDetails.OldName, project.Name);
                }
            }

            foreach (var configurationDetails in importedItems.Configurations)
            {
                var configuration = configurationDetails.Configuration;

                if (configurationDetails.Created)
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Recording creation of configuration '" + configuration.Name + "' and sending change message...");
                    _activityStreamManager.Record(configuration, project, project, "Create", "Configuration '{0}' has been created in the '{1}' project.", Link.Tag(Continua.Common.ActivityStream.EntityType.Configuration, configuration.Id, configuration.Name), Link.Tag(Continua.Common.ActivityStream.EntityType.Project, project.Id, project.Name));

                    // Created configurations are sent with EnableChangeType.None, while updated
                    // ones pass the EnabledChanged value gathered during the import.
                    _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, project.Id, ChangeType.Created, Continua.Shared.Messaging.EnableChangeType.None));
                }
                else
                {
                    //Updated
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Sending change message for configuration '" + configuration.Name + "'...");
                    // The project id is taken from the configuration's own Project here, not from
                    // the imported project variable.
                    _messaging.Publish(new ConfigurationChangedMessage(configuration.Id, configuration.Project.Id, ChangeType.Updated, configurationDetails.EnabledChanged));
                }
            }

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Sending message to update agent compatibility cache...");

            //Always send this, it's harmless and not worth sending extra messages if config hasn't changed
            _messaging.Publish(new ProjectNameOrVariablesUpdatedMessage(project.Id));

            foreach (var importedRepositoryDetails in importedItems.Repositories)
            {
                var repository = importedRepositoryDetails.Repository;
                // Entries without a Repository are skipped.
                if (repository == null)
                    continue;

                if (importedRepositoryDetails.Created)
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Sending creation message for repository '" + repository.Name + "'...");
                    _messaging.Publish(new EntityChangedMessage<Repository>(repository.Id, ChangeType.Created));

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Triggering initialisation for new repository '" + repository.Name + "'...");
                    // Initialisation is triggered only after the creation message has been
                    // published.
                    _repositoryManager.InitialiseRepository(repository.Id);
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Sending updated message for repository '" + repository.Name + "'...");
                    _messaging.Publish(new EntityChangedMessage<Repository>(repository.Id, ChangeType.Updated));

                    // Only updated repositories flagged RequiresReset are reset. Newly created
                    // ones are initialised instead.
                    if (importedRepositoryDetails.RequiresReset)
                    {
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Repository with imported name '" + repository.Name + "' requires a reset.");
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Triggering reset for repository '" + repository.Name + "'...");
                        _repositoryManager.Reset(repository, false);
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure the current user holds roleName on an item the import created, by editing the
        /// imported entry list before SetPermissions writes it. An existing entry is matched by
        /// name only. If there is none, a User entry is added, and the role is added once, so
        /// running it twice leaves a single copy. It does nothing when there is no current user.
        /// </summary>
        private void AddRoleForCurrentUserIfMissing(ImportedSecurableItemDetails importedSecurableDetails, string roleName)
        {
            if (_session.CurrentUser == null)
                return;

            //first try to find in the import XML
            var userImportedSecurityEntry = importedSecurableDetails.SecurityEntries.FirstOrDefault(se => se.Name == _session.CurrentUser.Name);
            if (userImportedSecurityEntry == null)
            {
                userImportedSecurityEntry = new ImportedAccessControlListEntry
                {
                    Type = "User",
                    Name = _session.CurrentUser.Name
                };

                importedSecurableDetails.SecurityEntries.Add(userImportedSecurityEntry);
            }

            if (!userImportedSecurityEntry.Roles.Contains(roleName))
            {
                userImportedSecurityEntry.Roles.Add(roleName);
            }
        }

        /// <summary>
        /// Resolves the entry's user or group by name, converts its permissions and roles, and
        /// writes the ACL entry, returning true once the write call returns. It returns false with
        /// a warning when the principal is not found or any exception occurs, so one bad entry does
        /// not stop the others. securableType and securableName are used only in messages and stay
        /// empty for securables that are neither a configuration nor a project.
        /// </summary>
        private bool CreateOrUpdateSecurityEntry(ISecurable securable, ImportedAccessControlListEntry importedSecurityEntry)
        {
            var securableType = "";
            var securableName = "";

            var configuration = securable as Configuration;
            if (configuration == null)
            {
                var project = securable as Project;
                if (project != null)
                {
                    securableType = "project";
                    securableName = project.Name;
                }
            }
            else
            {
                securableType = "configuration";
                securableName = configuration.Name;
            }

            try
            {
                SecurityEntity securityEntity = null;

                User user;
                // Type is compared exactly against "User" and "Group". Any other value, or a name
                // that isn't found, leaves securityEntity null and is reported as not found.
                if ((importedSecurityEntry.Type == "User") && _userManager.TryGetUserByUserName(importedSecurityEntry.Name, out user))
                {
                    securityEntity = user;
                }
                else
                {
                    Group group;
                    if ((importedSecurityEntry.Type == "Group") && _groupManager.TryGetGroupByName(importedSecurityEntry.Name, out group))
                    {
                        securityEntity = group;
                    }
                }

                if (securityEntity == null)
                {
                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, importedSecurityEntry.Type + " with name " + importedSecurityEntry.Name + " not found. Permission assignment on " + securableType + " with name '" + securableName + "' ignored.");
                    return false;
                }

                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Creating or updating permission assignment for " + importedSecurityEntry.Type + " with name '" + importedSecurityEntry.Name + "' on " + securableType + " with name '" + securableName + "'.");

                // Assignment types that Enum.TryParse rejects (case-sensitive by default) become
                // null items, as do unknown role names below. Both sequences are lazy, so the
                // parsing and lookups run only when CreateOrUpdateACLEntry enumerates them.
                var permissionAssignments = importedSecurityEntry.Permissions.Select(pa =>
                {
                    AssignmentType assignmentType;
                    if (!Enum.TryParse(pa.AssignmentType, out assignmentType))
                        return null;

                    return new PermissionAssignment(pa.Permission, assignmentType);
                });
                
                var roles = importedSecurityEntry.Roles.Select(s =>
                {
                    Role role;
                    // Roles are matched by exact name against the cached dictionary.
                    if (!GetRolesDictionary().TryGetValue(s, out role))
                        return null;

                    return role;
                });

                _aclManager.CreateOrUpdateACLEntry(securityEntity, securable, permissionAssignments, roles, false, false);

                return true;
            }
            catch (Exception ex)
            {
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "An error occurred while creating or updating permission assignment for " + importedSecurityEntry.Type + " with name '" + importedSecurityEntry.Name + "' on " + securableType + " with name '" + securableName + "': " + ex.Message + ". Permission assignment ignored.");
                return false;
            }
        }

        /// <summary>
        /// Builds the name-to-role map on first use and keeps it in a field that ImportDocument
        /// does not clear, so it lasts across imports on the same instance. Duplicate role names
        /// would make ToDictionary throw ArgumentException.
        /// </summary>
        private Dictionary<string, Role> GetRolesDictionary()
        {
            if (_rolesDictionary == null)
            {
                //This should be a small set so it's very unlikely that we won't be able to find roles here because they have been added since
                _rolesDictionary = _roleManager.GetRoles().ToDictionary(r => r.Name, r => r);
            }
            return _rolesDictionary;
        }
    }
}
