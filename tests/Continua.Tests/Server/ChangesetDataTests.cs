/*
 * Runs the changeset and repository data classes against the shared database. It covers
 * ChangesetData's filtered and paged lists per repository and per build, tag pruning, changeset
 * deletion and ordering info. It also covers PostgreSqlData's bulk insert of changeset files, and
 * RepositoryData's statistics, usage checks and archive lookup. The private helpers insert rows in
 * dependency order: repository data before repository, branch before changeset, and build before
 * build-repository link. They return the new ids so the tests can wire rows together. Creation
 * times are offsets from the fixed Start, so their order is known.
 */
using System;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.Data.PostgreSql;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using RepositoryData = Continua.Modules.Builds.Data.Dapper.RepositoryData;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Shared;
using Xunit;

namespace Continua.Tests.Server
{
    /// <summary>
    /// The Dapper queries of the changeset and repository managers: changeset lists, tag updates,
    /// changeset deletion, the bulk file insert and repository statistics.
    /// </summary>
    [Collection("Database")]
    public class ChangesetDataTests
    {
        /// <summary>
        /// A fixed base time, so changeset creation times and their order are predictable.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0);
        private readonly DatabaseFixture _db;
        private readonly ChangesetData _changesets;

        public ChangesetDataTests(DatabaseFixture db)
        {
            _db = db;
            _changesets = new ChangesetData(db, db.Log);
        }

        /// <summary>
        /// Changesets of two repositories (0-1 in "web", 2 in "api"); the quoted id list is the one the
        /// changeset manager builds.
        /// </summary>
        [Theory]
        [InlineData("", null, 1, 10, new[] { 2, 1, 0 })]
        [InlineData("", "Comment asc", 1, 10, new[] { 1, 2, 0 })]
        [InlineData("", null, 2, 2, new[] { 0 })]
        [InlineData("branch:feat", null, 1, 10, new[] { 1 })]
        [InlineData("message:typo", null, 1, 10, new[] { 0 })]
        [InlineData("user:BOB", null, 1, 10, new[] { 2 })]
        [InlineData("repository:api", null, 1, 10, new[] { 2 })]
        [InlineData("id:c0ffee", null, 1, 10, new[] { 1 })]
        [InlineData("fix", null, 1, 10, new[] { 1, 0 })]
        [InlineData("nothing-matches", null, 1, 10, new int[0])]
        public void ChangesetsOfRepositoriesAreFilteredSortedAndPaged(string filter, string sort, int page, int pageSize, int[] expected)
        {
            // Three changesets a minute apart: 0 and 1 belong to web on different branches, and 2
            // belongs to api. The default order is newest first (2, 1, 0). A filter without a key,
            // such as "fix", matches the messages of 0 and 1. "user:BOB" shows that case is
            // ignored, and "id:c0ffee" matches a revision.
            var web = NewRepository("web");
            var api = NewRepository("api");
            var ids = new[]
            {
                NewChangeset(web, NewBranch(web, "master"), "a1b2c3", Start, "fix typo", "alice"),
                NewChangeset(web, NewBranch(web, "feature/x"), "c0ffee", Start.AddMinutes(1), "Add fix for login", "alice"),
                NewChangeset(api, NewBranch(api, "master"), "d4e5f6", Start.AddMinutes(2), "Bump version", "bob")
            };
            var connector = Guid.NewGuid();
            // The connector name includes its id, so it cannot clash with rows other tests leave
            // in the shared database.
            var tracker = "Tracker " + connector;
            _db.Insert("builds_issueconnector", new { id = connector, name = tracker, serverurl = "http://localhost/issues", regex = "#(\\d+)" });
            // Only changeset 1 gets the issue connector and the "#42" issue.
            _db.Query<int>("UPDATE builds_changeset SET issueconnectorid = @connector WHERE id = @id RETURNING 1", new { connector, id = ids[1] });
            _db.Insert("builds_changesetissue", new { name = "#42", changesetid = ids[1] });
            var paging = new Paging(page, pageSize, sort, filter);
            // Repository ids are quoted and comma-joined, the form both data methods take here.
            var repositories = $"'{web}','{api}'";

            var count = _changesets.GetCountForRepositories(paging, repositories);
            var list = _changesets.GetListForRepositories(paging, repositories, true);

            Assert.Equal(expected.Select(i => ids[i]), list.Select(c => c.Id));
            // The count ignores paging. On page 1 it equals the number of matches, and the page-2
            // row of size 2 lists one changeset while the count stays 3.
            Assert.Equal(page == 1 ? expected.Length : 3, count);
            foreach (var changeset in list)
                Assert.Equal(changeset.Id == ids[1] ? new[] { "#42" } : new string[0], (changeset.Issues ?? new IssueDTO[0]).Select(i => i.Name));
            Assert.Equal(list.Select(c => c.Id == ids[1] ? tracker : null), list.Select(c => c.IssueConnector?.Name));
        }

