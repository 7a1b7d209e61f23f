/*
 * Runs the Dapper BuildData queries against the shared test database and compares their results
 * with tuples of expected values. Each test seeds its own configuration through DatabaseFixture
 * and passes that configuration's id, so rows left by other tests stay out of the results. Rows
 * that the seed helpers do not cover are written directly with _db.Insert. Columns the helpers
 * leave unset are changed with UPDATE ... RETURNING statements run through _db.Query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Shared;
using Continua.Shared.Data.Dapper;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// The Dapper BuildData queries behind the metrics charts, the statistics pages and the cleanup
    /// jobs of the build manager.
    /// </summary>
    [Collection("Database")]
    public class BuildDataTests
    {
        /// <summary>
        /// One fixture is shared by every class in the "Database" collection, and xUnit does not
        /// run tests of one collection in parallel.
        /// </summary>
        private readonly DatabaseFixture _db;
        private readonly BuildData _data;

        public BuildDataTests(DatabaseFixture db)
        {
            _db = db;
            _data = new BuildData(db, db.Log);
        }

        [Fact]
        public void HistoryItemsCountTheFinishedBuildsOfEachDayInTheWindow()
        {
            var seed = _db.NewConfiguration();
            // Times are counted from today's UTC midnight, so each build falls on a known day
            // whatever hour the test runs.
            var today = DateTime.UtcNow.Date;
            _db.NewBuild(seed, BuildState.BuildCompleted, today.AddDays(-2).AddHours(9));
            _db.NewBuild(seed, BuildState.BuildCompleted, today.AddDays(-2).AddHours(10));
            _db.NewBuild(seed, BuildState.BuildFailed, today.AddDays(-2).AddHours(11));
            _db.NewBuild(seed, BuildState.BuildError, today.AddDays(-1).AddHours(1));
            _db.NewBuild(seed, BuildState.BuildDiscarded, today.AddDays(-1).AddHours(2));
            // Nine days back lies outside the seven-day window and must not be counted.
            _db.NewBuild(seed, BuildState.BuildCompleted, today.AddDays(-9));

            // The two dates run from the newest day back to the oldest: today first, then seven
            // days earlier.
            var items = _data.GetHistoryItems(seed.ConfigurationId, today, today.AddDays(-7));

            // Two days back there are two completed builds and one failed build, giving (2, 1).
            // One day back the error build counts as failed and the discarded build counts as
            // neither, giving (0, 1). Days without builds yield no row.
            Assert.Equal(new[] { (today.AddDays(-2), 2L, 1L), (today.AddDays(-1), 0L, 1L) }, items.Select(i => (i.Entry, i.Succeeded, i.Failed)));
        }

        [Fact]
        public void DurationsAndUnitTestCountsAreReadFromTheMetricsViews()
        {
            var seed = _db.NewConfiguration();
            var finished = DateTime.UtcNow.AddHours(-1);
            var build = _db.NewBuild(seed, BuildState.BuildCompleted, finished, "1.2.3");
            // Raw stage state 8, which the stage-view test below reads back as StageCompleted.
            // This stage runs from 180 to 90 seconds before the finish, which is 90 seconds.
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "Build", state = 8, buildid = build, stagedefinitionid = seed.StageIds[0], started = finished.AddMinutes(-3), finished = finished.AddSeconds(-90) });
            // This stage runs 80 seconds, so the two stages together give the 170 seconds expected
            // below.
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "Test", state = 8, buildid = build, stagedefinitionid = seed.StageIds[1], started = finished.AddSeconds(-80), finished });
            // An executing build of the same configuration with the same finish time; it must not
            // appear among the durations.
            _db.NewBuild(seed, BuildState.StageExecuting, finished);
            // Five UnitTests metrics are stored as decimals and expected back as integers on this
            // build's single row.
            foreach (var (name, value) in new[] { ("CaseCount", 12m), ("Passed", 9m), ("Failed", 2m), ("Error", 1m), ("NewFailures", 1m) })
                _db.Insert("builds_buildmetric", new { category = "UnitTests", name, value, type = 0, buildid = build });

            var durations = _data.GetDurationsForConfiguration(seed.ConfigurationId, DateTime.UtcNow, finished.AddDays(-1));
            var tests = _data.GetUnitTestsForConfiguration(seed.ConfigurationId, DateTime.UtcNow, finished.AddDays(-1));

            // A completed build reads as BuildSuccess 1, and the version is the one passed to
            // NewBuild.
            Assert.Equal(new[] { (170L, 1, "1.2.3") }, durations.Select(d => (d.Duration, d.BuildSuccess, d.Version)));
            Assert.Equal(new[] { (build, 12, 9, 2, 1, 1) }, tests.Select(t => (t.BuildId, t.CaseCount, t.Passed, t.Failed, t.Error, t.NewFailures)));
        }

        [Fact]
        public void AStageOfAnHourOrMoreCountsEveryHourAndDayInTheDuration()
        {
            var seed = _db.NewConfiguration();
            var finished = DateTime.UtcNow.AddHours(-1);
            var build = _db.NewBuild(seed, BuildState.BuildCompleted, finished);
            // 90123 seconds is 86400 + 3600 + 120 + 3, which is one day, one hour, two minutes and
            // three seconds. The duration is therefore only right if the day and hour parts of the
            // interval are counted.
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "Build", state = 8, buildid = build, stagedefinitionid = seed.StageIds[0], started = finished.AddSeconds(-90123), finished });

            var durations = _data.GetDurationsForConfiguration(seed.ConfigurationId, DateTime.UtcNow, finished.AddDays(-1));

            Assert.Equal(90123L, durations.Single().Duration);
        }

        /// <summary>
        /// All four builds share one start time, so "newest first" means reverse creation order: 3,
        /// 2, 1, 0. Page 2 of size 3 leaves only index 0. Active keeps only the executing build,
        /// and Active | Queued adds the queued build after it.
        /// </summary>
        [Theory]
        [InlineData(BuildFetchType.All, 1, 10, new[] { 3, 2, 1, 0 })]
        [InlineData(BuildFetchType.All, 2, 3, new[] { 0 })]
        [InlineData(BuildFetchType.Active, 1, 10, new[] { 2 })]
        [InlineData(BuildFetchType.Active | BuildFetchType.Queued, 1, 10, new[] { 2, 1 })]
        public void StatisticsReadTheBuildsOfTheFetchTypeNewestFirst(BuildFetchType fetchType, int page, int pageSize, int[] expected)
        {
            var seed = _db.NewConfiguration();
            var states = new[] { BuildState.BuildCompleted, BuildState.BuildQueued, BuildState.StageExecuting, BuildState.BuildFailed };
            var builds = states.Select(s => _db.NewBuild(seed, s, DateTime.UtcNow)).ToList();

            var result = _data.GetBuildsForConfigurationStatistics(seed.ConfigurationId, fetchType, new Paging(page, pageSize)).ToList();

            // Results are compared as (id, state) pairs, so both the order and each state must
            // match.
            Assert.Equal(expected.Select(i => (builds[i], states[i])), result.Select(b => (b.Id, b.State)));
        }

        [Fact]
        public void BuildIdsAreFoundByStatePerConfiguration()
        {
            var first = _db.NewConfiguration();
            var second = _db.NewConfiguration();
            var a = _db.NewBuild(first, BuildState.BuildQueued);
            _db.NewBuild(first, BuildState.StageExecuting);
            var b = _db.NewBuild(second, BuildState.BuildQueued);
            var c = _db.NewBuild(second, BuildState.BuildQueued);

            // Only the queued builds of the second configuration come back, in creation order.
            Assert.Equal(new[] { b, c }, _data.GetIdsForConfigurationByBuildState(second.ConfigurationId, BuildState.BuildQueued));
            var pairs = _data.GetIdsForConfigurationListByBuildState(new[] { first.ConfigurationId, second.ConfigurationId }, BuildState.BuildQueued);
            // The expected pairs are sorted by configuration and then id. The executing build of
            // the first configuration is excluded because only BuildQueued is asked for.
            Assert.Equal(new[] { (first.ConfigurationId, a), (second.ConfigurationId, b), (second.ConfigurationId, c) }.OrderBy(p => p.Item1).ThenBy(p => p.Item2),
                pairs.Select(p => (p.ConfigurationId, p.Id)));
        }

        [Fact]
        public void CleanupInfoTellsWhichBuildWorkspacesMayBeCleaned()
        {
            var seed = _db.NewConfiguration();
            var kept = Guid.NewGuid();
            var cleanable = Guid.NewGuid();
            // One workspace may not be cleaned up and the other may.
            _db.Insert("builds_workspace", new { id = kept, relativepath = "ws/1", cancleanup = false });
            _db.Insert("builds_workspace", new { id = cleanable, relativepath = "ws/2", cancleanup = true });
            var builds = new[]
            {
                _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow, workspaceId: kept),
                _db.NewBuild(seed, BuildState.BuildFailed, DateTime.UtcNow, workspaceId: cleanable),
                _db.NewBuild(seed, BuildState.BuildQueued)
            };
            // Only the failed build gets cleanedup and pinned values. Raw cleanedup 3 is expected
            // back as Artifacts | Logs.
            _db.Query<int>("UPDATE builds_build SET cleanedup = 3, pinned = now() WHERE id = @id RETURNING id", new { id = builds[1] });

            var info = _data.GetBuildCleanupInfoListForConfigurationList(new[] { seed.ConfigurationId });

            // There is one entry per build, in creation order, including the queued build that has
            // no workspace.
            Assert.Equal(builds, info.Select(i => i.Id));
            // CanCleanupWorkspace follows the cancleanup flag of the build's workspace, and a
            // build without a workspace reads false.
            Assert.Equal(new[] { false, true, false }, info.Select(i => i.CanCleanupWorkspace));
            Assert.Equal(new[] { CleanupFlags.None, CleanupFlags.Artifacts | CleanupFlags.Logs, CleanupFlags.None }, info.Select(i => i.CleanedUp).ToArray());
            Assert.Equal(new[] { false, true, false }, info.Select(i => i.Pinned.HasValue));
            // Completed and failed builds both summarise as Finished.
            Assert.Equal(new[] { BuildSummaryState.Finished, BuildSummaryState.Finished, BuildSummaryState.Queued }, info.Select(i => i.SummaryState).ToArray());
        }

        /// <summary>
        /// The one-off cleanups of the build manager: orphaned workspaces go and the data version
        /// records it; hash codes are written; id lists over a thousand are sent in chunks.
        /// </summary>
        [Fact]
        public void OneOffCleanupsRemoveOrphansWriteHashCodesAndFindMissingBuilds()
        {
            var seed = _db.NewConfiguration();
            var used = Guid.NewGuid();
            _db.Insert("builds_workspace", new { id = used, relativepath = "ws/used" });
            // Three workspaces that no build refers to.
            var orphans = Enumerable.Range(0, 3).Select(i => Guid.NewGuid()).ToList();
            foreach (var orphan in orphans)
                _db.Insert("builds_workspace", new { id = orphan, relativepath = "ws/orphan" });
            var build = _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow, workspaceId: used);
            var versions = new VersionData(_db);

            // Version 11 is not yet recorded before the cleanup. After
            // InsertDataUpdateVersion(11), a check for 11 passes and a check for 12 still fails.
            Assert.False(versions.CheckMaxDataUpdateVersion(11));
            _data.DeleteOrphanedBuildWorkspacesInBatches();
            versions.InsertDataUpdateVersion(11);
            // The dictionary maps a build id to its hash, which is read back from
            // repobranchhashcode.
            _data.BatchUpdateBuildRepoHashCodes(new Dictionary<int, string> { { build, "abc123" } });

            // Of the three orphans and the workspace in use, only the one the build still refers
            // to survives.
            Assert.Equal(new[] { used }, _db.Query<Guid>("SELECT id FROM builds_workspace WHERE id = ANY(@ids)", new { ids = orphans.Append(used).ToArray() }));
            Assert.True(versions.CheckMaxDataUpdateVersion(11));
            Assert.False(versions.CheckMaxDataUpdateVersion(12));
            Assert.Equal("abc123", _db.Query<string>("SELECT repobranchhashcode FROM builds_build WHERE id = @build", new { build }).Single());
            // The 1500 ids from -1499 to 0, which the test expects to match no build, plus one
            // real build id. The result must be exactly those 1500 ids in ascending order, without
            // the real build.
            var asked = Enumerable.Range(-1499, 1500).Append(build).ToList();
            Assert.Equal(Enumerable.Range(-1499, 1500), _data.GetMissingBuildIdsInList(asked));
        }

        [Fact]
        public void StageViewsAreListedByBuildInStageOrder()
        {
            var seed = _db.NewConfiguration();
            var first = _db.NewBuild(seed, BuildState.StageExecuting);
            var second = _db.NewBuild(seed, BuildState.BuildQueued);
            // Stages are inserted out of order and across builds, with B2 first and A2 before A1.
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "B2", state = 4, buildid = second, stagedefinitionid = seed.StageIds[1], haswarnings = true });
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "A2", state = 4, buildid = first, stagedefinitionid = seed.StageIds[1], requeuecount = 2 });
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "A1", state = 8, buildid = first, stagedefinitionid = seed.StageIds[0] });

            // Build ids are passed in reverse creation order. The result still lists the earlier
            // build first, and within a build it follows stage-definition order rather than
            // insertion order.
            var stages = _data.GetStageViews(new[] { second, first });

            Assert.Equal(new[] { "A1", "A2", "B2" }, stages.Select(s => s.Name));
            // Raw states 8 and 4 are read back as StageCompleted and StageNotRun.
            Assert.Equal(new[] { BuildState.StageCompleted, BuildState.StageNotRun, BuildState.StageNotRun }, stages.Select(s => s.State).ToArray());
            // RequeueCount and HasWarnings come from the inserted columns, and are 0 and false
            // where no value was inserted.
            Assert.Equal(new[] { (0, false, 0L), (2, false, 0L), (0, true, 0L) }, stages.Select(s => (s.RequeueCount, s.HasWarnings, s.Bd)));
        }
    }
}
