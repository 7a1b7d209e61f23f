/*
 * Tests the Dapper data classes against the shared test database: ConfigurationData, StageData,
 * BuildExpiryPolicyData and UnitTestData. Each test seeds its own rows through the
 * DatabaseFixture, using NewConfiguration and NewBuild, plain inserts and raw UPDATE queries, then
 * calls one data class and checks what comes back. The "Database" collection shares one database
 * across tests, so results can hold other tests' rows. For that reason, several assertions filter
 * to the test's own ids or use Contains and DoesNotContain instead of comparing whole lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Data.Dapper;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// The Dapper queries on configurations: the configuration switcher and statistics, stage
    /// requirements for agent matching, shared resource users, cleanup policies and unit test rows.
    /// </summary>
    [Collection("Database")]
    public class ConfigurationDataTests
    {
        /// <summary>
        /// Used both to seed rows and as the connection source for every data class built in the
        /// tests.
        /// </summary>
        private readonly DatabaseFixture _db;
        private readonly ConfigurationData _data;

        public ConfigurationDataTests(DatabaseFixture db)
        {
            _db = db;
            _data = new ConfigurationData(db);
        }

        [Fact]
        public void TheSwitcherListsLiveConfigurationsByProjectThenName()
        {
            // Builds three projects: beta and betaFirst share one, alpha and archived share
            // another, and archivedProject stands alone.
            var beta = _db.NewConfiguration("zeta-b2");
            var betaFirst = _db.NewConfiguration("zeta-b1", beta.ProjectId);
            var alpha = _db.NewConfiguration("zeta-a1");
            var archived = _db.NewConfiguration("zeta-a0", alpha.ProjectId);
            var archivedProject = _db.NewConfiguration("zeta-x");
            // Sort codes 'zz-alpha' and 'zz-beta' make alpha's project list first even though
            // beta's project was created first.
            _db.Query<int>("UPDATE core_project SET namesortcode = 'zz-beta' WHERE id = @ProjectId RETURNING 1", beta);
            _db.Query<int>("UPDATE core_project SET namesortcode = 'zz-alpha' WHERE id = @ProjectId RETURNING 1", alpha);
            // Archiving just this configuration must drop zeta-a0 while its sibling zeta-a1 stays
            // listed.
            _db.Query<int>("UPDATE builds_configuration SET archived = true WHERE id = @ConfigurationId RETURNING 1", archived);
            // Archiving the whole project must hide zeta-x even though the configuration itself is
            // not archived.
            _db.Query<int>("UPDATE core_project SET archived = true WHERE id = @ProjectId RETURNING 1", archivedProject);
            // A disabled configuration is still listed, and the Enabled column reports it as
            // false.
            _db.Query<int>("UPDATE builds_configuration SET enabled = false WHERE id = @ConfigurationId RETURNING 1", betaFirst);
            // The archived project is kept in the filter so that zeta-x is shown to be dropped by
            // the query itself, not by this filter.
            var mine = new[] { beta, alpha, archivedProject }.Select(s => s.ProjectId).ToList();

            var configs = _data.GetAllViewableConfigurations().Where(c => mine.Contains(c.ProjectId)).ToList();

            // Inside beta's project, names break the tie, so zeta-b1 comes before zeta-b2.
            Assert.Equal(new[] { "zeta-a1", "zeta-b1", "zeta-b2" }, configs.Select(c => c.ConfigurationName));
            Assert.Equal(new[] { true, false, true }, configs.Select(c => c.Enabled));
            Assert.Equal(new[] { alpha.ProjectId, beta.ProjectId, beta.ProjectId }, configs.Select(c => c.ProjectId));
            Assert.Equal("p-" + beta.ProjectId, configs[2].SlugName);
            // The project id lookup includes the disabled betaFirst; both sides are sorted because
            // the query's order is not under test.
            Assert.Equal(new[] { betaFirst.ConfigurationId, beta.ConfigurationId }.OrderBy(x => x), _data.GetProjectConfigurationIds(beta.ProjectId).OrderBy(x => x));
            // The archived configuration's id must not be returned for its project.
            Assert.Empty(_data.GetProjectConfigurationIds(archived.ProjectId).Intersect(new[] { archived.ConfigurationId }));
        }

        [Fact]
        public void StatisticsAndMinimalConfigurationsAreReadForTheirConfigurations()
        {
            var live = _db.NewConfiguration();
            var archived = _db.NewConfiguration("Old", live.ProjectId);
            _db.Query<int>("UPDATE builds_configuration SET archived = true WHERE id = @ConfigurationId RETURNING 1", archived);
            // A single completed build gives the live configuration builds, which HasBuilds
            // reports below.
            _db.NewBuild(live, BuildState.BuildCompleted, DateTime.UtcNow);

            var statistics = _data.GetConfigurationStatistics(live.ConfigurationId);
            Assert.Equal((7, 5, 2), (statistics.Total, statistics.Success, statistics.Failure));
            // Statistics of an archived configuration read as null.
            Assert.Null(_data.GetConfigurationStatistics(archived.ConfigurationId));
            // The batch lookup is keyed by configuration id and leaves out the archived
            // configuration instead of mapping it to null.
            Assert.Equal(new[] { live.ConfigurationId }, _data.GetStatisticsForConfigurations(new[] { live.ConfigurationId, archived.ConfigurationId }).Keys);

            // A project filter with no configuration id returns archived configurations too,
            // flagged by Archived; only the live one has a build.
            var minimal = _data.GetMinimalConfigurations(live.ProjectId, null).OrderBy(c => c.Name).ToList();
            Assert.Equal(new[] { ("Config", false, true, live.StatisticsId), ("Old", true, false, archived.StatisticsId) },
                minimal.Select(c => (c.Name, c.Archived, c.HasBuilds, c.StatisticsId)));
            // A configuration id on its own narrows the result to that one configuration.
            Assert.Equal(new[] { archived.ConfigurationId }, _data.GetMinimalConfigurations(null, archived.ConfigurationId).Select(c => c.Id));
            // Both filters must match together: a random project with a real configuration id
            // gives nothing.
            Assert.Empty(_data.GetMinimalConfigurations(Guid.NewGuid(), live.ConfigurationId));
        }

        /// <summary>
        /// A repository's scope follows its owner; one reached only through the project marks the
        /// repository as related to the project.
        /// </summary>
        [Fact]
        public void RelatedRepositoriesCarryTheirScopeAndTheirConfigurations()
        {
            var seed = _db.NewConfiguration();
            var sibling = _db.NewConfiguration("Sibling", seed.ProjectId);
            // Each repository is named to fix its place once sorted by name: global, own, project,
            // shared.
            var global = NewLinkedRepository("global", null, null, seed.ConfigurationId);
            var own = NewLinkedRepository("own", null, seed.ConfigurationId, seed.ConfigurationId);
            // Owned by the project and linked to both configurations, yet only the requested seed
            // link is counted, so Configurations holds 1.
            var shared = NewLinkedRepository("shared", seed.ProjectId, null, seed.ConfigurationId, sibling.ConfigurationId);
            // Linked only to the sibling, so it is reached only through the project; it comes back
            // with 0 configurations and IsRelatedToProject true.
            var projectOnly = NewLinkedRepository("project", seed.ProjectId, null, sibling.ConfigurationId);

            var related = _data.GetRelatedRepositories(seed.ProjectId, new List<Guid> { seed.ConfigurationId }).OrderBy(r => r.Name).ToList();

            Assert.Equal(new[] { (global, ScopeType.Global, 1, false), (own, ScopeType.Configuration, 1, false), (projectOnly, ScopeType.Project, 0, true), (shared, ScopeType.Project, 1, true) },
                related.Select(r => (r.Id, r.Scope, r.Configurations.Count, r.IsRelatedToProject)));
            // With an empty project id, the repository owned by the requested configuration is
            // still found.
            Assert.Equal(new[] { own }, _data.GetRelatedRepositories(Guid.Empty, new List<Guid> { seed.ConfigurationId }).Where(r => r.Scope == ScopeType.Configuration).Select(r => r.Id));
            // An empty configuration list with no project returns nothing at all, not even global
            // repositories.
            Assert.Empty(_data.GetRelatedRepositories(Guid.Empty, new List<Guid>()));
        }

        [Fact]
        public void ConfigurationsUsingASharedResourceItemAreFoundOnce()
        {
            var both = _db.NewConfiguration("Both");
            var stageOnly = _db.NewConfiguration("Stage");
            var unrelated = _db.NewConfiguration("Unrelated");
            var resource = Guid.NewGuid();
            var item = Guid.NewGuid();
            var otherItem = Guid.NewGuid();
            // One resource with two items: item is the one searched for, and otherItem must not
            // pull in its user.
            _db.Insert("core_sharedresource", new { id = resource, @namespace = "Server", name = "Db" + resource, type = 0 });
            _db.Insert("core_sharedresourceitem", new { id = item, label = "one", sharedresourceid = resource, quota = 1 });
            _db.Insert("core_sharedresourceitem", new { id = otherItem, label = "two", sharedresourceid = resource, quota = 1 });
            var condition = Guid.NewGuid();
            // "Both" uses item twice, through a configuration condition lock here and a stage lock
            // below, yet must appear once.
            _db.Insert("builds_configurationcondition", new { id = condition, behaviour = 0, appliedto = 0, configurationid = both.ConfigurationId });
            _db.Insert("builds_configurationconditionsharedresourcelock", new { id = Guid.NewGuid(), sharedresourceitemid = item, operation = 0, locktype = 0, configurationconditionid = condition });
            _db.Insert("builds_stagedefinitionsharedresourcelock", new { id = Guid.NewGuid(), sharedresourceitemid = item, operation = 0, locktype = 0, stagedefinitionid = both.StageIds[0] });
            // "Stage" locks item only through its second stage, so every stage is searched, not
            // just the first.
            _db.Insert("builds_stagedefinitionsharedresourcelock", new { id = Guid.NewGuid(), sharedresourceitemid = item, operation = 0, locktype = 0, stagedefinitionid = stageOnly.StageIds[1] });
            // The unrelated configuration locks only otherItem and must not be returned.
            _db.Insert("builds_stagedefinitionsharedresourcelock", new { id = Guid.NewGuid(), sharedresourceitemid = otherItem, operation = 0, locktype = 0, stagedefinitionid = unrelated.StageIds[0] });

            var configurations = _data.GetConfigurationsUsingSharedResourceItems(new List<Guid> { item });

            Assert.Equal(new[] { "Both", "Stage" }, configurations.Select(c => c.Name).OrderBy(n => n));
            // Each result carries its project, so Project.Id must be filled.
            Assert.Equal(new[] { both.ProjectId, stageOnly.ProjectId }.OrderBy(x => x), configurations.Select(c => c.Project.Id).OrderBy(x => x));
        }

        /// <summary>
        /// One row per stage of the latest version of enabled configurations, with the variables of
        /// the configuration and of its project.
        /// </summary>
        [Fact]
        public void StageRequirementsCarryTheVariablesOfTheConfigurationAndItsProject()
        {
            var seed = _db.NewConfiguration("Agents");
            var disabled = _db.NewConfiguration("Disabled", seed.ProjectId);
            // The disabled configuration sits in the same project, so the project-level count
            // below shows its stages are skipped.
            _db.Query<int>("UPDATE builds_configuration SET enabled = false WHERE id = @ConfigurationId RETURNING 1", disabled);
            // Only the first stage gets a requirement expression; the second keeps null.
            _db.Query<int>("UPDATE builds_stagedefinition SET allrequirements = '$Agent.OS.IsLinuxOS$' WHERE id = @id RETURNING 1", new { id = seed.StageIds[0] });
            // One variable in the configuration's namespace and one in the project's, so
            // IsProjectVariable can be told apart.
            _db.Insert("core_variable", new { id = Guid.NewGuid(), name = "Target", value = "linux", variablenamespaceid = seed.NamespaceId });
            _db.Insert("core_variable", new { id = Guid.NewGuid(), name = "Team", value = "core", variablenamespaceid = seed.ProjectNamespaceId });
            var data = new StageData(_db);

            var stages = data.GetConfigurationStageRequirements(seed.ConfigurationId).OrderBy(s => s.StageOrder).ToList();

            Assert.Equal(new[] { (seed.StageIds[0], "Stage0", "$Agent.OS.IsLinuxOS$"), (seed.StageIds[1], "Stage1", (string)null) }, stages.Select(s => (s.Id, s.Name, s.AllRequirements)));
            Assert.All(stages, s => Assert.Equal(("Agents", "Project Agents"), (s.Configuration.Name, s.Project.Name)));
            // Every stage row carries both variables, whichever stage it is.
            Assert.All(stages, s => Assert.Equal(new[] { ("Target", "linux", false), ("Team", "core", true) }, s.Variables.Select(v => (v.Name, v.Value, v.IsProjectVariable)).OrderBy(v => v.Name)));
            // 2 is the two stages of the enabled configuration; the disabled configuration's
            // stages would raise it.
            Assert.Equal(2, data.GetProjectStageRequirements(seed.ProjectId).Count);
            Assert.DoesNotContain(data.GetAllStageRequirements(), s => s.Id == disabled.StageIds[0]);
        }

        [Fact]
        public void CleanupPoliciesAndRulesFindTheirLiveProjectsAndConfigurations()
        {
            var seed = _db.NewConfiguration();
            var other = _db.NewConfiguration("Other", seed.ProjectId);
            var archived = _db.NewConfiguration("Archived");
            _db.Query<int>("UPDATE core_project SET archived = true WHERE id = @ProjectId RETURNING 1", archived);
            _db.Query<int>("UPDATE builds_configuration SET archived = true WHERE id = @ConfigurationId RETURNING 1", archived);
            // Four policies: project-level for seed and for archived, and configuration-level for
            // other and for archived's configuration.
            _db.Insert("builds_expirationpolicy", new { id = Guid.NewGuid(), projectid = seed.ProjectId });
            _db.Insert("builds_expirationpolicy", new { id = Guid.NewGuid(), projectid = archived.ProjectId });
            _db.Insert("builds_expirationpolicy", new { id = Guid.NewGuid(), projectid = seed.ProjectId, configurationid = other.ConfigurationId });
            _db.Insert("builds_expirationpolicy", new { id = Guid.NewGuid(), projectid = archived.ProjectId, configurationid = archived.ConfigurationId });
            // The rule names a configuration, so it counts for configurations and not for the
            // project as a whole.
            _db.Insert("builds_expirationpolicyrule", new { id = Guid.NewGuid(), projectid = seed.ProjectId, configurationid = seed.ConfigurationId });
            var data = new BuildExpiryPolicyData(_db);

            Assert.Contains(data.GetProjectsWithCleanupPolicy(), p => p.Id == seed.ProjectId);
            Assert.DoesNotContain(data.GetProjectsWithCleanupPolicy(), p => p.Id == archived.ProjectId);
            Assert.DoesNotContain(data.GetProjectsWithCleanupPolicyRules(), p => p.Id == seed.ProjectId);
            // Only other is returned: the seed policy has no configuration id, so it is a project
            // policy.
            Assert.Equal(new[] { (other.ConfigurationId, seed.ProjectId) }, data.GetConfigurationsWithCleanupPolicy(seed.ProjectId).Select(c => (c.Id, c.Project.Id)));
            // "Config" is the seed configuration's name, since NewConfiguration was called without
            // one.
            Assert.Equal(new[] { "Config" }, data.GetConfigurationsWithCleanupPolicyRules(seed.ProjectId).Select(c => c.Name));
            // The overload without a project id also skips archived configurations.
            Assert.DoesNotContain(data.GetConfigurationsWithCleanupPolicy(), c => c.Id == archived.ConfigurationId);
        }

        [Fact]
        public void TheTestsOfAStageAreReadAndRemovedWithTheirMessages()
        {
            var seed = _db.NewConfiguration();
            var build = _db.NewBuild(seed, BuildState.BuildFailed, DateTime.UtcNow, "3.1");
            var removed = Guid.NewGuid();
            var kept = Guid.NewGuid();
            // generate_series inserts @count rows per stage; ids are md5 of stage plus index, so
            // they are stable and differ across stages; success is true when the index is even.
            const string tests = @"INSERT INTO builds_unittestv2 (id, configurationid, buildid, stageid, assemblyname, namespace, fixture, name, result, success, executed, testtime, changed, isnew, firstfailedbuildid, firstfailedbuildversion)
                SELECT md5(@stage::text || i)::uuid, @configurationId, @build, @stage, 'Tests.dll', 'Ns', 'Fixture', 'T' || i, 'Failed', i % 2 = 0, true, 0.5, false, false, @build, '3.1' FROM generate_series(1, @count) i";
            // 250 tests go into the stage that will be removed and 2 into the one that is kept.
            _db.Query<int>(tests + " RETURNING 1", new { stage = removed, configurationId = seed.ConfigurationId, build, count = 250 });
            _db.Query<int>(tests + " RETURNING 1", new { stage = kept, configurationId = seed.ConfigurationId, build, count = 2 });
            // One message per test of the build, with its id derived from the test id.
            _db.Query<int>("INSERT INTO builds_unittestmessage (id, unittestid, text) SELECT md5(id::text)::uuid, id, 'boom' FROM builds_unittestv2 WHERE buildid = @build RETURNING 1", new { build });
            var data = new UnitTestData(_db, _db.Log);

            // Read before removal: 250 + 2 = 252 rows, and successes are 125 even indexes in
            // 1..250 plus 1 in 1..2, giving 126.
            var previous = data.GetPreviousBuildUnitTestInfo(build, false);
            // Removal is scoped to one stage of one build.
            data.RemoveUnitTests(removed, build);

            Assert.Equal(252, previous.Count);
            Assert.Equal(126, previous.Count(t => t.Success));
            Assert.All(previous, t => Assert.Equal(("Tests.dll", "Ns", "Fixture", build, "3.1"), (t.AssemblyName, t.Namespace, t.Fixture, t.FirstFailedBuildId.Value, t.FirstFailedBuildVersion)));
            // Only the kept stage's two rows remain for the build.
            Assert.Equal(new[] { kept, kept }, _db.Query<Guid>("SELECT stageid FROM builds_unittestv2 WHERE buildid = @build", new { build }));
            Assert.Equal(2, _db.Query<long>("SELECT COUNT(*) FROM builds_unittestmessage m JOIN builds_unittestv2 t ON m.unittestid = t.id WHERE t.buildid = @build", new { build }).Single());
            // No message is left pointing at a deleted test, so removal also deletes the messages
            // of removed tests.
            Assert.Equal(0, _db.Query<long>("SELECT COUNT(*) FROM builds_unittestmessage m WHERE NOT EXISTS (SELECT 1 FROM builds_unittestv2 t WHERE t.id = m.unittestid)").Single());
        }

        /// <summary>
        /// The legacy table is read while it holds rows; once empty it is dropped with its views and
        /// the drop is recorded, so later checks do not touch it.
        /// </summary>
        [Fact]
        public void AnEmptyLegacyUnitTestTableIsDroppedAndRemembered()
        {
            var seed = _db.NewConfiguration();
            var build = _db.NewBuild(seed, BuildState.BuildFailed, DateTime.UtcNow);
            // A single row in the legacy table, so the existence check below sees it as holding
            // data.
            _db.Insert("builds_unittest", new { id = Guid.NewGuid(), buildid = build, configurationid = seed.ConfigurationId, stageid = Guid.NewGuid(), assemblyname = "Old.dll", @namespace = "Ns", fixture = "F", name = "T",
                messages = "", stacktrace = "", result = "Passed", success = true, executed = true, testtime = 1m, changed = false, isnew = false });
            var data = new UnitTestData(_db, _db.Log);

            Assert.True(data.LegacyUnitTestTableExists());
            // The legacy flag makes the previous-build read come from the old table.
            Assert.Equal(new[] { "Old.dll" }, data.GetPreviousBuildUnitTestInfo(build, true).Select(t => t.AssemblyName));
            _db.Query<int>("DELETE FROM builds_unittest RETURNING 1");
            // Once the table is empty, this check returns false and drops the table as a side
            // effect.
            Assert.False(data.LegacyUnitTestTableExists());

            // The drop takes the table and its three summary views with it.
            Assert.Empty(_db.Query<string>("SELECT table_name FROM information_schema.tables WHERE table_name IN ('builds_unittest', 'builds_unittestassemblysummary_view', 'builds_unittestnamespacesummary_view', 'builds_unittestfixturesummary_view')"));
            // The drop is recorded by table name, exactly once.
            Assert.Equal(new[] { "builds_unittest" }, _db.Query<string>("SELECT name FROM core_deletedtables"));
            // A repeat check still reports false after the table is gone.
            Assert.False(data.LegacyUnitTestTableExists());
        }

        /// <summary>
        /// Creates a repository owned by a project, a configuration or neither, and links it to
        /// each given configuration; neither owner yields Global scope.
        /// </summary>
        private Guid NewLinkedRepository(string name, Guid? projectId, Guid? configurationId, params Guid[] linkedConfigurations)
        {
            var dataId = _db.NextId();
            var id = Guid.NewGuid();
            // The repository needs a repository data row to point at; plugin holds placeholder
            // XML.
            _db.Insert("builds_repositorydata", new { id = dataId, plugin = "<x/>" });
            // shortid is the first eight hex characters of the new id.
            _db.Insert("builds_repository", new { id, shortid = id.ToString("N").Substring(0, 8), name, repodataid = dataId, projectid = projectId, configurationid = configurationId });
            // Each link is a row in the configuration-repository join table, which is what makes
            // the repository related to that configuration.
            foreach (var configuration in linkedConfigurations)
                _db.Insert(BuildConstants.Database.TableNames.ConfigurationRepository, new { configurationid = configuration, repositoryid = id });
            return id;
        }
    }
}