        [Fact]
        public void TheChangesetsOfABuildAreCountedAndListedNewestFirst()
        {
            var seed = _db.NewConfiguration();
            var repository = NewRepository("web");
            var branch = NewBranch(repository, "master");
            var build = _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow);
            var older = NewChangeset(repository, branch, "r1", Start, "one", "alice");
            var newer = NewChangeset(repository, branch, "r2", Start.AddHours(1), "two", "alice");
            // The third changeset gets order number -1. It is counted for the build but left out
            // of the listing.
            var unordered = NewChangeset(repository, branch, "r3", Start.AddHours(2), "three", "alice", -1);
            foreach (var changeset in new[] { older, newer, unordered })
                _db.Insert("builds_buildchangeset", new { id = Guid.NewGuid(), buildid = build, changesetid = changeset, triggering = changeset == newer });

            // An in-memory Build with only its Id set is all the build queries need.
            var buildEntity = new Modules.Builds.Build(new Modules.Builds.Configuration(new Core.Entities.Project("P", null), "C", null, null).Latest) { Id = build };

            Assert.Equal(3, _changesets.GetCountForBuild(buildEntity));
            Assert.Equal(new[] { newer, older }, _changesets.GetListForBuild(buildEntity, new Paging()).Select(c => c.Id));
            // Of the listed comments "one" and "two", descending order with page size 1 leaves
            // "two".
            Assert.Equal(new[] { "two" }, _changesets.GetListForBuild(buildEntity, new Paging(1, 1, "Comment desc", null)).Select(c => c.Comment));
        }

        /// <summary>
        /// Tags the repository no longer has lose their build links and are deleted; another
        /// repository's tags and links stay.
        /// </summary>
        [Theory]
        [InlineData(true, new[] { "v1" })]
        [InlineData(false, new[] { "V2", "v1" })]
        public void TagsNoLongerInTheRepositoryAreUnlinkedAndDeleted(bool caseSensitive, string[] kept)
        {
            var web = NewRepository("web");
            var api = NewRepository("api");
            var changeset = NewChangeset(web, NewBranch(web, "master"), "r1", Start, "one", "alice");
            var otherChangeset = NewChangeset(api, NewBranch(api, "master"), "r9", Start, "nine", "bob");
            // The web changeset has tags v1, V2 and old, while the kept list is 'v1','v2'.
            // Case-sensitive matching keeps only v1, and case-insensitive matching also keeps V2.
            var tags = new[] { "v1", "V2", "old" }.ToDictionary(n => n, n => NewTag(changeset, n));
            var otherTag = NewTag(otherChangeset, "beta");
            var seed = _db.NewConfiguration();
            // Build-repository links pointing at the tag that goes away, at a tag that stays, and
            // at the other repository's tag.
            var linkedToOld = NewBuildRepository(seed, web, tags["old"]);
            var linkedToV1 = NewBuildRepository(seed, web, tags["v1"]);
            var linkedToOther = NewBuildRepository(seed, api, otherTag);

            // Both calls are given only the web repository, so the api changeset's tag and its
            // link must stay untouched.
            _changesets.ResetBuildRepositoryLatestTagsNotInList(web, "'v1','v2'", caseSensitive);
            _changesets.DeleteRepositoryTagsNotInList(web, "'v1','v2'", caseSensitive);

            Assert.Equal(kept, _db.Query<string>("SELECT name FROM builds_changesettag WHERE changesetid = @changeset ORDER BY name", new { changeset }));
            Assert.Equal(new[] { "beta" }, _db.Query<string>("SELECT name FROM builds_changesettag WHERE changesetid = @otherChangeset", new { otherChangeset }));
            // Only the link to "old" is cleared to null; the links to v1 and to the api tag keep
            // their tag ids.
            Assert.Equal(new Guid?[] { null, tags["v1"], otherTag }, new[] { linkedToOld, linkedToV1, linkedToOther }
                .Select(id => _db.Query<Guid?>("SELECT latestbranchtagid FROM builds_buildrepository WHERE id = @id", new { id }).Single()));
        }

