/*
 * Reads and maintains Build records for the build module. Most queries compose LINQ over
 * `_session.Database.Query<Build>(true)` and filter by state, summary state, configuration, text
 * filter and sort string, with optional paging. The id-list, statistics and cleanup-info lookups
 * go through a new `BuildData` created from `_databaseFactory` on each call. `Cleanup` marks
 * builds left active by a shutdown as stopped, stops their active stages, refreshes each affected
 * configuration's statistics and saves once. The task factory, the cancellation-source dictionary,
 * its lock object and the lock list are static, so every `BuildManager` instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.Core.Entities;
using Continua.Membership;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Variables;
using Continua.Properties;
using Continua.SharedResources;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Data.Hibernate;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Shared.Utils.Threading;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        #region Handling

        /// <summary>
        /// Entity session through which every LINQ query here reads builds; `Cleanup` also commits
        /// its changes through its `Database.SaveChanges`.
        /// </summary>
        private readonly ISession _session;
        private readonly IBuildUIDataCache _buildUIDataCache;
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;
        private readonly IMessageBroker _messaging;
        private readonly IRepositoryMonitor _repositoryMonitor;
        private readonly IBuildController _buildController;
        /// <summary>
        /// Handed to a fresh `BuildData` on each call that needs id lists, statistics or cleanup
        /// info instead of entity queries.
        /// </summary>
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IChangesetManager _changesetManager;
        private readonly IChangesetUpdateManager _changesetUpdateManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IAuthorizationManager _authorizationManager;
        private readonly IServerInfo _serverInfo;
        private readonly ITriggerManager _triggerManager;
        private readonly ISharedResourceLockController _sharedResourceLockController;
        private readonly ILogSessionManager _logSessionManager;
        private readonly IVersionData _versionData;
        private readonly ISharedResourceLockManager _sharedResourceLockManager;
        private readonly ISharedResourceManager _sharedResourceManager;
        private readonly IServerPropertyManager _serverPropertyManager;
        private readonly IVariableController _variableController;
        private const int _maxInitBuildThreads = 20;
        /// <summary>
        /// One scheduler for the whole process, because it is static: tasks started through
        /// `_taskFactory` run at most `_maxInitBuildThreads` (20) at a time across all
        /// `BuildManager` instances.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(_maxInitBuildThreads));
        /// <summary>
        /// Static int-keyed map of cancellation sources shared by every instance; a plain
        /// `Dictionary` is not thread-safe, so concurrent use needs a lock such as `_initLock`.
        /// </summary>
        private static readonly Dictionary<int, CancellationTokenSource> _initBuilds = new Dictionary<int, CancellationTokenSource>();
        private static readonly object _initLock = new object();
        /// <summary>
        /// Static as well, so one `LockList` keyed by int is shared by every instance.
        /// </summary>
        private static readonly LockList<int> _buildLockList = new LockList<int>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BuildManager"/> class.
        /// </summary>
        /// <param name="context">The entity data context.</param>
        /// <param name="buildUIDataCache"></param>
        /// <param name="sessionFactory"></param>
        /// <param name="log"></param>
        /// <param name="messaging"></param>
        /// <param name="repositoryMonitor"></param>
        /// <param name="buildController"></param>
        /// <param name="databaseFactory"></param>
        /// <param name="changesetManager"></param>
        /// <param name="configurationManager"></param>
        /// <param name="authorizationManager"></param>
        /// <param name="serverInfo"></param>
        /// <param name="triggerManager"></param>
        /// <param name="sharedResourceLockController"></param>
        /// <param name="logSessionManager"></param>
        /// <param name="versionData"></param>
        /// <param name="sharedResourceLockManager"></param>
        /// <param name="changesetUpdateManager"></param>
        /// <param name="sharedResourceManager"></param>
        /// <param name="variableController"></param>
        /// <param name="serverPropertyManager"></param>
        public BuildManager(ISession context, IBuildUIDataCache buildUIDataCache, ISessionFactory sessionFactory,
            ILogger log, IMessageBroker messaging, IRepositoryMonitor repositoryMonitor,
            IBuildController buildController, IDatabaseFactory databaseFactory, IChangesetManager changesetManager,
            IConfigurationManager configurationManager, IAuthorizationManager authorizationManager, IServerInfo serverInfo,
            ITriggerManager triggerManager, ISharedResourceLockController sharedResourceLockController, ILogSessionManager logSessionManager,
            IVersionData versionData, ISharedResourceLockManager sharedResourceLockManager, IChangesetUpdateManager changesetUpdateManager,
            ISharedResourceManager sharedResourceManager, IVariableController variableController, IServerPropertyManager serverPropertyManager)
        {
            // Dependencies are stored as given, with no null checks, so a missing service shows up
            // only when a method first uses it.
            _session = context;
            _buildUIDataCache = buildUIDataCache;
            _sessionFactory = sessionFactory;
            _log = log;
            _messaging = messaging;
            _repositoryMonitor = repositoryMonitor;
            _buildController = buildController;
            _databaseFactory = databaseFactory;
            _changesetManager = changesetManager;
            _configurationManager = configurationManager;
            _authorizationManager = authorizationManager;
            _serverInfo = serverInfo;
            _triggerManager = triggerManager;
            _sharedResourceLockController = sharedResourceLockController;
            _logSessionManager = logSessionManager;
            _versionData = versionData;
            _sharedResourceLockManager = sharedResourceLockManager;
            _changesetUpdateManager = changesetUpdateManager;
            _sharedResourceManager = sharedResourceManager;
            _variableController = variableController;
            _serverPropertyManager = serverPropertyManager;
        }

        #endregion

        #region Build Database Queries


        /// <summary>
        /// Returns if build exists
        /// </summary>
        /// <param name="id">Build Id</param>
        /// <returns></returns>
        public bool BuildExistsWithId(int id)
        {
            // Loads the build by key and treats any non-null result as existing; unlike
            // `GetBuildById`, this performs no permission check.
            return _session.Database.Get<Build>(id) != null;
        }

        /// <summary>
        /// Gets a build with the given id.
        /// </summary>
        /// <param name="id">The id to search for.</param>
        /// <param name="checkPermission" />
        /// <param name="throwIfMissing" />
        /// <returns>A Build if found. Null otherwise.</returns>
        public Build? GetBuildById(int id, bool checkPermission = true, bool throwIfMissing = true)
        {
            Build? build = _session.Database.Get<Build>(id);
            if (build == null)
            {
                // The missing case is handled before the permission check, because that check
                // needs the build's configuration; with `throwIfMissing` false the caller receives
                // null instead of an exception.
                if (throwIfMissing)
                {
                    throw new ResourceNotFoundException(nameof(build), "id", id);
                }
                return null;
            }
            // Permission is checked against the build's configuration, not the build itself, and
            // requires "Configurations.View".
            if (checkPermission)
            {
                _authorizationManager.EnsureHasAllPermissions(build.Configuration, new[] { "Configurations.View" });
            }

            return build;
        }

        /// <summary>
        /// Gets all the builds with the given state.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public virtual IEnumerable<Build> GetBuildsByState(BuildState state)
        {
            // Returned unmaterialized, so the query runs each time the result is enumerated,
            // unlike `GetBuildsByStates`, which copies into an array.
            return _session.Database.Query<Build>(true).Where(x => x.State == state);
        }

        /// <summary>
        /// Gets all the builds with the given states.
        /// </summary>
        /// <param name="states"></param>
        /// <returns></returns>
        public virtual IEnumerable<Build> GetBuildsByStates(params BuildState[] states)
        {
            // `Contains` over the `states` array becomes an IN filter; an empty `states` array
            // yields an empty array.
            return _session.Database.Query<Build>(true).Where(x => states.Contains(x.State)).ToArray();
        }

        /// <summary>
        /// Queryable version of GetBuildsForConfigurationByStates()
        /// </summary>
        /// <param name="config"></param>
        /// <param name="states"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        private IQueryable<Build> GetBuildsForConfigurationByStatesQueryable(Configuration config, BuildState[] states, string? sort = null)
        {
            // Builds are matched to the configuration by Id, and a build must also be in one of
            // the given states.
            var q = _session.Database.Query<Build>(true).Where(x => states.Contains(x.State) && x.Configuration.Id == config.Id);

            // A non-empty sort string is applied by name through the string `OrderBy` extension;
            // otherwise the most recently started builds come first.
            q = !string.IsNullOrEmpty(sort) ? q.OrderBy(sort) : q.OrderByDescending(x => x.Started);

            return q;
        }

        /// <summary>
        /// Gets all the builds with the given states.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="states"></param>
        /// <param name="paging"></param>
        /// <returns></returns>
        public virtual IPageableEnumeration<Build> GetBuildsForConfigurationByStates(Configuration config, BuildState[] states, Paging paging)
        {
            // A sort on StartedBy is rewritten to sort on the starter's first name and keeps the
            // suffix, e.g. "StartedBy desc" becomes "StartedByUser.FirstName desc"; this changes
            // the caller's `Paging` object.
            if (paging.Sort.StartsWith(nameof(Build.StartedBy)))
            {
                var remainder = paging.Sort.Substring(nameof(Build.StartedBy).Length);
                paging.Sort = "StartedByUser.FirstName" + remainder;
            }
            // The sort has already been applied inside the queryable, and `Paged` then applies the
            // paging settings to it.
            return GetBuildsForConfigurationByStatesQueryable(config, states, paging.Sort).Paged(paging);
        }

        /// <summary>
        /// Gets all the builds with the given states.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="states"></param>
        /// <returns></returns>
        public virtual IEnumerable<Build> GetBuildsForConfigurationByStates(Configuration config, params BuildState[] states)
        {
            // With no sort string, results are ordered by Started descending and then
            // materialized.
            return GetBuildsForConfigurationByStatesQueryable(config, states).ToArray();
        }

        /// <summary>
        /// Cleans up any builds that were left active when the server shut down.
        /// </summary>
        public void Cleanup()
        {
            // Selects builds whose summary is Running or whose state is queued, starting, waiting
            // for VCS checkout or uploading, ordered by configuration id so builds of one
            // configuration sit together.
            var result = _session.Database.Query<Build>(true)
                                  .Where(b => b.SummaryState == BuildSummaryState.Running || b.State == BuildState.BuildQueued ||
                                              b.State == BuildState.BuildStarting || b.State == BuildState.WaitingForVcsCheckout ||
                                              b.State == BuildState.Uploading).OrderBy(x => x.Configuration.Id).ToList();

            // Keyed by configuration id so each affected configuration is collected once, however
            // many of its builds are stopped.
            var configurationsToUpload = new Dictionary<Guid, Configuration>();

            Guid configId = Guid.Empty;
            foreach (Build build in result)
            {
                if (configId == Guid.Empty || configId != build.Configuration.Id)
                    configId = build.Configuration.Id;

                _log.Warning("Builds", "Build with Id '{0}' has been marked as stopped.", build.Id);
                // The finish time is stamped in UTC before the build and its stages change state.
                build.Finished = DateTime.UtcNow;
                // Only stages still executing, initialising or waiting on dependencies, checkout,
                // snapshots or shared resources are stopped; stages already finished keep their
                // state.
                var stages =
                    build.Stages.Where(
                        x =>
                        x.State == BuildState.StageExecuting || x.State == BuildState.StageInitialising ||
                        x.State == BuildState.WaitingForDependencies || x.State == BuildState.WaitingForVcsCheckout ||
                        x.State == BuildState.WaitingForSnapshotDependencies || x.State == BuildState.BuildAwaitingSharedResources);
                foreach (Stage stage in stages)
                {
                    UpdateStageStatus(stage, BuildState.StageStopped, false);
                }
                // The build ends as BuildStoppedByUser, with a message recording that the server
                // shut down while it was running.
                UpdateStatus(build, BuildState.BuildStoppedByUser, "The server was shut down while the build was running");
                if (!configurationsToUpload.ContainsKey(build.Configuration.Id))
                    configurationsToUpload.Add(build.Configuration.Id, build.Configuration);
            }

            // Second pass: each affected configuration gets its statistics updated with only its
            // own builds from `result`, e.g. three stopped builds in configurations A and B give
            // two calls, one with A's builds and one with B's.
            foreach (Configuration configuration in configurationsToUpload.Values)
            {
                // Copies the loop variable so the lambda below captures this iteration's
                // configuration.
                Configuration config = configuration;
                var buildsForConfig = result.Where(b => b.Configuration.Id == config.Id).ToList();
                _configurationManager.UpdateConfigurationStatistics(config, buildsForConfig);
            }

            // All status, stage and finish-time changes above are committed by this single save at
            // the end.
            _session.Database.SaveChanges();
        }

        /// <summary>
        /// Decides whether a changeset should join an accumulating build. It returns false when the
        /// changeset comes from the repository of the build's triggering changeset. Otherwise it
        /// returns true if any of the build's changesets shares the repository id and branch path
        /// (case-insensitively), or if the build is queued and has a build repository with that id
        /// and branch and no tag or revision. Example: triggering repo 5 and changeset repo 5 gives
        /// false; changeset repo 7 on "main" against a build changeset in repo 7 on "Main" gives
        /// true.
        /// </summary>
        private static bool BuildHasMatchingNonTriggeringChangesetRepositoryBranchOrBuildRepository(Build build, ChangesetDTO changeset)
        {
            // Only the first triggering changeset is considered; if there is none, this is null
            // and the repository exclusion is skipped.
            var triggeringChangeset = build.Changesets.Where(bca => bca.Triggering).Select(bca => bca.Changeset).FirstOrDefault();

            if (triggeringChangeset != null && triggeringChangeset.Repository != null && changeset.RepositoryId == triggeringChangeset.Repository.Id)
                return false;

            // `string.Equals` treats two null branches as equal, so a build changeset with no
            // branch matches a changeset whose `Branch` is null in the same repository.
            return build.Changesets.Any(bca => bca.Changeset != null && bca.Changeset.Repository != null && bca.Changeset.Repository.Id == changeset.RepositoryId && string.Equals(bca.Changeset.Branch?.Path, changeset.Branch, StringComparison.OrdinalIgnoreCase)) ||
                   (build.State == BuildState.BuildQueued && build.BuildRepositories.Any(br => br.Repository != null && br.Branch != null && string.IsNullOrWhiteSpace(br.TagName) && string.IsNullOrWhiteSpace(br.Revision) && br.Repository.Id == changeset.RepositoryId && string.Equals(br.Branch, changeset.Branch, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Gets any "Waiting for build accumulation" or "Waiting for quiet period" builds with matching repo and branch to the given changeset. Or builds that have no changesets added but have matching BuildRepository and are queued.
        /// </summary>
        /// <param name="changeset"></param>
        /// <returns></returns>
        public IEnumerable<Build> GetAccumulatingBuildsForChangeset(ChangesetDTO? changeset)
        {
            // A null changeset gives null, not an empty sequence, so callers must check the result
            // before enumerating.
            if (changeset == null)
                return null;
            // The database applies the coarse filter: the build is waiting or queued and either
            // accumulates changes or has a non-zero quiet period whose expiry is still after the
            // current UTC time. `ToList` then runs it so the C# helper can match the repository
            // and branch in memory.
            var complexQuery = _session.Database.Query<Build>(true).Where(x => x.SummaryState == BuildSummaryState.Waiting || x.SummaryState == BuildSummaryState.Queued)
                .Where(x => x.AccumulateChanges ||
                            (x.QuietPeriodLength != 0 && x.QuietPeriodExpiry != null && x.QuietPeriodExpiry.Value > DateTime.UtcNow)).ToList().Where(b =>
                               BuildHasMatchingNonTriggeringChangesetRepositoryBranchOrBuildRepository(b, changeset)).ToList();
            return complexQuery;
        }

        /// <summary>
        /// Returns builds of the trigger's configuration that were started by no trigger or by this
        /// trigger, are waiting or queued, and are accumulating or inside an unexpired quiet
        /// period, newest created first.
        /// </summary>
        public IEnumerable<Build> GetAccumulatingQueuedBuildsForTriggerConfiguration(Trigger trigger)
        {
            var buildsForConfigurationInQueue = _session.Database.Query<Build>(true);
            var accumulatingBuilds = buildsForConfigurationInQueue.Where(x => x.Configuration.Id == trigger.Configuration.Id).Where(x => x.StartedByTrigger == null || x.StartedByTrigger == trigger).Where(x => x.SummaryState == BuildSummaryState.Waiting || x.SummaryState == BuildSummaryState.Queued)
                .Where(x => x.AccumulateChanges || (x.QuietPeriodLength != 0 && x.QuietPeriodExpiry != null && x.QuietPeriodExpiry.Value > DateTime.UtcNow));
            return accumulatingBuilds.OrderByDescending(x => x.Created).ToList();
        }

        #endregion

        /// <summary>
        /// Checks "Configurations.View" on the configuration first, then delegates the fetch-type
        /// filtering and paging to `BuildData` by configuration id.
        /// </summary>
        public IEnumerable<Build> GetBuildsForConfigurationStatistics(Configuration configuration, BuildFetchType fetchType, Paging paging)
        {
            _authorizationManager.EnsureHasAllPermissions(configuration, new[] { "Configurations.View" });
            var buildData = new BuildData(_databaseFactory, _log);
            return buildData.GetBuildsForConfigurationStatistics(configuration.Id, fetchType, paging);
        }

        /// <summary>
        /// Get count of builds for configuration based on summary state
        /// </summary>
        /// <param name="configurationId"></param>
        /// <param name="summaryState"></param>
        /// <param name="excludePinnedBuilds"></param>
        /// <returns></returns>
        public int GetBuildCountForConfigurationBySummaryState(Guid configurationId, BuildSummaryState[] summaryState, bool excludePinnedBuilds = false)
        {
            // The count is computed by the query, not by loading builds; an empty `summaryState`
            // array gives 0.
            var query = _session.Database.Query<Build>(true).Where(x => x.Configuration.Id == configurationId);
            query = query.Where(b => summaryState.Contains(b.SummaryState));
            if (excludePinnedBuilds)
            {
                // With `excludePinnedBuilds` set, only builds whose `Pinned` has no value are
                // counted.
                query = query.Where(b => !b.Pinned.HasValue);
            }

            return query.Count();
        }

        /// <summary>
        /// Turns fetch-type flags into a summary-state filter. `All` returns the query untouched.
        /// Otherwise each set flag adds its state, with `Active` mapping to `Running`, e.g.
        /// Successful|Failed keeps Successful and Failed builds. If none of the five flags is set,
        /// the list is empty and nothing matches.
        /// </summary>
        private static IQueryable<Build> FilterBuildsQueryByFetchType(IQueryable<Build> query, BuildFetchType fetchType)
        {
            if (fetchType == BuildFetchType.All)
                return query;
            var statesToFind = new List<BuildSummaryState>();

            if (fetchType.HasFlag(BuildFetchType.Successful))
            {
                statesToFind.Add(BuildSummaryState.Successful);
            }

            if (fetchType.HasFlag(BuildFetchType.Failed))
            {
                statesToFind.Add(BuildSummaryState.Failed);
            }

            if (fetchType.HasFlag(BuildFetchType.Errored))
            {
                statesToFind.Add(BuildSummaryState.Errored);
            }

            if (fetchType.HasFlag(BuildFetchType.Active))
            {
                statesToFind.Add(BuildSummaryState.Running);
            }

            if (fetchType.HasFlag(BuildFetchType.Queued))
            {
                statesToFind.Add(BuildSummaryState.Queued);
            }
            query = query.Where(x => statesToFind.Contains(x.SummaryState));

            return query;
        }

        /// <summary>
        /// Builds the configuration's query with fetch-type, text-filter and sort steps. Only
        /// errors raised while composing the query are wrapped here; the query itself runs later,
        /// when the caller enumerates it.
        /// </summary>
        private IQueryable<Build> GetBuildsForConfigurationQuery(Guid configurationId, BuildFetchType fetchType, string filter, string sort)
        {
            IQueryable<Build> q = null;
            try
            {
                q = _session.Database.Query<Build>(true).Where(x => x.Configuration != null && x.Configuration.Id == configurationId);

                q = FilterBuildsQueryByFetchType(q, fetchType);

                if (!string.IsNullOrEmpty(filter))
                {
                    // Both sides are lowercased, so the filter is a case-insensitive substring
                    // match on the version or configuration name, e.g. "RC" matches version
                    // "1.2-rc".
                    var lcFilter = filter.ToLower();
                    q = q.Where(b => b.Version.ToLower().Contains(lcFilter) || b.Configuration.Name.ToLower().Contains(lcFilter));
                }

                q = !string.IsNullOrEmpty(sort) ? q.OrderBy(sort) : q.OrderByDescending(x => x.Started);

                return q;
            }
            catch (Exception ex)
            {
                // The SQL text is added to the error only when the base query was created before
                // the failure; otherwise it is empty.
                var sql = q == null ? string.Empty : q.ToSql();
                throw new DatabaseException("Error occurred while getting builds for configuration. Message: " + ex.Message + ", SQL: " + sql, ex);
            }
        }

        /// <summary>
        /// Queryable version of GetBuildsForConfigurationBySummaryState()
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="summaryState"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private IQueryable<Build> GetBuildsForConfigurationBySummaryStateQueryable(Configuration configuration,
            BuildSummaryState[] summaryState, string filter = null)
        {
            // The permission check runs here, so every caller of this queryable is covered before
            // any query is built.
            _authorizationManager.EnsureHasAllPermissions(configuration, new[] { "Configurations.View" });

            var q = _session.Database.Query<Build>(true).Where(x => x.Configuration.Id == configuration.Id);

            // A build must be in one of the given summary states; an empty array matches nothing.
            q = q.Where(b => summaryState.Contains(b.SummaryState));

            if (!string.IsNullOrEmpty(filter))
            {
                var lcFilter = filter.ToLower();
                q = q.Where(b => b.Version.ToLower().Contains(lcFilter) || b.Configuration.Name.ToLower().Contains(lcFilter));
            }

            return q;
        }

        /// <summary>
        /// Gets the builds for configuration by summary states.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="summaryState"></param>
        /// <returns></returns>
        public IEnumerable<Build> GetBuildsForConfigurationBySummaryState(Configuration configuration, BuildSummaryState[] summaryState)
        {
            // Sorted newest-started first and materialized, with no text filter.
            return GetBuildsForConfigurationBySummaryStateQueryable(configuration, summaryState).OrderByDescending(x => x.Started).ToList();
        }

        /// <summary>
        /// Gets the builds for configuration by summary states paged.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="summaryState"></param>
        /// <param name="paging"></param>
        /// <returns></returns>
        public IPageableEnumeration<Build> GetBuildsForConfigurationBySummaryState(Configuration configuration, BuildSummaryState[] summaryState, Paging paging)
        {
            _authorizationManager.EnsureHasAllPermissions(configuration, new[] { "Configurations.View" });

            IQueryable<Build> q = GetBuildsForConfigurationBySummaryStateQueryable(configuration, summaryState, paging.Filter);

            // A blank sort falls back to newest-started first; a StartedBy sort is rewritten to
            // the starter's first name with its suffix kept; any other sort string is applied by
            // name as given.
            if (string.IsNullOrWhiteSpace(paging.Sort))
            {
                q = q.OrderByDescending(x => x.Started);
            }
            else if (paging.Sort.StartsWith(nameof(Build.StartedBy)))
            {
                var remainder = paging.Sort.Substring(nameof(Build.StartedBy).Length);
                paging.Sort = "StartedByUser.FirstName" + remainder;
                q = q.OrderBy(paging.Sort);
            }
            else
            {
                q = q.OrderBy(paging.Sort);
            }

            // Applies the paging settings to the filtered and sorted query.
            return q.Paged(paging);
        }

        /// <summary>
        /// Get all buildIds for config with summary state.  This will return in quick time regardless of how many builds it is.
        /// </summary>
        /// <param name="configId"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public IEnumerable<int> GetBuildIdsForConfigurationByState(Guid configId, BuildState state)
        {
            // Goes through `BuildData` instead of loading entities, returning ids only.
            var buildData = new BuildData(_databaseFactory, _log);
            return buildData.GetIdsForConfigurationByBuildState(configId, state);
        }

        /// <summary>
        /// Query specifically for inside of uploading queue
        /// </summary>
        /// <param name="configIds"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public Dictionary<Guid, List<int>> GetBuildIdsForConfigurationListByState(IEnumerable<Guid> configIds, BuildState state)
        {
            var buildData = new BuildData(_databaseFactory, _log);
            // Flattens id pairs into a map from configuration id to build ids, e.g. pairs (A,1),
            // (A,4), (B,2) give {A: [1, 4], B: [2]}; configurations with no builds in the state
            // get no key.
            List<BuildData.BuildIdConfigIdPair> configurationListByBuildState = buildData.GetIdsForConfigurationListByBuildState(configIds, state);
            var hashBuildId = new Dictionary<Guid, List<int>>();

            foreach (BuildData.BuildIdConfigIdPair buildIdConfigIdPair in configurationListByBuildState)
            {
                var configurationId = buildIdConfigIdPair.ConfigurationId;

                var buildId = buildIdConfigIdPair.Id;

                List<int> ids;

                // Starts a new list when the key is absent or holds null; otherwise it appends to
                // the existing list.
                if (!hashBuildId.ContainsKey(configurationId) || hashBuildId[configurationId] == null)
                {
                    ids = new List<int>();
                    hashBuildId[configurationId] = ids;
                }
                else
                {
                    ids = hashBuildId[configurationId];
                }

                ids.Add(buildId);
            }

            return hashBuildId;
        }

        /// <summary>
        /// In-memory counterpart of the query filter above: the same flags map to the same states,
        /// but the list is filtered only when the fetch type is not `All`.
        /// </summary>
        private static List<BuildCleanupInfo> FilterBuildsQueryByFetchType(List<BuildCleanupInfo> list, BuildFetchType fetchType)
        {
            var statesToFind = new List<BuildSummaryState>();

            if (fetchType.HasFlag(BuildFetchType.Successful))
            {
                statesToFind.Add(BuildSummaryState.Successful);
            }

            if (fetchType.HasFlag(BuildFetchType.Failed))
            {
                statesToFind.Add(BuildSummaryState.Failed);
            }

            if (fetchType.HasFlag(BuildFetchType.Errored))
            {
                statesToFind.Add(BuildSummaryState.Errored);
            }

            if (fetchType.HasFlag(BuildFetchType.Active))
            {
                statesToFind.Add(BuildSummaryState.Running);
            }

            if (fetchType.HasFlag(BuildFetchType.Queued))
            {
                statesToFind.Add(BuildSummaryState.Queued);
            }

            if (fetchType != BuildFetchType.All)
                list = list.Where(x => statesToFind.Contains(x.SummaryState)).ToList();

            return list;
        }

        /// <summary>
        /// Loads cleanup info for all listed configurations in one `BuildData` call, filters it in
        /// memory by fetch type, and groups it by configuration id; configurations with no
        /// remaining entries are absent from the result.
        /// </summary>
        public IDictionary<Guid, List<BuildCleanupInfo>> GetBuildCleanupInfoDictionaryForConfigurationList(List<Guid> configIds, BuildFetchType buildFetchType)
        {
            IQueryable<Build> q = null;
            try
            {
                var buildData = new BuildData(_databaseFactory, _log);
                var list = FilterBuildsQueryByFetchType(buildData.GetBuildCleanupInfoListForConfigurationList(configIds), buildFetchType);

                return list.GroupBy(x => x.ConfigurationId, x => x).ToDictionary(x => x.Key, x => x.ToList());
            }
            catch (Exception ex)
            {
                var sql = q == null ? string.Empty : q.ToSql();
                // Any failure in loading, filtering or grouping is rethrown as a
                // `DatabaseException` that carries the original message and inner exception.
                throw new DatabaseException("Error occurred while getting builds for configuration list. Message: " + ex.Message + ", SQL: " + sql, ex);
            }
        }

        public IList<Build> GetBuildsForConfiguration(Guid configurationId, BuildFetchType fetchType)
        {
            // Empty filter and sort mean no text filtering and newest-started-first order;
            // `ToList` runs the query here, outside the wrapping try block.
            return GetBuildsForConfigurationQuery(configurationId, fetchType, string.Empty, string.Empty).ToList();
        }
    }
}
