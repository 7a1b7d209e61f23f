namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Continua.Common.Services.DataTransferObjects;
    using Continua.Common.Services.Faults;
    using Continua.Shared;

    using DataTransferObjects;

    /// <summary>
    ///     The contract interface for project services
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IProjectService
    {
        #region Project Methods

        /// <summary>
        ///     Checks if any configuration has any the specified set of permissions
        /// </summary>
        [OperationContract]
        bool DoesAnyConfigurationHaveAnyPermission(string[] permissions);

        /// <summary>
        ///     Checks if any project has the specified set of permissions
        /// </summary>
        [OperationContract]
        bool DoesProjectHavePermissions(Guid projectId, params string[] permissions);

        /// <summary>
        ///     Clones the project
        /// </summary>
        /// <param name="id">Id of the project</param>
        /// <param name="newProjectName">New project name</param>
        /// <param name="repositoryCloneActions">Actions to apply to the repositories of the project</param>
        /// <param name="clonePermissions">clones permissions of the project being duplicated</param>
        [OperationContract]
        ProjectDTO CloneProject(
            Guid id,
            string newProjectName,
            IEnumerable<RepositoryCloneActionDTO> repositoryCloneActions,
            bool clonePermissions);

        /// <summary>
        ///     Gets a list of projects that the current user can edit.
        /// </summary>
        [OperationContract]
        IList<ProjectDTO> GetListOfProjectsWhereConfigurationsHavePermissions(params string[] permissions);

        /// <summary>
        ///     Updates the given project and its configurations
        /// </summary>
        /// <param name="projectDTO">project DTO Object</param>
        /// <returns>The updated project DTO Object</returns>
        [OperationContract]
        ProjectDTO UpdateProjectAndConfigurations(ProjectDTO projectDTO);

        /// <summary>
        ///     Adds a new project to the server.
        /// </summary>
        [OperationContract]
        ProjectDTO AddProject(ProjectDTO projectDTO);

        /// <summary>
        ///     Deletes the project
        /// </summary>
        /// <param name="id">Id of the project</param>
        [OperationContract]
        void DeleteProject(Guid id);

        /// <summary>
        ///     Updates an existing project on the server.
        /// </summary>
        [OperationContract]
        ProjectDTO UpdateProject(ProjectDTO projectDTO);

        /// <summary>
        ///     Gets the project by id.
        /// </summary>
        /// <param name="id">Id of the project</param>
        /// <returns>DTO of the project</returns>
        [OperationContract]
        ProjectDTO GetProjectById(Guid id);

        /// <summary>
        ///     Gets the project by name
        /// </summary>
        /// <param name="name">Name of the project</param>
        /// <returns>DTO of the project</returns>
        [OperationContract]
        ProjectDTO GetProjectByName(string name);

        /// <summary>
        ///     Gets the project by slug.
        /// </summary>
        /// <returns>DTO of the project with configurations</returns>
        [OperationContract]
        ProjectDTO GetProjectBySlug(
            string slugName,
            bool markOverriddenVariables = false,
            NamedEntityDTO onlyMarkVariablesOverriddenByNamespace = null);

        /// <summary>
        ///     Gets the number of projects in the database
        /// </summary>
        /// <returns>integer representing the number of projects in the database</returns>
        [OperationContract]
        int GetProjectCount();

        /// <summary>
        ///     Gets a subset of Projects for the specified page, respecting the permissions.
        /// </summary>
        /// <returns>A paged list of project.</returns>
        [OperationContract]
        PageableEnumeration<ProjectDTO> GetProjectsPaged(Paging paging, params string[] permissions);

        /// <summary>
        ///     Gets a list of the projects present in the database, respecting the permissions.
        /// </summary>
        /// <returns>a list of projects DTO</returns>
        [OperationContract]
        IList<ProjectDTO> GetProjects(params string[] permissions);

        /// <summary>
        ///     Gets a paged list of the projects present in the database.
        /// </summary>
        /// <returns>a paged list of entities DTO</returns>
        [OperationContract]
        PageableEnumeration<EntityDTO> GetProjectsAsEntities(
            Paging paging,
            int timeoutInMillisecs = -1);

        /// <summary>
        /// Gets a list of SecurableEntityDTO containing all of the  projects present in the database that can be edited and are not archived.
        /// </summary>
        /// <returns>a list of SecurableEntityDTO</returns>
        [OperationContract]
        IList<SecurableEntityDTO> GetAllNotArchivedProjectsAsSecurableEntities();

        /// <summary>
        ///     Resolve ProjectDTO
        /// </summary>
        /// <param name="slug">The soft slug to resolve</param>
        /// <returns>A project DTO if a match is found or null if no match is found.</returns>
        [OperationContract]
        ProjectDTO ResolveProject(string slug);

        /// <summary>
        ///     Resolve ProjectDTO &amp; returns the SecurableEntity
        /// </summary>
        /// <param name="slug">The soft slug to resolve</param>
        /// <returns>A Securable Entity DTO if a match is found or null if no match is found.</returns>
        [OperationContract]
        SecurableEntityDTO ResolveProjectEntity(string slug);

        /// <summary>
        ///     Checks if any project has any the specified set of permissions
        /// </summary>
        [OperationContract]
        bool DoesAnyProjectHaveAnyPermission(params string[] permissions);
        #endregion
    }
}
