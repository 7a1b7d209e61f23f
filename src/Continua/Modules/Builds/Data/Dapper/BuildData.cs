/*
 * Reads and batch-writes builds module data with hand-written SQL through Dapper, for either SQL
 * Server or PostgreSQL. Every query method opens its own connection from DatabaseFactory inside a
 * using block, so methods share no connection state. Id lists go through Chunk, and the In and
 * Page helpers write the parts of the SQL where the two databases differ. History queries share
 * one where clause from HistoryWhere, which uses SplitFilter to turn a "key:text" paging filter
 * into a single LIKE condition. The repository and tag filter methods return build ids that can be
 * passed to the history methods as buildIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Metrics;
using Continua.Shared;
using Continua.Shared.Constants.Database;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Dapper;

namespace Continua.Modules.Builds.Data.Dapper
{
    /// <summary>
    /// Reads build summaries, history, stages and metrics straight from the build tables and views
    /// that the migrations create, and does the batch updates that would be slow through NHibernate.
    /// </summary>
    public class BuildData : DapperData
    {
        /// <summary>
        /// Id lists are sent in chunks of this size, well under the parameter limit of SQL Server.
        /// </summary>
        private const int _batchSize = 1000;

        /// <summary>
        /// The build states of a finished build, as the duration metrics view counts them.
        /// </summary>
        private static readonly int[] _finishedBuildStates =
        {
            (int)BuildState.StagePendingPromotion, (int)BuildState.BuildCompleted, (int)BuildState.BuildFailed,
            (int)BuildState.BuildError, (int)BuildState.BuildStoppedByUser
        };

        /// <summary>
        /// Dapper maps these columns onto BuildSummary properties by name, so a renamed view column
        /// must be renamed here too.
        /// </summary>
        private const string _summaryColumns = @"id, created, started, finished, buildnumber, version, buildstate, summarystate, timeonqueue,
            configurationname, configurationid, artifactcount, changesetcount, username, firstname, lastname, triggername,
            totaltags, firsttagname, firsttagtype, branches, quietperiodexpiry";

        /// <summary>
        /// Starts with a comma so SummaryColumns can append it directly to _summaryColumns when pin
        /// data is wanted.
        /// </summary>
        private const string _pinColumns = ", pinned, pinuserid, pincomment, pinusername, pinfirstname, pinlastname, pinemail";

        /// <summary>
        /// Only DeleteOrphanedBuildWorkspacesInBatches writes to this log.
        /// </summary>
        private readonly ILogger _log;

        public BuildData(IDatabaseFactory factory, ILogger log)
            : base(factory)
        {
            _log = log;
        }

        /// <summary>
        /// Row type for GetIdsForConfigurationListByBuildState; Dapper fills it from the id and
        /// configurationid columns, matching names without regard to case.
        /// </summary>
        public class BuildIdConfigIdPair
        {
            public int Id { get; set; }
            public Guid ConfigurationId { get; set; }
        }

        /// <summary>
        /// Splits a history filter of the form "key:text", where key is a filter type key (see
        /// BuildHistoryFilters.GetKey). Text without a known key filters on the version.
        /// </summary>
        public static (BuildHistoryFilterType filterType, string filter) SplitFilter(string filter)
        {
            // Null, empty and whitespace-only filters all give an empty version filter, which
            // HistoryWhere ignores.
            if (string.IsNullOrWhiteSpace(filter))
                return (BuildHistoryFilterType.Version, string.Empty);

            // Each filter type's key is tried in enum order, and the first prefix that matches
            // wins.
            foreach (BuildHistoryFilterType filterType in Enum.GetValues(typeof(BuildHistoryFilterType)))
            {
                var prefix = filterType.GetKey() + ":";
                // The prefix is matched without regard to case, and only the text after it is
                // trimmed. For a type whose key is k, "K:  abc " gives that type and "abc".
                if (filter.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return (filterType, filter.Substring(prefix.Length).Trim());
            }

            // Text with a colon but no known key, such as "x:y", is matched against the version as
            // a whole, colon included.
            return (BuildHistoryFilterType.Version, filter.Trim());
        }

        public IList<StageView> GetStageViews(IEnumerable<int> buildIds)
        {
            // haswarnings is coalesced to a parameter instead of a literal so that each database
            // gets false in its own boolean form. A null previousduration is read as 0 into the bd
            // column.
            var sql = $@"SELECT s.id, s.name, s.state, s.started, s.finished, s.buildid, s.stagedefinitionid, s.previousstageid, s.nextstageid,
                            COALESCE(s.previousduration, 0) AS bd, s.agentname, COALESCE(s.haswarnings, @falseValue) AS haswarnings, s.requeuecount
                        FROM {TableNames.BuildStage} s
                        INNER JOIN {TableNames.StageDefinition} sd ON s.stagedefinitionid = sd.id
                        WHERE {In("s.buildid", "buildIds")}
                        ORDER BY s.buildid, sd.stageorder";

            var result = new List<StageView>();
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // The SQL is the same for every chunk, and an empty buildIds yields no chunk, so
                // no query runs and an empty list comes back. Rows are ordered within a chunk, so
                // the whole list is sorted by build only if the ids come in build order.
                foreach (var chunk in Chunk(buildIds))
                {
                    result.AddRange(dbConnection.Connection.Query<StageView>(sql, new { buildIds = chunk, falseValue = false }));
                }
            }

            return result;
        }

        public BuildSummaryHistory GetLastFinishedSummaryBuildForConfiguration(Guid configId)
        {
            // id DESC breaks ties between builds that finished at the same moment, so the result
            // is stable.
            var sql = $"SELECT * FROM {TableNames.BuildHistorySummaryView} WHERE configurationid = @configId ORDER BY finished DESC, id DESC";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // Page(sql, 0, 1) keeps just the newest row; null is returned when the
                // configuration has no finished build.
                return dbConnection.Connection.Query<BuildSummaryHistory>(Page(sql, 0, 1), new { configId }).FirstOrDefault();
            }
        }

        public IList<BuildSummary> GetSummaryBuildsForConfiguration(Guid configId, bool includePinData)
        {
            var sql = $"SELECT {SummaryColumns(includePinData)} FROM {TableNames.BuildSummaryView} WHERE configurationid = @configId";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<BuildSummary>(sql, new { configId }).ToList();
            }
        }

        public IList<BuildSummary> GetSummaryBuildsForConfigurationList(IEnumerable<Guid> configIds, bool includePinData)
        {
            // There is no ORDER BY, so the result is the chunk results joined in chunk order, with
            // rows in whatever order the database returns them.
            var sql = $"SELECT {SummaryColumns(includePinData)} FROM {TableNames.BuildSummaryView} WHERE {In("configurationid", "configIds")}";
            var result = new List<BuildSummary>();
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                foreach (var chunk in Chunk(configIds))
                {
                    result.AddRange(dbConnection.Connection.Query<BuildSummary>(sql, new { configIds = chunk }));
                }
            }

            return result;
        }

        /// <summary>
        /// The summary view holds the unfinished builds and the last ten finished ones of each
        /// configuration; an older finished build is read from the history view.
        /// </summary>
        public BuildSummary GetSummaryBuild(int buildId)
        {
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // The summary view is read with pin data included, so a build found here carries
                // its pin details.
                var summary = dbConnection.Connection.Query<BuildSummary>(
                    $"SELECT {SummaryColumns(true)} FROM {TableNames.BuildSummaryView} WHERE id = @buildId", new { buildId }).FirstOrDefault();
                if (summary != null)
                    return summary;

                // Falls back to the history view and converts the row with AsBuildSummary. Null is
                // returned when the id is in neither view.
                return dbConnection.Connection.Query<BuildSummaryHistory>(
                    $"SELECT * FROM {TableNames.BuildHistorySummaryView} WHERE id = @buildId", new { buildId }).FirstOrDefault()?.AsBuildSummary();
            }
        }

        /// <summary>
        /// Ids of the builds of the configuration with a repository name or branch matching all
        /// the space-separated words of the filter.
        /// </summary>
        public int[] GetBuildIdsForConfigurationRepositoryBranchFilter(Guid configId, string filter)
        {
            // A build matches when every word is found in the name of one of its repositories or
            // in a branch or branch display name. Different words may match different
            // repositories.
            return GetBuildIdsMatchingAllWords(configId, filter, word =>
                $@"EXISTS (SELECT 1 FROM {TableNames.BuildRepository} br INNER JOIN {TableNames.Repository} r ON br.repositoryid = r.id
                    WHERE br.buildid = b.id AND (LOWER(r.name) LIKE {word} OR LOWER(br.branch) LIKE {word} OR LOWER(br.branchdisplayname) LIKE {word}))");
        }

        /// <summary>
        /// Ids of the builds of the configuration with tags matching all the space-separated words
        /// of the filter.
        /// </summary>
        public int[] GetBuildIdsForConfigurationTagFilter(Guid configId, string filter)
        {
            return GetBuildIdsMatchingAllWords(configId, filter, word =>
                $"EXISTS (SELECT 1 FROM {TableNames.BuildTag} t WHERE t.buildid = b.id AND LOWER(t.name) LIKE {word})");
        }

        /// <summary>
        /// paging may be null here, since HistoryWhere reads its filter with a null-conditional,
        /// and the count ignores paging size and skip.
        /// </summary>
        public int GetSummaryHistoryCountForConfiguration(Guid configId, Paging paging, int[] buildIds)
        {
            var (where, parameters) = HistoryWhere(configId, paging, buildIds);
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.ExecuteScalar<int>($"SELECT CAST(COUNT(*) AS int) FROM {TableNames.BuildHistorySummaryView} h WHERE {where}", parameters);
            }
        }

        /// <summary>
        /// paging must not be null here because its SkipCount and PageSize are read. The order is
        /// newest finished first with id as a tie-breaker, matching the single-build lookup above.
        /// </summary>
        public IList<BuildSummaryHistory> GetSummaryHistoryForConfiguration(Guid configId, Paging paging, int[] buildIds)
        {
            var (where, parameters) = HistoryWhere(configId, paging, buildIds);
            var sql = $"SELECT h.* FROM {TableNames.BuildHistorySummaryView} h WHERE {where} ORDER BY h.finished DESC, h.id DESC";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<BuildSummaryHistory>(Page(sql, paging.SkipCount, paging.PageSize), parameters).ToList();
            }
        }

        /// <summary>
        /// One item for each day between the dates with finished builds, counting the successful
        /// and the failed ones.
        /// </summary>
        public IList<BuildHistoryItem> GetHistoryItems(Guid configId, DateTime endDate, DateTime startDate)
        {
            // Both date bounds are inclusive, and only builds whose state is one of
            // _finishedBuildStates are counted. Note that the method takes endDate before
            // startDate.
            var sql = $@"SELECT finished, buildsuccess FROM {TableNames.Build}
                        WHERE configurationid = @configId AND finished IS NOT NULL AND finished >= @startDate AND finished <= @endDate AND {In("state", "states")}";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // Builds are grouped by the date part of finished, so days without a finished
                // build get no item. For example, three builds on one day with two successes give
                // an item of 2 successful, 1 failed for that date.
                return dbConnection.Connection.Query<(DateTime Finished, bool BuildSuccess)>(sql, new { configId, startDate, endDate, states = _finishedBuildStates })
                    .GroupBy(x => x.Finished.Date)
                    .OrderBy(g => g.Key)
                    .Select(g => new BuildHistoryItem(g.Count(x => x.BuildSuccess), g.Count(x => !x.BuildSuccess), g.Key))
                    .ToList();
            }
        }

        public IList<BuildDurationItem> GetDurationsForConfiguration(Guid configId, DateTime endDate, DateTime startDate)
        {
            // Reads the duration metrics view with both bounds inclusive, oldest first; as with
            // the other range methods, endDate comes before startDate.
            var sql = $@"SELECT duration, timeonqueue, finished, buildsuccess, version FROM {TableNames.Views.METRICS_BUILD_DURATION}
                        WHERE configurationid = @configId AND finished >= @startDate AND finished <= @endDate ORDER BY finished";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<BuildDurationItem>(sql, new { configId, startDate, endDate }).ToList();
            }
        }

        public IList<BuildUnitTestItem> GetUnitTestsForConfiguration(Guid configId, DateTime endDate, DateTime startDate)
        {
            // The unit test counts of each finished build in the range come from the unit test
            // metrics view, oldest first.
            var sql = $@"SELECT buildid, finished, version, casecount, passed, failed, error, fixedtests, newfailures, shelved FROM {TableNames.Views.METRICS_UNITTESTS}
                        WHERE configurationid = @configId AND finished >= @startDate AND finished <= @endDate ORDER BY finished";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<BuildUnitTestItem>(sql, new { configId, startDate, endDate }).ToList();
            }
        }

        /// <summary>
        /// The builds of the configuration with the summary states the fetch type selects, newest
        /// first, holding only the columns of the build table.
        /// </summary>
        public IEnumerable<Build> GetBuildsForConfigurationStatistics(Guid configId, BuildFetchType fetchType, Paging paging)
        {
            var sql = $@"SELECT id, buildnumber, version, created, started, finished, queued, pinned, state, summarystate, buildsuccess, timeonqueue
                        FROM {TableNames.Build} WHERE configurationid = @configId";
            // With BuildFetchType.All no state condition is added, so every build of the
            // configuration is returned whatever its summary state.
            if (fetchType != BuildFetchType.All)
                sql += " AND " + In("summarystate", "states");
            // Page needs this ORDER BY, and a null paging returns every matching build unpaged.
            sql += " ORDER BY id DESC";
            if (paging != null)
                sql = Page(sql, paging.SkipCount, paging.PageSize);

            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // The flags become an int array; for example Successful | Failed gives the
                // Successful and Failed summary states for the IN condition. The array is sent
                // even when the SQL does not use it.
                return dbConnection.Connection.Query<Build>(sql, new { configId, states = SummaryStatesFor(fetchType).Cast<int>().ToArray() }).ToList();
            }
        }

        public IEnumerable<int> GetIdsForConfigurationByBuildState(Guid configId, BuildState state)
        {
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // Ids come back in ascending order.
                return dbConnection.Connection.Query<int>($"SELECT id FROM {TableNames.Build} WHERE configurationid = @configId AND state = @state ORDER BY id",
                    new { configId, state = (int)state }).ToList();
            }
        }

        public List<BuildIdConfigIdPair> GetIdsForConfigurationListByBuildState(IEnumerable<Guid> configIds, BuildState state)
        {
            // Rows are ordered by configuration then id within each chunk of configuration ids.
            var sql = $"SELECT id, configurationid FROM {TableNames.Build} WHERE {In("configurationid", "configIds")} AND state = @state ORDER BY configurationid, id";
            var result = new List<BuildIdConfigIdPair>();
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                foreach (var chunk in Chunk(configIds))
                {
                    result.AddRange(dbConnection.Connection.Query<BuildIdConfigIdPair>(sql, new { configIds = chunk, state = (int)state }));
                }
            }

            return result;
        }

        public List<BuildCleanupInfo> GetBuildCleanupInfoListForConfigurationList(IEnumerable<Guid> configIds)
        {
            // The left join keeps builds that have no workspace row, and for them
            // cancleanupworkspace is false through the coalesce.
            var sql = $@"SELECT b.id, b.pinned, b.configurationid, COALESCE(w.cancleanup, @falseValue) AS cancleanupworkspace, b.finished, b.cleanedup, b.state, b.summarystate
                        FROM {TableNames.Build} b LEFT OUTER JOIN builds_workspace w ON b.workspaceid = w.id
                        WHERE {In("b.configurationid", "configIds")} ORDER BY b.id";
            var result = new List<BuildCleanupInfo>();
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                foreach (var chunk in Chunk(configIds))
                {
                    result.AddRange(dbConnection.Connection.Query<BuildCleanupInfo>(sql, new { configIds = chunk, falseValue = false }));
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the repository branch hash code of each build, a batch per transaction.
        /// </summary>
        public void BatchUpdateBuildRepoHashCodes(Dictionary<int, string> buildRepoHashCodes)
        {
            // Dapper runs this statement once for each parameter object in the sequence passed to
            // Execute.
            var sql = $"UPDATE {TableNames.Build} SET repobranchhashcode = @hashCode WHERE id = @id";
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // Each chunk of up to 1000 entries gets its own transaction, so chunks committed
                // before a failure stay written.
                foreach (var chunk in Chunk(buildRepoHashCodes))
                {
                    using (var transaction = dbConnection.Connection.BeginTransaction())
                    {
                        // The transaction is passed to Execute so the commands run inside it on
                        // this connection.
                        dbConnection.Connection.Execute(sql, chunk.Select(x => new { id = x.Key, hashCode = x.Value }), transaction);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the workspace rows that no build refers to, a batch at a time.
        /// </summary>
        public void DeleteOrphanedBuildWorkspacesInBatches()
        {
            // Each round selects at most _batchSize orphaned ids from the start of the list, which
            // also keeps the delete's id list within one batch.
            var selectSql = Page($"SELECT w.id FROM builds_workspace w WHERE NOT EXISTS (SELECT 1 FROM {TableNames.Build} b WHERE b.workspaceid = w.id) ORDER BY w.id", 0, _batchSize);
            var total = 0;
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                // The loop ends only when the select finds no orphaned workspace left.
                while (true)
                {
                    var ids = dbConnection.Connection.Query<Guid>(selectSql).ToList();
                    if (ids.Count == 0)
                        break;

                    // total adds up the rows each delete reports, for the debug message below.
                    total += dbConnection.Connection.Execute($"DELETE FROM builds_workspace WHERE {In("id", "ids")}", new { ids });
                }
            }

            _log.Debug("Build Data", "Deleted {0} orphaned build workspaces", total);
        }

        public IList<int> GetMissingBuildIdsInList(List<int> buildIds)
        {
            // A set of ids that exist, built chunk by chunk, so each lookup below is quick.
            var found = new HashSet<int>();
            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                foreach (var chunk in Chunk(buildIds))
                {
                    found.UnionWith(dbConnection.Connection.Query<int>($"SELECT id FROM {TableNames.Build} WHERE {In("id", "buildIds")}", new { buildIds = chunk }));
                }
            }

            // Keeps the input order and any duplicates: for [5, 7, 9, 7] where 7 is not in the
            // table, the result is [7, 7].
            return buildIds.Where(id => !found.Contains(id)).ToList();
        }

        private static string SummaryColumns(bool includePinData)
        {
            return includePinData ? _summaryColumns + _pinColumns : _summaryColumns;
        }

        /// <summary>
        /// Turns each set flag into a summary state, in a fixed order; flags not listed here add
        /// nothing.
        /// </summary>
        private static IEnumerable<BuildSummaryState> SummaryStatesFor(BuildFetchType fetchType)
        {
            if (fetchType.HasFlag(BuildFetchType.Successful)) yield return BuildSummaryState.Successful;
            if (fetchType.HasFlag(BuildFetchType.Failed)) yield return BuildSummaryState.Failed;
            if (fetchType.HasFlag(BuildFetchType.Errored)) yield return BuildSummaryState.Errored;
            if (fetchType.HasFlag(BuildFetchType.Active)) yield return BuildSummaryState.Running;
            if (fetchType.HasFlag(BuildFetchType.Queued)) yield return BuildSummaryState.Queued;
        }

        /// <summary>
        /// The where clause of the history queries: the configuration, the build ids found by a
        /// repository or tag filter, and the version, started-by or status filter.
        /// </summary>
        private (string where, DynamicParameters parameters) HistoryWhere(Guid configId, Paging paging, int[] buildIds)
        {
            var where = "h.configurationid = @configId";
            var parameters = new DynamicParameters();
            parameters.Add("configId", configId);

            // A null buildIds means no repository or tag filter was applied, so no id condition is
            // added.
            if (buildIds != null)
            {
                where += " AND " + In("h.id", "buildIds");
                parameters.Add("buildIds", buildIds);
            }

            // paging may be null; SplitFilter then gets null and the filter is empty.
            var (filterType, filter) = SplitFilter(paging?.Filter);
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is lower-cased and wrapped in % so the LIKE finds it anywhere in the
                // lowered column; for "Beta" the parameter is "%beta%".
                parameters.Add("filter", "%" + filter.ToLower() + "%");
                switch (filterType)
                {
                    case BuildHistoryFilterType.Version:
                        where += " AND LOWER(h.version) LIKE @filter";
                        break;
                    // Matches the starter's full name as "first last", or the name of the trigger
                    // that started the build.
                    case BuildHistoryFilterType.StartedBy:
                        where += " AND (LOWER(CONCAT(h.firstname, ' ', h.lastname)) LIKE @filter OR LOWER(h.triggername) LIKE @filter)";
                        break;
                    // The status message is held only in the build table, so it is reached with a
                    // correlated EXISTS on the same id.
                    case BuildHistoryFilterType.Status:
                        where += $" AND EXISTS (SELECT 1 FROM {TableNames.Build} sb WHERE sb.id = h.id AND LOWER(sb.status_message) LIKE @filter)";
                        break;
                }
            }

            return (where, parameters);
        }

        private int[] GetBuildIdsMatchingAllWords(Guid configId, string filter, Func<string, string> wordCondition)
        {
            var sql = $"SELECT b.id FROM {TableNames.Build} b WHERE b.configurationid = @configId";
            var parameters = new DynamicParameters();
            parameters.Add("configId", configId);

            // Runs of spaces give no empty words. An empty or null filter adds no condition, so
            // every build id of the configuration is returned.
            var words = (filter ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                // Each word gets its own numbered parameter, @word0, @word1 and so on. For "main
                // beta" two conditions are joined by AND, with @word0 = "%main%" and @word1 =
                // "%beta%".
                sql += " AND " + wordCondition("@word" + i);
                parameters.Add("word" + i, "%" + words[i].ToLower() + "%");
            }

            using (var dbConnection = DatabaseFactory.NewConnection())
            {
                return dbConnection.Connection.Query<int>(sql, parameters).ToArray();
            }
        }

        /// <summary>
        /// The condition "column IN @name" on a list parameter. Dapper expands a list on SQL Server
        /// but hands Npgsql one array, which PostgreSQL matches with ANY.
        /// </summary>
        private string In(string column, string name)
        {
            return DbType.IsPostgreSQL() ? $"{column} = ANY(@{name})" : $"{column} IN @{name}";
        }

        /// <summary>
        /// Adds the row limit in the form of the database; the query must have an ORDER BY.
        /// </summary>
        private string Page(string sql, int skip, int take)
        {
            // For skip 20 and take 10 this gives "LIMIT 10 OFFSET 20" on PostgreSQL and "OFFSET 20
            // ROWS FETCH NEXT 10 ROWS ONLY" on SQL Server.
            return DbType.IsPostgreSQL()
                ? $"{sql} LIMIT {take} OFFSET {skip}"
                : $"{sql} OFFSET {skip} ROWS FETCH NEXT {take} ROWS ONLY";
        }

        /// <summary>
        /// Splits a sequence into lists of _batchSize items, with any remainder in a last, shorter
        /// list; 2500 ids give lists of 1000, 1000 and 500, and an empty input gives none.
        /// </summary>
        private static IEnumerable<List<T>> Chunk<T>(IEnumerable<T> items)
        {
            var chunk = new List<T>(_batchSize);
            foreach (var item in items)
            {
                chunk.Add(item);
                if (chunk.Count == _batchSize)
                {
                    yield return chunk;
                    // A new list is started after each yield, so a list already handed to the
                    // caller is never changed afterwards.
                    chunk = new List<T>(_batchSize);
                }
            }

            if (chunk.Count > 0)
                yield return chunk;
        }
    }
}
