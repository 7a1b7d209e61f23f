namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Continua.API.PlugIns;
    using Continua.Common.Services.DataTransferObjects;
    using Continua.Common.Services.Faults;
    using Continua.Shared;
    using Continua.Stepping.Common;

    using DataTransferObjects;

    /// <summary>
    ///     The contract interface for repository services
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IRepositoryService
    {
        #region Changeset methods

        /// <summary>
        ///     Gets a changeset by its VCS revision.
        /// </summary>
        /// <param name="vcsRevision">The VCS revision id.</param>
        /// <param name="enforcePermissions">Determines if permissions should be enforced </param>
        /// <returns>The changeset or null.</returns>
        [OperationContract]
        ChangesetDTO GetChangesetByVcsRevision(string vcsRevision, bool enforcePermissions = true);

        #endregion

        #region Repository

        /// <summary>
        ///     Creates the repository.
        /// </summary>
        /// <param name="sourceRepository">The repository.</param>
        /// <returns>
        ///     The created repository.
        /// </returns>
        [OperationContract]
        RepositoryDTO AddRepository(RepositoryDTO sourceRepository);

        /// <summary>
        ///     Feteches security allowed source repositories
        /// </summary>
        /// <param name="fetchOptions">
        ///     Determines additional Children
        /// </param>
        /// <param name="paging">
        ///     Paging
        /// </param>
        /// <param name="includeCheckerDetails">
        ///     Determines if details that require communication with external VCS need to be included.
        /// </param>
        /// <returns>
        ///     A paged list of repositories
        /// </returns>
        [OperationContract]
        PageableEnumeration<RepositoryDTO> GetRepositoriesPaged(
            RepositoryFetchOptions fetchOptions,
            Paging paging,
            bool includeCheckerDetails = false);          

        /// <summary>
        ///     Deletes a repository.
        /// </summary>
        /// <param name="id">The repository ID.</param>
        [OperationContract]
        void DeleteRepository(Guid id);

        /// <summary>
        ///     Resets a repository.
        /// </summary>
        /// <param name="id">The repository ID.</param>
        /// <param name="deleteChangesets">Determines whether the changesets of the repository are deleted.</param>
        [OperationContract]
        void ResetRepository(Guid id, bool deleteChangesets);

        /// <summary>
        ///     Updates the repository.
        /// </summary>
        /// <param name="repositoryDTO">The repository.</param>
        /// <returns>
        ///     The updated repository.
        /// </returns>
        [OperationContract]
        RepositoryDTO UpdateRepository(RepositoryDTO repositoryDTO);

        /// <summary>
        /// Updates repository to belong to given project or configuration
        /// </summary>
        /// <param name="repositoryId">Id of the repository that needs updating</param>
        /// <param name="projectId">project that needs to own the repository</param>
        /// <param name="configId">configuration that needs to own the repository</param>
        /// <returns>
        ///     The updated repository.
        /// </returns>
        [OperationContract]
        RepositoryDTO UpdateRepositoryScope(Guid repositoryId, Guid? projectId, Guid? configId);

        /// <summary>
        ///     Get's all the source repositories.
        /// </summary>
        /// <param name="fetchOptions">option flags</param>
        /// <param name="includeCheckerDetails">
        ///     Determines if details that require communication with external VCS need to be included.
        /// </param>
        /// <returns>A list of source repositories.</returns>
        [OperationContract]
        IEnumerable<RepositoryDTO> GetRepositories(RepositoryFetchOptions fetchOptions, bool includeCheckerDetails = false);

        /// <summary>
        ///     The get operation that returns available plugins.
        /// </summary>
        [OperationContract]
        IList<PlugInDescription> GetPlugIns();

        /// <summary>
        ///     Gets the plug in with the given name.
        /// </summary>
        /// <param name="name">The name of the plug in to get.</param>
        /// <returns>The plug in with the given name.</returns>
        [OperationContract]
        PlugInDescription GetPlugInByName(string name);

        /// <summary>
        ///     The get operation that returns the repository specified by the ID. If the repository specified is not found, null
        ///     is returned.
        /// </summary>
        /// <param name="id">The ID of the repository.</param>
        /// <param name="enforcePermissions">Determines if permission should be enforced </param>
        /// <returns>The repository or null if a repository with the given ID is not found.</returns>
        [OperationContract]
        RepositoryDTO GetRepositoryById(Guid id, bool enforcePermissions = false);

        /// <summary>
        ///     Gets the real-time status of a repository.
        /// </summary>
        /// <param name="id">The repository ID.</param>
        /// <returns>The repository status.</returns>
        [OperationContract]
        RepositoryStatusDTO GetRepositoryStatusDetails(Guid id);

        /// <summary>
        ///     Gets the changesets for a specific repository.
        /// </summary>
        /// <param name="id">The ID of the repository.</param>
        /// <returns>The changesets of the repository.</returns>
        [OperationContract]
        IEnumerable<ChangesetDTO> GetChangesetsForRepository(Guid id);

        /// <summary>
        ///     Get's the changeset qualified to be displayed on user's dashboard.
        /// </summary>
        /// <param name="id">The Id of user.</param>
        /// <param name="paging">Paging</param>
        /// <param name="repositoryId">If specified then changsesets for a particular repository are returned.  Otherwise, changsets for all repositories.</param>
        /// <returns>Changsets.</returns>
        [OperationContract]
        PageableEnumeration<ChangesetDTO> GetChangesetsForUserPaged(
            Guid id,
            Paging paging,
            Guid? repositoryId = null);

        /// <summary>
        ///     Get's the changeset qualified to be displayed on user's dashboard.
        /// </summary>
        /// <param name="id">The Id of user.</param>
        /// <returns>Changsets.</returns>
        [OperationContract]
        IList<ChangesetDTO> GetChangesetsForUser(Guid id);

        /// <summary>
        ///     Gets the changesets by identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="enforcePermissions">Determines whether permissions should be enforced.</param>
        [OperationContract]
        ChangesetDTO GetChangesetById(Guid id, bool enforcePermissions = true);

        /// <summary>
        ///     Get's the tags of a specific changeset.
        /// </summary>
        /// <param name="changesetId">The ID of the changeset.</param>
        /// <returns>The tags of the changeset.</returns>
        [OperationContract]
        IList<ChangesetTagDTO> GetTagsForChangeset(Guid changesetId);

        #endregion

        #region User Mappings

        /// <summary>
        ///     Gets all the mappings.
        /// </summary>
        [OperationContract]
        IEnumerable<RepositoryUserMapDTO> GetRepositoryUserMaps();

        /// <summary>
        ///     Gets the user map with the ID.
        /// </summary>
        [OperationContract]
        RepositoryUserMapDTO GetRepositoryUserMapById(Guid id);

        /// <summary>
        ///     Creates the mapping.
        /// </summary>
        /// <param name="mappingDTO">The mapping to add.</param>
        /// <returns>
        ///     The added mapping.
        /// </returns>
        [OperationContract]
        RepositoryUserMapDTO AddRepositoryUserMap(RepositoryUserMapDTO mappingDTO);

        /// <summary>
        ///     Updates the specified mapping on the server.
        /// </summary>
        /// <param name="mapping">The mapping to be updated</param>
        /// <returns>The updated mapping.</returns>
        [OperationContract]
        RepositoryUserMapDTO UpdateRepositoryUserMap(RepositoryUserMapDTO mapping);

        /// <summary>
        ///     Deletes the mapping with the mappingId.
        /// </summary>
        ///     <param name="id">The ID of the Repository user map to delete</param>
        [OperationContract]
        RepositoryUserMapDTO DeleteRepositoryUserMap(Guid id);

        #endregion

        #region Configuration mapping methods

        /// <summary>
        ///     Gets a subset of changesets for the specified configuration.
        /// </summary>
        [OperationContract]
        PageableEnumeration<ChangesetDTO> GetChangesetsForConfiguration(Guid id, Paging paging);

        #endregion

        /// <summary>
        /// Initiates the validation process
        /// </summary>
        [OperationContract]
        bool Validate(RepositoryDTO dto);

        /// <summary>
        /// Gets the lastest revision of a repository
        /// </summary>
        /// <param name="id">Repository id</param>
        [OperationContract]
        string PollRepository(Guid id);

        /// <summary>
        ///     Gets the source files associated with a changeset.
        /// </summary>
        /// <param name="id">The id of the changeset.</param>
        /// <param name="paging">Paging</param>
        /// <returns>The source file that match the given id.</returns>
        [OperationContract]
        PageableEnumeration<SourceFileDTO> GetFilesForChangeset(Guid id, Paging paging);

        /// <summary>
        ///     Resolves the error message for the given changeset.
        /// </summary>
        /// <param name="changesetId">The changeset ID.</param>
        [OperationContract]
        string ResolveChangesetError(Guid changesetId);

        /// <summary>
        ///     Gets the share information of the repository associated with the specified configuration.
        /// </summary>
        /// <param name="id">The id of the configuration</param>
        /// <returns>DTO containing share information</returns>
        /// <exception cref="ArgumentNullException">
        ///     The associated repository for the configuration could not be found
        ///     or the repository is null
        /// </exception>
        [OperationContract]
        IList<BranchAwareRepositoryDTO> GetBranchAwareReposForConfig(Guid id);

        /// <summary>
        ///     Gets the share information of the repository with the given id
        /// </summary>
        /// <param name="repositoryIdList">The repository ids to query with</param>
        /// <returns>
        ///     DTO containing share information
        /// </returns>
        [OperationContract]
        IList<BranchAwareRepositoryDTO> GetListOfBranchAwareRepositoryDetails(IList<Guid> repositoryIdList);

        /// <summary>
        /// Gets a list of Repository DTOs that are associated with the specified configuration
        /// </summary>
        /// <param name="projectSlug">The slug of the project containing the configuration</param>
        /// <param name="configurationName">The name of the configuration</param>
        [OperationContract]
        IList<RepositoryDTO> GetAssociatedRepositoriesByConfigurationName(string projectSlug, string configurationName);

        /// <summary>
        /// Gets a list of Repository status dtos based on the given list of repository ids
        /// </summary>
        /// <param name="repoIds">list of repository ids</param>
        /// <param name="includeCheckerDetails">Determines if details that require communication with external VCS need to be included.</param>
        [OperationContract]
        IList<RepositoryStatusDTO> GetRepositoryStatusDetailsFromRepositoryIds(List<Guid> repoIds, bool includeCheckerDetails = false);

        /// <summary>
        /// Gets all the branches for a repository
        /// </summary>
        /// <param name="repositoryId">The id of the repository</param>
        /// <param name="query">Query can be given to filter the branches</param>
        /// <param name="forQueueOptions">Determines if the repository is for queue options.</param>
        /// <returns>The list of branches, in the form of DTOs</returns>
        [OperationContract]
        IList<RepositoryBranchDTO> GetBranchesForRepository(Guid repositoryId, string query = null, bool forQueueOptions= false);

        /// <summary>
        /// Gets the list of available tags for a repository
        /// </summary>
        /// <param name="repositoryid">The id of the repository</param>
        /// <param name="sortTagsByModifiedDate">if true tags will be sorted by modified date else they will be sorted by name</param>
        /// <param name="query">Query that needs to be used to filter tags</param>
        /// <returns>A list of tags</returns>
        [OperationContract]
        IList<string> GetTagsForRepository(Guid repositoryid, bool sortTagsByModifiedDate, string query = null);

        /// <summary>
        /// Gets a list of commits for the given repository
        /// </summary>
        /// <param name="repositoryId">The id of the repository</param>
        /// <param name="queryString">QueryString that needs to be used to filter</param>
        /// <returns>A list of Changesets</returns>
        [OperationContract]
        IList<ChangesetQueryInfoDTO> GetCommitsForRepository(Guid repositoryId, string queryString = null);

        /// <summary>
        ///     Simple wraper in repo service for returning display name for a particular branch in a repository
        /// </summary>
        /// <param name="repositoryId">The id of the repository to look in</param>
        /// <param name="branchPath">The path of the branch to find the repo for</param>
        /// <returns>A branch display name</returns>
        [OperationContract]
        string GetRepositoryBranchDisplayName(Guid repositoryId, string branchPath);

        /// <summary>
        /// Gets the repository details having given configuration id as owner.
        /// </summary>
        /// <param name="configurationId">Configuration Id to get reporsitoryconfiguration for.</param>
        /// <returns>Configuration repository dto.</returns>
        [OperationContract]
        ConfigurationRepositoriesDTO GetConfigurationRepositories(Guid configurationId);

        /// <summary>
        /// Get repository suggestions.
        /// </summary>
        /// <param name="repositoryId">Repository id</param>
        /// <param name="configurationId">Configuration id</param>
        /// <param name="projectId">Project id</param>
        /// <param name="query">Formula query</param>
        /// <returns>A list of suggestions</returns>
        [OperationContract]
        IList<Suggestion> GetQuerySuggestions(Guid? repositoryId, Guid? configurationId, Guid? projectId, string query);
    }
}