        [Fact]
        public void DeletingAChangesetRemovesItsFilesTagsIssuesAndTagLinks()
        {
            var repository = NewRepository("web");
            var branch = NewBranch(repository, "master");
            var doomed = NewChangeset(repository, branch, "r1", Start, "one", "alice");
            var built = NewChangeset(repository, branch, "r2", Start.AddHours(1), "two", "alice");
            var seed = _db.NewConfiguration();
            // The second changeset is linked to a build, so it must never be reported as unlinked.
            _db.Insert("builds_buildchangeset", new { id = Guid.NewGuid(), buildid = _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow), changesetid = built });
            // 450 file rows on the changeset that is deleted, all of which must go with it.
            foreach (var i in Enumerable.Range(0, 450))
                _db.Insert("builds_changesetfile", new { id = Guid.NewGuid(), relativepath = "src", name = "f" + i, changesetid = doomed });
            _db.Insert("builds_changesetissue", new { name = "#1", changesetid = doomed });
            // A build-repository link that points at a tag of the doomed changeset.
            var link = NewBuildRepository(seed, repository, NewTag(doomed, "v1"));

            // Only the changeset without a build link is reported.
            Assert.Equal(new[] { doomed }, _changesets.GetChangesetIdsNotAssociatedWithBuilds(repository, 10, 30));
            _changesets.DeleteChangesetAndFiles(doomed);

