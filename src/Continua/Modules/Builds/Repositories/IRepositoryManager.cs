/*
 * Declares repository management: creation, validation, update, reset and deletion, variable
 * namespaces and plug-ins, user-to-repository-username mappings, branches, tagging, file lists and
 * issue connectors. Repositories are addressed as Repository objects or by Guid id. Several
 * mutators take flags that skip validation or defer committing changes.
 */
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Plugins.DTO;
using Continua.Shared;
using Continua.Shared.Variables;
using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Repositories
{
    public interface IRepositoryManager
    {
        IEnumerable<string> GetMatchingRepositoryFileList(string partialQuery, string fileSpec, Repository repo,
            ConfigurationRepositoryDefaultBranch configurationDefaultBranch);
            
        VariableNamespace GetRepositoryVariableNamespace(Repository repository);
        VariableNamespace GetRepositoryVariableNamespace(Guid repositoryId);
        void InitialiseRepository(Guid repoId);

        bool Validate(Repository repository, bool skipPluginValidation = false,
            bool fieldsOnly = false);

        /// <summary>
        /// Takes every setting as a separate argument plus a plug-in property dictionary. project
        /// and config default to null, skipValidation to false and commitChanges to true.
        /// </summary>
        Repository Create(string name, string issueTrackerName, int pollingInterval,
            string plugInName, string changesetExcludePatterns, string pathExcludeFilters,
            string pathIncludeFilters, IDictionary<string, string> plugInProperties, bool enabled,
            bool checkoutFiles,
            int timeout, Project project = null, Configuration config = null, bool skipValidation = false,
            bool commitChanges = true);

        void StartDelete(Guid repositoryId);

        /// <summary>
        /// Takes the same settings as Create except issueTrackerName, skipValidation and
        /// commitChanges. Plug-in properties come as a concrete Dictionary here rather than an
        /// IDictionary. It returns a bool verdict.
        /// </summary>
        bool ValidateNew(string name, int pollingInterval, string plugInName,
            string changesetExcludePatterns, string pathExcludeFilters,
            string pathIncludeFilters, Dictionary<string, string> plugInProperties, bool enabled,
            bool checkoutFiles,
            int timeout, Project project = null, Configuration config = null);

        bool ValidateExisting(Repository repository, bool fieldsOnly = false);

        /// <summary>
        /// deleteChangesets, commitChanges and removeCache all default to true. Reset, by contrast,
        /// requires the deleteChangesets choice to be given explicitly.
        /// </summary>
        void Delete(Repository repository, bool deleteChangesets = true, bool commitChanges = true,
            bool removeCache = true);

        void Reset(Repository repository, bool deleteChangesets);
        Repository GetRepositoryById(Guid id, bool throwIfMissing = true);
        IEnumerable<PlugInDescription> GetRepositoryPlugIns();
        PlugInDescription GetRepositoryPlugInByName(string name);
        void Refresh(Repository repository);

        /// <summary>
        /// All four optional arguments default to null or false, so a bare call passes only the
        /// repository.
        /// </summary>
        Repository Update(Repository repository, Repository original = null, bool skipValidation = false,
            bool overrideIdentityChange = false, PlugInDTO plugIn = null);

        /// <summary>
        /// projectId and configId are both nullable Guids, so either may be passed as null.
        /// </summary>
        void UpdateScope(Repository repository, Guid? projectId, Guid? configId);
        IEnumerable<Repository> GetAllRepositories();
        IEnumerable<Repository> GetAllEnabledRepositories();
        IEnumerable<Repository> GetRepositoriesInList(IList<Guid> list, bool enabledOnly = true);

        List<RepositoryStatsDTO> GetStatsForRepositories(List<Guid> repositoryIds);

        IPageableEnumeration<Repository> GetPagedRepositories(RepositoryFetchOptions fetchOptions,
            Paging paging);

        IList<Repository> GetRepositories(RepositoryFetchOptions fetchOptions);
        RepositoryUserMap CreateUserMapping(User user, string username, string repositoryType, Repository repository);
        void UpdateUserMapping(RepositoryUserMap mapping);
        void DeleteUserMapping(RepositoryUserMap mapping);
        void RepositoryNameExists(Repository repository);
        IEnumerable<RepositoryUserMap> GetUserMappings(User user);
        RepositoryUserMap GetUserMappingById(Guid id);
        void ResolveErrorState(Guid repositoryId);
        bool ReinitializeRepository(Repository repo);
        IEnumerable<TaggingActionType> GetSupportedTaggingActionTypes(Guid repositoryId);
        bool CanTagExistingTagChanges(Guid repositoryId);
        void UpdateRepositoryCacheToChangeset(Changeset changeset);
        /// <summary>
        /// The defaults are: defaultBranch and queryString null, onlyActiveBranches false,
        /// maximumBranchAgeInDays 0 and includeDeletedBranches false. The branch name and count
        /// methods below repeat the same age and flag defaults. In the count method, the deleted
        /// flag is named includeDeletedOrClosedBranches.
        /// </summary>
        List<RepositoryBranch> GetBranchesForRepository(Repository repository, string defaultBranch = null, string queryString = null, bool onlyActiveBranches = false, int maximumBranchAgeInDays = 0, bool includeDeletedBranches = false);
        RepositoryBranch GetRepositoryBranch(Guid repositoryId, string branchPath);
        RepositoryBranch GetOrCreateRepositoryBranch(Guid repositoryId, string branchPath,
            string branchDisplayName = null);

        /// <summary>
        /// isActive defaults to false and isDeletedOrClosed to true, so a call that omits them
        /// passes inactive and deleted-or-closed. Both dates default to null.
        /// </summary>
        RepositoryBranch CreateRepositoryBranch(Guid repositoryId, string branchPath, string displayName = null, bool isActive = false,
            bool isDeletedOrClosed = true, DateTime? lastCommitDate = null, DateTime? lastBuildDate = null);
        List<string> GetBranchNamesForRepository(Repository repository, string defaultBranchPath, bool onlyActiveBranches = false, int maximumBranchAgeInDays = 0, bool includeDeletedBranches = false);
        int GetBranchCountForRepository(Repository repository, string defaultBranchPath, bool onlyActiveBranches = false,
            int maximumBranchAgeInDays = 0, bool includeDeletedOrClosedBranches = false);

        void UpdateRepositoryBranchBuildDate(Guid repositoryId, string branchPath, DateTime lastBuildDate);
        string GetBranchPathFromDisplayName(Guid repositoryId, string branchDisplayName);

        /// <summary>
        /// Takes the branch-aware plug-in alongside the repository, plus the triggering branch path
        /// and pattern, and returns the matched branch as a string.
        /// </summary>
        string GetMatchingBranchForPattern(Repository repository, BranchAwareVersionControlPlugIn repositoryPlugIn,
            string triggeringBranchPath, string triggeringBranchPattern);

        RepositoryBranch GetBranchFromDisplayName(Guid repositoryId, string branchDisplayName);
        void EscapeExpressionCharsInRepositoryCredentialsFields();
        void ReEncryptDecryptedRepositoryPasswordFields();

        /// <summary>
        /// Takes many repositories, a list of configuration default branches and one file spec.
        /// GetMatchingRepositoryFileList, by contrast, takes one repository, one default branch and
        /// a partial query.
        /// </summary>
        List<String> GetMatchingRepositoryFileLists(IEnumerable<Repository> repositories,
            IList<ConfigurationRepositoryDefaultBranch> configRepoDefaultBranches, string fileSpec);
        /// <summary>
        /// Returns issue connectors in a dictionary keyed by repository id.
        /// </summary>
        IDictionary<Guid, IssueConnector> GetRepositoryIssueConnectors(IList<Guid> repositoryIds);
        void FixArchivedRepositoryUserMappings();
    }
}
