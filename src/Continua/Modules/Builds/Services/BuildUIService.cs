/*
 * Serves the data behind the build dashboards and build pages: the list, builds, detail and tile
 * views, server statistics, a configuration summary, build details, unit test queries, report
 * paths and a CC Tray feed. The four view methods follow the same path. Each resolves an optional
 * project slug and fetches one page of viewable configurations. It then reads each configuration's
 * cached build data from the UI data cache, hashes the cached ids, and groups per-configuration
 * DTOs under project DTOs keyed by project id. The client returns the previous hash and an
 * updatedSince time, and configurations that neither changed set nor updated since then come back
 * as bare entries with Updated false. Most public methods log only exceptions that are not
 * ContinuaExpectedException and rethrow every exception as a fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.ServiceModel;
using Alphaleonis.Win32.Filesystem;
using Continua.Comments;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Properties;
using Continua.Modules.Builds.Reports;
using Continua.Modules.Builds.Security;
using Continua.Modules.Builds.UnitTests;
using Continua.Projects;
using Continua.Services;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Variables.Common.DataTransferObjects;
using Continua.Common.Enums;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// Builds on ServiceBase, which supplies the _session and _authorizationManager used by the
    /// configuration permission check. The view and statistics methods read per-configuration build
    /// state from the UI data cache instead of loading builds one by one.
    /// </summary>
    internal class BuildUIService : ServiceBase, Common.Services.IBuildUIService
    {
        #region Constructor

        public BuildUIService(ISession session, IAuthorizationManager authorizationManager, IServerAgentCompatibilityCache agentCompatibilityCache, IBuildUIDataCache buidUIDataCache, IConfigurationManager configurationManager, IBuildManager buildManager, IUnitTestManager unitTestManager, IProjectManager projectManager, IBuildSummaryManager buildSummaryManager, Continua.Properties.IServerPropertyManager serverPropertyManager, IBuildController buildController,
            IServerAgentManager serverAgentManager, ILogger log)
            : base(session, authorizationManager)
        {
            // Called first in construction, before any dependency is stored, so every manager call
            // made through this session afterwards works on a database marked read-only.
            session.Database.MakeReadOnly();

            _agentCompatibilityCache = agentCompatibilityCache;

            // The UI data cache supplies the per-configuration items (build lists, counts,
            // statistics and the securables used for permissions) that all four view methods and
            // the statistics method read.
            _buidUIDataCache = buidUIDataCache;
            _configurationManager = configurationManager;
            _buildManager = buildManager;
            _unitTestManager = unitTestManager;
            _projectManager = projectManager;
            _buildSummaryManager = buildSummaryManager;
            _serverPropertyManager = serverPropertyManager;
            _buildController = buildController;
            _log = log;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Static, so one lock is shared by every instance of the service, matching the
        /// process-wide MemoryCache.Default it guards; it serialises only the disk space
        /// recomputation.
        /// </summary>
        private static readonly object _cacheLock = new object();

        private readonly IConfigurationManager _configurationManager;
        private readonly IBuildManager _buildManager;
        private readonly IBuildSummaryManager _buildSummaryManager;
        private readonly IUnitTestManager _unitTestManager;
        private readonly IProjectManager _projectManager;
        private readonly Continua.Properties.IServerPropertyManager _serverPropertyManager;
        private readonly IServerAgentCompatibilityCache _agentCompatibilityCache;
        private readonly IBuildUIDataCache _buidUIDataCache;
        private readonly IBuildController _buildController;
        private readonly ILogger _log;

        /// <summary>
        /// A cached disk space entry expires 30 seconds after it is stored, so while reads succeed
        /// the drive is queried at most once per 30 seconds per process.
        /// </summary>
        private const int _cacheExpirationInSeconds = 30;
        /// <summary>
        /// Key of the disk space entry in MemoryCache.Default, the cache shared by the whole
        /// process.
        /// </summary>
        private const string _cacheKey = "AvailableDiskSpace";

        #endregion

        #region Non-Public Methods

        /// <summary>
        /// Maps the given <see cref="BuildSummary"/> to a <see cref="BuildDTO"/> for the details view.
        /// </summary>
        /// <param name="build">The build model to map.</param>
        /// <returns>A <see cref="BuildDTO"/> for the details view.</returns>
        private static BuildDTO MapBuildSummaryForDetailView(BuildSummary build)
        {
            // The generic mapping contributes only its Stages here; MapBuildSummary copies every
            // other field directly from the summary.
            var mappedBuild = Mapping<BuildSummary, BuildDTO>.Map(build);
            return MapBuildSummary(build, mappedBuild);
        }

        /// <summary>
        /// Maps the given <see cref="BuildSummary"/> and <see cref="BuildDTO"/>.
        /// </summary>
        /// <param name="build">The build model to map.</param>
        /// <param name="mappedBuild">The build dto to map.</param>
        /// <returns>A <see cref="BuildDTO"/> with mapped properties.</returns>
        private static BuildDTO MapBuildSummary(BuildSummary build, BuildDTO mappedBuild)
        {
            // A new DTO is built rather than returning mappedBuild, so only the listed fields
            // reach the client, and Configuration carries just the id. Both StartedBy fields hold
            // the joined name: FirstName "A" with LastName "B" gives "A B", and a blank LastName
            // gives just "A".
            var buildDTO = new BuildDTO(build.Id)
            {
                Version = build.Version,
                Configuration = new SecurableEntityDTO
                {
                    Id = build.ConfigurationId,
                },
                SummaryState = build.SummaryState,
                State = build.BuildState,
                Stages = mappedBuild.Stages,
                BuildNumber = build.BuildNumber,
                StartedBy = new UserInformationDTO()
                {
                    FullName = string.IsNullOrWhiteSpace(build.LastName) ? build.FirstName : build.FirstName + " " + build.LastName,
                    UserName = string.IsNullOrWhiteSpace(build.LastName) ? build.FirstName : build.FirstName + " " + build.LastName
                },
                StartedByTrigger = build?.TriggerName,
                Created = build.Created,
                Started = build.Started,
                Finished = build.Finished,
                QuietPeriodExpiry = build.QuietPeriodExpiry
            };
            return buildDTO;
        }

        /// <summary>
        /// Maps the given <see cref="BuildSummary"/> to a <see cref="BuildDTO"/> for the builds view.
        /// </summary>
        /// <param name="build">The build model to map.</param>
        /// <returns>A <see cref="BuildDTO"/> for the builds view.</returns>
        private static BuildDTO MapBuildSummaryForBuildsView(BuildSummary build)
        {
            var mappedBuild = Mapping<BuildSummary, BuildDTO>.Map(build);
            // Starts from the detail-view fields, then adds the list data the builds view shows.
            // QuietPeriodExpiry and BuildNumber are overwritten with the mapped values instead of
            // the summary's own.
            var buildDTO = MapBuildSummary(build, mappedBuild);

            // Branches are copied into a new list only when the source summary has them; otherwise
            // the DTO keeps whatever Branches its constructor set.
            if (build.Branches != null)
            {
                buildDTO.Branches = new List<BranchesForBuild>(mappedBuild.Branches);
            }

            buildDTO.ChangesetCount = mappedBuild.ChangesetCount;
            buildDTO.QuietPeriodExpiry = mappedBuild.QuietPeriodExpiry;
            buildDTO.BuildNumber = mappedBuild.BuildNumber;

            buildDTO.TagCount = mappedBuild.TagCount;
            // Tags are appended to the collection the new DTO already holds, so that collection
            // must exist after construction. TagCount is copied separately and is not recomputed
            // from the added tags.
            foreach (var t in mappedBuild.Tags)
            {
                buildDTO.Tags.Add(t);
            }

            return buildDTO;
        }

        /// <summary>
        /// Maps the given list of builds for the details view.
        /// </summary>
        /// <param name="builds">The list of builds to map.</param>
        /// <returns>A list of builds summary with mapped properties.</returns>
        private static IList<BuildDTO> MapBuildSummariesForDetailView(IEnumerable<BuildSummary> builds)
        {
            // Keeps input order one to one: n summaries give n DTOs and an empty sequence gives an
            // empty list. A null element throws during mapping.
            var buildSummaries = new List<BuildDTO>();

            foreach (var build in builds)
            {
                var mappedSummary = MapBuildSummaryForDetailView(build);
                buildSummaries.Add(mappedSummary);
            }
            return buildSummaries;
        }

        /// <summary>
        /// Maps the given list of builds for the builds view.
        /// </summary>
        /// <param name="builds">The list of builds to map.</param>
        /// <returns>A list of builds summary with mapped properties for the builds view.</returns>
        private static IList<BuildDTO> MapBuildSummariesForBuildsView(IEnumerable<BuildSummary> builds)
        {
            // Same one-to-one mapping as the detail variant, but each element also gets branches,
            // changeset count and tags.
            var buildSummaries = new List<BuildDTO>();

            foreach (var build in builds)
            {
                var mappedSummary = MapBuildSummaryForBuildsView(build);
                buildSummaries.Add(mappedSummary);
            }
            return buildSummaries;
        }

        #endregion

        #region ILiveBuildUIService Members

        /// <inheritdoc />
        public int GetPageSizeFromServerProperty(string key)
        {
            try
            {
                // Reads the "PageSize" value stored under the given property key. A stored 0 falls
                // back to 20, so that property can never produce an empty page, while any other
                // value, negative ones included, is returned unchanged.
                var pageSize = _serverPropertyManager.GetPropertyValue<int>(key, "PageSize");
                if (pageSize == 0)
                {
                    pageSize = 20;// default
                }
                return pageSize;
            }
            catch (Exception ex)
            {
                // Expected exceptions are rethrown as faults without logging, and anything else is
                // logged with its details first. The other public methods that have a try block
                // repeat this pattern.
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingPropertyPageSize, key, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public PageableEnumeration<ProjectListViewDTO> GetListViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1)
        {
            try
            {
                // A null or empty slug leaves projectId null, which fetches configurations from
                // every project; the error message below also switches to the all-projects wording
                // in that case.
                Guid? projectId = null;
                if (!(string.IsNullOrEmpty(slug)))
                {
                    projectId = _projectManager.GetProjectIdBySlug(slug);
                }

                var buildSummaries = new Dictionary<Guid, ProjectListViewDTO>();

                // Writes the resolved size back into the caller's Paging object, so the size
                // actually used (20 when the property is 0) goes out with the returned
                // enumeration.
                if (paging.PageSize == -1)// This means get the page size from the server property
                {
                    paging.PageSize = GetPageSizeFromServerProperty(BuildsServerConstants.PropertyKeyProjectListViewPageSize);
                }

                int totalCount;

                // One page of configurations the current user may view; its TotalCount and
                // IsTotalCountCorrect pass to the result unchanged.
                var configurations = _configurationManager.GetViewableConfigs(projectId, paging, out totalCount, timeoutInMilliseconds);

                // One cache lookup for the whole page. A configuration may be missing from the
                // dictionary or mapped to null, and both cases are treated the same below.
                var configCacheItems = _buidUIDataCache.GetConfigs(configurations.Items);

                //Build list of configIds filtering on null items
                var configIds = new List<Guid>();
                foreach (var config in configurations.Items)
                {
                    if (configCacheItems.ContainsKey(config.Id) && configCacheItems[config.Id] != null)
                    {
                        configIds.Add(config.Id);
                    }
                }

                // Hash of the ordered list of cached configuration ids. If the client's
                // previousHashCode differs because configs were added, removed or reordered,
                // hasChanged forces full data for every config. The default previousHashCode of -1
                // forces this unless the hash happens to equal -1.
                var hashCode = configIds.GetSimpleSequenceHashCode();

                var hasChanged = previousHashCode != hashCode;

                foreach (var config in configurations.Items)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;

                    ProjectListViewDTO projectSummary;
                    // The first configuration seen for a project creates its entry, and only that
                    // configuration's cache item supplies the project permissions. If that first
                    // config has no cache item, the project keeps default permissions, and a
                    // project still appears even when none of its configs have cache data.
                    if (!buildSummaries.TryGetValue(config.ProjectId, out projectSummary))
                    {
                        projectSummary = new ProjectListViewDTO(config.ProjectId, config.ProjectName, config.SlugName);
                        if (cacheItem != null)
                        {
                            projectSummary.Permissions = UpdatePermissions(cacheItem.ParentSecurable);
                        }

                        buildSummaries.Add(projectSummary.Id, projectSummary);
                    }

                    // Configurations without cache data are left out of the project's list
                    // entirely, though they may still have created the project entry above.
                    if (cacheItem != null)
                    {
                        var configSummary = new ConfigListViewDTO { Id = config.Id };

                        // Updated is false only when the id set is unchanged, updatedSince was
                        // given, and the item is not newer than it. With updatedSince T, a
                        // LastUpdated at or before T gives false and a later one gives true.
                        // Without updatedSince the result is always true.
                        configSummary.Updated = !hasChanged && updatedSince.HasValue
                            ? cacheItem.LastUpdated > updatedSince.Value
                            : true;

                        // if this config hasn't been updated then we can stop here.
                        if (!configSummary.Updated)
                        {
                            // The entry carries only Id and Updated false, so no name, builds,
                            // counts or permissions are sent for this config.
                            projectSummary.Configurations.Add(configSummary);
                            continue;
                        }

                        BuildDTO lastBuild = null;
                        BuildDTO lastFinishedBuild = null;

                        // Each of the two last-build fields stays null when the cache item holds
                        // no such build.
                        if (cacheItem.LastBuild != null)
                        {
                            lastBuild = MapBuildSummaryForDetailView(cacheItem.LastBuild);
                        }
                        if (cacheItem.LastFinishedBuild != null)
                        {
                            lastFinishedBuild = MapBuildSummaryForDetailView(cacheItem.LastFinishedBuild);
                        }

                        // The list view takes the name from the cache item, whereas the builds,
                        // detail and tile views use config.ConfigurationName.
                        configSummary.Name = cacheItem.Name;
                        configSummary.Enabled = config.Enabled;
                        configSummary.EnableQueueBuildButton = cacheItem.EnableQueueBuildButton;
                        configSummary.EnableQuickStartBuildButton = cacheItem.EnableQuickStartBuildButton;
                        // Builds
                        configSummary.LastBuild = lastBuild;
                        configSummary.LastFinishedBuild = lastFinishedBuild;
                        configSummary.RunningBuildsCount = cacheItem.RunningCount;
                        configSummary.QueuedBuildsCount = cacheItem.QueuedCount;
                        // Statistics
                        configSummary.Statistics = cacheItem.Statistics;

                        configSummary.InitialisingBuilds = MapBuildSummariesForDetailView(cacheItem.InitialisingBuilds);
                        configSummary.QueuedBuilds = MapBuildSummariesForDetailView(cacheItem.QueuedBuilds);
                        configSummary.RunningBuilds = MapBuildSummariesForDetailView(cacheItem.RunningBuilds);

                        // Permissions are derived from the cache item on every request. Any entry
                        // with IsAdmin sets every Can flag; otherwise each flag needs an entry
                        // matching its own permission key.
                        configSummary.Permissions = UpdatePermissions(cacheItem);
                        var isAdmin = configSummary.Permissions.Any(p => p.IsAdmin);
                        configSummary.CanEdit = isAdmin || configSummary.Permissions.Any(p => p.Matches(ConfigurationSecurableResourcePermissions.ConfigurationsEdit.Key));
                        configSummary.CanStart = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStart.Key));
                        configSummary.CanStop = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStop.Key));
                        configSummary.CanPromote = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsPromoteStage.Key));
                        configSummary.CanSkipConditions = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsSkipConditions.Key));

                        projectSummary.Configurations.Add(configSummary);
                    }
                }

                // The hash sent back is computed again from the same configIds, so it equals
                // hashCode above and the client can pass it as previousHashCode on its next call.
                return new PageableEnumeration<ProjectListViewDTO>(buildSummaries.Values.ToList(), configurations.TotalCount, paging)
                {
                    IsTotalCountCorrect = configurations.IsTotalCountCorrect,
                    // Store the hash code on the result for sending over the wire so that later it can be matched to the client
                    HashCode = configIds.GetSimpleSequenceHashCode()
                };
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    var projectMessage = string.IsNullOrEmpty(slug) ? BuildsResources.BuildUIServiceAllProjects : string.Format(BuildsResources.BuildUIServiceProjectWithSlug, slug);
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingDataForListView, projectMessage, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public PageableEnumeration<ProjectBuildsViewDTO> GetBuildsViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1, CompletedBuildsFilter completedBuildsFilter = CompletedBuildsFilter.All)
        {
            try
            {
                Guid? projectId = null;
                if (!(string.IsNullOrEmpty(slug)))
                {
                    projectId = _projectManager.GetProjectIdBySlug(slug);
                }

                // Uses the overload without the total count output; TotalCount and
                // IsTotalCountCorrect still come from the returned page.
                var configurations = _configurationManager.GetViewableConfigs(projectId, paging, timeoutInMilliseconds);

                var buildSummaries = new Dictionary<Guid, ProjectBuildsViewDTO>();
                var configCacheItems = _buidUIDataCache.GetConfigs(configurations.Items);

                //Build list of configIds filtering on null items
                var configIds = new List<Guid>();
                var queuedBuildIds = new List<int>();
                var runningBuildIds = new List<int>();
                var pendingPromotionBuildIds = new List<int>();
                var completedBuildIds = new List<int>();
                // Collects, for each cached config in page order, the ids of queued, running,
                // pending-promotion and completed builds. Completed ids follow
                // completedBuildsFilter in the same successful, failed, stopped order used for
                // mapping below, so the hash covers exactly the builds returned.
                foreach (var config in configurations.Items)
                {
                    if (configCacheItems.ContainsKey(config.Id) && configCacheItems[config.Id] != null)
                    {
                        configIds.Add(config.Id);

                        var cacheItem = configCacheItems[config.Id];

                        foreach (var build in cacheItem.QueuedBuilds)
                        {
                            queuedBuildIds.Add(build.Id);
                        }

                        foreach (var build in cacheItem.RunningBuilds)
                        {
                            runningBuildIds.Add(build.Id);
                        }

                        foreach (var build in cacheItem.PendingPromotionBuilds)
                        {
                            pendingPromotionBuildIds.Add(build.Id);
                        }

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Successful)
                        {
                            foreach (var build in cacheItem.SuccessfulBuilds)
                            {
                                completedBuildIds.Add(build.Id);
                            }
                        }

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Failed)
                        {
                            foreach (var build in cacheItem.FailedBuilds)
                            {
                                completedBuildIds.Add(build.Id);
                            }
                        }

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Stopped)
                        {
                            foreach (var build in cacheItem.StoppedBuilds)
                            {
                                completedBuildIds.Add(build.Id);
                            }
                        }
                    }
                }

                // Combines five sequence hashes as hash*31+next from a seed of 17. A build that
                // moves from queued to running, or a new completed build, therefore changes the
                // hash even when the config set stays the same. If every sequence hash were 0, the
                // result would be 17*31^5 = 486695567. Larger values wrap in the default unchecked
                // context instead of throwing.
                var hashCode = 17;
                hashCode = hashCode * 31 + configIds.GetSimpleSequenceHashCode();
                hashCode = hashCode * 31 + queuedBuildIds.GetSimpleSequenceHashCode();
                hashCode = hashCode * 31 + runningBuildIds.GetSimpleSequenceHashCode();
                hashCode = hashCode * 31 + pendingPromotionBuildIds.GetSimpleSequenceHashCode();
                hashCode = hashCode * 31 + completedBuildIds.GetSimpleSequenceHashCode();

                var hasChanged = previousHashCode != hashCode;

                foreach (var config in configurations.Items)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;

                    ProjectBuildsViewDTO projectSummary;
                    if (!buildSummaries.TryGetValue(config.ProjectId, out projectSummary))
                    {
                        projectSummary = new ProjectBuildsViewDTO(config.ProjectId, config.ProjectName, config.SlugName);
                        if (cacheItem != null)
                        {
                            projectSummary.Permissions = UpdatePermissions(cacheItem.ParentSecurable);
                        }

                        buildSummaries.Add(projectSummary.Id, projectSummary);
                    }

                    if (cacheItem != null)
                    {
                        var configSummary = new ConfigBuildsViewDTO { Id = config.Id };

                        configSummary.Updated = !hasChanged && updatedSince.HasValue
                            ? cacheItem.LastUpdated > updatedSince.Value
                            : true;

                        // Build lists are mapped before the Updated check, so configs reported as
                        // not updated still carry their full build lists; only name, enabled state
                        // and permissions are left out for them.
                        configSummary.InitialisingBuilds = MapBuildSummariesForBuildsView(cacheItem.InitialisingBuilds);
                        configSummary.QueuedBuilds = MapBuildSummariesForBuildsView(cacheItem.QueuedBuilds);
                        configSummary.RunningBuilds = MapBuildSummariesForBuildsView(cacheItem.RunningBuilds);
                        configSummary.PendingPromotionBuilds = MapBuildSummariesForBuildsView(cacheItem.PendingPromotionBuilds);
                        // CompletedBuilds joins successful, then failed, then stopped builds, each
                        // group in cache order, with no further sorting.
                        configSummary.CompletedBuilds = new List<BuildDTO>();

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Successful)
                        {
                            configSummary.CompletedBuilds.AddRange(MapBuildSummariesForBuildsView(cacheItem.SuccessfulBuilds));
                        }

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Failed)
                        {
                            configSummary.CompletedBuilds.AddRange(MapBuildSummariesForBuildsView(cacheItem.FailedBuilds));
                        }

                        if (completedBuildsFilter == CompletedBuildsFilter.All || completedBuildsFilter == CompletedBuildsFilter.Stopped)
                        {
                            configSummary.CompletedBuilds.AddRange(MapBuildSummariesForBuildsView(cacheItem.StoppedBuilds));
                        }

                        // if this config hasn't been updated then we can stop here.
                        if (!configSummary.Updated)
                        {
                            projectSummary.Configurations.Add(configSummary);
                            continue;
                        }

                        configSummary.Name = config.ConfigurationName;
                        configSummary.Enabled = config.Enabled;

                        configSummary.Permissions = UpdatePermissions(cacheItem);

                        var isAdmin = configSummary.Permissions.Any(p => p.IsAdmin);
                        configSummary.CanEdit = isAdmin || configSummary.Permissions.Any(p => p.Matches(ConfigurationSecurableResourcePermissions.ConfigurationsEdit.Key));
                        configSummary.CanStart = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStart.Key));
                        configSummary.CanStop = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStop.Key));
                        configSummary.CanPromote = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsPromoteStage.Key));
                        configSummary.CanSkipConditions = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsSkipConditions.Key));

                        projectSummary.Configurations.Add(configSummary);
                    }
                }

                // The builds view stores the combined five-part hash, unlike the other views,
                // which store the config-id hash alone.
                return new PageableEnumeration<ProjectBuildsViewDTO>(buildSummaries.Values.ToList(), configurations.TotalCount, paging)
                {
                    IsTotalCountCorrect = configurations.IsTotalCountCorrect,
                    // Store the hash code on the result for sending over the wire so that later it can be matched to the client
                    HashCode = hashCode
                };
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    var projectMessage = string.IsNullOrEmpty(slug) ? BuildsResources.BuildUIServiceAllProjects : string.Format(BuildsResources.BuildUIServiceProjectWithSlug, slug);
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingDataForBuildsView, projectMessage, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public PageableEnumeration<ProjectDetailViewDTO> GetDetailViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1)
        {
            try
            {
                Guid? projectId = null;
                if (!(string.IsNullOrEmpty(slug)))
                {
                    projectId = _projectManager.GetProjectIdBySlug(slug);
                }

                var buildSummaries = new Dictionary<Guid, ProjectDetailViewDTO>();

                // Same PageSize convention as the list view, using the details-view property key.
                if (paging.PageSize == -1)// This means get the page size from the server property
                {
                    paging.PageSize = GetPageSizeFromServerProperty(BuildsServerConstants.PropertyKeyProjectDetailsViewPageSize);
                }

                var configurations = _configurationManager.GetViewableConfigs(projectId, paging, timeoutInMilliseconds);

                var configCacheItems = _buidUIDataCache.GetConfigs(configurations.Items);

                //Build list of configIds filtering on null items
                var configIds = new List<Guid>();
                foreach (var config in configurations.Items)
                {
                    if (configCacheItems.ContainsKey(config.Id) && configCacheItems[config.Id] != null)
                    {
                        configIds.Add(config.Id);
                    }
                }

                // Only cached config ids feed the hash here, so activity inside one config shows
                // up only through LastUpdated compared with updatedSince, not through hasChanged.
                var hashCode = configIds.GetSimpleSequenceHashCode();
                var hasChanged = previousHashCode != hashCode;

                foreach (var config in configurations.Items)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;

                    ProjectDetailViewDTO projectSummary;
                    if (!buildSummaries.TryGetValue(config.ProjectId, out projectSummary))
                    {
                        projectSummary = new ProjectDetailViewDTO(config.ProjectId, config.ProjectName, config.SlugName);
                        if (cacheItem != null)
                        {
                            projectSummary.Permissions = UpdatePermissions(cacheItem.ParentSecurable);
                        }

                        buildSummaries.Add(projectSummary.Id, projectSummary);
                    }

                    if (cacheItem != null)
                    {
                        var configSummary = new ConfigDetailViewDTO { Id = config.Id };

                        configSummary.Updated = !hasChanged && updatedSince.HasValue
                            ? cacheItem.LastUpdated > updatedSince.Value
                            : true;

                        // if this config hasn't been updated then we can stop here.
                        if (!configSummary.Updated)
                        {
                            projectSummary.Configurations.Add(configSummary);
                            continue;
                        }

                        // The detail view sends only the latest build, mapped with the detail
                        // mapping, plus running, queued and initialising counts instead of build
                        // lists.
                        BuildDTO lastBuild = null;
                        if (cacheItem.LastBuild != null)
                        {
                            lastBuild = MapBuildSummaryForDetailView(cacheItem.LastBuild);
                        }

                        configSummary.Name = config.ConfigurationName;
                        configSummary.Enabled = config.Enabled;
                        configSummary.EnableQueueBuildButton = cacheItem.EnableQueueBuildButton;
                        configSummary.EnableQuickStartBuildButton = cacheItem.EnableQuickStartBuildButton;
                        // Builds
                        configSummary.LastBuild = lastBuild;
                        configSummary.RunningBuildsCount = cacheItem.RunningCount;
                        configSummary.QueuedBuildsCount = cacheItem.QueuedCount;
                        configSummary.InitialisingBuildsCount = cacheItem.InitialisingCount;
                        // Statistics
                        configSummary.Statistics = cacheItem.Statistics;

                        configSummary.Permissions = UpdatePermissions(cacheItem);

                        var isAdmin = configSummary.Permissions.Any(p => p.IsAdmin);
                        configSummary.CanEdit = isAdmin || configSummary.Permissions.Any(p => p.Matches(ConfigurationSecurableResourcePermissions.ConfigurationsEdit.Key));
                        configSummary.CanStart = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStart.Key));
                        configSummary.CanStop = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStop.Key));
                        configSummary.CanPromote = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsPromoteStage.Key));
                        configSummary.CanSkipConditions = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsSkipConditions.Key));

                        projectSummary.Configurations.Add(configSummary);
                    }
                }

                return new PageableEnumeration<ProjectDetailViewDTO>(buildSummaries.Values.ToList(), configurations.TotalCount, paging)
                {
                    IsTotalCountCorrect = configurations.IsTotalCountCorrect,
                    // Store the hash code on the result for sending over the wire so that later it can be matched to the client
                    HashCode = configIds.GetSimpleSequenceHashCode()
                };
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    var projectMessage = string.IsNullOrEmpty(slug) ? BuildsResources.BuildUIServiceAllProjects : string.Format(BuildsResources.BuildUIServiceProjectWithSlug, slug);
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingDataForDetailsView, projectMessage, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public PageableEnumeration<ProjectTileViewDTO> GetTileViewData(string slug, Paging paging, int timeoutInMilliseconds = 3000, DateTime? updatedSince = null, int previousHashCode = -1)
        {
            try
            {
                Guid? projectId = null;
                if (!(string.IsNullOrEmpty(slug)))
                {
                    projectId = _projectManager.GetProjectIdBySlug(slug);
                }

                var buildSummaries = new Dictionary<Guid, ProjectTileViewDTO>();

                if (paging.PageSize == -1)// This means get the page size from the server property
                {
                    // Same PageSize convention, using the tiles-view property key.
                    paging.PageSize = GetPageSizeFromServerProperty(BuildsServerConstants.PropertyKeyProjectTilesViewPageSize);
                }

                var configurations = _configurationManager.GetViewableConfigs(projectId, paging, timeoutInMilliseconds);

                var configCacheItems = _buidUIDataCache.GetConfigs(configurations.Items);

                //Build list of configIds filtering on null items
                var configIds = new List<Guid>();
                foreach (var config in configurations.Items)
                {
                    if (configCacheItems.ContainsKey(config.Id) && configCacheItems[config.Id] != null)
                    {
                        configIds.Add(config.Id);
                    }
                }

                var hashCode = configIds.GetSimpleSequenceHashCode();
                var hasChanged = previousHashCode != hashCode;

                foreach (var config in configurations.Items)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;

                    ProjectTileViewDTO projectSummary;
                    if (!buildSummaries.TryGetValue(config.ProjectId, out projectSummary))
                    {
                        projectSummary = new ProjectTileViewDTO(config.ProjectId, config.ProjectName, config.SlugName);
                        if (cacheItem != null)
                        {
                            projectSummary.Permissions = UpdatePermissions(cacheItem.ParentSecurable);
                        }

                        buildSummaries.Add(projectSummary.Id, projectSummary);
                    }

                    if (cacheItem != null)
                    {
                        var configSummary = new ConfigTileViewDTO { Id = config.Id };

                        configSummary.Updated = !hasChanged && updatedSince.HasValue
                            ? cacheItem.LastUpdated > updatedSince.Value
                            : true;

                        // if this config hasn't been updated then we can stop here.
                        if (!configSummary.Updated)
                        {
                            projectSummary.Configurations.Add(configSummary);
                            continue;
                        }

                        // The tile's last build is assembled here rather than through the detail
                        // mapping. It carries only version, states, number, start and finish times
                        // and a filtered stage list, with no configuration, starter, trigger or
                        // creation time.
                        BuildDTO lastBuild = null;
                        var summary = cacheItem.LastBuild;
                        if (summary != null)
                        {
                            var summaryStages = new List<StageDTO>();

                            // Walks the chain from the stage marked IsFirst along NextStageId;
                            // with no first stage, the list stays empty. A stage is kept when the
                            // stage after it is missing or has a RequeueCount below 1, and Order
                            // counts kept stages only. For A to B to C with B requeued once, A is
                            // dropped, B gets order 0 and C gets order 1.
                            var nextStageView = summary.Stages.FirstOrDefault(x => x.IsFirst);
                            var order = 0;
                            while (nextStageView != null)
                            {
                                var stage = Mapping<StageView, Common.Services.DataTransferObjects.StageDTO>.Map(nextStageView);
                                // The lambda runs immediately, while nextStageView still holds the
                                // current stage, so it looks up that stage's successor. The keep
                                // test below then inspects that successor, not the stage just
                                // mapped.
                                nextStageView = summary.Stages.FirstOrDefault(x => x.Id == nextStageView.NextStageId);

                                // Only add the first stage if it hasn't been requeued or is the next unrequeued stage
                                // This removes all subsequent stages from a requeued stage
                                if (nextStageView == null || nextStageView.RequeueCount < 1)
                                {
                                    stage.Order = order++;
                                    summaryStages.Add(stage);
                                }
                            }

                            lastBuild = new BuildDTO(summary.Id)
                            {
                                Version = summary.Version,
                                SummaryState = summary.SummaryState,
                                State = summary.BuildState,
                                Stages = summaryStages,
                                BuildNumber = summary.BuildNumber,
                                Started = summary.Started,
                                Finished = summary.Finished
                            };
                        }

                        configSummary.Name = config.ConfigurationName;
                        configSummary.Enabled = config.Enabled;

                        configSummary.EnableQueueBuildButton = cacheItem.EnableQueueBuildButton;
                        configSummary.EnableQuickStartBuildButton = cacheItem.EnableQuickStartBuildButton;
                        configSummary.LastBuild = lastBuild;
                        configSummary.RunningBuildsCount = cacheItem.RunningCount;
                        configSummary.QueuedBuildsCount = cacheItem.QueuedCount;
                        configSummary.InitialisingBuildsCount = cacheItem.InitialisingCount;

                        configSummary.Permissions = UpdatePermissions(cacheItem);

                        var isAdmin = configSummary.Permissions.Any(p => p.IsAdmin);
                        configSummary.CanEdit = isAdmin || configSummary.Permissions.Any(p => p.Matches(ConfigurationSecurableResourcePermissions.ConfigurationsEdit.Key));
                        configSummary.CanStart = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStart.Key));
                        configSummary.CanStop = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsStop.Key));
                        configSummary.CanPromote = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsPromoteStage.Key));
                        configSummary.CanSkipConditions = isAdmin || configSummary.Permissions.Any(p => p.Matches(BuildSecurableResourcePermissions.BuildsSkipConditions.Key));

                        projectSummary.Configurations.Add(configSummary);
                    }
                }

                return new PageableEnumeration<ProjectTileViewDTO>(buildSummaries.Values.ToList(), configurations.TotalCount, paging)
                {
                    IsTotalCountCorrect = configurations.IsTotalCountCorrect,
                    // Store the hash code on the result for sending over the wire so that later it can be matched to the client
                    HashCode = configIds.GetSimpleSequenceHashCode()
                };
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    var projectMessage = string.IsNullOrEmpty(slug) ? BuildsResources.BuildUIServiceAllProjects : string.Format(BuildsResources.BuildUIServiceProjectWithSlug, slug);
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingDataForTileView, projectMessage, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets the Available Disk space on the server
        /// </summary>
        /// <returns>The remaining space on the disk as a <see cref="DiskSpace"/> object</returns>
        private DiskSpace GetAvailableDiskSpace()
        {
            // Fast path without the lock. The type pattern also rejects a cached value of any
            // other type, which then falls through to a recomputation.
            if (MemoryCache.Default.Get(_cacheKey) is DiskSpace diskSpace)
            {
                return diskSpace;
            }

            lock (_cacheLock)
            {
                // Double check to avoid extra recalculations due to potential threading issues
                if (MemoryCache.Default.Get(_cacheKey) is DiskSpace double_checkedDiskSpace)
                {
                    return double_checkedDiskSpace;
                }

                try
                {
                    // DriveInfo is the AlphaFS type from the using directives, built from the
                    // local data path. Its DiskSpaceInfo supplies the formatted size and
                    // percentage text.
                    var driveInfo = new DriveInfo(BuildConstants.LocalDataPath);
                    var bytes = driveInfo.AvailableFreeSpace;
                    var diskSpaceInfo = driveInfo.DiskSpaceInfo;
                    // Units holds the free space with its unit followed by the free percentage in
                    // parentheses; GetAvailableDiskSpaceWarning returns this text as the warning.
                    diskSpace = new DiskSpace(bytes, $"{diskSpaceInfo.AvailableFreeSpaceUnitSize} ({diskSpaceInfo.AvailableFreeSpacePercent})");
                }
                catch (System.IO.IOException ex)
                {
                    // Drive errors are logged and return null without touching the cache, so each
                    // later call queries the drive again until one succeeds.
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceDiskErrorAccessingLocalDataPath, BuildConstants.LocalDataPath, ex.Message);
                    return null;
                }
                catch (ArgumentException ex)
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceDiskNotFoundAccessingLocalDataPath, BuildConstants.LocalDataPath, ex.Message);
                    return null;
                }

                // Cache this since checking this every time is an expensive operation and if shared across all queries
                // is no longer as expensive
                MemoryCache.Default.Set(_cacheKey, diskSpace, new CacheItemPolicy() { AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(_cacheExpirationInSeconds) });
                return diskSpace;
            }
        }

        /// <summary>
        /// Pairs the raw free byte count, which is compared with the configured minimum, with the
        /// display text returned as the warning.
        /// </summary>
        private class DiskSpace
        {
            public DiskSpace(long bytes, string units)
            {
                Bytes = bytes;
                Units = units;
            }
            public long Bytes { get; set; }
            public string Units { get; set; }
        }

        /// <summary>
        /// Returns the warning message for available disk space on the server.  It is dependant
        /// on a server property being set.
        /// </summary>
        /// <returns>The warning message or null no message is to be shown.</returns>
        private string GetAvailableDiskSpaceWarning()
        {
            // The threshold property is read before the null check, so a property error propagates
            // through the bare throw, keeping its stack trace, even when the drive could not be
            // read. A null disk then yields no warning.
            var disk = GetAvailableDiskSpace();
            long warnMb;
            try
            {
                warnMb = _serverPropertyManager.GetPropertyValue<long>(BuildsServerConstants.PropertyKeyAvailableDiskSpace, BuildsServerConstants.MinimumMbForAvailableDiskSpacePropertyName);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceDiskMinimumMegabytesPropertyError, ex.ToDetailedString());
                }
                throw;
            }

            if (disk == null)
            {
                return null;
            }

            // Integer division floors to whole mebibytes, so 524288000 bytes gives 500. With
            // warnMb 1000 the text is returned, and with warnMb 500 or less the result is null.
            // Under 1 MiB free, mb is 0, the comparison is skipped, and the text is returned
            // whatever the threshold.
            var mb = disk.Bytes / 1048576; // 1024 * 1024 (bytes to mb)
            if (mb != 0)
            {
                if (mb >= warnMb)
                {
                    return null;
                }
            }
            return disk.Units;
        }

        /// <inheritdoc />
        public BuildStatisticsDTO GetBuildStatisticsData(bool showDisabledConfigs)
        {
            try
            {
                // ShowDisabledConfigs applies only to the paged query below, so it decides whether
                // disabled configurations count in the visible queued and running totals.
                var paging = Paging.None;
                paging.ShowDisabledConfigs = showDisabledConfigs;

                var stats = new BuildStatisticsDTO();
                // The cache lookup uses only this set, so a config from the paged query below that
                // is missing here finds no cache item and adds nothing.
                var allViewableConfigs = _configurationManager.GetAllViewableConfigs();

                // This decides whether we show the licence information in all projects or not. If we can't see all the configurations,
                // we will never know the true count for number of licences being used. If we have appropriate permissions, we can 
                // get an accurate number.
                int totalCount;
                var configurationsForAllProjects = _configurationManager.GetViewableConfigs(null, paging, out totalCount);
                stats.ForAllViewableConfigs = configurationsForAllProjects.IsTotalCountCorrect;

                // The rest of these are independent of permissions
                stats.NumberOfLicencesAvailable = _buildController.NumberOfLicencesAvailable();
                stats.NumberOfAvailableAgents = _buidUIDataCache.NumberOfAvailableAgents();
                // This number is the total number of configurations that the logged in user does not have view access to.
                stats.NumberOfHiddenConfigurations = totalCount;

                var configCacheItems = _buidUIDataCache.GetConfigs(allViewableConfigs);

                // Initialising builds count as queued. A config with 2 queued, 1 initialising and
                // 3 running adds 3 to QueuedBuildsCount and 3 to RunningBuildsCount; the
                // server-wide loop below uses the same arithmetic.
                foreach (var config in configurationsForAllProjects.Items)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;
                    if (cacheItem != null)
                    {
                        // Can only see the number of builds for configurations we have view permissions for.
                        stats.QueuedBuildsCount += cacheItem.QueuedCount + cacheItem.InitialisingCount;
                        stats.RunningBuildsCount += cacheItem.RunningCount;
                    }
                }

                foreach (var config in allViewableConfigs)
                {
                    var cacheItem = configCacheItems.ContainsKey(config.Id) ? configCacheItems[config.Id] : null;
                    if (cacheItem != null)
                    {
                        // Regardless of whether we have view permissions for a configuration, we can see the total number of builds.
                        // Useful when server is relatively idle but a configuration we don't have permissions for is building a lot.
                        stats.TotalQueuedBuildsCount += cacheItem.QueuedCount + cacheItem.InitialisingCount;
                        stats.TotalRunningBuildsCount += cacheItem.RunningCount;
                    }
                }

                // Null unless free space is below the configured minimum or under 1 MiB; a drive
                // that cannot be read also gives null.
                stats.AvailableDiskSpace = GetAvailableDiskSpaceWarning();

                return stats;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingStatsDataForUI, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public Common.Services.DataTransferObjects.GlobalSummaryDTO GetConfigurationSummary(string slug, string configName, SummaryFetchType fetchType, Paging paging = null)
        {
            try
            {
                // The project and configuration are resolved by slug and name; the fetchType flags
                // then decide which parts GenerateSummary fills.
                var project = _projectManager.GetProjectBySlug(slug, true);

                var config = _configurationManager.GetConfigurationByName(project, configName, true);

                var summary = GenerateSummary(config, fetchType, paging);

                return summary;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingConfigDetailSummaryForProjectSlug, configName, slug, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc/>
        public StageRequeueDetailsDTO GetStageRequeueDetails(Guid stageId)
        {
            // Has no try block, so exceptions from the build manager reach the caller unwrapped
            // and unlogged. A missing stage gives an empty DTO, and a stage without a build gives
            // one holding only StageName.
            var stage = _buildManager.GetStageById(stageId, true);
            var result = new StageRequeueDetailsDTO();
            if (stage == null)
            {
                return result;
            }

            result.StageName = stage.Name;

            var build = stage.Build;
            if (build == null)
            {
                return result;
            }

            result.BuildId = build.Id;
            result.BuildNumber = build.BuildNumber;
            result.BuildVersion = build.Version;
            // Missing configuration or version links give 0 for the version numbers instead of
            // throwing.
            result.LatestConfigurationVersion = build.Configuration?.Latest?.Version ?? 0;
            result.ConfigurationVersion = build.ConfigurationVersion?.Version ?? 0;
            // Each cleanup flag is tested separately against the CleanedUp bit set, so any
            // combination of cleaned parts can be reported.
            result.ArtifactsCleaned = build.CleanedUp.HasFlag(CleanupFlags.Artifacts);
            result.ReportsCleaned = build.CleanedUp.HasFlag(CleanupFlags.Reports);
            result.LogsCleaned = build.CleanedUp.HasFlag(CleanupFlags.Logs);
            result.OtherFilesCleaned = build.CleanedUp.HasFlag(CleanupFlags.OtherFiles);
            result.ConfigurationId = build.Configuration?.Id;
            result.WorkspaceChangesMessage = stage.WorkspaceChangesMessage;
            return result;
        }

        /// <inheritdoc/>
        public Common.Services.DataTransferObjects.BuildDTO GetBuildSummaryById(int id, BuildSummaryFetchOptions fetchOptions, Paging changesetPaging = null)
        {
            BuildDTO dto = null;
            try
            {
                var build = _buildManager.GetBuildById(id, true, true);

                // dto.Configuration must be set by the mapper, because its Permissions are
                // assigned on the next line.
                dto = DataTransferObjects.BuildMapper.Map(build, null, changesetPaging);

                // Update the permissions to deal with the lack of repo access issue
                dto.Configuration.Permissions = UpdatePermissions(build.Configuration);
                dto.EnableQueueBuildButton = build.Configuration.EnableQueueBuildButton;
                dto.EnableQuickStartBuildButton = build.Configuration.EnableQuickStartBuildButton;
                dto.EnableRequeueBuildButton = build.Configuration.EnableRequeueBuildButton;
                // A build is the latest when its number is one below the configuration's next
                // build number: build 41 with NextBuildNumber 42 gives true. A null
                // NextBuildNumber counts as 0.
                dto.IsLatestBuild = build.BuildNumber + 1 == build.Configuration.NextBuildNumber.GetValueOrDefault();
                // This overload runs again just before returning, after the optional parts have
                // been filled in.
                UpdatePermissions(build.Configuration, dto);

                var fetchType = fetchOptions.FetchType;

                if (fetchType.HasFlag(Common.BuildSummaryFetchType.Metrics))
                {
                    dto.Metrics = (build.Metrics).Map<Metrics.MetricTotal, MetricTotalDTO>();
                }

                IList<BuildReportDefinitionDTO> reports;
                // Unit tests are fetched with Paging.Default, so only that first page, filtered by
                // the requested view type, is included; GetUnitTestsForBuild serves further pages.
                if (fetchType.HasFlag(Common.BuildSummaryFetchType.UnitTests))
                {
                    // This only gets all unit tests up to this limit.
                    var paging = Paging.Default;
                    var searchCriteria = new UnitTestSearchCriteria
                    {
                        TestType = fetchOptions.UnitTestViewType
                    };
                    var tests = _unitTestManager.GetUnitTestsForBuild(build.Id, searchCriteria, paging);
                    dto.UnitTests = tests.MapTo<UnitTestDTO>();
                }

                // Comments keeps the six newest and then reverses them to oldest first.
                // AllComments runs afterwards and, when both flags are set, replaces that list
                // with every comment, oldest first.
                if (fetchType.HasFlag(Common.BuildSummaryFetchType.Comments))
                {
                    dto.Comments = build.Comments.OrderByDescending(x => x.PostDate).Take(6).Reverse().Map<Comment, CommentDTO>();
                }

                if (fetchType.HasFlag(Common.BuildSummaryFetchType.AllComments))
                {
                    dto.Comments = build.Comments.OrderByDescending(x => x.PostDate).Reverse().Map<Comment, CommentDTO>();
                }

                if (fetchType.HasFlag(Common.BuildSummaryFetchType.StatusHistory))
                {
                    dto.StatusHistory = _buildManager.GetBuildStatusHistory(build).Map<BuildStatus, BuildStatusDTO>();
                }


                // Report definitions are read from the workspace first. When that returns null,
                // the configuration's enabled, non-archived definitions are used instead, ordered
                // by RunOrder then Created, with file names expanded for this build, so reports is
                // never null after this block.
                reports = ReportUtilities.DeserialiseReportDefinitions(build.Workspace?.LocalLocation);

                if (reports == null)
                {
                    // For cloud artefact white-listing ease of use, if the build actually wasn't configured with a report config
                    // We will fake it here to see what reports are actually generated
                    reports = build.Configuration.BuildReportDefinitions
                                .Where(x => !x.Archived && x.Enabled)
                                .OrderBy(r => r.RunOrder)
                        .ThenBy(r => r.Created)
                                .Map<BuildReportDefinition, BuildReportDefinitionDTO>().ToList();

                    ReportUtilities.ExpandFileNames(build, build.Workspace?.LocalLocation, reports);
                }

                // Exists is true only for a non-blank filename that is present on disk; these
                // flags later decide ReportCount.
                if (reports is {Count: > 0})
                {
                    foreach (var report in reports)
                    {
                        report.Exists = !(string.IsNullOrWhiteSpace(report.Filename)) && Alphaleonis.Win32.Filesystem.File.Exists(report.Filename);
                    }
                }

                // Action reports, variables and InitialStageVariablesAvailable are filled only
                // when the build has a workspace; otherwise they keep their defaults.
                if (build.Workspace != null)
                {
                    var actionReports = _buildManager.GetActionReportsFromBuildWorkspace(build.Workspace.LocalLocation);
                    if (actionReports != null && actionReports.Count > 0)
                    {
                        var extraReports = actionReports.Select(r => new BuildReportDefinitionDTO
                        {
                            Description = r.Description,
                            Enabled = true,
                            Exists = true,
                            Filename = r.MainFilename,
                            Id = r.Id,
                            Name = r.Name + " _(" + r.Id.ToQuarterString() + ")",
                            RunOrder = r.RunOrder,
                            Created = r.Created,
                            Autogenerated = true
                        }).ToList();
                        reports.AddRange(extraReports);
                    }

                    // Build-level variables are used first, and the workspace is asked only when
                    // they are null. VariableCount -1 means no variable set was found, while 0
                    // means an empty set.
                    var vars = build.Variables ?? build.Workspace.GetVariables();
                    if (vars == null)
                    {
                        dto.VariableCount = -1;
                        dto.Variables = new List<VariableDTO>();
                    }
                    else
                    {
                        var variables = vars.GetAllVariables(true, false, true).ToList();
                        dto.VariableCount = variables.Count;

                        if (fetchType.HasFlag(Common.BuildSummaryFetchType.Variables))
                        {
                            var mappedVars = variables.Map<Shared.Variables.Variable, VariableDTO>();
                            // NaturalComparer orders embedded numbers by value, so Var2 sorts
                            // before Var10.
                            dto.Variables = mappedVars.OrderBy(x => x.Name, new Shared.Utils.NaturalComparer()).ToList();
                        }
                    }

                    dto.InitialStageVariablesAvailable = VariableUtilities.AreInitialStageVariablesAvailable(build.Workspace.LocalLocation);
                }

                // ReportCount counts only reports whose file exists: 3 definitions with 1 missing
                // file give 2. Reports are attached only when ReportPaths is requested.
                if (reports.Count > 0)
                {
                    dto.ReportCount = reports.Count(r => r.Exists);

                    if (fetchType.HasFlag(Common.BuildSummaryFetchType.ReportPaths))
                    {
                        dto.Reports = reports;
                    }
                }

                // Agent compatibility is checked only while a stage is executing, and in every
                // other state HasCompatibleAgent stays true. It becomes false when every listed
                // agent is Incompatible or when the list is empty.
                dto.HasCompatibleAgent = true;
                if (build.State == BuildState.StageExecuting)
                {
                    var compatibility = _agentCompatibilityCache.GetCompatibilityListForConfiguration(build.Configuration.Id);
                    dto.HasCompatibleAgent = compatibility.Any(x => x.Compatibility != Common.Agents.AgentCompatibility.Incompatible);
                }

                UpdatePermissions(build.Configuration, dto);
                return dto;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingBuildSummaryById, id, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc/>
        public IEnumerable<MetricTotalDTO> GetUnitTestMetrics(int buildId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                // Only metrics whose Category equals "UnitTests" are mapped, and no match gives an
                // empty sequence.
                var testMetrics = build.Metrics.Where(x => x.Category == "UnitTests");
                return testMetrics.Map<Metrics.MetricTotal, MetricTotalDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingUnitTestMetrics, buildId, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }
        #endregion

        #region Private Methods

        /// <inheritdoc />
        private Common.Services.DataTransferObjects.GlobalSummaryDTO GenerateSummary(Configuration config, Common.SummaryFetchType fetchType, Paging paging = null)
        {
            var globalSummary = new Common.Services.DataTransferObjects.GlobalSummaryDTO();

            // The mapper receives UpdatePermissions as a callback for the configuration; the
            // project's permissions are then set separately on the mapped project.
            globalSummary.Configuration = Mapping<Configuration, ConfigurationSummaryDTO>.Map(config, UpdatePermissions);
            globalSummary.Configuration.Project.Permissions = UpdatePermissions(config.Project);

            if (fetchType.HasFlag(Common.SummaryFetchType.WithSummaryBuilds))
            {
                // Summary builds come only from the cache and stay unset for an uncached
                // configuration, while Statistics falls back to an empty DTO.
                var cachedConfig = _buidUIDataCache.GetConfig(config.Id);

                if (cachedConfig != null)
                {
                    globalSummary.SummaryBuilds = cachedConfig.SummaryBuilds().Map<BuildSummary, Common.Services.DataTransferObjects.BuildDTO>();
                }
                globalSummary.Configuration.Statistics = GetConfigurationStats(config);
            }

            if (fetchType.HasFlag(Common.SummaryFetchType.WithHistoryBuilds))
            {
                var summaryHistories = _buildSummaryManager.GetHistorySummaryBuildsForConfiguration(globalSummary.Configuration.Id, paging, true);
                globalSummary.HistoryBuilds = summaryHistories.MapTo<Common.Services.DataTransferObjects.BuildDTO>();

                // Copies the project slug onto each history build's Configuration, which must be
                // non-null on every mapped build.
                foreach (var build in globalSummary.HistoryBuilds)
                {
                    build.Configuration.Slug = globalSummary.Configuration.Project.Slug;
                }
            }

            if (fetchType.HasFlag(Common.SummaryFetchType.WithHistoryBuildTags))
            {
                Dictionary<int, List<BuildTag>> tagsPerBuild = null;

                // Iterates the HistoryBuilds filled by the branch above, touching only builds with
                // TagCount above 1; builds with 0 or 1 tags keep their mapped tags. The
                // configuration's tags are queried once, on the first such build, and grouped by
                // build id.
                foreach (var build in globalSummary.HistoryBuilds.Where(b => b.TagCount > 1))
                {
                    if (tagsPerBuild == null)
                    {
                        tagsPerBuild = _buildManager.GetTagsForConfiguration(config).GroupBy(ct => ct.Build.Id).ToDictionary(ct => ct.Key, ct => ct.ToList());
                    }

                    // A build with no tag rows gets an empty list and a TagCount of 0, so the
                    // count matches the list.
                    if (tagsPerBuild.ContainsKey(build.Id))
                        build.Tags = tagsPerBuild[build.Id].Map<BuildTag, BuildTagDTO>();
                    else
                    {
                        build.Tags = new List<BuildTagDTO>();
                        build.TagCount = 0;
                    }
                }
            }

            return globalSummary;
        }

        #region Configuration Summaries

        /// <summary>
        /// Generates the configuration stats. This will return a new ConfigurationStatisticsSummary if one isn't
        /// found.
        /// </summary>
        /// <returns>The configuration stats or empty configuration statistics summary.</returns>
        private Common.Services.DataTransferObjects.ConfigurationStatisticsDTO GetConfigurationStats(Configuration config)
        {
            // An uncached configuration yields a new, empty statistics DTO rather than null, so
            // callers can read its fields without a null check.
            var config2 = _buidUIDataCache.GetConfig(config.Id);
            if (config2 != null)
            {
                return config2.Statistics;
            }
            return new Common.Services.DataTransferObjects.ConfigurationStatisticsDTO();
        }
        #endregion

        /// <inheritdoc />
        public PageableEnumeration<UnitTestDTO> GetUnitTestsForBuild(int buildId, Common.UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                // The test query uses the loaded build's Id rather than the raw buildId argument.
                var testCollection = _unitTestManager.GetUnitTestsForBuild(build.Id, searchCriteria, paging);

                return testCollection.MapTo<UnitTestDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingUnitTestsById, buildId, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public bool BuildHasNewFailedUnitTests(int buildId)
        {
            try
            {
                return _unitTestManager.HasNewFailedUnitTests(buildId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorWhetherBuildHasNewFailedUnitTests, buildId, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public PageableEnumeration<Common.Services.DataTransferObjects.UnitTestSummaryDTO> GetUnitTestsSummaryForBuildPaged(int buildId, Common.UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                IPageableEnumeration<UnitTests.UnitTestSummary> testCollection = null;

                // Assembly summaries take the id, while namespace and fixture summaries take the
                // loaded build. Any other view type throws an ArgumentException, which is not an
                // expected exception, so it is logged before being rethrown as a fault.
                switch (searchCriteria.ViewType)
                {
                    case Common.UnitTestViewType.Assembly:
                        testCollection = _unitTestManager.GetUnitTestsAssemblySummaryForBuild(buildId, searchCriteria, paging);
                        break;
                    case Common.UnitTestViewType.Namespace:
                        testCollection = _unitTestManager.GetUnitTestsNamespaceSummaryForBuild(build, searchCriteria, paging);
                        break;
                    case Common.UnitTestViewType.Fixture:
                        testCollection = _unitTestManager.GetUnitTestsFixtureSummaryForBuild(build, searchCriteria, paging);
                        break;
                    default:
                        throw new ArgumentException(string.Format("Invalid search criteria {0}", searchCriteria.ViewType));
                }
                return testCollection.MapTo<Common.Services.DataTransferObjects.UnitTestSummaryDTO>();
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingUnitTestSummaryById, buildId, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public string GetExpandedReportFilePath(int buildId, string reportName)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                // Report definitions are resolved the same way as in GetBuildSummaryById;
                // reportName must then match a definition's Name exactly.
                var reports = ReportUtilities.DeserialiseReportDefinitions(build.Workspace?.LocalLocation);

                if (reports == null)
                {
                    // For cloud artefact white-listing ease of use, if the build actually wasn't configured with a report config
                    // We will fake it here to see what reports are actually generated
                    reports = build.Configuration.BuildReportDefinitions
                                .Where(x => !x.Archived && x.Enabled)
                                .OrderBy(r => r.RunOrder)
                        .ThenBy(r => r.Created)
                                .Map<BuildReportDefinition, BuildReportDefinitionDTO>().ToList();

                    ReportUtilities.ExpandFileNames(build, build.Workspace?.LocalLocation, reports);
                }

                var foundReport = reports.FirstOrDefault(x => x.Name == reportName);
                if (foundReport is null)
                {
                    // When no defined report matches, the name is compared with each action
                    // report's generated display name. A match resolves to the workspace location,
                    // then .ci_action_reports, the stage id and report id as quarter strings, then
                    // the main file name. Otherwise the result is null.
                    var actionReports = _buildManager.GetActionReportsFromBuildWorkspace(build.Workspace.LocalLocation);
                    if (actionReports != null && actionReports.Count > 0)
                    {
                        var foundActionReport = actionReports.FirstOrDefault(r => r.Name + " _(" + r.Id.ToQuarterString() + ")" == reportName);

                        if (foundActionReport != null)
                        {
                            return PathUtilities.Combine(build.Workspace.LocalLocation, ".ci_action_reports", foundActionReport.StageId.ToQuarterString(), foundActionReport.Id.ToQuarterString(), foundActionReport.MainFilename);
                        }
                    }

                    return null;
                }
                
                return foundReport?.Filename;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceErrorGettingExpandedReportFilePath, reportName, buildId, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <inheritdoc />
        public Common.Services.DataTransferObjects.ConfigurationStatisticsDTO GetConfigStatistics(string slug, string configName)
        {
            try
            {
                var project = _projectManager.GetProjectBySlug(slug, true);
                var config = _configurationManager.GetConfigurationByName(project, configName, true);
                // Requires the view permission on the configuration itself. Without it a
                // SecurityException is thrown, and the catch below logs it only if that type is
                // not a ContinuaExpectedException.
                if (!(_authorizationManager.HasAllPermissions(_session.Principal.Id, config, ConfigurationSecurableResourcePermissions.ConfigurationsView.Key)))
                {
                    ThrowConfigurationAccessSecurityException(config, _session.Principal);
                }

                Common.Services.DataTransferObjects.ConfigurationStatisticsDTO configStats = GetConfigurationStats(config);

                // HasBuildsToStop can only be narrowed here: a true value stays true only when
                // some permission entry is admin or matches the stop-builds key.
                if (configStats.HasBuildsToStop)
                {
                    var configPermissions = UpdatePermissions(config);
                    configStats.HasBuildsToStop = configPermissions.Any(p => p.IsAdmin || p.Matches(BuildSecurableResourcePermissions.BuildsStop.Key));
                }

                return configStats;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, "An error occurred while getting configuration statistics for configuration '{0}' of project with slug '{1}'. Details: {2}", configName, slug, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Throws an exception if the <see cref="ISessionPrincipal"/> does not have access to a configuration.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="principal"></param>
        private static void ThrowConfigurationAccessSecurityException(Configuration config, ISessionPrincipal principal)
        {
            Guid principalId;
            string msg;
            // An empty principal id or the anonymous user's id selects the not-logged-in message.
            // Any other principal gets a message naming the configuration and, when it is not
            // blank, the user name.
            if (!((principalId = principal.Id).IsEmpty()) && !principalId.Equals(Core.Entities.User.Anonymous.Id))
            {
                var userName = principal.UserName;
                msg = (string.IsNullOrWhiteSpace(userName) ? "The logged-in user" : "The logged-in user '" + userName + "'") +
                      " does not have access to configuration '" + config.Name + "'. If you should have permission, please contact your administrator.";
            }
            else
            {
                msg = "You are not logged in or your session has timed out. The page you tried to access requires 'View Configuration' permission.";
            }
            throw new Shared.Exceptions.SecurityException(msg);
        }

        /// <summary>
        /// Generates the data for a CC Tray for a given project or server.
        /// </summary>
        public IEnumerable<CCTrayProjectDTO> GetCCTrayData(string slug)
        {
            try
            {
                Guid? projectId = null;
                if (!string.IsNullOrEmpty(slug))
                {
                    // The project is loaded by slug and only its Id is kept, to limit the
                    // configurations listed.
                    var project = _projectManager.GetProjectBySlug(slug, true);
                    projectId = project.Id;
                }

                var result = new List<CCTrayProjectDTO>();

                foreach (var viewableConfig in _configurationManager.GetViewableConfigs(projectId, -1))
                {
                    // So the CC tray list contents will not include any irrelevant configs
                    var buildUIDataCache = _buidUIDataCache;
                    var config = buildUIDataCache.GetConfig(viewableConfig.Id);
                    // Configurations without cache data are left out of the feed.
                    if (config != null)
                    {
                        var project = new CCTrayProjectDTO();

                        // The display name joins the project and configuration names with " :: ".
                        project.Name = viewableConfig.ProjectName + " :: " + config.Name;

                        var runningBuilds = config.RunningBuilds;
                        var queuedBuilds = config.QueuedBuilds;

                        // Gets the latest summary in case of a stopped build
                        var build = config.LastBuild;

                        // Running builds take precedence over queued ones: a config with 1 running
                        // and 2 queued builds reports Building, and one with neither reports
                        // Sleeping.
                        project.Activity = CCTrayActivity.Sleeping;
                        if (runningBuilds.Count > 0)
                        {
                            project.Activity = CCTrayActivity.Building;
                        }
                        else if (queuedBuilds.Count > 0)
                        {
                            project.Activity = CCTrayActivity.Queued;
                        }

                        // These defaults describe a config with no last build: Unknown status, the
                        // minimum SQL time for both times and an empty label.
                        project.LastBuildStatus = CCTrayLastBuildStatus.Unknown;
                        project.LastBuildTime = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                        project.NextBuildTime = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                        project.LastBuildLabel = string.Empty;

                        if (build != null)
                        {
                            // Error states are tested first, then failed or stopped, then success.
                            // A state matching none keeps Unknown, while the time and label are
                            // still filled.
                            if (build.BuildState.IsError())
                            {
                                project.LastBuildStatus = CCTrayLastBuildStatus.Exception;
                            }
                            else if (build.BuildState.IsFailureOrStopped())
                            {
                                project.LastBuildStatus = CCTrayLastBuildStatus.Failure;
                            }
                            else if (build.BuildState.IsSuccess())
                            {
                                project.LastBuildStatus = CCTrayLastBuildStatus.Success;
                            }

                            // An unfinished last build reports the minimum SQL time, and
                            // NextBuildTime is always the minimum SQL time.
                            project.LastBuildTime = build.Finished ?? Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                            project.NextBuildTime = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
                            project.LastBuildLabel = build.Version;
                        }

                        // ConfigSlug is filled from the configuration name, since no separate
                        // configuration slug is read here.
                        project.ProjectSlug = viewableConfig.SlugName;
                        project.ConfigSlug = viewableConfig.ConfigurationName;

                        result.Add(project);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error(Constants.ModuleName, BuildsResources.BuildUIServiceGetCCTrayDataError, slug, ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }
        #endregion
    }
}
