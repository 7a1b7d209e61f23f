/*
 * Keeps repository records in the session's database: queries that hide archived repositories,
 * creation, validation, updates, scope changes, archiving and resets, plus branch, tag, cache-file
 * and user-mapping lookups. Create, Update, Reset and StartDelete each change the entities, call
 * SaveChanges and only then publish the change, so listeners never hear of unsaved data; Create
 * and Reset then ask the monitor to poll the repository. Work on a repository's cache folder
 * always runs through a fresh RepositoryCache under its lock: a write lock for removing or
 * updating the cache, a read lock for listing files. Plug-in checks and execution contexts share
 * one context builder, NewContext, which combines server properties, the repository's data and its
 * variable namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Core.EntityValidation;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Plugins.DTO;
using Continua.Projects;
using Continua.Properties;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Variables;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Repositories of the session's database: their plug-ins, scope, branches, user mappings and
    /// cache folder. The repository monitor is told of each change through EntityChangedMessage.
    /// </summary>
    public class RepositoryManager : IRepositoryManager
    {
        /// <summary>
        /// Every query, insert and save here goes through this session's database, and other
        /// managers are resolved from the session on demand, so changes made by several methods are
        /// committed together by the next SaveChanges.
        /// </summary>
        private readonly ISession _session;
        /// <summary>
        /// Only passed on to the execution contexts that plug-ins and the runner use.
        /// </summary>
        private readonly ISessionFactory _sessionFactory;
        private readonly IMessageBroker _messaging;
        private readonly ILogger _log;
        /// <summary>
        /// Used only to start polls, after a create, a reset or an error reset.
        /// </summary>
        private readonly IRepositoryMonitor _repositoryMonitor;
        /// <summary>
        /// Used only for repository statistics, which are read through a Dapper data object rather
        /// than the session.
        /// </summary>
        private readonly IDatabaseFactory _databaseFactory;
        /// <summary>
        /// Gives the host URL and name to execution contexts and is passed to each cache.
        /// </summary>
        private readonly IServerInfo _serverInfo;

        public RepositoryManager(ISession session, ISessionFactory sessionFactory, IMessageBroker messaging, ILogger log,
            IRepositoryMonitor repositoryMonitor, IDatabaseFactory databaseFactory, IServerInfo serverInfo)
        {
            _session = session;
            _sessionFactory = sessionFactory;
            _messaging = messaging;
            _log = log;
            _repositoryMonitor = repositoryMonitor;
            _databaseFactory = databaseFactory;
            _serverInfo = serverInfo;
        }

        /// <summary>
        /// Archived repositories are left out of every list and of the name check, so once
        /// StartDelete archives one its name can be reused; GetRepositoryById does not use this
        /// query and still finds archived ones.
        /// </summary>
        private IQueryable<Repository> Repositories => _session.Database.Query<Repository>().Where(r => !r.Archived);

        /// <summary>
        /// Deleted and closed branches are included here; each caller does its own filtering.
        /// </summary>
        private IQueryable<RepositoryBranch> Branches(Guid repositoryId) =>
            _session.Database.Query<RepositoryBranch>().Where(b => b.Repository.Id == repositoryId);

        /// <summary>
        /// With throwIfMissing false a missing id gives null rather than an exception.
        /// </summary>
        public Repository GetRepositoryById(Guid id, bool throwIfMissing = true)
        {
            var repository = _session.Database.Get<Repository>(id);
            if (repository == null && throwIfMissing)
                throw new ResourceNotFoundException("repository", "id", id);
            return repository;
        }

        /// <summary>
        /// ToList runs the query at once, so the caller gets a fixed list rather than a live query
        /// on the session.
        /// </summary>
        public IEnumerable<Repository> GetAllRepositories() => Repositories.ToList();

        public IEnumerable<Repository> GetAllEnabledRepositories() => Repositories.Where(r => r.Enabled).ToList();

        /// <summary>
        /// When enabledOnly is false the enabled test always passes, so every non-archived
        /// repository whose id is in the list is returned; an empty list gives an empty result.
        /// </summary>
        public IEnumerable<Repository> GetRepositoriesInList(IList<Guid> list, bool enabledOnly = true) =>
            Repositories.Where(r => list.Contains(r.Id) && (r.Enabled || !enabledOnly)).ToList();

        /// <summary>
        /// Global: repositories of no project. Project: those of the project, its configurations'
        /// included. Configuration: those a configuration of the project may use (global, project
        /// and, with a configuration id, that configuration's own). Stage: those assigned to the
        /// configuration.
        /// </summary>
        public IList<Repository> GetRepositories(RepositoryFetchOptions fetchOptions)
        {
            // IgnoreFetchType wins over the type, so any request with it set gets every
            // non-archived repository, ordered by name.
            if (fetchOptions.IgnoreFetchType || fetchOptions.Type == RepositoryFetchOptions.FetchType.Any)
                return Repositories.OrderBy(r => r.Name).ToList();
            var projectId = fetchOptions.ProjectId;
            var configurationId = fetchOptions.ConfigurationId;
            switch (fetchOptions.Type)
            {
                case RepositoryFetchOptions.FetchType.Global:
                    // A global repository has neither a project nor a configuration.
                    return Repositories.Where(r => r.Project == null && r.Configuration == null).OrderBy(r => r.Name).ToList();
                case RepositoryFetchOptions.FetchType.Project:
                    // Configuration-scoped repositories also carry their configuration's project,
                    // as set by NewRepository and UpdateScope, so they are included here.
                    return Repositories.Where(r => r.Project.Id == projectId).OrderBy(r => r.Name).ToList();
                case RepositoryFetchOptions.FetchType.Stage:
                    // Unlike the other cases this reads the configuration's own Repositories
                    // collection and keeps its order instead of sorting by name.
                    return _session.Resolve<IConfigurationManager>().GetConfigurationById(configurationId, false).Repositories.Where(r => !r.Archived).ToList();
                default:
                    // Example: asked for project P and configuration C1, a repository of P scoped
                    // to C2 is left out, while global ones, P's project-level ones and C1's own
                    // are kept.
                    return Repositories.Where(r => r.Project == null || (r.Project.Id == projectId && (r.Configuration == null || r.Configuration.Id == configurationId)))
                        .OrderBy(r => r.Name).ToList();
            }
        }

        /// <summary>
        /// Paging is applied in memory after the whole filtered list has been loaded.
        /// </summary>
        public IPageableEnumeration<Repository> GetPagedRepositories(RepositoryFetchOptions fetchOptions, Paging paging) =>
            GetRepositories(fetchOptions).Paged(paging);

        public List<RepositoryStatsDTO> GetStatsForRepositories(List<Guid> repositoryIds)
        {
            // One statistics row is read per id, in the order the ids were given.
            var data = new Data.Dapper.RepositoryData(_databaseFactory);
            return repositoryIds.Select(data.GetStatistics).ToList();
        }

        /// <summary>
        /// A repository of a configuration takes the configuration's namespace, one of a project
        /// the project's, and a global one the application's.
        /// </summary>
        public VariableNamespace GetRepositoryVariableNamespace(Repository repository) =>
            repository.Configuration?.VariableNamespace ?? repository.Project?.Variables
            ?? _session.Resolve<IVariableNamespaceManager>().GetApplicationNamespace();

        /// <summary>
        /// Throws ResourceNotFoundException for an unknown id, since GetRepositoryById is called
        /// with its default.
        /// </summary>
        public VariableNamespace GetRepositoryVariableNamespace(Guid repositoryId) =>
            GetRepositoryVariableNamespace(GetRepositoryById(repositoryId));

        /// <summary>
        /// A new PlugInManager is created on each call; nothing is held between calls.
        /// </summary>
        public IEnumerable<PlugInDescription> GetRepositoryPlugIns() => new PlugInManager<RepositoryPlugIn>().GetPlugInDescriptions();

        public PlugInDescription GetRepositoryPlugInByName(string name) => new PlugInManager<RepositoryPlugIn>().GetPlugInDescription(name);

        #region Create, validate, update and delete

        /// <summary>
        /// With commitChanges false the repository is inserted but not saved, no Created message is
        /// sent and no poll starts; the caller must do all three.
        /// </summary>
        public Repository Create(string name, string issueTrackerName, int pollingInterval, string plugInName, string changesetExcludePatterns,
            string pathExcludeFilters, string pathIncludeFilters, IDictionary<string, string> plugInProperties, bool enabled, bool checkoutFiles,
            int timeout, Project project = null, Configuration config = null, bool skipValidation = false, bool commitChanges = true)
        {
            var repository = NewRepository(name, issueTrackerName, pollingInterval, plugInName, changesetExcludePatterns, pathExcludeFilters,
                pathIncludeFilters, plugInProperties, enabled, checkoutFiles, timeout, project, config);
            // Stored on the repository so that later ValidateExisting calls also skip the plug-in
            // check.
            repository.SkipValidation = skipValidation;
            // Validation comes before the insert, so a repository that fails it is never added to
            // the session.
            Validate(repository, skipValidation);
            _session.Database.Insert(repository);
            if (!commitChanges)
                return repository;
            _session.Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Repository>(repository.Id, ChangeType.Created));
            // The poll is started only after the save and the message, so the monitor can find the
            // new repository.
            InitialiseRepository(repository.Id);
            return repository;
        }

        /// <summary>
        /// The repository built here is never inserted; only its validity is tested, with the
        /// plug-in check always run and no issue tracker.
        /// </summary>
        public bool ValidateNew(string name, int pollingInterval, string plugInName, string changesetExcludePatterns, string pathExcludeFilters,
            string pathIncludeFilters, Dictionary<string, string> plugInProperties, bool enabled, bool checkoutFiles, int timeout,
            Project project = null, Configuration config = null) =>
            Validate(NewRepository(name, null, pollingInterval, plugInName, changesetExcludePatterns, pathExcludeFilters, pathIncludeFilters,
                plugInProperties, enabled, checkoutFiles, timeout, project, config));

        public bool ValidateExisting(Repository repository, bool fieldsOnly = false) => Validate(repository, repository.SkipValidation, fieldsOnly);

        /// <summary>
        /// Throws a ValidationException for invalid fields or a name in use; the plug-in's own check
        /// (which may reach the repository's server) runs unless skipped.
        /// </summary>
        public bool Validate(Repository repository, bool skipPluginValidation = false, bool fieldsOnly = false)
        {
            // Cheap checks come first: field rules, then the name, and only then the plug-in, so a
            // failing field never reaches the repository's server.
            repository.ValidateOrThrow();
            RepositoryNameExists(repository);
            // When the plug-in check is skipped the result is true without calling the plug-in.
            return skipPluginValidation || repository.Validate(NewContext(repository), fieldsOnly);
        }

        /// <summary>
        /// Throws rather than returning a result. Names are compared after ToLower, so "Main"
        /// clashes with an existing "main"; the repository's own id is excluded so an update may
        /// keep its name.
        /// </summary>
        public void RepositoryNameExists(Repository repository)
        {
            var name = repository.Name.ToLower();
            if (Repositories.Any(r => r.Name.ToLower() == name && r.Id != repository.Id))
                throw new ValidationException($"A repository with the name '{repository.Name}' already exists.");
        }

        /// <summary>
        /// The plug-in takes the DTO's property values. A changed repository URL changes what the
        /// repository is: it is only accepted with overrideIdentityChange, and the repository is then
        /// checked again from its first changeset.
        /// </summary>
        public Repository Update(Repository repository, Repository original = null, bool skipValidation = false,
            bool overrideIdentityChange = false, PlugInDTO plugIn = null)
        {
            // The DTO's properties are applied to the repository's plug-in instance, which is then
            // assigned back to the repository.
            if (plugIn != null)
            {
                var repositoryPlugIn = repository.PlugIn;
                new PlugInManager<RepositoryPlugIn>().UpdateInstanceProperties(repositoryPlugIn, plugIn.Properties.ToDictionary(p => p.Name, p => p.Value));
                repository.PlugIn = repositoryPlugIn;
            }
            repository.UpdateDescription();
            // Validation runs before the URL comparison, so an invalid update is rejected even
            // when the URL is unchanged.
            Validate(repository, skipValidation);
            // The check runs only when the original repository and its plug-in are given; URLs are
            // compared in their normalised form.
            if (original?.PlugIn != null && original.PlugIn.GetNormalisedRepoUrl() != repository.PlugIn.GetNormalisedRepoUrl())
            {
                // The exception is thrown before SaveChanges, so a refused URL change saves none
                // of the other edits either.
                if (!overrideIdentityChange)
                    throw new ValidationException($"Changing the URL of repository '{repository.Name}' changes the repository it points to. Confirm that the new URL points to the same repository to keep its changesets.");
                // Only the last-changeset data is cleared here; unlike Reset, the changesets and
                // the cache folder stay.
                ResetRepoData(repository);
            }
            _session.Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Repository>(repository.Id, ChangeType.Updated));
            return repository;
        }

        /// <summary>
        /// A configuration id scopes the repository to that configuration (and its project), a
        /// project id to the project, neither makes it global.
        /// </summary>
        public void UpdateScope(Repository repository, Guid? projectId, Guid? configId)
        {
            // The configuration decides the project: with configId for configuration C of project
            // P and projectId Q, the project becomes P and Q is ignored. Nothing is saved and no
            // message is sent; the caller must do that.
            repository.Configuration = configId.HasValue ? _session.Resolve<IConfigurationManager>().GetConfigurationById(configId.Value, false) : null;
            repository.Project = repository.Configuration?.Project
                                 ?? (projectId.HasValue ? _session.Resolve<IProjectManager>().GetProjectById(projectId.Value, false) : null);
        }

        /// <summary>
        /// Archives the repository and takes it off its configurations; the monitor drops its
        /// checker on the Deleted message.
        /// </summary>
        public void StartDelete(Guid repositoryId)
        {
            // Throws for an unknown id. The configurations are loaded into a list before the
            // repository is removed from each, so their collections are not changed while the
            // query is still being read.
            var repository = GetRepositoryById(repositoryId);
            foreach (var configuration in _session.Database.Query<Configuration>().Where(c => c.Repositories.Any(r => r.Id == repositoryId)).ToList())
                configuration.Repositories.Remove(repository);
            // Archiving hides the repository from every query built on Repositories; disabling it
            // as well stops it counting as enabled anywhere it is still loaded by id.
            repository.Archived = true;
            repository.Enabled = false;
            _session.Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Repository>(repositoryId, ChangeType.Deleted));
        }

        /// <summary>
        /// Empties the cache folder and the last-changeset data (and the changesets when asked), so
        /// the monitor initialises the repository again.
        /// </summary>
        public void Reset(Repository repository, bool deleteChangesets)
        {
            // The steps run in this order: mark as resetting, delete changesets if asked, clear
            // the last-changeset data, remove the cache folder under a write lock, mark as
            // uninitialised, save, publish, then poll.
            repository.SetState(RepositoryState.Resetting);
            if (deleteChangesets)
                _session.Resolve<IChangesetManager>().DeleteChangesets(repository);
            ResetRepoData(repository);
            NewCache(repository).WithLock(LockType.Write, cache =>
            {
                // The folder may not exist yet, for a repository that never ran, so removal
                // happens only when it is there.
                if (System.IO.Directory.Exists(cache.Folder))
                    cache.Remove();
            });
            repository.SetState(RepositoryState.Uninitialised);
            _session.Database.SaveChanges();
            _messaging.Publish(new EntityChangedMessage<Repository>(repository.Id, ChangeType.Updated));
            InitialiseRepository(repository.Id);
        }

        /// <summary>
        /// Polling is all it does; the monitor decides what the poll loads.
        /// </summary>
        public void InitialiseRepository(Guid repoId) => _repositoryMonitor.InitiatePoll(repoId);

        /// <summary>
        /// Clears the error state and polls again; false while the repository stays errored.
        /// </summary>
        public bool ReinitializeRepository(Repository repo)
        {
            // The result is read right after the error state is cleared and the poll is requested,
            // so it reports the state at that moment.
            repo.ResolveErrorState();
            _repositoryMonitor.InitiatePoll(repo.Id);
            return !repo.IsErrored;
        }

        /// <summary>
        /// The write lock is held while the runner moves the cache to the changeset; SaveChanges
        /// then persists whatever the runner changed on the session's entities.
        /// </summary>
        public void UpdateRepositoryCacheToChangeset(Changeset changeset)
        {
            var repository = changeset.Repository;
            NewCache(repository).WithLock(LockType.Write, cache =>
                new RepositoryRunner(_log, NewContext(repository), repository, cache).UpdateToChangeset(changeset));
            _session.Database.SaveChanges();
        }

        private Repository NewRepository(string name, string issueTrackerName, int pollingInterval, string plugInName, string changesetExcludePatterns,
            string pathExcludeFilters, string pathIncludeFilters, IDictionary<string, string> plugInProperties, bool enabled, bool checkoutFiles,
            int timeout, Project project, Configuration config)
        {
            // Plug-in creation throws validation exceptions for bad properties; a type that cannot
            // be loaded at all gives null, which becomes a ValidationException naming the type.
            var plugIn = PlugInManager<RepositoryPlugIn>.CreatePlugInInstance(plugInName, plugInProperties, throwValidationExceptions: true)
                         ?? throw new ValidationException($"The repository type '{plugInName}' could not be loaded.");
            var repository = new Repository(name, plugIn)
            {
                Interval = pollingInterval,
                ChangesetExcludePatterns = changesetExcludePatterns,
                PathExcludePatterns = pathExcludeFilters,
                PathIncludePatterns = pathIncludeFilters,
                Enabled = enabled,
                CheckoutFiles = checkoutFiles,
                Timeout = timeout,
                Configuration = config,
                Project = config?.Project ?? project
            };
            // The short id names the cache folder, so no two repositories may share one.
            while (_session.Database.Query<Repository>().Any(r => r.ShortId == repository.Id.ToQuarterString()))
                repository.Id = Guid.NewGuid();
            // The loop above queries all repositories, archived ones included, so the short id of
            // an archived repository is never reused; the short form of the final Id is stored
            // here.
            repository.ShortId = repository.Id.ToQuarterString();
            // An interval of 0 means no timed polling, so such a repository is polled only
            // manually.
            if (repository.Interval == 0)
                repository.PollingType = RepositoryPollingType.Manual;
            // A blank or whitespace tracker name leaves the repository without an issue connector.
            if (!string.IsNullOrWhiteSpace(issueTrackerName))
                repository.IssueConnector = _session.Resolve<IIssueManager>().GetIssueConnectorByName(issueTrackerName);
            repository.UpdateDescription();
            return repository;
        }

        /// <summary>
        /// LastChangeSetID -1 is the NoChangesets stage of a Git first load, and clearing
        /// RepositoryState drops what was kept between checks, such as unfinished branch lists, so
        /// the next poll starts from the beginning.
        /// </summary>
        private static void ResetRepoData(Repository repository)
        {
            var data = repository.RepoData;
            data.LastChangeSetID = -1;
            data.LastChangeSetRevision = null;
            data.LastChangeSetDateTime = null;
            data.LastChangeSetBranch = null;
            data.LastChecked = null;
            data.RepositoryState.Clear();
        }

        /// <summary>
        /// The static overload resolves IRepositoryManager from the session it is given to find the
        /// variable namespace, so it can be called without an instance of this class.
        /// </summary>
        private RepositoryExecutionContext NewContext(Repository repository) => NewContext(_session, _sessionFactory, _serverInfo, repository);

        /// <summary>
        /// The context the plug-ins run in on the server: its properties, the repository's data and
        /// variable namespace.
        /// </summary>
        internal static RepositoryExecutionContext NewContext(ISession session, ISessionFactory sessionFactory, IServerInfo serverInfo, Repository repository) =>
            new RepositoryExecutionContext(repository, session.Resolve<IServerPropertyManager>().GetPropertiesAsDictionary(null), false,
                repository.RepoData, repository.Id, repository.ShortId, repository.Timeout,
                session.Resolve<IRepositoryManager>().GetRepositoryVariableNamespace(repository),
                repository.CheckoutFiles, sessionFactory, serverInfo.HostUrl, serverInfo.HostName);

        /// <summary>
        /// A new cache object is created for each use; operations on the same folder are kept apart
        /// only by the lock taken through WithLock. The cache is given the repository's include and
        /// ignore patterns.
        /// </summary>
        private RepositoryCache NewCache(Repository repository) =>
            new RepositoryCache(repository.Id, repository.LocalCacheLocation, null, _messaging, _log, _serverInfo,
                repository.GetCacheIncludePatterns(), repository.GetCacheIgnorePatterns());

        #endregion

        #region Branches

        /// <summary>
        /// Gives the first branch whose path matches, or null.
        /// </summary>
        public RepositoryBranch GetRepositoryBranch(Guid repositoryId, string branchPath) =>
            Branches(repositoryId).FirstOrDefault(b => b.Path == branchPath);

        /// <summary>
        /// A branch with no stored display name is found by its path: with an empty
        /// DisplayNameStored, a branch of path "develop" matches the display name "develop".
        /// </summary>
        public RepositoryBranch GetBranchFromDisplayName(Guid repositoryId, string branchDisplayName) =>
            Branches(repositoryId).FirstOrDefault(b => b.DisplayNameStored == branchDisplayName
                                                      || ((b.DisplayNameStored == null || b.DisplayNameStored == "") && b.Path == branchDisplayName));

        public string GetBranchPathFromDisplayName(Guid repositoryId, string branchDisplayName) =>
            GetBranchFromDisplayName(repositoryId, branchDisplayName)?.Path;

        /// <summary>
        /// With the defaults the new branch is inactive and deleted or closed, so
        /// GetBranchesForRepository leaves it out unless deleted branches are asked for or it is
        /// the default branch. It is inserted but not saved.
        /// </summary>
        public RepositoryBranch CreateRepositoryBranch(Guid repositoryId, string branchPath, string displayName = null, bool isActive = false,
            bool isDeletedOrClosed = true, DateTime? lastCommitDate = null, DateTime? lastBuildDate = null)
        {
            var branch = new RepositoryBranch(GetRepositoryById(repositoryId), branchPath, displayName ?? branchPath)
            {
                IsActive = isActive,
                IsDeletedOrClosed = isDeletedOrClosed,
                LastCommitDate = lastCommitDate,
                LastBuildDate = lastBuildDate
            };
            _session.Database.Insert(branch);
            return branch;
        }

        /// <summary>
        /// The default branch comes first and is kept whatever the filters; the others are sorted by
        /// display name.
        /// </summary>
        public List<RepositoryBranch> GetBranchesForRepository(Repository repository, string defaultBranch = null, string queryString = null,
            bool onlyActiveBranches = false, int maximumBranchAgeInDays = 0, bool includeDeletedBranches = false)
        {
            // All branches of the repository are loaded and then filtered in memory. With
            // maximumBranchAgeInDays 30, branches whose last commit is older than 30 days are
            // dropped; those with no commit date are kept, and 0 or less turns the age test off.
            var oldest = DateTime.UtcNow.AddDays(-maximumBranchAgeInDays);
            var branches = Branches(repository.Id).ToList().Where(b => b.Path == defaultBranch
                || ((includeDeletedBranches || !b.IsDeletedOrClosed) && (!onlyActiveBranches || b.IsActive)
                    && (maximumBranchAgeInDays <= 0 || b.LastCommitDate == null || b.LastCommitDate >= oldest)));
            // The search text applies to every branch, the default one included, matching anywhere
            // in the display name and ignoring case.
            if (!string.IsNullOrWhiteSpace(queryString))
                branches = branches.Where(b => b.DisplayName.IndexOf(queryString, StringComparison.OrdinalIgnoreCase) >= 0);
            // Sorting by "Path != defaultBranch" puts false before true, so the default branch
            // comes first.
            return branches.OrderBy(b => b.Path != defaultBranch).ThenBy(b => b.DisplayName).ToList();
        }

        /// <summary>
        /// The count is taken from the full filtered list, so it costs as much as loading the
        /// branches.
        /// </summary>
        public int GetBranchCountForRepository(Repository repository, string defaultBranchPath, bool onlyActiveBranches = false,
            int maximumBranchAgeInDays = 0, bool includeDeletedOrClosedBranches = false) =>
            GetBranchesForRepository(repository, defaultBranchPath, null, onlyActiveBranches, maximumBranchAgeInDays, includeDeletedOrClosedBranches).Count;

        /// <summary>
        /// The branch of the repository that the pattern matches as it matches the triggering
        /// branch: the same captured groups, or the same matched text when the pattern has none.
        /// </summary>
        public string GetMatchingBranchForPattern(Repository repository, BranchAwareVersionControlPlugIn repositoryPlugIn,
            string triggeringBranchPath, string triggeringBranchPattern)
        {
            // Case sensitivity follows the plug-in. Key joins every captured group after group 0
            // with newlines, and a group that did not take part gives an empty string. Example:
            // with pattern "release/(\d+)" and triggering branch "release/7" the key is "7", so
            // "release/7" is chosen over "release/6".
            var regex = new Regex(triggeringBranchPattern, repositoryPlugIn.CaseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase);
            string Key(Match m) => m.Groups.Count > 1 ? string.Join("\n", m.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => g.Value)) : m.Value;
            var triggering = regex.Match(triggeringBranchPath);
            // A triggering branch the pattern does not match gives null without loading any
            // branches.
            if (!triggering.Success)
                return null;
            // Candidates come in GetBranchesForRepository order, so the plug-in's default branch
            // wins when it and another branch share the same key; deleted and closed branches are
            // not candidates.
            return GetBranchesForRepository(repository, repositoryPlugIn.DefaultBranch).Select(b => b.Path)
                .FirstOrDefault(path => regex.Match(path) is var match && match.Success && Key(match) == Key(triggering));
        }

        #endregion

        #region Tags and files

        /// <summary>
        /// False when the plug-in is not tag-aware.
        /// </summary>
        public bool CanTagExistingTagChanges(Guid repositoryId) =>
            GetRepositoryById(repositoryId).PlugIn is ITagAwareRepositoryPlugIn tagAware && tagAware.CanTagExistingTagChanges;

        public IEnumerable<TaggingActionType> GetSupportedTaggingActionTypes(Guid repositoryId)
        {
            if (!(GetRepositoryById(repositoryId).PlugIn is ITagAwareRepositoryPlugIn tagAware))
                return Enumerable.Empty<TaggingActionType>();
            // Moving an existing tag is offered only when the plug-in can update tags; a plug-in
            // that is not tag-aware gets an empty list above.
            return tagAware.CanUpdateTags
                ? new[] { TaggingActionType.CreateNewTag, TaggingActionType.CreateNewTagOrMoveExistingTag, TaggingActionType.DeleteExistingTag }
                : new[] { TaggingActionType.CreateNewTag, TaggingActionType.DeleteExistingTag };
        }

        /// <summary>
        /// Files of the repository cache on the configuration's default branch (else the
        /// repository's) that start with the partial query.
        /// </summary>
        public IEnumerable<string> GetMatchingRepositoryFileList(string partialQuery, string fileSpec, Repository repo,
            ConfigurationRepositoryDefaultBranch configurationDefaultBranch)
        {
            // The configuration's default branch comes first, then the repository's, then an empty
            // string.
            var branch = configurationDefaultBranch?.DefaultBranch?.Path ?? repo.DefaultBranchPath ?? string.Empty;
            var files = new List<string>();
            // The read lock keeps resets and updates from changing the cache while files are
            // listed; the list is filled inside the lock and returned after it is released.
            NewCache(repo).WithLock(LockType.Read, cache => files.AddRange(cache.FileList(partialQuery ?? string.Empty, fileSpec ?? string.Empty, branch)));
            return files;
        }

        /// <summary>
        /// An empty partial query lists every file matching the spec. Each file is prefixed with
        /// the repository name: repository "Web" and file "src\a.cs" give "$Source.Web$\src\a.cs".
        /// A null list of default branches leaves each repository on its own default.
        /// </summary>
        public List<string> GetMatchingRepositoryFileLists(IEnumerable<Repository> repositories,
            IList<ConfigurationRepositoryDefaultBranch> configRepoDefaultBranches, string fileSpec) =>
            repositories.SelectMany(r => GetMatchingRepositoryFileList(string.Empty, fileSpec, r, configRepoDefaultBranches?.FirstOrDefault(d => d.RepositoryId == r.Id))
                .Select(file => "$Source." + r.Name + "$\\" + file)).ToList();

        #endregion

        #region User mappings

        /// <summary>
        /// Validated before the insert and saved at once, unlike CreateRepositoryBranch, which
        /// leaves saving to the caller.
        /// </summary>
        public RepositoryUserMap CreateUserMapping(User user, string username, string repositoryType, Repository repository)
        {
            var mapping = new RepositoryUserMap { User = user, Username = username, RepositoryType = repositoryType, Repository = repository };
            mapping.ValidateOrThrow();
            _session.Database.Insert(mapping);
            _session.Database.SaveChanges();
            return mapping;
        }

        public void UpdateUserMapping(RepositoryUserMap mapping)
        {
            // A mapping that fails validation throws before SaveChanges, so its changes are not
            // saved by this call.
            mapping.ValidateOrThrow();
            _session.Database.SaveChanges();
        }

        public void DeleteUserMapping(RepositoryUserMap mapping)
        {
            // The delete is saved at once.
            _session.Database.Delete(mapping);
            _session.Database.SaveChanges();
        }

        /// <summary>
        /// Every repository's mappings for the user are returned, loaded into a list.
        /// </summary>
        public IEnumerable<RepositoryUserMap> GetUserMappings(User user) =>
            _session.Database.Query<RepositoryUserMap>().Where(m => m.User.Id == user.Id).ToList();

        /// <summary>
        /// Throws ResourceNotFoundException instead of returning null for an unknown id.
        /// </summary>
        public RepositoryUserMap GetUserMappingById(Guid id) =>
            _session.Database.Get<RepositoryUserMap>(id) ?? throw new ResourceNotFoundException("repository user mapping", "id", id);

        #endregion

        #region Members nothing in the build calls

        public void Delete(Repository repository, bool deleteChangesets = true, bool commitChanges = true, bool removeCache = true) => throw new NotSupportedException();

        public void Refresh(Repository repository) => throw new NotSupportedException();

        public void ResolveErrorState(Guid repositoryId) => throw new NotSupportedException();

        public RepositoryBranch GetOrCreateRepositoryBranch(Guid repositoryId, string branchPath, string branchDisplayName = null) => throw new NotSupportedException();

        public List<string> GetBranchNamesForRepository(Repository repository, string defaultBranchPath, bool onlyActiveBranches = false,
            int maximumBranchAgeInDays = 0, bool includeDeletedBranches = false) => throw new NotSupportedException();

        public void UpdateRepositoryBranchBuildDate(Guid repositoryId, string branchPath, DateTime lastBuildDate) => throw new NotSupportedException();

        public void EscapeExpressionCharsInRepositoryCredentialsFields() => throw new NotSupportedException();

        public void ReEncryptDecryptedRepositoryPasswordFields() => throw new NotSupportedException();

        public IDictionary<Guid, IssueConnector> GetRepositoryIssueConnectors(IList<Guid> repositoryIds) => throw new NotSupportedException();

        public void FixArchivedRepositoryUserMappings() => throw new NotSupportedException();

        #endregion
    }
}
