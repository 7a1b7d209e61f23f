/*
 * Exposes project operations to callers by delegating to the project, configuration, ACL, variable
 * and server-property managers, and turning Project entities into DTOs, most of them through the
 * UpdatePermissions mapping callback. Every public method except the constructor follows one
 * pattern: do the work in a try block, log any exception that is not a ContinuaExpectedException
 * under the "Project Service" source, then throw the result of ex.AsFault() so callers always
 * receive the fault form. The session and authorization manager come from ServiceBase and are
 * shared by the permission checks. CloneProject is the only method that undoes partial work,
 * removing the new project and rolling back the transaction when cloning fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API;
using Continua.API.PlugIns;
using Continua.Common;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.DTO;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Properties;
using Continua.Projects;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Variables;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// Implements IProjectService on top of ServiceBase, which supplies the _session and
    /// _authorizationManager members used by the permission checks and the clone rollback.
    /// </summary>
    internal class ProjectService : ServiceBase, IProjectService
    {
        private readonly ISessionFactory _sessionFactory;
        private readonly IConfigurationManager _configurationManager;
        private readonly IProjectManager _projectManager;
        /// <summary>
        /// Receives the error entries written by every catch block for exceptions that are not
        /// ContinuaExpectedException.
        /// </summary>
        private readonly ILogger _log;
        private readonly IAclManager _aclManager;
        private readonly IVariableManager _variableManager;
        /// <summary>
        /// Read only by GetProjectsAsEntities, to fill in a page size when the caller passes -1.
        /// </summary>
        private readonly IServerPropertyManager _serverPropertyManager;
        
        public ProjectService(ISession session, ISessionFactory sessionFactory, ILogger log, IAuthorizationManager authorizationManager,
            IProjectManager projectManager, IConfigurationManager configurationManager, IVariableManager variableManager, 
            IServerPropertyManager serverPropertyManager, IAclManager aclManager)
            : base(session, authorizationManager)
        {
            _sessionFactory = sessionFactory;
            _configurationManager = configurationManager;
            _projectManager = projectManager;
            _aclManager = aclManager;
            _log = log;
            _variableManager = variableManager;
            _serverPropertyManager = serverPropertyManager;
        }

        /// <summary>
        /// Creates a new project named newProjectName whose description, numbering settings and
        /// variables are taken from project id, optionally copies its ACL entries, then clones its
        /// configurations using repositoryCloneActions. The new project's next build number is the
        /// source's NextBuildNumber, so numbering continues from the source rather than restarting.
        /// </summary>
        public ProjectDTO CloneProject(Guid id, string newProjectName, IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions, bool clonePermissions)
        {
            try
            {
                var existingProject = _projectManager.GetProjectById(id, true);
                
                // The slug is derived from the new name by Slugify, not copied from the source, so
                // the source's slug plays no part in the new project.
                var project = _projectManager.Create(newProjectName, existingProject.Description, newProjectName.Slugify(), 
                    existingProject.NextBuildNumber,
                    existingProject.VersionFormat,
                    existingProject.DecrementBuildNumberOnDiscard,
                    existingProject.DailyBuildNumberResetNumber,
                    existingProject.Variables.Copy().Variables);

                // From here on the new project exists in the store, so any failure must remove it
                // before the error leaves the method.
                try
                {
                    // ACL entries are copied before the configurations are cloned, and
                    // clonePermissions is also passed to CloneProjectConfigurations.
                    if (clonePermissions)
                        _aclManager.CopyAclEntries(id, project.Id);

                    // project is reassigned to the instance returned by the configuration manager,
                    // and that instance is what gets mapped; this mapping, unlike the other
                    // methods, passes no UpdatePermissions callback.
                    project = _configurationManager.CloneProjectConfigurations(existingProject, project, repositoryCloneActions, clonePermissions);

                    return project.Map<ProjectDTO>();
                }
                catch (Exception)
                {
                    // Deletion is tried first; only when TryDelete returns false is the new
                    // project archived instead.
                    if (!_projectManager.TryDelete(project))
                    {
                        _projectManager.Archive(project);
                    }

                    // The delete or archive is saved here, before the exception goes on to the
                    // outer handler, which then calls RollbackTransaction.
                    _session.Database.SaveChanges();

                    // A bare throw keeps the original exception and stack trace, so the outer
                    // catch logs and converts the real cause.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // This rollback runs for every failure, including those before the new project was
                // created, such as GetProjectById failing for an unknown id.
                _session.Database.RollbackTransaction(true);

                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while cloning project with id {0} to new project with name '{1}'. Details: {2}",
                        id, newProjectName, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Updates the project from projectDTO and, when the DTO carries no usable version, asks
        /// the configuration manager to update configuration versioning using the project's
        /// settings as they were before this update.
        /// </summary>
        public ProjectDTO UpdateProjectAndConfigurations(ProjectDTO projectDTO)
        {
            try
            {
                var project = _projectManager.GetProjectById(projectDTO.Id, true);

                // These four values must be read before Update runs, since Update applies
                // projectDTO to the same project instance and the originals would otherwise be
                // unavailable.
                var originalBuildNumber = project.NextBuildNumber;
                var originalVersionFormat = project.VersionFormat;
                var originalDecrementBuildNumberOnDiscard = project.DecrementBuildNumberOnDiscard;
                var originalDailyBuildNumberResetNumber = project.DailyBuildNumberResetNumber;
                
                _projectManager.Update(project, projectDTO);

                // A null or negative Version triggers the configuration call; for example Version
                // = -1 or no value calls it, while Version = 0 or 5 skips it.
                if (!projectDTO.Version.HasValue || projectDTO.Version < 0)
                {
                    _configurationManager.UpdateMissingProjectConfigurationVersioning(project.Id,
                        originalBuildNumber, originalVersionFormat, originalDecrementBuildNumberOnDiscard, originalDailyBuildNumberResetNumber);
                }

                return project.Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while updating details and versioning for project with name '{0}' and id {1} and its configurations. Details: {2}",
                        projectDTO?.Name, projectDTO?.Id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Loads the full project list with no permission filter, then asks the configuration
        /// manager once per project whether any of its configurations has the given permissions;
        /// matching projects are mapped in the original list order, and no projects gives an empty
        /// list.
        /// </summary>
        public IList<ProjectDTO> GetListOfProjectsWhereConfigurationsHavePermissions(params string[] permissions)
        {
            try
            {
                var allPermittedProjects = new List<Project>();
                var projects = _projectManager.GetProjectList();

                foreach (var project in projects)
                {
                    if (_configurationManager.DoesAnyProjectConfigurationHavePermissions(project.Id, permissions))
                        allPermittedProjects.Add(project);
                }

                return allPermittedProjects.Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred getting a list of projects which have configurations with specified permissions. Details: {0}",
                        ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
        
        /// <summary>
        /// Creates a project directly from the DTO; the DTO's Version fills the same argument that
        /// CloneProject fills with NextBuildNumber.
        /// </summary>
        public ProjectDTO AddProject(ProjectDTO projectDTO)
        {
            try
            {
                var project = _projectManager.Create(projectDTO.Name, projectDTO.Description, projectDTO.Slug, 
                    projectDTO.Version, 
                    projectDTO.VersionFormat,
                    projectDTO.DecrementBuildNumberOnDiscard,
                    projectDTO.DailyBuildNumberResetNumber,
                    projectDTO.Variables.Select(v => v.Map<Variable>()));

                return project.Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while adding the project with name {0}. Details: {1}",
                        projectDTO?.Name, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Applies projectDTO to the stored project only; unlike UpdateProjectAndConfigurations it
        /// never touches configuration versioning.
        /// </summary>
        public ProjectDTO UpdateProject(ProjectDTO projectDTO)
        {
            try
            {
                var project = _projectManager.GetProjectById(projectDTO.Id, true);

                _projectManager.Update(project, projectDTO);

                return project.Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while updating the project with id {0}. Details: {1}",
                        projectDTO?.Id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
        
        /// <summary>
        /// Despite the name, the project is archived through Archive rather than removed; TryDelete
        /// is not called here.
        /// </summary>
        public void DeleteProject(Guid id)
        {
            try
            {
                var project = _projectManager.GetProjectById(id, true);
                _projectManager.Archive(project);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while deleting the project with id {0}. Details: {1}",
                        id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public int GetProjectCount()
        {
            try
            {
                return _projectManager.GetProjectCount(false);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting project count. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Permission filtering and paging are both left to the project manager; MapTo maps the
        /// page's items to ProjectDTO.
        /// </summary>
        public PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging, params string[] permissions)
        {
            try
            {
                var projects = _projectManager.GetProjects(paging, true, permissions);
                return projects.MapTo<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting a paged list of projects. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public IList<ProjectDTO> GetProjects(params string[] permissions)
        {
            try
            {
                // The permissions are passed by name into GetProjectList's permissions parameter.
                var projects = _projectManager.GetProjectList(permissions: permissions);
                return projects.Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting a list of projects. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Checks the current principal's effective permissions on each project and returns true at
        /// the first permission that is admin or matches any requested name; false when there are
        /// no projects or nothing matches. For example, with projects A (no permissions) and B
        /// (granting "X"), a call with "X" returns true while checking B.
        /// </summary>
        public bool DoesAnyProjectHaveAnyPermission(params string[] permissions)
        {
            try
            {
                var projects = _projectManager.GetProjects();

                foreach (var project in projects)
                {
                    foreach (var permission in _authorizationManager.GetEffectivePermissions(_session.Principal.Id, project))
                    {
                        // An admin permission wins whatever was asked for, so even an empty
                        // permissions array returns true when any project grants admin.
                        if (permission.IsAdmin)
                            return true;

                        if (permission.MatchesAny(permissions))
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred getting checking the permissions for a list of projects. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Same early-return check as DoesAnyProjectHaveAnyPermission, but over permissions
        /// gathered from each project's child securables instead of the project's own effective
        /// permissions.
        /// </summary>
        public bool DoesAnyConfigurationHaveAnyPermission(params string[] permissions)
        {
            try
            {
                var projects = _projectManager.GetProjects();

                foreach (var project in projects)
                {
                    foreach (var permission in _authorizationManager.GetListOfAllPermissionsFromProjectChildSecurables(_session.Principal.Id, project))
                    {
                        if (permission.IsAdmin)
                            return true;

                        if (permission.MatchesAny(permissions))
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred getting checking the child permissions for a list of projects. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Returns a page of project entities from the configuration manager; timeoutInMillisecs is
        /// passed through unchanged, with -1 as its default.
        /// </summary>
        public PageableEnumeration<EntityDTO> GetProjectsAsEntities(Paging paging, int timeoutInMillisecs = -1)
        {
            try
            {
                // A page size of -1 means use the server setting "PageSize" under
                // "Server.ProjectsView.Menu"; the value is written into the caller's paging
                // object, so the caller sees the resolved size afterwards.
                if (paging.PageSize == -1)
                {
                    paging.PageSize = _serverPropertyManager.GetPropertyValue<int>("Server.ProjectsView.Menu", "PageSize");
                }
                return _configurationManager.GetProjectEntities(paging, timeoutInMillisecs).AsPageable();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting a paged list of project entities. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public IList<EntityDTO> GetAllNotArchivedProjectsAsSecurityEntities()
        {
            try
            {
                var projects = _projectManager.GetAllNotArchivedProjects();
                // Maps to EntityDTO without the UpdatePermissions callback, while
                // GetAllNotArchivedProjectsAsSecurableEntities below maps the same list with it.
                return projects.Map<EntityDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting a paged list of non-archived project entities. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public IList<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities()
        {
            try
            {
                var projects = _projectManager.GetAllNotArchivedProjects();
                return projects.Map<SecurableEntityDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting a paged list of non-archived project entities. Details: {0}", ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Returns false for an unknown project instead of throwing, and true only when
        /// HasAllPermissions approves every requested permission on the found project.
        /// </summary>
        public bool DoesProjectHavePermissions(Guid projectId, params string[] permissions)
        {
            try
            {
                if(_projectManager.TryGetProjectById(projectId, out var project, false))
                {
                    return _authorizationManager.HasAllPermissions(project, permissions);
                }
                return false;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while checking permissions project with id {0}. Details: {1}",
                        projectId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public ProjectDTO GetProjectById(Guid id)
        {
            try
            {
                // Any failure to find or map the project is logged unless expected and returned as
                // a fault, like every other method here.
                return _projectManager.GetProjectById(id, true).Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting project with id {0}. Details: {1}", id, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        public ProjectDTO GetProjectByName(string name)
        {
            try
            {
                return _projectManager.GetProjectByName(name, true).Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting project with name '{0}'. Details: {1}", name,
                        ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Looks a project up by slug and maps it; when markOverriddenVariables is set, it also
        /// marks which DTO variables are overridden by comparing them with the entity's variables
        /// and overriddenByNamespace.
        /// </summary>
        public ProjectDTO GetProjectBySlug(string slugName, bool markOverriddenVariables = false, NamedEntityDTO overriddenByNamespace = null)
        {
            try
            {
                var project = _projectManager.GetProjectBySlug(slugName, true);
                // The DTO is mapped before EnsureVariablesHaveNamespace runs on the entity's
                // variables below.
                var projectDTO = project.Map<ProjectDTO>(UpdatePermissions);
                
                if (markOverriddenVariables)
                {
                    var variablesFromSource = project.Variables;
                    // Namespaces are ensured on the source variables before they are handed to
                    // SetIsOverriddenFlagForListOfVariables.
                    variablesFromSource.EnsureVariablesHaveNamespace();

                    var variables = projectDTO.Variables;
                    _variableManager.SetIsOverriddenFlagForListOfVariables(variables, variablesFromSource.Variables, overriddenByNamespace);
                }

                return projectDTO;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while getting project with slug '{0}'. Details: {1}", slugName,
                        ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Resolves by slug and maps to SecurableEntityDTO with UpdatePermissions, for callers that
        /// need the securable form rather than a ProjectDTO.
        /// </summary>
        public SecurableEntityDTO ResolveProjectEntity(string slug)
        {
            try
            {
                return _projectManager.GetProjectBySlug(slug, true).Map<SecurableEntityDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while resolving project entity with slug '{0}'. Details: {1}", slug,
                        ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// The argument is matched as a slug through GetProjectBySlug, not through
        /// GetProjectByName, so a display name only resolves when it equals the project's slug.
        /// </summary>
        public ProjectDTO ResolveProject(string name)
        {
            try
            {
                return _projectManager.GetProjectBySlug(name, true).Map<ProjectDTO>(UpdatePermissions);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                    _log.Error("Project Service", "An error occurred while resolving project with name '{0}'. Details: {1}", name,
                        ex.ToDetailedString());

                throw ex.AsFault();
            }
        }
    }
}
