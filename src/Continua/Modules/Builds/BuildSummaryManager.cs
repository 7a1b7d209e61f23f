/*
 * Loads build summaries and history for display, creating a new BuildData reader for each call and
 * attaching stage views to each build. Stages for a set of builds come from one GetStageViews
 * query and are handed out to builds by matching BuildId in memory. Any failure there is retried
 * once, and a second failure reaches the caller. The history method narrows builds by a branch or
 * tag filter, counts the matches, and fetches a page only when the count is non-zero.
 */
using Continua.Modules.Builds;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.Repositories;
using Continua.Shared;
using Continua.Shared.Collections;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds
{
	/// <summary>
	/// Manager to retrieve data for the ui from the database.
	/// </summary>
	public class BuildSummaryManager : IBuildSummaryManager
    {
		private readonly ISession _session;
		private readonly IDatabaseFactory _databaseFactory;
        private readonly ILogger _log;
        public BuildSummaryManager(ISession session, IDatabaseFactory databaseFactory, ILogger log)
        {
            _session = session;
            _databaseFactory = databaseFactory;
            _log = log;
        }

        /// <summary>
        /// Any exception triggers exactly one retry, not only transient ones; an exception thrown
        /// by the retry is not caught.
        /// </summary>
        private IList<StageView> GetStagesForBuilds(IEnumerable<int> buildIds)
        {
            try
            {
                return TryGetStagesForBuilds(buildIds);
            }
            catch (Exception)
            {
                _log.Warning("StageView", "Re-trying stage retrieval for builds.");
                return TryGetStagesForBuilds(buildIds);
            }
        }

        private IList<StageView> TryGetStagesForBuilds(IEnumerable<int> buildIds)
        {
            // No ids means no query: an empty list is returned before BuildData is created.
            if (!buildIds.Any())
                return new List<StageView>();

            var dataFactory = new BuildData(_databaseFactory, _log);
            var stages = dataFactory.GetStageViews(buildIds);

            return stages;
        }

        /// <summary>
        /// Returns null when the configuration has no finished build; otherwise the history record
        /// gets its stages before AsBuildSummary converts it.
        /// </summary>
        public BuildSummary GetLastFinishedBuildSummaryForConfiguration(Guid configid)
        {
            var dataFactory = new BuildData(_databaseFactory, _log);
            var buildSummaryHistory = dataFactory.GetLastFinishedSummaryBuildForConfiguration(configid);
            if (buildSummaryHistory != null)
            {
                var stages = GetStagesForBuilds(new List<int> { buildSummaryHistory.Id });
                buildSummaryHistory.Stages.AddRange(stages);

			}

            return buildSummaryHistory?.AsBuildSummary();
        }

        public IList<BuildSummary> GetSummaryBuildsForConfiguration(Guid configId, bool withStages = true)
        {
            var dataFactory = new BuildData(_databaseFactory, _log);
			var builds = dataFactory.GetSummaryBuildsForConfiguration(configId, true); // Always include Pin data.

            if (withStages)
            {
                // One stage query covers every build; with builds 5 and 6 and stages for both,
                // each build then keeps only the stages whose BuildId matches its own.
                var stages = GetStagesForBuilds(builds.Select(x => x.Id));

                foreach (var build in builds)
                    build.Stages.AddRange(stages.Where(x => x.BuildId == build.Id));
            }

            return builds;
        }

        public IList<BuildSummary> GetSummaryBuildsForConfigurationList(IEnumerable<Guid> configIds, bool withStages = true)
        {
            var dataFactory = new BuildData(_databaseFactory, _log);
            var builds = dataFactory.GetSummaryBuildsForConfigurationList(configIds, true); // Always include Pin data.

            if (withStages)
            {
                var stages = GetStagesForBuilds(builds.Select(x => x.Id));

                foreach (var build in builds)
                    build.Stages.AddRange(stages.Where(x => x.BuildId == build.Id));
            }

            return builds;
        }

        /// <summary>
        /// Unlike the per-configuration lookup, the stage query uses the requested buildId
        /// directly, and the summary is returned as loaded without conversion.
        /// </summary>
        public BuildSummary GetBuildSummary(int buildId)
        {
            var dataFactory = new BuildData(_databaseFactory, _log);
            var buildSummary = dataFactory.GetSummaryBuild(buildId);
            if (buildSummary != null)
            {
                var stages = GetStagesForBuilds(new List<int> { buildId });
                buildSummary.Stages.AddRange(stages);
            }

            return buildSummary;
        }

        public IPageableEnumeration<BuildSummaryHistory> GetHistorySummaryBuildsForConfiguration(Guid configId, Paging paging, bool WithStages = true)
        {
            // A null paging falls back to Paging.Pinned, which is then passed on to the count, the
            // page query and the result.
            if (paging == null)
                paging = Paging.Pinned;

            var (buildFilterType, buildFilter) = BuildData.SplitFilter(paging.Filter);

            var dataFactory = new BuildData(_databaseFactory, _log);
			int[] buildIds = null;
			if (!String.IsNullOrEmpty(buildFilter))
            {
                // Filter types other than repository branch and tag leave buildIds null, which
                // passes no id restriction to the count and page queries.
                if (buildFilterType == BuildHistoryFilterType.RepositoryBranch)
					buildIds = dataFactory.GetBuildIdsForConfigurationRepositoryBranchFilter(configId, buildFilter);
                else if (buildFilterType == BuildHistoryFilterType.Tag)
					buildIds = dataFactory.GetBuildIdsForConfigurationTagFilter(configId, buildFilter);

                // An empty id array means the filter matched nothing, so an empty page with total
                // 0 is returned before counting; a null array skips this check.
                if ((buildIds != null) && (buildIds.Length < 1))
	                return new PageableEnumeration<BuildSummaryHistory>(new List<BuildSummaryHistory> { }, 0, paging);
            }

            var total = dataFactory.GetSummaryHistoryCountForConfiguration(configId, paging, buildIds);
            // Counting comes first so an empty result costs no page query; the total is returned
            // with the page so the caller can page through the rest.
            if (total == 0)
                return new PageableEnumeration<BuildSummaryHistory>(new List<BuildSummaryHistory> { }, 0, paging);

            var builds = dataFactory.GetSummaryHistoryForConfiguration(configId, paging, buildIds);
            if (WithStages)
            {
                var stages = GetStagesForBuilds(builds.Select(x => x.Id));

                foreach (var build in builds)
                    build.Stages.AddRange(stages.Where(x => x.BuildId == build.Id));
            }

            return new PageableEnumeration<BuildSummaryHistory>(builds, total, paging);
        }
    }
}
