/*
 * Checks the choices a user made for a build-project import: the target project, configurations,
 * repositories, variables, shared resources and issue connectors. Each public method takes the
 * selection DTOs for one kind of entity and skips unselected entries. For each remaining entry it
 * works out an effective name, which is the new name or, when that is blank, the original name. It
 * compares that name against other entries accepted in the same call, held in a per-call set, and
 * against what already exists through the injected managers. Errors are collected rather than
 * stopping at the first, so one call returns an overall flag plus every message, one per line. The
 * methods keep no state between calls, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Continua.Common.Enums;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Projects;
using Continua.SharedResources;
using Continua.Shared.Extensions;
using Continua.Variables;
using IProjectManager = Continua.Projects.IProjectManager;

namespace Continua.Modules.Builds.ImportExport
{
    /// <summary>
    /// Each validator returns a tuple of a validity flag and a message, and the message is empty on
    /// success. No validator's result feeds another here, so the caller decides how to combine
    /// them.
    /// </summary>
    public class ImportValidationManager : IImportValidationManager
    {
        /// <summary>
        /// Managers used for lookups. The project manager resolves target projects by name, slug or
        /// id, and the others report whether a configuration, repository, application variable,
        /// shared resource or issue connector already exists under a given name or id.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        private readonly IRepositoryManager _repositoryManager;
        private readonly IVariableNamespaceManager _variableNamespaceManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly IIssueManager _issueManager;

        public ImportValidationManager(IConfigurationManager configManager, IProjectManager projectManager, IRepositoryManager repositoryManager, 
                                       IVariableNamespaceManager variableNamespaceManager, ISharedResourceManager sharedResourceManager, 
                                       IIssueManager issueManager)
        {
            _configurationManager = configManager;
            _projectManager = projectManager;
            _repositoryManager = repositoryManager;
            _variableNamespaceManager = variableNamespaceManager;
            _sharedResourceManager = sharedResourceManager;
            _issueManager = issueManager;
        }

        /// <summary>
        /// Validate the project selections within then import
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateProjectImportSelections(ImportProjectDetailsDTO projectDetails)
        {
            // A null DTO is the only input rejected before the switch; every other check depends
            // on ProjectImportSelection.
            if (projectDetails == null)
            {
                return (IsValid: false, ErrorMessage: "Unexpected error. Project details are null");
            }

            // Each import option has its own collision rule. Any value not handled below, such as
            // an unset option, falls to the default branch and fails.
            switch (projectDetails.ProjectImportSelection)
            {
                case ProjectImportOption.ImportToExisting:
                    // Renaming the matched project clashes only when all four conditions hold: a
                    // rename was asked for, the new name differs from the matched name, some
                    // project already has the new name, and that project differs from the matched
                    // one by id or slug. For example, matching project A and renaming it to B
                    // while a project B exists fails. Renaming A to its current name never reaches
                    // the lookup.
                    if (projectDetails.OverwriteProjectName &&
                        projectDetails.NewProjectName != projectDetails.MatchingProjectName &&
                        _projectManager.TryGetProjectByName(projectDetails.NewProjectName, out var existingProject) &&
                        (existingProject.Id != projectDetails.MatchingProjectId || existingProject.Slug != projectDetails.MatchingProjectSlug))
                    {
                        return (IsValid: false, ErrorMessage: $"Cannot rename existing project as another project already exists with the name '{projectDetails.NewProjectName}'");
                    }

                    break;

                /* FindExisting is not an option as a project must be created before you can specify an overwrite which would set ProjectImportOption to Import */
                case ProjectImportOption.FindExisting:
                    break;

                case ProjectImportOption.ImportToNew:
                    // The id is only the ref target for the slug lookup; its value afterwards is
                    // not read.
                    Guid existingProjectId = Guid.Empty;
                    // A new project needs both a free slug and a free name. The slug is checked
                    // first, so when both clash only the slug error is returned.
                    if (_projectManager.TryGetProjectIdBySlug(projectDetails.NewProjectSlug, ref existingProjectId))
                    {
                        return (IsValid: false, ErrorMessage: $"Cannot create a new project with the slug '{projectDetails.NewProjectSlug}' as another project exists with the same slug.");
                    }

                    if (_projectManager.TryGetProjectByName(projectDetails.NewProjectName, out var existProject))
                    {
                        return (IsValid: false, ErrorMessage: $"Cannot create a new project with the name '{projectDetails.NewProjectName}' as another project exists with the same name.");
                    }

                    break;

                case ProjectImportOption.ImportToAnotherProject:
                    // Only a rename is checked here. A project found under the new name is not a
                    // clash when its slug equals the matched slug, because it is then the project
                    // being imported into.
                    if (projectDetails.OverwriteProjectName)
                    {
                        if (_projectManager.TryGetProjectByName(projectDetails.NewProjectName, out var existsProject) && existsProject.Slug != projectDetails.MatchingProjectSlug)
                        {
                            return (IsValid: false, ErrorMessage: $"Cannot rename existing project as another project already exists with the name '{projectDetails.NewProjectName}'");
                        }
                    }

                    break;

                default:
                    return (IsValid: false, ErrorMessage: "Project import setting has not been set.");
            }

            // Reached only when the chosen option passed its checks.
            return (IsValid: true, ErrorMessage: string.Empty);
        }

        /// <summary>
        /// Validate the configuration selections within then import
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateConfigurationImportSelections(ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations)
        {
            // The flag and builder collect results across all entries. A failing entry appends one
            // line, and most branches then move to the next entry with continue.
            bool isValid = true;
            StringBuilder sb = new StringBuilder();
            // Effective names of configurations accepted so far in this call. The set uses the
            // default string comparer, so matching is case-sensitive: 'Nightly' and 'nightly' do
            // not clash here.
            HashSet<string> uniqueConfigurationNames = new HashSet<string>();

            foreach (var configuration in configurations)
            {
                if (configuration.Selected)
                {
                    // Effective name: the new name unless it is null or whitespace, in which case
                    // the original name. Every validator in this class derives names the same way.
                    string lcName = configuration.NewName;
                    if (string.IsNullOrWhiteSpace(lcName))
                    {
                        lcName = configuration.Name;
                    }

                    // If the overwrite flag is specified, validate the overwrite
                    if (configuration.OverwriteExisting)
                    {
                        // An overwrite must point at a real match. A missing id or Guid.Empty
                        // means the exported configuration was not paired with an existing one.
                        if ((!configuration.MatchingId.HasValue) || configuration.MatchingId == Guid.Empty)
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot overwrite existing configuration with name '{configuration.Name}' as it has not been found.");
                            continue;
                        }

                        // Overwriting also needs a known target project: a matched project id when
                        // importing to the existing project, or an existing slug when importing to
                        // another project.
                        if (projectDetails.ProjectImportSelection == ProjectImportOption.ImportToExisting && (projectDetails == null || projectDetails.MatchingProjectId == Guid.Empty))
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot overwrite existing configuration with name '{configuration.Name}' as no project details have been provided.");
                            continue;
                        }

                        if (projectDetails.ProjectImportSelection == ProjectImportOption.ImportToAnotherProject && (projectDetails == null || string.IsNullOrWhiteSpace(projectDetails.ExistingProjectSlug)))
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot overwrite existing configuration with name '{configuration.Name}' as no project details have been provided.");
                            continue;
                        }
                    }

                    // Validate configurations are not being imported with the same name, skip for Create Project scenario as project doesn't exist yet.
                    if (uniqueConfigurationNames.Contains(lcName))
                    {
                        // The message distinguishes the rename of an overwritten configuration
                        // from plain creation. Under ImportToNew only the creation wording is
                        // used.
                        isValid = false;
                        string strError;
                        if (projectDetails.ProjectImportSelection != ProjectImportOption.ImportToNew
                            && configuration.OverwriteExisting
                            && configuration.OverwriteExistingName
                            && !string.IsNullOrWhiteSpace(configuration.NewName)
                            && configuration.Name != configuration.NewName)
                        {
                            strError = $"Cannot rename existing configuration with name '{configuration.Name}' to '{configuration.NewName}' as another configuration exists, or is being created, with the same name.";
                        }
                        else
                        {
                            strError = $"Cannot create a new configuration with name '{lcName}' as another configuration exists, or is being named or renamed, with the same name.";
                        }

                        sb.AppendLine(strError);
                    }
                    else
                    {
                        // A brand-new project has no stored configurations to clash with, so only
                        // the in-call duplicate check applies.
                        if (projectDetails.ProjectImportSelection == ProjectImportOption.ImportToNew)
                        {
                            uniqueConfigurationNames.Add(lcName);
                        }
                        else
                        {
                            // Stored configurations are looked up in the matched project. Under
                            // ImportToAnotherProject the target is instead found by the existing
                            // slug. If that slug has no project, the entry fails and its name is
                            // not recorded.
                            Guid projectId = projectDetails.MatchingProjectId;
                            if (projectDetails.ProjectImportSelection == ProjectImportOption.ImportToAnotherProject)
                            {
                                if (!_projectManager.TryGetProjectBySlug(projectDetails.ExistingProjectSlug, out var proj))
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot import configuration to another project as project with slug '{projectDetails.ExistingProjectSlug}' is not found.");
                                    continue;
                                }

                                projectId = proj.Id;
                            }

                            // Configuration name is not defined as matching, validate config with the same name doesn't already exist.
                            if (configuration.OverwriteExisting)
                            {
                                // An overwrite without a rename keeps the matched configuration's
                                // name, so no lookup is made and the name is simply recorded.
                                if (configuration.OverwriteExistingName)
                                {
                                    // A rename must actually change the name. An empty new name,
                                    // or one equal to the old name, is rejected.
                                    if (string.IsNullOrWhiteSpace(configuration.NewName) || configuration.Name == configuration.NewName)
                                    {
                                        isValid = false;
                                        sb.AppendLine($"No new name was provided when renaming existing configuration with name '{configuration.Name}'.");
                                        continue;
                                    }

                                    // The new name may already belong to the matched configuration
                                    // itself; only a different configuration holding it is a
                                    // clash. An id of Guid.Empty is treated as no configuration
                                    // with that name.
                                    var matchingConfigurationId = _configurationManager.GetConfigurationIdByName(projectId, configuration.NewName);
                                    if (matchingConfigurationId != Guid.Empty && matchingConfigurationId != configuration.MatchingId)
                                    {
                                        isValid = false;
                                        sb.AppendLine($"Cannot rename existing configuration with name '{configuration.Name}' to '{configuration.NewName}' as another configuration exists with the same name.");
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // The effective name of a new configuration must not exist in the
                                // target project at all.
                                var matchingConfigurationId = _configurationManager.GetConfigurationIdByName(projectId, lcName);
                                if (matchingConfigurationId != Guid.Empty)
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot create a new configuration with name '{lcName}' as another configuration exists with the same name.");
                                    continue;
                                }
                            }

                            // Only entries that passed every check are recorded. A rejected entry
                            // therefore never causes a later entry with the same name to be
                            // reported as a duplicate.
                            uniqueConfigurationNames.Add(lcName);
                        }
                    }
                }
            }

            // The message has one line per failure, or is empty when every selected entry passed.
            return (IsValid: isValid, ErrorMessage: sb.ToString());
        }

        /// <summary>
        /// Validate the repository selections
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateRepositoryImportSelections(IList<ImportEntitySelectionDTO> repositories, IList<ImportEntitySelectionDTO> configurations)
        {
            bool isValid = true;
            StringBuilder sb = new StringBuilder();
            // The repository list and both lookup maps are loaded lazily on the first selected
            // entry that is not a duplicate, then reused for the rest of the call. Names are
            // compared against every stored repository, whatever its scope.
            IEnumerable<Repository> allRepositories = null;
            IDictionary<string, Repository> repositoriesByName = null;
            IDictionary<Guid, Repository> repositoriesById = null;
            HashSet<string> uniqueRepositoryNames = new HashSet<string>();

            foreach (var repository in repositories)
            {
                if (repository.Selected)
                {
                    string lcName = repository.NewName;
                    if (string.IsNullOrWhiteSpace(lcName))
                    {
                        lcName = repository.Name;
                    }

                    // Unlike configurations, the duplicate check runs before overwrite validation.
                    // A duplicate entry is therefore reported as a duplicate even if its overwrite
                    // target is missing.
                    if (uniqueRepositoryNames.Contains(lcName))
                    {
                        isValid = false;
                        string strError;
                        if (repository.OverwriteExisting
                            && repository.OverwriteExistingName
                            && !string.IsNullOrWhiteSpace(repository.NewName)
                            && repository.Name != repository.NewName)
                        {
                            strError = $"Cannot rename existing repository with name '{repository.Name}' to '{repository.NewName}' as another repository is being created or renamed with the same name.";
                        }
                        else
                        {
                            strError = $"Cannot create a new repository with name '{lcName}' as another repository is being created or renamed with the same name.";
                        }
                        sb.AppendLine(strError);
                    }
                    else
                    {
                        if (allRepositories == null)
                        {
                            allRepositories = _repositoryManager.GetAllRepositories();
                        }

                        // If the overwrite flag is specified, validate the overwrite
                        if (repository.OverwriteExisting)
                        {
                            if (repositoriesById == null)
                            {
                                // ToDictionary throws if two stored repositories share a key. The
                                // same holds for names when the name map is built further down.
                                repositoriesById = allRepositories.ToDictionary(r => r.Id, r => r);
                            }

                            // The matched id must be set, must not be Guid.Empty, and must belong
                            // to a stored repository.
                            if (!repository.MatchingId.HasValue || repository.MatchingId.Value == Guid.Empty || !repositoriesById.ContainsKey(repository.MatchingId.Value))
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot overwrite existing repository with name '{repository.Name}' as it has not been found.");
                                continue;
                            }

                            // Validate that it doesn't have a different scope unless the scope of the existing repository is configuration (as this is the narrowest scope)
                            var existingRepository = repositoriesById[repository.MatchingId.Value];
                            // The stored repository's scope is inferred from its links. A
                            // configuration link means configuration scope; otherwise a project
                            // link means project scope; otherwise the scope is global.
                            var currentScope = existingRepository.Configuration != null ? ScopeType.Configuration : (existingRepository.Project != null ? ScopeType.Project : ScopeType.Global);
                            // A scope may not be narrowed: a repository that is not
                            // configuration-scoped cannot become configuration-scoped, and a
                            // global one cannot become project-scoped. Moving to global, or from
                            // configuration to project scope, passes these checks.
                            if (currentScope != ScopeType.Configuration && repository.NewScope == ScopeType.Configuration)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot change the scope of the existing repository with name '{repository.Name}' and {currentScope.ToString().ToLower()} scope to configuration scope.");
                                continue;
                            }
                            else if (currentScope == ScopeType.Global && repository.NewScope == ScopeType.Project)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot change the scope of the existing repository with name '{repository.Name}' and global scope to project scope.");
                                continue;
                            }
                            else if (currentScope == ScopeType.Configuration && repository.NewScope == ScopeType.Configuration && existingRepository.Configuration != null && !configurations.Select(c => c.MatchingId).Any(id => id == existingRepository.Configuration.Id))
                            {
                                isValid = false;
                                // The message names the first configuration entry, or an empty
                                // string when the list is empty.
                                string strConfigName = configurations.FirstOrDefault()?.Name ?? string.Empty;
                                sb.AppendLine($"Cannot change the scope of the existing repository with name '{repository.Name}' to configuration scope for configuration '{strConfigName}' as the existing repository is owed by another configuration.");
                                continue;
                            }
                        }

                        if (repositoriesByName == null)
                        {
                            repositoriesByName = allRepositories.ToDictionary(r => r.Name, r => r);
                        }

                        // An existing name is accepted only for an overwrite without a rename. It
                        // fails for a new repository. It also fails for a rename, because the new
                        // name is already taken by a stored repository.
                        if (repositoriesByName.ContainsKey(lcName))
                        {
                            if (!repository.OverwriteExisting)
                            {
                                isValid = false;
                                string strError = $"Cannot create a new repository with name '{lcName}' as a repository exists with the same name.";
                                sb.AppendLine(strError);
                                continue;
                            }

                            if (repository.OverwriteExistingName && !string.IsNullOrWhiteSpace(repository.NewName) && repository.Name != repository.NewName)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot rename existing repository with name '{repository.Name}' to '{repository.NewName}' as another repository exists with the same name.");
                                continue;
                            }
                        }

                        // Recorded only after the entry passed, as with configurations.
                        uniqueRepositoryNames.Add(lcName);
                    }
                }
            }

            return (IsValid: isValid, ErrorMessage: sb.ToString());
        }

        /// <summary>
        /// Validate the variable selections.
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateVariableImportSelections(ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables)
        {
            bool isValid = true;
            StringBuilder sb = new StringBuilder();
            // Stays null for options other than ImportToExisting and ImportToAnotherProject. A
            // null target turns off the checks against stored project and configuration variables
            // below.
            Project targetProject = null;

            // Options not listed, ImportToNew included, fall through with no lookup and no error.
            switch (projectDetails.ProjectImportSelection)
            {
                case ProjectImportOption.ImportToExisting:
                    if (!_projectManager.TryGetProjectById(projectDetails.MatchingProjectId, out targetProject))
                    {
                        return (IsValid: false, ErrorMessage: $"Cannot import variables as project with id {projectDetails.MatchingProjectId} to import to has not been found.");
                    }

                    break;
                case ProjectImportOption.ImportToAnotherProject:
                    if (!_projectManager.TryGetProjectBySlug(projectDetails.ExistingProjectSlug, out targetProject))
                    {
                        return (IsValid: false, ErrorMessage: $"Cannot import variables as project with slug '{projectDetails.ExistingProjectSlug}' to import to has not been found.");
                    }

                    break;
            }

            // Keys carry a scope prefix so that equal names in different scopes or owners don't
            // clash. For example, a variable 'Version' becomes 'Configuration:Nightly:Version' in
            // configuration 'Nightly', 'Project:Web:Version' in project 'Web', and
            // 'Application:Version' at application scope.
            var uniqueVariableNames = new HashSet<string>();
            // Loaded once per call from the target project, on the first configuration-scoped
            // variable whose configuration overwrites a match.
            IDictionary<Guid, Configuration> matchingConfigurationsById = null;

            // Cycle through all variables
            foreach (var variable in variables)
            {
                if (variable.Selected)
                {
                    string lcName = variable.NewName;
                    if (string.IsNullOrWhiteSpace(lcName))
                    {
                        lcName = variable.Name;
                    }

                    // Validate where the variables is located
                    switch (variable.NewScope)
                    {
                        case ScopeType.Configuration:
                        {
                            // The owner is found by matching the configuration's original name
                            // against the variable's parent name. Only selected configurations are
                            // searched, and the first match wins.
                            var configuration = configurations.FirstOrDefault(c => c.Selected && c.Name == variable.ParentName);
                            if (configuration == null)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot import variable with name '{variable.Name}' with configuration scope as the owning configuration has not been selected.");
                            }
                            else
                            {
                                // If configuration is not being overwritten and the variable is not being overwritten, validate the variable doesn't already exist in the matching configuration if it is being overwritten
                                // else if the configuration is not being overwritten, ignore validation of variable as the variable should not exist as we are relying on the project name being unique for variable (and project is created from scratch)
                                // Never validate variables for overwritten project as we don't know what configurations will be overwritten.
                                if (configuration.OverwriteExisting && configuration.MatchingId.HasValue && configuration.MatchingId.Value != Guid.Empty)
                                {
                                    // A matched configuration implies an existing project. A null
                                    // target here means the project option and the configuration
                                    // overwrite disagree.
                                    if (targetProject == null)
                                    {
                                        isValid = false;
                                        sb.AppendLine($"Cannot import variable with name '{variable.Name}' with configuration scope as we are not overwriting an existing project and but have selected to overwrite an existing configuration.");
                                        continue;
                                    }
                                    else
                                    {
                                        if (matchingConfigurationsById == null)
                                        {
                                            matchingConfigurationsById = _configurationManager.GetConfigurationsByProjectId(targetProject.Id, true).ToDictionary(c => c.Id, c => c);
                                        }

                                        // The matched configuration must belong to the target
                                        // project; a configuration matched elsewhere is not in
                                        // this map, so the entry fails.
                                        if (!matchingConfigurationsById.TryGetValue(configuration.MatchingId.Value, out var matchingConfiguration))
                                        {
                                            isValid = false;
                                            sb.AppendLine($"Cannot import variable with name '{variable.Name}' with configuration scope as the matching configuration has not been found.");
                                            continue;
                                        }
                                        else if (!variable.OverwriteExisting)
                                        {
                                            Shared.Variables.Variable existingVariable;
                                            // Only a resolved variable whose namespace is named
                                            // 'Configuration' counts as a clash. A hit in a
                                            // namespace with any other name is ignored.
                                            if (matchingConfiguration.VariableNamespace.TryResolve(lcName, out existingVariable) && existingVariable.Namespace.Name == "Configuration")
                                            {
                                                isValid = false;
                                                sb.AppendLine($"Cannot create a new configuration variable with name '{lcName}' as a variable already exists with the same name in configuration {matchingConfiguration.Name}.");
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // The key uses the configuration's effective name, so variables of
                                // configurations renamed to the same name share one key space.
                                string strConfigName = configuration.NewName;
                                if (string.IsNullOrWhiteSpace(strConfigName))
                                {
                                    strConfigName = configuration.Name;
                                }

                                var configVariableName = $"Configuration:{strConfigName}:{lcName}";
                                // An overwriting variable skips the duplicate check. Adding its
                                // key again is harmless, because HashSet.Add leaves an existing
                                // key in place.
                                if (!variable.OverwriteExisting && uniqueVariableNames.Contains(configVariableName))
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot create a new configuration variable with name '{lcName}' as another variable is being created or renamed with the same name in configuration {strConfigName}.");
                                }
                                else
                                {
                                    uniqueVariableNames.Add(configVariableName);
                                }
                            }

                            break;
                        }
                        case ScopeType.Project:
                        {
                            // The effective project name forms the key. The stored project's name
                            // appears only in the message.
                            string strProjectName = projectDetails.NewProjectName;
                            if (string.IsNullOrWhiteSpace(strProjectName))
                            {
                                strProjectName = projectDetails.Name;
                            }

                            // If project is not being overwritten and the variable is not being overwritten, validate the variable doesn'r already exist in the matching project if it is being overwritten
                            // Never validate variables for overwritten project as we don't know what configurations will be overwritten.
                            Shared.Variables.Variable matchingVariable;
                            // Checked only when a target project is known and the variable is not
                            // an overwrite. As with configurations, only a hit in the namespace
                            // named 'Project' is a clash.
                            if (!variable.OverwriteExisting && targetProject != null && targetProject.Variables.TryResolve(lcName, out matchingVariable) && matchingVariable.Namespace.Name == "Project")
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot create a new project variable with name '{lcName}' as a variable already exists with the same name in project {targetProject.Name}.");
                            }
                            else
                            {
                                var projectVariableName = $"Project:{strProjectName}:{lcName}";
                                // Unlike configuration scope, this duplicate check also applies to
                                // overwriting variables.
                                if (uniqueVariableNames.Contains(projectVariableName))
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot create a new project variable with name '{lcName}' as another variable is being created or renamed with the same name in project {strProjectName}.");
                                }
                                else
                                {
                                    uniqueVariableNames.Add(projectVariableName);
                                }
                            }

                            break;
                        }
                        // Any scope other than configuration or project is treated as application
                        // scope.
                        default:
                        {
                            // If the variable is not being overwritten, validate the variable doesn't already exist as a Application variable
                            // Never validate variables for overwritten project as we don't know what configurations will be overwritten.
                            if (!variable.OverwriteExisting)
                            {
                                // The application namespace is consulted whatever the project
                                // option, since application variables do not depend on the target
                                // project.
                                if (_variableNamespaceManager.GetApplicationNamespace().TryResolve(lcName, out var matchingVariable))
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot create a new application variable with name '{lcName}' as an application variable already exists with the same name.");
                                    // This break leaves the switch, so the rejected name is not
                                    // added to the set below.
                                    break;
                                }

                                if (uniqueVariableNames.Contains("Application:" + lcName))
                                {
                                    isValid = false;
                                    sb.AppendLine($"Cannot create a new application variable with name '{lcName}' as another application variable is being created or renamed with the same name.");
                                    break;
                                }
                            }
                            // Overwriting variables reach this line without checks and are
                            // recorded; adding a duplicate leaves the set unchanged.
                            uniqueVariableNames.Add("Application:" + lcName);

                            break;
                        }
                    }
                }
            }

            return (IsValid: isValid, ErrorMessage: sb.ToString());
        }

        /// <summary>
        /// Validate the shared resource selections
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateSharedResourceSelections(IList<ImportEntitySelectionDTO> sharedResources)
        {
            bool isValid = true;
            StringBuilder sb = new StringBuilder();

            // Keys have the form 'location.namespace.name', so the same name may recur in another
            // namespace or location.
            var uniqueNames = new HashSet<string>();

            foreach (var sharedResource in sharedResources)
            {
                if (sharedResource.Selected)
                {
                    // Determine the shared resource location, namespace and name
                    string namespaceName;
                    string name;
                    // Without a new name, the resource keeps its original name and uses its parent
                    // name as namespace. With a new name, SplitOnLastMatch's return value becomes
                    // the namespace and its out value the name. A blank name part makes the whole
                    // new name the name; a blank namespace part falls back to the parent name.
                    if (string.IsNullOrWhiteSpace(sharedResource.NewName))
                    {
                        name = sharedResource.Name;
                        namespaceName = sharedResource.ParentName;
                    }
                    else
                    {
                        namespaceName = sharedResource.NewName.SplitOnLastMatch(".", out name);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = sharedResource.NewName;
                            namespaceName = sharedResource.ParentName;
                        }

                        if (string.IsNullOrWhiteSpace(namespaceName))
                        {
                            namespaceName = sharedResource.ParentName;
                        }
                    }

                    // If the import scope has not been parsed for the entity (i.e. Unknown scope), use the import scope
                    var location = sharedResource.NewScope == ScopeType.Global || sharedResource.NewScope == ScopeType.Configuration
                                   ? sharedResource.NewScope
                                   : sharedResource.ImportScope;

                    // If the overwrite flag is specified, validate the overwrite
                    if (sharedResource.OverwriteExisting)
                    {
                        // An overwrite must carry a non-empty matched id; the message shows the
                        // computed location, namespace and name.
                        if (!sharedResource.MatchingId.HasValue || sharedResource.MatchingId == Guid.Empty)
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot overwrite existing shared resource with name '{location}.{namespaceName}.{name}' as it has not been found.");
                            continue;
                        }
                    }

                    // The same key may not be produced twice in one call. The rename wording is
                    // used whenever a new name differs from the original.
                    if (uniqueNames.Contains($"{location}.{namespaceName}.{name}"))
                    {
                        isValid = false;
                        string strError;
                        if (!string.IsNullOrWhiteSpace(sharedResource.NewName) && sharedResource.Name != sharedResource.NewName)
                        {
                            strError = $"Cannot rename existing shared resource with name '{location}.{sharedResource.ParentName}.{sharedResource.Name}' to '{location}.{namespaceName}.{name}' as another shared resource exists, or is being created, with the same name.";
                        }
                        else
                        {
                            strError = $"Cannot create a new shared resource with name '{location}.{namespaceName}.{name}' as another shared resource exists, or is being named or renamed, with the same name.";
                        }

                        sb.AppendLine(strError);
                    }
                    else
                    {
                        // The scope is mapped to a shared resource location by enum member name. A
                        // scope with no member of the same name in SharedResourceLocation maps to
                        // Server.
                        if (!Enum.TryParse<SharedResourceLocation>(location.ToString(), out var resourceLocation))
                        {
                            resourceLocation = SharedResourceLocation.Server;
                        }

                        // Three cases follow. A rename of an overwritten resource fails if the
                        // target name is taken; a plain overwrite makes no lookup; a new resource
                        // fails if its name already exists at that location.
                        if (sharedResource.OverwriteExisting && sharedResource.OverwriteExistingName && !string.IsNullOrWhiteSpace(sharedResource.NewName) && sharedResource.Name != sharedResource.NewName)
                        {
                            if (_sharedResourceManager.GetSharedResourceByName(namespaceName, name, resourceLocation) != null)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot rename existing shared resource with name '{location}.{sharedResource.ParentName}.{sharedResource.Name}' to '{location}.{namespaceName}.{name}' as another shared resource exists with the same name.");
                                continue;
                            }
                        }
                        else if (!sharedResource.OverwriteExisting && _sharedResourceManager.GetSharedResourceByName(namespaceName, name, resourceLocation) != null)
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot create a new shared resource with name '{location}.{namespaceName}.{name}' as another shared resource exists with the same name.");
                            continue;
                        }

                        // Recorded only after passing, so rejected entries don't turn later ones
                        // into duplicates.
                        uniqueNames.Add($"{location}.{namespaceName}.{name}");
                    }
                }
            }

            return (IsValid: isValid, ErrorMessage: sb.ToString());
        }
        /// <summary>
        /// Validate the issue connector selections
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateIssueConnectorSelections(IList<ImportEntitySelectionDTO> issueConnectors)
        {
            bool isValid = true;
            StringBuilder sb = new StringBuilder();

            // Issue connectors have no namespace or location here, so the effective name alone is
            // the key.
            var uniqueNames = new HashSet<string>();

            foreach (var issueConnector in issueConnectors)
            {
                if (issueConnector.Selected)
                {
                    // Determine the issue connector name
                    var name = issueConnector.NewName;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = issueConnector.Name;
                    }

                    // If the overwrite flag is specified, validate the overwrite
                    if (issueConnector.OverwriteExisting)
                    {
                        // An overwrite must carry a non-empty matched id; otherwise the entry
                        // fails and is not recorded.
                        if (!issueConnector.MatchingId.HasValue || issueConnector.MatchingId == Guid.Empty)
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot overwrite existing issue connector with name '{issueConnector.Name}' as it has not been found.");
                            continue;
                        }
                    }

                    // A null effective name is checked as the empty string.
                    if (uniqueNames.Contains(name ?? ""))
                    {
                        isValid = false;
                        string strError;
                        if (!string.IsNullOrWhiteSpace(issueConnector.NewName) && issueConnector.Name != issueConnector.NewName)
                        {
                            strError = $"Cannot rename existing issue connector with name '{issueConnector.Name}' to '{issueConnector.NewName}' as another issue connector exists, or is being created, with the same name.";
                        }
                        else
                        {
                            strError = $"Cannot create a new issue connector with name '{name}' as another issue connector exists, or is being named or renamed, with the same name.";
                        }

                        sb.AppendLine(strError);
                    }
                    else
                    {
                        // Same three cases as shared resources, looked up by name alone. In the
                        // rename case the effective name equals the new name, so that is the name
                        // looked up.
                        if (issueConnector.OverwriteExisting && issueConnector.OverwriteExistingName && !string.IsNullOrWhiteSpace(issueConnector.NewName) && issueConnector.Name != issueConnector.NewName)
                        {
                            if (_issueManager.GetIssueConnectorByName(name) != null)
                            {
                                isValid = false;
                                sb.AppendLine($"Cannot rename existing issue connector with name '{issueConnector.Name}' to '{issueConnector.NewName}' as another issue connector exists with the same name.");
                                continue;
                            }
                        }
                        else if (!issueConnector.OverwriteExisting && _issueManager.GetIssueConnectorByName(name) != null)
                        {
                            isValid = false;
                            sb.AppendLine($"Cannot create a new issue connector with name '{name}' as another issue connector exists with the same name.");
                            continue;
                        }

                        uniqueNames.Add(name);
                    }
                }
            }

            // The message has one line per rejected connector, or is empty when all passed.
            return (IsValid: isValid, ErrorMessage: sb.ToString());
        }
    }
}
