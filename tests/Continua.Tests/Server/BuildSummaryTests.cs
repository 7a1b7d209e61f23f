/*
 * Tests BuildSummaryManager against the shared database. It covers the summary list of one
 * configuration or several, single build summaries, the last finished build, the paged history
 * with its filter, and the pinning user's details. Builds come from
 * DatabaseFixture.NewConfiguration and NewBuild. Stages, tags, triggers and repositories are
 * inserted as raw rows. Each test looks only at builds of its own configuration, so rows from
 * other tests do not disturb the counts.
 */
using System;
using System.Linq;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Common;
using Continua.Shared;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// The build lists of the web UI: BuildSummaryManager over the Dapper BuildData and the summary views.
    /// </summary>
    [Collection("Database")]
    public class BuildSummaryTests
    {
        private readonly DatabaseFixture _db;
        private readonly BuildSummaryManager _manager;

        public BuildSummaryTests(DatabaseFixture db)
        {
            _db = db;
            // The manager is given null as its first argument. These tests use only its reads
            // through the fixture.
            _manager = new BuildSummaryManager(null, db, db.Log);
        }

        [Fact]
        public void TheSummaryListsTheBuildsOfTheConfigurationsWithTheirStagesInOrder()
        {
            var seed = _db.NewConfiguration("Web");
            var other = _db.NewConfiguration("Api");
            // Passing userId ties the build to the seeded user, whose first name the summary
            // reports.
            var running = _db.NewBuild(seed, BuildState.StageExecuting, userId: seed.UserId);
            // Deploy is inserted before Build but belongs to the second stage definition, so the
            // summary must order stages by definition rather than by insertion.
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "Deploy", state = (int)BuildState.StageNotRun, buildid = running, stagedefinitionid = seed.StageIds[1], previousduration = 42L });
            _db.Insert("builds_stage", new { id = Guid.NewGuid(), name = "Build", state = (int)BuildState.StageExecuting, buildid = running, stagedefinitionid = seed.StageIds[0], agentname = "agent1" });
            _db.Insert("builds_buildtag", new { id = Guid.NewGuid(), name = "release", buildid = running, configurationid = seed.ConfigurationId });
            var queued = _db.NewBuild(other, BuildState.BuildQueued);

            // The Api configuration's queued build must not show up here, or Single fails.
            var summary = _manager.GetSummaryBuildsForConfiguration(seed.ConfigurationId).Single();

            Assert.Equal(running, summary.Id);
            Assert.Equal(BuildState.StageExecuting, summary.BuildState);
            Assert.Equal(BuildSummaryState.Running, summary.SummaryState);
            // The first name is the seeded user's, and the single tag gives both the first tag
            // name and a count of 1.
            Assert.Equal(("Web", "Ada", "release", 1), (summary.ConfigurationName, summary.FirstName, summary.FirstTagName, summary.TotalTags));
            Assert.Equal(new[] { "Build", "Deploy" }, summary.Stages.Select(s => s.Name));
            // A stage with no agent set reports null.
            Assert.Equal(new[] { "agent1", null }, summary.Stages.Select(s => s.AgentName));
            Assert.Equal(42L, summary.Stages[1].Bd);

            var both = _manager.GetSummaryBuildsForConfigurationList(new[] { seed.ConfigurationId, other.ConfigurationId });
            // Across both configurations both builds appear. The ids are sorted before comparing
            // because the list order is not asserted.
            Assert.Equal(new[] { running, queued }, both.Select(b => b.Id).OrderBy(x => x));
            // Each build keeps its stages in the multi-configuration list as well.
            Assert.Equal(2, both.Single(b => b.Id == running).Stages.Count);
        }

        /// <summary>
        /// The summary state that Build.SetState gives a build decides the lists it appears in: the
        /// summary holds the waiting, running and last finished builds, the history the finished and
        /// discarded ones.
        /// </summary>
        [Theory]
        [InlineData(BuildState.BuildInitialising, true, false)]
        [InlineData(BuildState.BuildQueued, true, false)]
        [InlineData(BuildState.BuildStopping, true, false)]
        [InlineData(BuildState.BuildCompleted, true, true)]
        [InlineData(BuildState.BuildFailed, true, true)]
        [InlineData(BuildState.BuildDiscarded, true, true)]
        public void TheStateOfABuildDecidesTheListsItIsIn(BuildState state, bool inSummary, bool inHistory)
        {
            // Every build gets a finish time, even in waiting or running states, so only the state
            // decides which lists it appears in.
            var seed = _db.NewConfiguration();
            var id = _db.NewBuild(seed, state, finished: DateTime.UtcNow);

            // Per the rows, initialising, queued and stopping builds appear only in the summary.
            // Completed, failed and discarded builds appear in the summary and in the history.
            Assert.Equal(inSummary, _manager.GetSummaryBuildsForConfiguration(seed.ConfigurationId, false).Any(b => b.Id == id));
            var history = _manager.GetHistorySummaryBuildsForConfiguration(seed.ConfigurationId, new Paging());
            Assert.Equal(inHistory, history.Items.Any(b => b.Id == id));
            // TotalCount counts only this configuration's history, which here holds either this
            // one build or nothing.
            Assert.Equal(inHistory ? 1 : 0, history.TotalCount);
            // GetBuildSummary finds the build by id whichever list holds it.
            Assert.Equal(state, _manager.GetBuildSummary(id).BuildState);
        }

        [Fact]
        public void AFinishedBuildBeyondTheLastTenIsReadFromTheHistory()
        {
            var seed = _db.NewConfiguration();
            var start = DateTime.UtcNow.AddDays(-1);
            // Eleven completed builds a minute apart, with ids[0] the oldest.
            var ids = Enumerable.Range(0, 11).Select(i => _db.NewBuild(seed, BuildState.BuildCompleted, start.AddMinutes(i))).ToList();

            // The summary keeps only the ten newest finished builds, so ids[0] drops out.
            Assert.Equal(ids.Skip(1), _manager.GetSummaryBuildsForConfiguration(seed.ConfigurationId, false).Select(b => b.Id).OrderBy(x => x));
            Assert.Equal(ids[0], _manager.GetBuildSummary(ids[0]).Id);
            // The newest of the eleven is the last finished build.
            Assert.Equal(ids[10], _manager.GetLastFinishedBuildSummaryForConfiguration(seed.ConfigurationId).Id);

            // The history runs newest first, so page 1 of size 4 holds ids[10] to ids[7] and page
            // 2 holds ids[6] down to ids[3].
            var page = _manager.GetHistorySummaryBuildsForConfiguration(seed.ConfigurationId, new Paging(2, 4));
            Assert.Equal(11, page.TotalCount);
            Assert.Equal(new[] { ids[6], ids[5], ids[4], ids[3] }, page.Items.Select(b => b.Id));
            // An id with no build gives null.
            Assert.Null(_manager.GetBuildSummary(-1));
        }

        [Fact]
        public void APinnedBuildCarriesTheEmailOfThePinningUser()
        {
            var seed = _db.NewConfiguration();
            var id = _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow.AddHours(-1));
            // The build is pinned with the seeded user as the pinning user. RETURNING lets the
            // UPDATE run through the Query helper.
            _db.Query<int>("UPDATE builds_build SET pinned = now(), pinuserid = @UserId WHERE id = @id RETURNING id", new { seed.UserId, id });

            var summary = _manager.GetBuildSummary(id);

            // The surname and email are those the fixture gives its seeded user.
            Assert.Equal(("Lovelace", "ada@localhost"), (summary.PinLastName, summary.PinEmail));
        }

        /// <summary>
        /// The history filter "key:text": version (also without a key), started-by (user or trigger),
        /// status message, and every word in a tag or in a repository name or branch.
        /// </summary>
        [Theory]
        [InlineData("version:2.0", new[] { 1 })]
        [InlineData("1.0.", new[] { 0 })]
        [InlineData("startedBy:ada LOVE", new[] { 0 })]
        [InlineData("startedBy:nightly", new[] { 1 })]
        [InlineData("status:TESTS FAILED", new[] { 1 })]
        [InlineData("tag:release", new[] { 0 })]
        [InlineData("tag:rel final", new[] { 0 })]
        [InlineData("tag:beta release", new int[0])]
        [InlineData("repositoryBranch:api feature", new[] { 1 })]
        [InlineData("repositoryBranch:main", new[] { 0 })]
        [InlineData("repositoryBranch:web feature", new int[0])]
        [InlineData("", new[] { 1, 0 })]
        public void HistoryFiltersFindTheMatchingBuilds(string filter, int[] expected)
        {
            // Build 0 was started by the seeded user with version 1.0.7. Build 1 finished a minute
            // later with version 2.0.1, so an empty filter lists it first.
            var seed = _db.NewConfiguration();
            var finished = DateTime.UtcNow.AddHours(-1);
            var builds = new[]
            {
                _db.NewBuild(seed, BuildState.BuildCompleted, finished, "1.0.7", userId: seed.UserId),
                _db.NewBuild(seed, BuildState.BuildFailed, finished.AddMinutes(1), "2.0.1")
            };
            // A trigger row needs a triggerdata row, whose id comes from NextId.
            var triggerDataId = _db.NextId();
            var triggerId = Guid.NewGuid();
            _db.Insert("builds_triggerdata", new { id = triggerDataId, plugin = "<x/>" });
            _db.Insert("builds_trigger", new { id = triggerId, name = "Nightly build", configurationid = seed.ConfigurationId, dataid = triggerDataId });
            // Build 1 is linked to the "Nightly build" trigger and given a status message. The
            // rows "startedBy:nightly" and "status:TESTS FAILED" show that these filters ignore
            // case.
            _db.Query<int>("UPDATE builds_build SET triggerid = @triggerId, status_message = 'Unit tests failed' WHERE id = @id RETURNING id", new { triggerId, id = builds[1] });
            // Build 0 has the tags release and final, and build 1 has beta. "tag:rel final"
            // matches build 0 through a partial word, while "tag:beta release" matches nothing
            // because no single build has both.
            foreach (var (build, tag) in new[] { (0, "release"), (0, "final"), (1, "beta") })
                _db.Insert("builds_buildtag", new { id = Guid.NewGuid(), name = tag, buildid = builds[build], configurationid = seed.ConfigurationId });
            // Build 0 uses repository web on branch main, and build 1 uses api on feature/login.
            // That is why "repositoryBranch:web feature" matches neither build.
            foreach (var (build, repository, branch) in new[] { (0, "web", "main"), (1, "api", "feature/login") })
            {
                var repositoryId = NewRepository(repository);
                _db.Insert("builds_buildrepository", new { id = Guid.NewGuid(), repositoryid = repositoryId, buildid = builds[build], branch, branchdisplayname = branch });
            }

            // Page 1 of 20 with no sort key and the row's filter.
            var history = _manager.GetHistorySummaryBuildsForConfiguration(seed.ConfigurationId, new Paging(1, 20, null, filter));

            Assert.Equal(expected.Select(i => builds[i]), history.Items.Select(b => b.Id));
            // TotalCount must equal the number of matches, so the filter also applies to the
            // count.
            Assert.Equal(expected.Length, history.TotalCount);
        }

        private Guid NewRepository(string name)
        {
            // A repository row refers to a repositorydata row, so that row is inserted first. The
            // shortid is the first eight hex digits of the new id.
            var dataId = _db.NextId();
            var id = Guid.NewGuid();
            _db.Insert("builds_repositorydata", new { id = dataId, plugin = "<x/>" });
            _db.Insert("builds_repository", new { id, shortid = id.ToString("N").Substring(0, 8), name, repodataid = dataId });
            return id;
        }
    }
}
