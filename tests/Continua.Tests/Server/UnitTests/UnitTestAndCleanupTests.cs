/*
 * Exercises the builds module against the server fixture's database. Helpers insert a project,
 * configuration, version and stage definition through SQL, then add builds with one stage each.
 * The tests call the agent, UI, unit-test and cleanup-policy services, each through a system
 * session opened from the fixture's session factory. Unit-test results are one assembly, namespace
 * and fixture of three tests, registered against a build's stage and read back as a per-assembly
 * summary. Each test seeds its own configuration under a unique name, so rows from other tests in
 * the collection stay apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Dapper;
using Npgsql;
using Xunit;

namespace Continua.Tests.Server.UnitTests
{
    /// <summary>
    /// Unit-test results as the agent reports them and the web reads them, and the build cleanup
    /// rules run through the policy service, on the server module's container.
    /// </summary>
    [Collection("Server")]
    public partial class UnitTestAndCleanupTests
    {
        /// <summary>
        /// Shared across the "Server" collection; it provides the session factory behind Call and
        /// the connection string the SQL helpers open.
        /// </summary>
        private readonly ServerFixture _server;

        public UnitTestAndCleanupTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// A stage's passing, failing and ignored tests are counted as such, the failure is new and
        /// keeps its message, shelving its fixture takes it out of the failures and unshelving puts
        /// it back; in the next build the failing test passes and is reported as fixed.
        /// </summary>
        [Fact]
        public void StageResultsAreCountedAndAFailureThatPassesNextIsFixed()
        {
            // The first build finished an hour ago and the second is still running, so the first
            // build's results come before the second's.
            var seed = NewConfiguration();
            var (first, firstStage) = NewBuild(seed, DateTime.UtcNow.AddHours(-1));
            var (second, secondStage) = NewBuild(seed, null);

            // Each call in a session of its own, as each call of the agent or the web has one.
            Call<IAgentCallbackService>(x => x.RegisterUnitTests(seed.ConfigurationId, first, firstStage, Results(false), new MetricTotalsDTO { Register = true }));
            // Results(false) holds three tests: Adds passes, Divides fails and Rounds is ignored.
            // That gives 3 total, 1 passed, 1 failed and 1 not run, with Divides as the one new
            // failure on a fresh configuration.
            var summary = AssemblySummary(first);
            Assert.Equal((3, 1, 1, 1, 1), (summary.Total, summary.Passed, summary.Failed, summary.NotRun, summary.NewFailures));
            Assert.True(Call<IBuildUIService, bool>(x => x.BuildHasNewFailedUnitTests(first)));

            // Filtering on Failed leaves only Divides, and Single throws if the filter returns
            // anything else.
            var failing = Call<IBuildUIService, UnitTestDTO>(x => x.GetUnitTestsForBuild(first, new UnitTestSearchCriteria { TestType = UnitTestType.Failed }, Paging.Default).Items.Single());
            Assert.Equal("Divides", failing.Name);
            // The message is looked up by the test's id and matches the one Results(false) gave
            // Divides.
            Assert.Equal("Expected 2 but was 3", Call<IUnitTestService, string>(x => x.GetErrorMessageForUnitTest(failing.Id).Message));

            // Shelves the whole CalculatorTests fixture of assembly Calc.Tests and namespace Calc,
            // in configuration scope, against the first build.
            var shelve = new ShelveUnitTestDTO(null, "Calc.Tests", "Calc", "CalculatorTests", ShelveScope.Configuration, ShelveFor.Fixture, "flaky", first);
            Assert.True(Call<IUnitTestService, bool>(x => x.ShelveUnitTest(shelve)));
            // The test's id alone, with the other names null, is enough to find the shelve at
            // fixture level.
            Assert.Equal(ShelveFor.Fixture, Call<IUnitTestService, ShelveFor>(x => x.UnitTestShelvedFor(failing.Id, null, null, null, first)));
            summary = AssemblySummary(first);
            // While the fixture is shelved, all three of its tests count as shelved and Divides no
            // longer counts as failed.
            Assert.Equal((0, 3), (summary.Failed, summary.Shelved));
            Assert.False(Call<IUnitTestService, bool>(x => x.UnShelveUnitTest(null, "Calc.Tests", "Calc", "CalculatorTests", first)));
            // After unshelving the same fixture, Divides is back among the first build's failures.
            Assert.Equal(1, AssemblySummary(first).Failed);

            // Results(true) makes Divides pass in the second build, while the first build's
            // Divides failed.
            Call<IAgentCallbackService>(x => x.RegisterUnitTests(seed.ConfigurationId, second, secondStage, Results(true), new MetricTotalsDTO { Register = true }));
            summary = AssemblySummary(second);
            // Adds and Divides pass and Rounds is still ignored. Divides counts as fixed, having
            // failed in the first build, and there is no new failure.
            Assert.Equal((2, 0, 1, 0), (summary.Passed, summary.Failed, summary.Fixed, summary.NewFailures));
            // Filtering on Fixed lists only Divides.
            Assert.Equal("Divides", Call<IBuildUIService, string>(x => x.GetUnitTestsForBuild(second, new UnitTestSearchCriteria { TestType = UnitTestType.Fixed }, Paging.Default).Items.Single().Name));
        }

        /// <summary>
        /// A new failure and, in the next build, its fix each count their time once in the summary.
        /// </summary>
        [Fact]
        public void ANewFailureAndItsFixCountTheirTimeOnce()
        {
            var seed = NewConfiguration();
            var (first, firstStage) = NewBuild(seed, DateTime.UtcNow.AddHours(-1));
            var (second, secondStage) = NewBuild(seed, null);

            Call<IAgentCallbackService>(x => x.RegisterUnitTests(seed.ConfigurationId, first, firstStage, Results(false), new MetricTotalsDTO { Register = true }));
            Call<IAgentCallbackService>(x => x.RegisterUnitTests(seed.ConfigurationId, second, secondStage, Results(true), new MetricTotalsDTO { Register = true }));

            // Adds and Divides take 0.5 each and Rounds takes 0, so 1m per build shows that
            // Divides' time is counted once, even though it is also a new failure in the first
            // build and a fix in the second.
            Assert.Equal((1m, 1m), (AssemblySummary(first).TestTime, AssemblySummary(second).TestTime));
        }

        /// <summary>
        /// A rule with a negative count is refused. A configuration rule that keeps the last two
        /// builds overrides the project's rule that keeps one; run on four builds, one of the older
        /// ones pinned, it deletes the oldest unpinned build only.
        /// </summary>
        [Fact]
        public void KeepTheLastTwoBuildsDeletesTheOlderUnpinnedOnes()
        {
            var seed = NewConfiguration();
            // The builds finish 5, 4, 3 and 2 hours ago (i - 5 for i = 0..3), and NewBuild gives
            // them ascending ids, so builds[0] is the oldest.
            var builds = Enumerable.Range(0, 4).Select(i => NewBuild(seed, DateTime.UtcNow.AddHours(i - 5)).Id).ToList();
            // Pins builds[1], the second oldest, by giving it a pinned timestamp.
            Sql("UPDATE builds_build SET pinned = @now WHERE id = @id", new { now = DateTime.UtcNow, id = builds[1] });

            // One session serves all the policy calls here, unlike Call, which opens a session per
            // call.
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
            {
                var service = session.Resolve<IBuildExpirationPolicyService>();
                // A rule with MaximumBuilds -1 comes back as a fault.
                Assert.ThrowsAny<FaultException>(() => service.CreateOrUpdatePolicyRule(Rule(seed, null, -1, null)));

                // A project rule (no configuration id) that keeps one build; its id is what the
                // configuration rule names as overridden.
                var projectRule = service.CreateOrUpdatePolicyRule(Rule(seed, null, 1, null)).Id;
                // The configuration rule points at the project rule through OverridesPolicyRuleId
                // and is reported as overriding it.
                Assert.True(service.CreateOrUpdatePolicyRule(Rule(seed, seed.ConfigurationId, 2, projectRule)).IsOverridingProjectPolicy);
                // The effective policy holds one rule, the configuration's, with its limit of 2.
                Assert.Equal(2, service.GetEffectivePolicyForConfiguration(seed.ConfigurationId).Rules.Single().MaximumBuilds);

                // The deletion is not taken as done when this returns; the loop below polls for
                // it.
                service.RunPolicy(seed.ConfigurationId, seed.ProjectId);
            }

            var remaining = builds;
            // Polls every 100 ms, up to 300 times (about 30 seconds), while all four builds are
            // still there, and stops at the first change.
            for (var wait = 0; wait < 300 && remaining.Count == 4; wait++)
            {
                Thread.Sleep(100);
                remaining = Query<int>("SELECT id FROM builds_build WHERE configurationid = @ConfigurationId ORDER BY id", seed);
            }
            // Keeping the last two of four would remove builds[0] and builds[1], but builds[1] is
            // pinned, so only builds[0] goes. Both lists are in ascending id order.
            Assert.Equal(builds.Skip(1), remaining);
        }

        /// <summary>
        /// Results has one assembly, so the assembly view has one row for Single to take.
        /// </summary>
        private UnitTestSummaryDTO AssemblySummary(int buildId)
        {
            return Call<IBuildUIService, UnitTestSummaryDTO>(x => x.GetUnitTestsSummaryForBuildPaged(buildId, new UnitTestSearchCriteria { ViewType = UnitTestViewType.Assembly }, Paging.Default).Items.Single());
        }

        /// <summary>
        /// Each call gets its own system session, disposed once the delegate returns, so callers
        /// read what they need, such as Single() or Message, inside the delegate.
        /// </summary>
        private T Call<TService, T>(Func<TService, T> call)
        {
            using (var session = _server.SessionFactory.CreateSessionAsSystem())
                return call(session.Resolve<TService>());
        }

        private void Call<TService>(Action<TService> call)
        {
            // Adapts a void call to the returning overload with a dummy result.
            Call<TService, bool>(x => { call(x); return true; });
        }

        /// <summary>
        /// Builds one assembly, namespace and fixture holding Adds, Divides and Rounds, with times
        /// 0.5, 0.5 and 0. Only Divides' outcome depends on dividesPasses.
        /// </summary>
        private static UnitTestResultsDTO Results(bool dividesPasses)
        {
            var fixture = new UnitTestFixtureDTO { Fixture = "CalculatorTests" };
            fixture.Tests.Add(new UnitTestInfoDTO("Adds", true, "Success", null, null, true, 0.5m, false, 0));
            fixture.Tests.Add(dividesPasses
                ? new UnitTestInfoDTO("Divides", true, "Success", null, null, true, 0.5m, false, 0)
                : new UnitTestInfoDTO("Divides", false, "Failure", "Expected 2 but was 3", "at CalculatorTests.Divides()", true, 0.5m, false, 0));
            fixture.Tests.Add(new UnitTestInfoDTO("Rounds", true, "Ignored", null, null, false, 0m, false, 0));
            var ns = new UnitTestNamespaceDTO { Namespace = "Calc" };
            ns.Fixtures.Add(fixture);
            var assembly = new UnitTestAssemblyDTO { AssemblyName = "Calc.Tests" };
            assembly.Namespaces.Add(ns);
            var results = new UnitTestResultsDTO();
            results.Assemblies.Add(assembly);
            return results;
        }

        /// <summary>
        /// An enabled rule that cleans up builds beyond maximumBuilds. A null configurationId makes
        /// it a project rule, and overrides names the rule it replaces.
        /// </summary>
        private static BuildCleanupPolicyRuleDTO Rule(Seed seed, Guid? configurationId, int maximumBuilds, Guid? overrides)
        {
            return new BuildCleanupPolicyRuleDTO { ProjectId = seed.ProjectId, ConfigurationId = configurationId, Enabled = true, MaximumBuilds = maximumBuilds,
                CleanupOptions = CleanupFlags.Builds, OverridesPolicyRuleId = overrides };
        }

        /// <summary>
        /// A project with one configuration and one stage definition; the system user as the
        /// server's database holds it (shelves record who made them).
        /// </summary>
        private Seed NewConfiguration()
        {
            // Every id is a fresh Guid, and Dapper binds the Seed's properties by name to the @
            // parameters below.
            var seed = new Seed();
            // ON CONFLICT DO NOTHING lets every test insert the system rows again. The
            // configuration is inserted before its version, which refers to it, and only then
            // pointed at that version.
            Sql(@"INSERT INTO core_securityentity (id, issystemdefined) VALUES ('00000000-0000-0000-0000-000000000001', true) ON CONFLICT DO NOTHING;
                INSERT INTO core_user (id, firstname, lastname, email, username) VALUES ('00000000-0000-0000-0000-000000000001', 'System', '', '', 'system') ON CONFLICT DO NOTHING;
                INSERT INTO core_variablenamespace (id, name) VALUES (@ProjectNamespaceId, 'Project');
                INSERT INTO core_project (id, name, slug, namelower, namesortcode, variablenamespaceid) VALUES (@ProjectId, @Name, @Name, @Name, @Name, @ProjectNamespaceId);
                INSERT INTO core_variablenamespace (id, name, parentnamespaceid) VALUES (@NamespaceId, 'Configuration', @ProjectNamespaceId);
                INSERT INTO builds_configurationstatistics (id) VALUES (@StatisticsId);
                INSERT INTO builds_configuration (id, name, namelower, namesortcode, statisticsid, projectid, variablenamespaceid) VALUES (@ConfigurationId, @Name, @Name, @Name, @StatisticsId, @ProjectId, @NamespaceId);
                INSERT INTO builds_configurationversion (id, version, configurationid) VALUES (@VersionId, 1, @ConfigurationId);
                UPDATE builds_configuration SET latestconfigurationversionid = @VersionId WHERE id = @ConfigurationId;
                INSERT INTO builds_stagedefinition (id, name, artifactrules, workspacerules, workspacerepositoryrules, stageorder, projectid, configurationversionid)
                    VALUES (@StageDefinitionId, 'Build', '', '', '', 0, @ProjectId, @VersionId);", seed);
            return seed;
        }

        /// <summary>
        /// A completed build with one completed stage, or without a finishing time one whose stage runs.
        /// </summary>
        private (int Id, Guid StageId) NewBuild(Seed seed, DateTime? finished)
        {
            // The next id is the highest existing id plus one, or 1 on an empty table. It also
            // serves as the build number and in the version, so build 3 is "1.0.3".
            var id = Query<int>("SELECT COALESCE(MAX(id), 0) + 1 FROM builds_build").Single();
            var stageId = Guid.NewGuid();
            // Adds a Build variable namespace under the configuration's, then the build and its
            // single stage. With finished null, started is now and the states are BuildStarted,
            // Running and StageExecuting; otherwise started equals finished and the states are
            // BuildCompleted, Finished and StageCompleted.
            Sql(@"INSERT INTO core_variablenamespace (id, name, parentnamespaceid) VALUES (@namespaceId, 'Build', @NamespaceId);
                INSERT INTO builds_build (id, buildnumber, version, started, finished, state, summarystate, buildsuccess, configurationversionid, configurationid, variablenamespaceid)
                    VALUES (@id, @id, @version, @started, @finished, @state, @summaryState, true, @VersionId, @ConfigurationId, @namespaceId);
                INSERT INTO builds_stage (id, name, state, started, finished, buildid, stagedefinitionid) VALUES (@stageId, 'Build', @stageState, @started, @finished, @id, @StageDefinitionId);",
                new { namespaceId = Guid.NewGuid(), seed.NamespaceId, id, version = "1.0." + id, started = finished ?? DateTime.UtcNow, finished,
                    state = (int)(finished == null ? BuildState.BuildStarted : BuildState.BuildCompleted), summaryState = (int)(finished == null ? BuildSummaryState.Running : BuildSummaryState.Finished),
                    seed.VersionId, seed.ConfigurationId, stageId, stageState = (int)(finished == null ? BuildState.StageExecuting : BuildState.StageCompleted), seed.StageDefinitionId });
            return (id, stageId);
        }

        private void Sql(string sql, object param = null)
        {
            // A new connection for each statement, closed when it completes.
            using (var connection = new NpgsqlConnection(_server.ConnectionString))
                connection.Execute(sql, param);
        }

        private List<T> Query<T>(string sql, object param = null)
        {
            // ToList reads every row before the connection is disposed.
            using (var connection = new NpgsqlConnection(_server.ConnectionString))
                return connection.Query<T>(sql, param).ToList();
        }

        /// <summary>
        /// Name's Guid suffix keeps each test's project and configuration names distinct, since the
        /// same name fills name, slug and the sort columns.
        /// </summary>
        private sealed class Seed
        {
            public string Name { get; } = "cleanup-" + Guid.NewGuid().ToString("N");
            public Guid ProjectId { get; } = Guid.NewGuid();
            public Guid ProjectNamespaceId { get; } = Guid.NewGuid();
            public Guid NamespaceId { get; } = Guid.NewGuid();
            public Guid StatisticsId { get; } = Guid.NewGuid();
            public Guid ConfigurationId { get; } = Guid.NewGuid();
            public Guid VersionId { get; } = Guid.NewGuid();
            public Guid StageDefinitionId { get; } = Guid.NewGuid();
        }
    }
}