            foreach (var table in new[] { "builds_changesetfile", "builds_changesettag", "builds_changesetissue" })
                Assert.Empty(_db.Query<string>($"SELECT name FROM {table} WHERE changesetid = @doomed", new { doomed }));
            Assert.Equal(new[] { built }, _db.Query<Guid>("SELECT id FROM builds_changeset WHERE repositoryid = @repository", new { repository }));
            // The link to the deleted changeset's tag is cleared to null rather than left pointing
            // at a removed tag.
            Assert.Null(_db.Query<Guid?>("SELECT latestbranchtagid FROM builds_buildrepository WHERE id = @link", new { link }).Single());
            // Once the unlinked changeset is gone, none is reported.
            Assert.Empty(_changesets.GetChangesetIdsNotAssociatedWithBuilds(repository, 10, 30));
        }

        [Fact]
        public void OrderingInfoListsTheRepositoryChangesetsByCreation()
        {
            var repository = NewRepository("web");
            // This changeset is inserted first but created an hour later, with order number 0
            // against the other's 5. Because first is listed before second, neither insertion
            // order nor order number can explain the result.
            var second = NewChangeset(repository, NewBranch(repository, "feature/x"), "r2", Start.AddHours(1), "two", "alice", 0);
            var first = NewChangeset(repository, NewBranch(repository, "master"), "r1", Start, "one", "alice", 5);
            // Setting any tagchangeinfo value, here '{}', makes IsTagChange true for that
            // changeset only.
            _db.Query<int>("UPDATE builds_changeset SET tagchangeinfo = '{}' WHERE id = @second RETURNING 1", new { second });

            var info = _changesets.GetChangetOrderingInfoForRepository(repository);

            Assert.Equal(new[] { (first, "r1", "master", false, 5), (second, "r2", "feature/x", true, 0) },
                info.Select(i => (i.Id, i.VCSRevision, i.BranchPath, i.IsTagChange, i.OrderNumber)));
        }

        [Fact]
        public void ChangesetFilesAreCopiedInBulkIntoTheirColumns()
        {
            var repository = NewRepository("web");
            // A Changeset object with only its Id set is enough for the files that refer to it.
            var changeset = new Changeset { Id = NewChangeset(repository, NewBranch(repository, "master"), "r1", Start, "one", "alice") };
            var files = new[]
            {
                new SourceFile(changeset, "/repo", "src", "a.cs", Start, "7", RepositoryAction.Modified, "edit", "alice"),
                new SourceFile(changeset, "/repo", "docs", null, Start, "7", RepositoryAction.Added, "add", "alice"),
                new SourceFile(changeset, "/repo", "", "b.txt", Start.AddMinutes(1), null, RepositoryAction.Deleted, "delete", null)
            };

            // Only two rows are expected back, so the file whose name is null is not stored.
            new PostgreSqlData(_db, _db.Log).InsertChangesetFiles(files);

            // The tuple is filled from the selected columns by position, so their order must match
            // the expected tuples.
            var rows = _db.Query<(string, string, string, DateTime, string, int, string, string)>(
                "SELECT name, repositorypath, relativepath, date, version, action, actionname, username FROM builds_changesetfile WHERE changesetid = @Id ORDER BY name", changeset);
            Assert.Equal(new[]
            {
                ("a.cs", "/repo", "src", Start, "7", (int)RepositoryAction.Modified, "edit", "alice"),
                ("b.txt", "/repo", "", Start.AddMinutes(1), (string)null, (int)RepositoryAction.Deleted, "delete", (string)null)
            }, rows);
        }

        [Fact]
        public void RepositoryStatisticsAndUsageAreReadPerRepository()
        {
            var seed = _db.NewConfiguration();
            var repository = NewRepository("web");
            var unused = NewRepository("idle");
            var master = NewBranch(repository, "master");
            NewBranch(repository, "feature/x");
            var old = NewChangeset(repository, master, "r1", Start, "one", "alice");
            var latest = NewChangeset(repository, master, "r2", Start.AddHours(1), "two", "alice");
            NewTag(old, "v1");
            NewTag(latest, "v2");
            var build = _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow);
            // The link points at the given build and has no latest tag.
            NewBuildRepository(seed, repository, null, build);
            // Only the latest changeset is tied to the build, which leaves the old one unlinked.
            _db.Insert("builds_buildchangeset", new { id = Guid.NewGuid(), buildid = build, changesetid = latest });
            var data = new RepositoryData(_db);

            var stats = data.GetStatistics(repository);

            // There are two changesets, two branches and two tags. The latest changeset by
            // creation time is "two", on master.
            Assert.Equal((2, 2, 2, Start.AddHours(1), "two", "master"),
                (stats.ChangesetCount, stats.BranchCount, stats.TagCount, stats.LatestChangesetCreated, stats.LatestChangesetComment, stats.LatestBranchDisplayName));
            // A repository with no rows gives zero counts and a null branch display name.
            Assert.Equal((0, 0, 0, null), (data.GetStatistics(unused).ChangesetCount, data.GetStatistics(unused).BranchCount, data.GetStatistics(unused).TagCount, data.GetStatistics(unused).LatestBranchDisplayName));
            Assert.Equal((true, true, false, false), (data.GetRepositoryHasChangesets(repository), data.GetRepositoryHasBuilds(repository), data.GetRepositoryHasChangesets(unused), data.GetRepositoryHasBuilds(unused)));
            Assert.Equal(new[] { build }, data.GetBuildIdsAssociatedWithRepository(repository));
            // The old changeset is the only one that no build refers to.
            Assert.Equal(new[] { old }, data.GetChangesetIdsNotAssociatedWithBuildForRepository(repository));
            // A changeset of an existing repository must not appear among those without
            // repositories.
            Assert.DoesNotContain(old, data.GetChangesetIdsWithoutRepositories());
        }

        [Fact]
        public void ARepositoryIsArchivedWithItsConfigurationOrProject()
        {
            var archivedProject = _db.NewConfiguration();
            var archivedConfiguration = _db.NewConfiguration();
            var live = _db.NewConfiguration();
            // The seed object supplies the ProjectId parameter, and RETURNING lets the UPDATE run
            // through the Query helper.
            _db.Query<int>("UPDATE core_project SET archived = true WHERE id = @ProjectId RETURNING 1", archivedProject);
            _db.Query<int>("UPDATE builds_configuration SET archived = true WHERE id = @ConfigurationId RETURNING 1", archivedConfiguration);
            var repositories = new[]
            {
                NewRepository("a", projectId: archivedProject.ProjectId),
                NewRepository("b", configurationId: archivedConfiguration.ConfigurationId),
                NewRepository("c", archived: true),
                NewRepository("d", projectId: live.ProjectId),
                NewRepository("e", configurationId: live.ConfigurationId),
                NewRepository("f")
            };

            var archived = new RepositoryData(_db).GetArchivedRepositoryIds();

            // A repository counts as archived through its own flag or through its archived project
            // or configuration. Repositories of live ones, and the one attached to neither, do
            // not.
            Assert.Equal(new[] { true, true, true, false, false, false }, repositories.Select(archived.Contains));
        }

        /// <summary>
        /// Project, configuration and archived are optional, so the archive test can attach a
        /// repository to a project or configuration or flag it directly.
        /// </summary>
        private Guid NewRepository(string name, Guid? projectId = null, Guid? configurationId = null, bool archived = false)
        {
            var dataId = _db.NextId();
            var id = Guid.NewGuid();
            _db.Insert("builds_repositorydata", new { id = dataId, plugin = "<x/>" });
            _db.Insert("builds_repository", new { id, shortid = id.ToString("N").Substring(0, 8), name, repodataid = dataId, projectid = projectId, configurationid = configurationId, archived });
            return id;
        }

        private int NewBranch(Guid repository, string path)
        {
            // Branch ids come from NextId, and the display name is the path.
            var id = _db.NextId();
            _db.Insert("builds_repositorybranch", new { id, path, displayname = path, repositoryid = repository });
            return id;
        }

        /// <summary>
        /// Changesets get order number 1 unless a test needs -1 or a specific ordering.
        /// </summary>
        private Guid NewChangeset(Guid repository, int branch, string revision, DateTime created, string comment, string user, long order = 1)
        {
            var id = Guid.NewGuid();
            _db.Insert("builds_changeset", new { id, revision, created, comment, username = user, branchid = branch, repositoryid = repository, ordernumber = order });
            return id;
        }

        private Guid NewTag(Guid changeset, string name)
        {
            var id = Guid.NewGuid();
            _db.Insert("builds_changesettag", new { id, name, changesetid = changeset });
            return id;
        }

        /// <summary>
        /// When no build id is given, a fresh completed build of the seed configuration is created
        /// for the link.
        /// </summary>
        private Guid NewBuildRepository(DatabaseFixture.Seed seed, Guid repository, Guid? latestTag, int? build = null)
        {
            var id = Guid.NewGuid();
            _db.Insert("builds_buildrepository", new { id, repositoryid = repository, buildid = build ?? _db.NewBuild(seed, BuildState.BuildCompleted, DateTime.UtcNow), latestbranchtagid = latestTag });
            return id;
        }
    }
}
