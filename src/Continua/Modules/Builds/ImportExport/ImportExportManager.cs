/*
 * Drives the review stage of importing an exported project. It parses the uploaded text and keeps
 * the parsed document in a per-user session. On later requests it builds selection rows for
 * configurations, repositories, variables, shared resources and issue connectors by matching
 * imported items against existing ones by name and working out whether each can be created or
 * overwritten. Once past their input checks, the later public methods read the document that
 * ParseImportFile stored for the same user ID and throw SessionTimeoutException if none is found,
 * so parsing must come first. Choices the user already made come back in an ImportSelectionDTO and
 * are laid over freshly computed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Repositories;
using Continua.Projects;
using Continua.Shared.Exceptions;
using Continua.SharedResources;
using Continua.Variables;
using Continua.Common.Enums;
using Continua.API;
using Continua.Modules.Builds.Issues;
using Continua.Membership;
using Continua.Core.EntityInterfaces;
using Continua.Shared.Variables;
using Continua.Modules.Builds.ImportExport.Import;

namespace Continua.Modules.Builds.ImportExport
{
    /// <summary>
    /// Keeps no per-request state of its own. Everything carried between the parse, review and
    /// start steps lives in the import/export session manager, so each call recomputes matches and
    /// permissions from current data.
    /// </summary>
    public class ImportExportManager : IImportExportManager
    {
        #region fields
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        private readonly IRepositoryManager _repositoryManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        /// <summary>
        /// Per-user store for the parsed document and for the final selections. Every public method
        /// below reads from or writes to it.
        /// </summary>
        private readonly IImportExportSessionManager _importExportSessionManager;
        private readonly IIssueManager _issueManager;
        private readonly IAuthorizationManager _authorizationManager;
        #endregion

        public ImportExportManager(IConfigurationManager configManager, IProjectManager projectManager,
            IRepositoryManager repositoryManager, ISharedResourceManager sharedResourceManager,
            IVariableNamespaceManager variableNamespaceManager, IImportExportSessionManager importExportSessionManager,
            IIssueManager issueManager, IAuthorizationManager authorizationManager
            )
        {
            _configurationManager = configManager;
            _projectManager = projectManager;
            _repositoryManager = repositoryManager;
            _sharedResourceManager = sharedResourceManager;
            _variableNamespaceManager = variableNamespaceManager;
            _importExportSessionManager = importExportSessionManager;
            _issueManager = issueManager;
            _authorizationManager = authorizationManager;
        }

        /// <summary>
        /// Returns only the parser messages when parsing fails. On success it stores the document
        /// and reports which existing project, if any, the import lines up with, first by slug and
        /// then by name.
        /// </summary>
        public ImportProjectDetailsDTO ParseImportFile(string fileContent, Guid userID)
        {
            var importProjDetailsDTO = new ImportProjectDetailsDTO();

            // Parse returns null when the content cannot be used. Its messages are copied onto the
            // result either way, so the caller can show why the import failed.
            var importedDoc = Import.ImportFileParser.Parse(fileContent, out var messages);
            importProjDetailsDTO.Messages = messages;

            if (importedDoc == null)
            {
                return importProjDetailsDTO;
            }

            // Stored before any matching so that the later Get methods and StartImport can find
            // the document under this user ID.
            _importExportSessionManager.StoreImportedDocument(userID, importedDoc);

            importProjDetailsDTO.ImportSuccess = true;
            importProjDetailsDTO.Name = importedDoc.Project.Name;
            importProjDetailsDTO.Slug = importedDoc.Project.Slug;
            importProjDetailsDTO.DetailsIncluded = importedDoc.Project.DetailsIncluded;
            // These flags only record whether permission entries are present anywhere in the file,
            // at project level or on any configuration.
            importProjDetailsDTO.ProjectPermissionsIncluded = importedDoc.Project.SecurityEntries.Any();
            importProjDetailsDTO.ConfigurationPermissionsIncluded = importedDoc.Project.Configurations.Any(c => c.SecurityEntries.Any());

            // Slug lookup comes first. For example, an import named "Web App" with slug "web-app"
            // that meets an existing project with slug "web-app" named "WEB APP" gives IsSlugMatch
            // true, and the case-insensitive comparison below gives IsNameMatch true.
            var isSlugMatch = _projectManager.TryGetProjectBySlug(importProjDetailsDTO.Slug, out var project, true, "Projects.Edit");
            bool isNameMatch;
            // Falls back to a name lookup when the slug found nothing. IsSlugMatch then stays
            // false and IsNameMatch reflects only the name lookup.
            if (!isSlugMatch || project == null)
            {
                isNameMatch = _projectManager.TryGetProjectByName(importProjDetailsDTO.Name, out project, true, "Projects.Edit");
            }
            else
            {
                isNameMatch = project.Name.Equals(importProjDetailsDTO.Name, StringComparison.InvariantCultureIgnoreCase);
            }

            // Match fields are filled only when one of the lookups produced a project; otherwise
            // they keep their defaults and the caller sees no match.
            if (project != null)
            {
                importProjDetailsDTO.MatchingProjectName = project.Name;
                importProjDetailsDTO.MatchingProjectSlug = project.Slug;
                importProjDetailsDTO.MatchingProjectId = project.Id;
                importProjDetailsDTO.IsSlugMatch = isSlugMatch;
                importProjDetailsDTO.IsNameMatch = isNameMatch;
            }

            return importProjDetailsDTO;
        }

        /// <summary>
        /// Builds one row per configuration in the imported project. It returns an empty list,
        /// without touching the session, when selections or their ProjectDetails are missing.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedConfigurations(Guid userId, ImportSelectionDTO selections)
        {
            var importedConfigurationDetails = new List<ImportEntitySelectionDTO>();

            if (selections?.ProjectDetails == null)
            {
                return importedConfigurationDetails;
            }

            var projectDetailsFromImportFile = selections.ProjectDetails;

            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            Project destinationProject = null;
            // Any option other than these two leaves the destination null. That means no existing
            // configurations to match and create permission granted by default.
            switch (projectDetailsFromImportFile.ProjectImportSelection)
            {
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToExisting:
                    if (!_projectManager.TryGetProjectById(projectDetailsFromImportFile.MatchingProjectId, out destinationProject, true))
                    {
                        // Resets the out value when the lookup fails, so a failed lookup is
                        // treated the same as having no destination.
                        destinationProject = null;
                    }
                    break;
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToAnotherProject:
                    destinationProject = _projectManager.GetProjectBySlug(projectDetailsFromImportFile.ExistingProjectSlug, true);
                    break;
            }

            var configsInDestinationProject = new List<Configuration>();
            var canCreateConfigurations = true;
            if (destinationProject != null)
            {
                configsInDestinationProject.AddRange(_configurationManager.GetConfigurationsByProjectId(destinationProject.Id, true));
                // Create permission is checked once on the destination and copied onto every row.
                canCreateConfigurations = _authorizationManager.HasAllPermissions(destinationProject, "Configurations.Create");
            }

            // Earlier user choices keyed by ImportId. Two entries with the same ImportId make
            // ToDictionary throw.
            var currentConfigSelections = selections.Configurations?.ToDictionary(k => k.ImportId, v => v);

            foreach (var importedConfigNode in importedDocument.Project.Configurations)
            {
                var importedConfigDetails = new ImportEntitySelectionDTO()
                {
                    ImportId = importedConfigNode.ImportId,
                    Name = importedConfigNode.Name,
                    CanCreate = canCreateConfigurations
                };

                // Matching is case-insensitive: the imported name is lowercased and compared with
                // each existing NameLower. An imported "Release" matches an existing "RELEASE",
                // and the first match wins if several share the lowercased name.
                var matchByName = importedConfigDetails.Name.ToLower();
                var configMatches = configsInDestinationProject.FirstOrDefault(c => c.NameLower == matchByName);
                if (configMatches != null)
                {
                    importedConfigDetails.MatchingId = configMatches.Id;
                    // Overwriting an existing configuration is allowed with create permission on
                    // the project or edit permission on that configuration. CanOverwrite is only
                    // assigned when a match exists.
                    importedConfigDetails.CanOverwrite = canCreateConfigurations || _authorizationManager.HasAllPermissions(configMatches, "Configurations.Edit");
                }
                
                // Overwrite is the default for every row, matched or not. A saved user choice may
                // replace it below.
                importedConfigDetails.OverwriteExisting = true;

                if (importedConfigNode.Validate())
                {
                    importedConfigDetails.IsValid = true;
                }
                else
                {
                    // Messages are joined with an HTML line break for display.
                    importedConfigDetails.ValidationMessage = string.Join("<br />", importedConfigNode.ValidationMessages);
                }

                // Applied after the defaults above so the user's earlier choices win over them.
                UpdateWithCurrentSelections(currentConfigSelections, importedConfigDetails);
                importedConfigurationDetails.Add(importedConfigDetails);
            }

            return importedConfigurationDetails;
        }

        /// <summary>
        /// Validate the imported repository node template and, if it exists in CI
        /// Populate the imported repository details with the matching repository details, if it exists
        /// Determine whether or not the matched repository belongs to the same project as the destination project
        /// Returns the matching CI repository
        /// </summary>
        private static Repository ValidateAndSetMatchingRepositoryDetails(ImportEntitySelectionDTO importedRepositoryDetails, Dictionary<string, Repository> repositoriesDictionary, ImportedRepository repositoryNode, Project destinationProject)
        {
            // An empty slug when there is no destination project makes DestinationProjectMatch
            // false below.
            var destinationProjectSlug = destinationProject?.Slug ?? string.Empty;

            // Validation is recorded whether or not an existing repository matches.
            if (repositoryNode.Validate())
            {
                importedRepositoryDetails.IsValid = true;
            }
            else
            {
                importedRepositoryDetails.ValidationMessage = string.Join("<br />", repositoryNode.ValidationMessages);
            }

            // The dictionary built by GetImportedRepositories is keyed by lowercased name, so the
            // lookup key is lowercased the same way. Repositories of any scope can match.
            var matchByName = repositoryNode.Name.ToLower();
            // With no match, only the validation fields are set and the caller receives null,
            // which later means no overwrite and free creation.
            if (!repositoriesDictionary.ContainsKey(matchByName))
            {
                return null;
            }

            var repositoryMatchingName = repositoriesDictionary[matchByName];
            if(repositoryMatchingName == null)
            {
                return null;
            }

            // The owning configuration takes precedence over the owning project; a repository with
            // neither is treated as global and gets no ParentName.
            if (repositoryMatchingName.Configuration != null)
            {
                importedRepositoryDetails.ParentName = repositoryMatchingName.Configuration.Name;
                importedRepositoryDetails.ExistingScope = ScopeType.Configuration;
            }
            else if (repositoryMatchingName.Project != null)
            {
                importedRepositoryDetails.ParentName = repositoryMatchingName.Project.Name;
                importedRepositoryDetails.ExistingScope = ScopeType.Project;
            }
            else
            {
                importedRepositoryDetails.ExistingScope = ScopeType.Global;
            }

            importedRepositoryDetails.MatchingId = repositoryMatchingName.Id;
            importedRepositoryDetails.OverwriteExisting = true;

            // DestinationProjectMatch is true only when both slugs are non-empty and equal. For a
            // destination "web-app" and a matched repository owned by project "web-app", it is
            // true. A global or configuration-only repository with no Project gives false.
            if (string.IsNullOrEmpty(destinationProjectSlug) || string.IsNullOrEmpty(repositoryMatchingName.Project?.Slug))
            {
                importedRepositoryDetails.DestinationProjectMatch = false;
            }
            else
            {
                importedRepositoryDetails.DestinationProjectMatch = repositoryMatchingName.Project.Slug == destinationProjectSlug;
            }

            return repositoryMatchingName;
        }

        /// <summary>
        /// Returns rows in three passes: global repositories, project repositories, and then
        /// repositories of configurations the user has selected. Rows from the first two passes
        /// always appear; the third depends on the configuration choices already made.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedRepositories(Guid userId, ImportSelectionDTO selections)
        {
            var importedRepositoryDetails = new List<ImportEntitySelectionDTO>();

            if (selections?.ProjectDetails == null)
            {
                return importedRepositoryDetails;
            }

            var projectDetailsFromImportFile = selections.ProjectDetails;

            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            Project destinationProject = null;
            switch (projectDetailsFromImportFile.ProjectImportSelection)
            {
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToExisting:
                    destinationProject = _projectManager.GetProjectById(projectDetailsFromImportFile.MatchingProjectId, false);
                    break;
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToAnotherProject:
                    destinationProject = _projectManager.GetProjectBySlug(projectDetailsFromImportFile.ExistingProjectSlug, true);
                    break;
            }

            // Server administration permission governs both creating a repository over a name
            // clash at global scope and overwriting an existing global repository.
            var hasGlobalCreatePerms = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
            var hasDestinationEditPerms = destinationProject != null && _authorizationManager.HasAllPermissions(destinationProject, "Projects.Edit");

            var currentRepositoryPermissions = selections.Repositories?.ToDictionary(k => k.ImportId, v => v);
            var currentConfigurationPermissions = selections.Configurations?.ToDictionary(k => k.ImportId, v => v);

            // Edit-permission results are cached per project and per configuration ID across all
            // three passes, so each owner is checked at most once.
            Dictionary<Guid, bool> cachedProjectEditPermissionsDict = new Dictionary<Guid, bool>();

            // Seeded with the destination's already computed result so it is not queried again.
            if(destinationProject != null)
                cachedProjectEditPermissionsDict[destinationProject.Id] = hasDestinationEditPerms;

            Dictionary<Guid, bool> cachedConfigurationEditPermissionsDict = new Dictionary<Guid, bool>();

            // Every existing repository keyed by lowercased name. Two repositories whose names
            // differ only in case would make ToDictionary throw.
            var existingRepositories = _repositoryManager.GetAllRepositories()?.ToDictionary(r => r.Name?.ToLower(), r => r);

            foreach (var repositoryNode in importedDocument.Repositories)
            {
                var importedRepositoryNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = ScopeType.Global,
                    ImportId = repositoryNode.ImportId,
                    Name = repositoryNode.Name,
                };

                var matchingRepository = ValidateAndSetMatchingRepositoryDetails(importedRepositoryNodeDetails, existingRepositories, repositoryNode, destinationProject);

                UpdateWithCurrentSelections(currentRepositoryPermissions, importedRepositoryNodeDetails);
                // CanOverwrite comes from the permission on the matched repository's own owner,
                // which may be a different project than the destination.
                SetRepositoryCanOverwrite(importedRepositoryNodeDetails, matchingRepository, hasGlobalCreatePerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict);

                // A global repository can be created freely when nothing matches its name;
                // otherwise only a server administrator can create it.
                importedRepositoryNodeDetails.CanCreate = matchingRepository == null || hasGlobalCreatePerms;
                importedRepositoryDetails.Add(importedRepositoryNodeDetails);
            }

            foreach (var repositoryNode in importedDocument.Project.Repositories)
            {
                var importedRepositoryNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = ScopeType.Project,
                    ImportId = repositoryNode.ImportId,
                    Name = repositoryNode.Name,
                };

                var matchingRepository = ValidateAndSetMatchingRepositoryDetails(importedRepositoryNodeDetails, existingRepositories, repositoryNode, destinationProject);

                UpdateWithCurrentSelections(currentRepositoryPermissions, importedRepositoryNodeDetails);
                SetRepositoryCanOverwrite(importedRepositoryNodeDetails, matchingRepository, hasGlobalCreatePerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict);

                // For project-scoped rows, edit permission on the destination also allows creation
                // alongside a clashing name.
                importedRepositoryNodeDetails.CanCreate = matchingRepository == null || hasDestinationEditPerms || hasGlobalCreatePerms;
                importedRepositoryDetails.Add(importedRepositoryNodeDetails);
            }

            // Loaded lazily, at most once, and only when there is a destination and at least one
            // configuration repository to list.
            Dictionary<string, Configuration> existingConfigs = null;
            foreach (var configNode in importedDocument.Project.Configurations)
            {
                // Configurations absent from the user's selections, or not ticked, contribute no
                // rows. Before the configuration step has been answered, this pass adds nothing.
                if (currentConfigurationPermissions == null || !currentConfigurationPermissions.TryGetValue(configNode.ImportId, out var configSelectionDetails))
                {
                    continue;
                }

                if (!configSelectionDetails.Selected)
                {
                    continue;
                }

                // Lowercased to look up the configuration by NameLower in the destination project.
                var configNameLower = configNode.Name.ToLower();
                foreach (var repositoryNode in configNode.Repositories)
                {
                    if(destinationProject != null && existingConfigs == null)
                    {
                        existingConfigs = _configurationManager.GetConfigurationsByProjectId(destinationProject.Id, false).ToDictionary(k => k.NameLower, v => v);
                    }

                    var importedRepositoryNodeDetails = new ImportEntitySelectionDTO()
                    {
                        ImportScope = ScopeType.Configuration,
                        ImportId = repositoryNode.ImportId,
                        Name = repositoryNode.Name,
                        ParentName = configNode.Name,
                        SelectedConfigurationMatch = true,
                        ExistingConfigurationMatch = existingConfigs?.ContainsKey(configNameLower) ?? false,
                        Selected = true,
                    };

                    var matchingRepository = ValidateAndSetMatchingRepositoryDetails(importedRepositoryNodeDetails, existingRepositories, repositoryNode, destinationProject);

                    UpdateWithCurrentSelections(currentRepositoryPermissions, importedRepositoryNodeDetails);
                    SetRepositoryCanOverwrite(importedRepositoryNodeDetails, matchingRepository, hasGlobalCreatePerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict);

                    importedRepositoryNodeDetails.CanCreate = matchingRepository == null || hasDestinationEditPerms || hasGlobalCreatePerms;

                    // Fallback when project or global permission does not allow creation. If the
                    // row is still selected and the destination already has a configuration of
                    // that name, edit permission on that configuration decides.
                    if (!importedRepositoryNodeDetails.CanCreate && importedRepositoryNodeDetails.Selected && importedRepositoryNodeDetails.ExistingConfigurationMatch)
                    {
                        // The indexer cannot miss here because ExistingConfigurationMatch was true
                        // only when this key is present.
                        var matchingConfiguration = existingConfigs[configNameLower];
                        if (matchingConfiguration != null)
                        {
                            if(!cachedConfigurationEditPermissionsDict.ContainsKey(matchingConfiguration.Id))
                                cachedConfigurationEditPermissionsDict[matchingConfiguration.Id] = _authorizationManager.HasAllPermissions(matchingConfiguration, "Configurations.Edit");

                            importedRepositoryNodeDetails.CanCreate = cachedConfigurationEditPermissionsDict[matchingConfiguration.Id];
                        }
                    }

                    importedRepositoryDetails.Add(importedRepositoryNodeDetails);
                }
            }

            return importedRepositoryDetails;
        }

        /// <summary>
        /// CanOverwrite follows whoever owns the matched repository: configuration edit for a
        /// configuration-owned repository, project edit for a project-owned one, and the global
        /// flag otherwise. Results are stored in the shared caches by owner ID.
        /// </summary>
        private void SetRepositoryCanOverwrite(ImportEntitySelectionDTO importedRepositoryDetails, Repository matchingRepository, bool hasGlobalEditPerm, Dictionary<Guid, bool> projectEditPermisionsDict, Dictionary<Guid, bool> configEditPermisionsDict)
        {
            if (matchingRepository == null)
            {
                importedRepositoryDetails.CanOverwrite = false;
                return;
            }
            
            if (matchingRepository.Configuration != null)
            {
                if (!configEditPermisionsDict.ContainsKey(matchingRepository.Configuration.Id))
                {
                    configEditPermisionsDict[matchingRepository.Configuration.Id] = _authorizationManager.HasAllPermissions(matchingRepository.Configuration, "Configurations.Edit");
                }
                importedRepositoryDetails.CanOverwrite = configEditPermisionsDict[matchingRepository.Configuration.Id];
            }
            else if (matchingRepository.Project != null)
            {
                if (!projectEditPermisionsDict.ContainsKey(matchingRepository.Project.Id))
                {
                    projectEditPermisionsDict[matchingRepository.Project.Id] = _authorizationManager.HasAllPermissions(matchingRepository.Project, "Projects.Edit");
                }
                importedRepositoryDetails.CanOverwrite = projectEditPermisionsDict[matchingRepository.Project.Id];
            }
            else
            {
                importedRepositoryDetails.CanOverwrite = hasGlobalEditPerm;
            }
        }

        /// <summary>
        /// Decides overwrite rights from the matched variable's namespace name. It compares it
        /// first with the given configuration's namespace, then the given project's, and otherwise
        /// allows overwrite only for the "Application" namespace and only with the global flag. Any
        /// other namespace gives false.
        /// </summary>
        private void SetVariableCanOverwrite(ImportEntitySelectionDTO importedRepositoryDetails, Variable matchingVariable, bool hasGlobalEditPerm, Dictionary<Guid, bool> projectEditPermisionsDict, Dictionary<Guid, bool> configEditPermisionsDict, Project project = null, Configuration configuration = null)
        {
            if (matchingVariable == null)
            {
                importedRepositoryDetails.CanOverwrite = false;
                return;
            }

            if (configuration != null && matchingVariable.Namespace.Name == configuration.VariableNamespace.Name)
            {
                if (!configEditPermisionsDict.ContainsKey(configuration.Id))
                {
                    configEditPermisionsDict[configuration.Id] = _authorizationManager.HasAllPermissions(configuration, "Configurations.Edit");
                }
                importedRepositoryDetails.CanOverwrite = configEditPermisionsDict[configuration.Id];
            }
            else if (project != null && matchingVariable.Namespace.Name == project.Variables.Name)
            {
                if (!projectEditPermisionsDict.ContainsKey(project.Id))
                {
                    projectEditPermisionsDict[project.Id] = _authorizationManager.HasAllPermissions(project, "Projects.Edit");
                }
                importedRepositoryDetails.CanOverwrite = projectEditPermisionsDict[project.Id];
            }
            else
            {
                // Reached by every call without project or configuration, so global rows can only
                // be overwritten in the "Application" namespace.
                importedRepositoryDetails.CanOverwrite = matchingVariable.Namespace.Name == "Application" ? hasGlobalEditPerm : false;
            }
        }

        /// <summary>
        /// Builds variable rows in three passes like the repository method. Matching is narrowed to
        /// one namespace per row rather than searching all variables by name.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedVariables(Guid userId, ImportSelectionDTO selections)
        {
            var importedVariableDetails = new List<ImportEntitySelectionDTO>();

            if (selections?.ProjectDetails == null)
            {
                return importedVariableDetails;
            }

            var projectDetailsFromImportFile = selections.ProjectDetails;

            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            Project destinationProject = null;
            switch (projectDetailsFromImportFile.ProjectImportSelection)
            {
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToExisting:
                    destinationProject = _projectManager.GetProjectById(projectDetailsFromImportFile.MatchingProjectId, false);
                    break;
                case Modules.Builds.Common.Enums.ProjectImportOption.ImportToAnotherProject:
                    destinationProject = _projectManager.GetProjectBySlug(projectDetailsFromImportFile.ExistingProjectSlug, true);
                    break;
            }

            // The same server administration check used for repositories governs global variables.
            var hasGlobalEditPerms = _authorizationManager.HasAllPermissions("Administration.ManageCIServer");
            var hasDestinationEditPerms = destinationProject != null && _authorizationManager.HasAllPermissions(destinationProject, "Projects.Edit");

            var currentVariablePermissions = selections.Variables?.ToDictionary(k => k.ImportId, v => v);
            var currentConfigurationPermissions = selections.Configurations?.ToDictionary(k => k.ImportId, v => v);

            Dictionary<Guid, bool> cachedProjectEditPermissionsDict = new Dictionary<Guid, bool>();

            if (destinationProject != null)
                cachedProjectEditPermissionsDict[destinationProject.Id] = hasDestinationEditPerms;


            Dictionary<Guid, bool> cachedConfigurationEditPermissionsDict = new Dictionary<Guid, bool>();

            // Fetched once and reused for every lookup that falls back to application scope.
            VariableNamespace applicationNamespace = _variableNamespaceManager.GetApplicationNamespace();

            foreach (var variableNode in importedDocument.Variables)
            {
                var importedVariableNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = ScopeType.Global,
                    ImportId = variableNode.ImportId,
                    Name = variableNode.Name
                };

                // Global variables are looked up only in the application namespace. ExistingScope
                // is set only on a match.
                if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, applicationNamespace, variableNode, out Variable matchingVariable))
                {
                    importedVariableNodeDetails.ExistingScope = ScopeType.Global;
                }

                // No project or configuration is passed, so only a match in the "Application"
                // namespace can be overwritten.
                SetVariableCanOverwrite(importedVariableNodeDetails, matchingVariable, hasGlobalEditPerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict);

                UpdateWithCurrentSelections(currentVariablePermissions, importedVariableNodeDetails);
                importedVariableNodeDetails.CanCreate = matchingVariable == null || hasGlobalEditPerms;
                importedVariableDetails.Add(importedVariableNodeDetails);
            }

            foreach (var variableNode in importedDocument.Project.Variables)
            {
                var importedVariableNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = ScopeType.Project,
                    ImportId = variableNode.ImportId,
                    Name = variableNode.Name,
                    ParentName = importedDocument.Project.Name
                };

                Variable matchingVariable = null;
                // With a destination, project variables are matched in its namespace. Without one,
                // for example a new project, they are matched against application variables
                // instead.
                if (destinationProject?.Variables != null)
                {
                    if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, destinationProject.Variables, variableNode, out matchingVariable))
                    {
                        importedVariableNodeDetails.ExistingScope = ScopeType.Project;
                    }
                }
                else if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, applicationNamespace, variableNode, out matchingVariable))
                {
                    importedVariableNodeDetails.ExistingScope = ScopeType.Global;
                }

                SetVariableCanOverwrite(importedVariableNodeDetails, matchingVariable, hasGlobalEditPerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict, project: destinationProject);

                UpdateWithCurrentSelections(currentVariablePermissions, importedVariableNodeDetails);
                importedVariableNodeDetails.CanCreate = matchingVariable == null || hasDestinationEditPerms || hasGlobalEditPerms;
                importedVariableDetails.Add(importedVariableNodeDetails);
            }

            Dictionary<string, Configuration> existingConfigs = null;
            foreach (var configNode in importedDocument.Project.Configurations)
            {
                if (currentConfigurationPermissions == null || !currentConfigurationPermissions.TryGetValue(configNode.ImportId, out var configSelectionDetails))
                {
                    continue;
                }

                if (!configSelectionDetails.Selected)
                {
                    continue;
                }

                // Uses the MatchingId the user's configuration selection carries. It is null when
                // the configuration has no match, in which case the project or application
                // namespace is searched instead.
                Configuration matchingConfig = configSelectionDetails.MatchingId.HasValue ? _configurationManager.GetConfigurationById(configSelectionDetails.MatchingId.Value, false, false) : null;

                var configNameLower = configNode.Name.ToLower();
                foreach (var variableNode in configNode.Variables)
                {
                    if (destinationProject != null && existingConfigs == null)
                    {
                        existingConfigs = _configurationManager.GetConfigurationsByProjectId(destinationProject.Id, false).ToDictionary(k => k.NameLower, v => v);
                    }

                    var importedVariableNodeDetails = new ImportEntitySelectionDTO()
                    {
                        ImportScope = ScopeType.Configuration,
                        ImportId = variableNode.ImportId,
                        Name = variableNode.Name,
                        ParentName = configNode.Name,
                        SelectedConfigurationMatch = true,
                        ExistingConfigurationMatch = existingConfigs?.ContainsKey(configNameLower) ?? false,
                        Selected = true,
                    };

                    Variable matchingVariable = null;
                    // Matching is tried in the selected configuration's namespace, else the
                    // destination project's, else the application namespace. Only the first
                    // available namespace is searched.
                    if (matchingConfig?.VariableNamespace != null)
                    {
                        if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, matchingConfig.VariableNamespace, variableNode, out matchingVariable))
                        {
                            importedVariableNodeDetails.ExistingScope = ScopeType.Configuration;
                        }
                    }
                    else if(destinationProject?.Variables != null)
                    {
                        if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, destinationProject.Variables, variableNode, out matchingVariable))
                        {
                            importedVariableNodeDetails.ExistingScope = ScopeType.Project;
                        }
                    }
                    else if (ValidateAndSetMatchingVariableDetails(importedVariableNodeDetails, applicationNamespace, variableNode, out matchingVariable))
                    {
                        importedVariableNodeDetails.ExistingScope = ScopeType.Global;
                    }

                    // Passes both owners so SetVariableCanOverwrite can pick the right permission
                    // for whichever namespace the match came from.
                    SetVariableCanOverwrite(importedVariableNodeDetails, matchingVariable, hasGlobalEditPerms, cachedProjectEditPermissionsDict, cachedConfigurationEditPermissionsDict, project: destinationProject, configuration: matchingConfig);

                    UpdateWithCurrentSelections(currentVariablePermissions, importedVariableNodeDetails);
                    importedVariableNodeDetails.CanCreate = matchingVariable == null || hasDestinationEditPerms || hasGlobalEditPerms;
                    // The same fallback as for repositories, but it also needs the matched
                    // configuration loaded above, so it never applies when the selection carried
                    // no MatchingId.
                    if (!importedVariableNodeDetails.CanCreate && importedVariableNodeDetails.Selected && importedVariableNodeDetails.ExistingConfigurationMatch && matchingConfig != null)
                    {
                        if (!cachedConfigurationEditPermissionsDict.ContainsKey(matchingConfig.Id))
                            cachedConfigurationEditPermissionsDict[matchingConfig.Id] = _authorizationManager.HasAllPermissions(matchingConfig, "Configurations.Edit");

                        importedVariableNodeDetails.CanCreate = cachedConfigurationEditPermissionsDict[matchingConfig.Id];
                    }
                    importedVariableDetails.Add(importedVariableNodeDetails);
                }
            }

            return importedVariableDetails;
        }

        /// <summary>
        /// Update the passed-in <see cref="ImportEntitySelectionDTO"/> with the user's selected preferences (if they exist)
        /// </summary>
        /// <param name="currentEntitySelectionDict">Current user preferences to apply to the imported entity, if any (e.g. overwrite existing)</param>
        /// <param name="importedEntityDetails">The <see cref="ImportEntitySelectionDTO"/> to update with user's current preferences</param>
        private static void UpdateWithCurrentSelections(Dictionary<Guid, ImportEntitySelectionDTO> currentEntitySelectionDict, ImportEntitySelectionDTO importedEntityDetails)
        {
            // Null or empty selections leave the row as computed. This is the case on the first
            // request of each step.
            if (currentEntitySelectionDict == null || currentEntitySelectionDict.Count < 1)
            {
                return;
            }

            // Only the user-editable fields are copied. IsValid, MatchingId, CanCreate and
            // CanOverwrite are always recomputed from current data.
            if (currentEntitySelectionDict.TryGetValue(importedEntityDetails.ImportId, out var currentVariablePermissions))
            {
                importedEntityDetails.NewName = currentVariablePermissions.NewName;
                importedEntityDetails.OverwriteExisting = currentVariablePermissions.OverwriteExisting;
                importedEntityDetails.OverwriteExistingName = currentVariablePermissions.OverwriteExistingName;
                importedEntityDetails.NewScope = currentVariablePermissions.NewScope;
                importedEntityDetails.Selected = currentVariablePermissions.Selected;
            }
        }

        /// <summary>
        /// Returns true when the given namespace resolves the imported name. On a match it sets
        /// MatchingId and makes overwrite the default; validation is recorded regardless.
        /// </summary>
        private static bool ValidateAndSetMatchingVariableDetails(ImportEntitySelectionDTO importedVariableDetails, VariableNamespace variableNamespace, ImportedVariable variableNode, out Variable variable)
        {
            if (variableNode.Validate())
            {
                importedVariableDetails.IsValid = true;
            }
            else
            {
                importedVariableDetails.ValidationMessage = string.Join("<br />", variableNode.ValidationMessages);
            }

            // TryResolve on the namespace passed in decides the match, so the same name in a
            // different namespace is not considered here.
            if (!variableNamespace.TryResolve(variableNode.Name, out variable))
            {
                return false;
            }
            importedVariableDetails.MatchingId = variable.Id;
            importedVariableDetails.OverwriteExisting = true;
            return true;
        }

        /// <summary>
        /// Unlike the configuration, repository and variable methods, this needs no project details
        /// and does not compute CanCreate or CanOverwrite. The selections object must not be null,
        /// because its SharedResources is read directly.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedSharedResources(Guid userId, ImportSelectionDTO selections)
        {
            var importedSharedResourceDetails = new List<ImportEntitySelectionDTO>();

            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            var currentSharedResourcePermissions = selections.SharedResources?.ToDictionary(k => k.ImportId, v => v);

            foreach (var sharedResourceNode in importedDocument.SharedResources)
            {
                // Agent resources and server resources are kept apart by scope, and the resource
                // namespace is shown as the parent.
                var importedSharedResourceNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = sharedResourceNode.ForAgent ? ScopeType.Agent : ScopeType.Server,
                    ImportId = sharedResourceNode.ImportId,
                    Name = sharedResourceNode.Name,
                    ParentName = sharedResourceNode.Namespace
                };

                ValidateAndSetMatchingSharedResourceDetails(importedSharedResourceNodeDetails, sharedResourceNode);

                UpdateWithCurrentSelections(currentSharedResourcePermissions, importedSharedResourceNodeDetails);
                importedSharedResourceDetails.Add(importedSharedResourceNodeDetails);
            }

            return importedSharedResourceDetails;
        }

        private void ValidateAndSetMatchingSharedResourceDetails(ImportEntitySelectionDTO importedSharedResourceDetails, ImportedSharedResource sharedResourceNode)
        {
            if (sharedResourceNode.Validate())
            {
                importedSharedResourceDetails.IsValid = true;
            }
            else
            {
                importedSharedResourceDetails.ValidationMessage = string.Join("<br />", sharedResourceNode.ValidationMessages);
            }

            var resourceLocation = sharedResourceNode.ForAgent ? SharedResourceLocation.Agent : SharedResourceLocation.Server;

            // A match needs the same namespace, name and location, so a server resource does not
            // match an agent resource with the same name.
            var matchingSharedResource = _sharedResourceManager.GetSharedResourceByName(sharedResourceNode.Namespace, sharedResourceNode.Name, resourceLocation);

            if (matchingSharedResource == null)
            {
                return;
            }

            importedSharedResourceDetails.MatchingId = matchingSharedResource.Id;
            importedSharedResourceDetails.OverwriteExisting = true;
        }

        /// <summary>
        /// Reports whether the file carries encrypted sensitive variables and whether some values
        /// could not be decrypted, straight from the stored document.
        /// </summary>
        public EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId)
        {
            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            return new EncryptionDetailsDTO(importedDocument.EncryptedSensitiveVariablesIncluded, importedDocument.ContainsUndecryptables);
        }

        /// <summary>
        /// Issue connectors are always imported at global scope and, as with shared resources,
        /// selections must not be null.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedIssueConnectors(Guid userId, ImportSelectionDTO selections)
        {
            var importedIssueConnectorDetails = new List<ImportEntitySelectionDTO>();

            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            var currentIssueConnectorPermissions = selections.IssueConnectors?.ToDictionary(k => k.ImportId, v => v);

            foreach (var issueConnectorNode in importedDocument.IssueConnectors)
            {
                var importedIssueConnectorNodeDetails = new ImportEntitySelectionDTO()
                {
                    ImportScope = ScopeType.Global,
                    ImportId = issueConnectorNode.ImportId,
                    Name = issueConnectorNode.Name
                };

                ValidateAndSetMatchingIssueConnectorDetails(importedIssueConnectorNodeDetails, issueConnectorNode);

                UpdateWithCurrentSelections(currentIssueConnectorPermissions, importedIssueConnectorNodeDetails);
                importedIssueConnectorDetails.Add(importedIssueConnectorNodeDetails);
            }

            return importedIssueConnectorDetails;
        }

        private void ValidateAndSetMatchingIssueConnectorDetails(ImportEntitySelectionDTO importedIssueConnectorDetails, ImportedIssueConnector issueConnectorNode)
        {
            if (issueConnectorNode.Validate())
            {
                importedIssueConnectorDetails.IsValid = true;
            }
            else
            {
                importedIssueConnectorDetails.ValidationMessage = string.Join("<br />", issueConnectorNode.ValidationMessages);
            }

            // Matched by name alone through the issue manager.
            var matchingIssueConnector = _issueManager.GetIssueConnectorByName(issueConnectorNode.Name);

            if (matchingIssueConnector == null)
            {
                return;
            }

            importedIssueConnectorDetails.MatchingId = matchingIssueConnector.Id;
            importedIssueConnectorDetails.OverwriteExisting = true;
        }

        /// <summary>
        /// Checks that the parsed document is still in the session before passing the final
        /// selections to the session manager, which runs the import.
        /// </summary>
        public void StartImport(Guid userId, ImportSelectionDTO selections)
        {
            var importedDocument = _importExportSessionManager.GetImportedDocument(userId);

            if (importedDocument == null)
            {
                throw new SessionTimeoutException("Your session timed out. Please import the document again");
            }

            _importExportSessionManager.StartImport(userId, selections);
        }
    }
}
