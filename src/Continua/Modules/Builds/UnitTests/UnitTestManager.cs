/*
 * Records the unit test results that agents send for a build stage and serves them back to the
 * dashboards. RegisterUnitTests trims names and looks up each test in the previous completed build
 * of the stage by a key made of assembly, namespace, fixture and name. It sets the new, changed
 * and first-failed fields before inserting the test and any message. The read methods filter the
 * build's tests or the summary views by criteria and test type, sort them, and page them through
 * Page. Shelves belong to a project or a single configuration and cover a test, fixture or
 * namespace. ShelveTest and UnShelveUnitTest recompute the Shelved flag of the affected
 * namespace's tests through UpdateShelvedTests before saving the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Shared;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.UnitTests
{
    /// <summary>
    /// Stores the unit test results that agents report for a stage, marking each test against the
    /// previous completed build (new, newly failing, fixed, first failing build), and reads them
    /// back per test, assembly, namespace or fixture. Shelves hide tests, fixtures or namespaces
    /// of a project or configuration from the failure counts.
    /// </summary>
    public class UnitTestManager : IUnitTestManager
    {
        /// <summary>
        /// Cut trims names to this length. A 300 character test name keeps its first 256
        /// characters.
        /// </summary>
        private const int MaxNameLength = 256;

        /// <summary>
        /// Whether the legacy unit test table still holds data; shared, as the check can be slow.
        /// </summary>
        private static bool? _legacyUnitTestsExist;

        private readonly ISession _session;
        private readonly ILogger _log;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IBuildManager _buildManager;

        public UnitTestManager(ISession session, ILogger log, IDatabaseFactory databaseFactory, IBuildManager buildManager)
        {
            _session = session;
            _log = log;
            _databaseFactory = databaseFactory;
            _buildManager = buildManager;
        }

        /// <summary>
        /// Called once or more per stage with batches of tests. Metrics are recorded before the
        /// empty-batch check, so a first call without tests still stores them.
        /// </summary>
        public void RegisterUnitTests(int buildId, Guid stageId, IList<UnitTest> unitTests, IList<MetricTotalDTO> metrics, bool isFirstCall)
        {
            // Checked before this session reads a build: the check drops an empty legacy table,
            // which waits for every transaction that has read the builds table.
            var legacyUnitTestsExist = LegacyUnitTestsExist();

            // The agent sends the totals of an import with its first batch only.
            if (isFirstCall && metrics != null && metrics.Count > 0)
                _buildManager.RegisterCodeCoverageMetrics(buildId, stageId, metrics);

            if (unitTests == null || unitTests.Count == 0)
                return;

            // The previous build's tests are loaded again for each batch, as a map keyed by full
            // name.
            var build = _buildManager.GetBuildById(buildId, false);
            var previous = GetPreviousUnitTests(build, _session.Database.Get<Stage>(stageId), legacyUnitTestsExist);

            foreach (var test in unitTests)
            {
                // Names are cut and nulls become empty before the key is built, so keys line up
                // with the names stored for earlier builds.
                test.AssemblyName = Cut(test.AssemblyName);
                test.Namespace = Cut(test.Namespace);
                test.Fixture = Cut(test.Fixture);
                test.Name = Cut(test.Name);
                test.Result = Cut(test.Result);

                // before stays null when the test was not in the previous build or there is no
                // previous build.
                previous.TryGetValue(Key(test.AssemblyName, test.Namespace, test.Fixture, test.Name), out var before);
                // A test that did not run never counts as failed.
                var failed = test.Executed && !test.Success;
                var failedBefore = before != null && !before.Success;

                test.IsNew = before == null;
                // True only for a run test whose failed state flipped. Failing now after passing
                // before, or after being absent, gives true. Passing now after failing gives true
                // (fixed). A test that did not run gives false.
                test.TestResultChanged = test.Executed && (failed ? !failedBefore : failedBefore);
                if (failed)
                {
                    // A test that keeps failing keeps the build it first failed in.
                    var stillFailing = failedBefore && before.FirstFailedBuildId != null;
                    // For example, a test that first failed in build 10 and still fails in build
                    // 12 keeps build 10's id and version. If it passed before, or no first-failed
                    // build was recorded, it takes the current build.
                    test.FirstFailedBuildId = stillFailing ? before.FirstFailedBuildId : build.Id;
                    test.FirstFailedBuildVersion = stillFailing ? before.FirstFailedBuildVersion : build.Version;
                }

                // A message row is written only when HasMessage is set. The full constructor sets
                // it when there is a message or a stack trace.
                _session.Database.Insert(test);
                if (test.HasMessage)
                    _session.Database.Insert(new UnitTestMessage(test, test.Message, test.StackTrace));
            }

            // One save covers the whole batch.
            _session.Database.SaveChanges();
        }

        public void AddNewUnitTestMetrics(Stage stage, ISteppingLog logWriter) => throw new NotSupportedException();

        /// <summary>
        /// The cached answer is static, so every instance shares it. The first call queries the
        /// table. Later calls reuse the answer, unless a recheck is forced while it is still true;
        /// a false answer is never queried again.
        /// </summary>
        public bool LegacyUnitTestsExist(bool forceRecheckIfExists = false)
        {
            // Once the table is known to be gone it stays gone; a table with data may be emptied.
            if (_legacyUnitTestsExist == null || (forceRecheckIfExists && _legacyUnitTestsExist.Value))
                _legacyUnitTestsExist = new UnitTestData(_databaseFactory, _log).LegacyUnitTestTableExists();

            return _legacyUnitTestsExist.Value;
        }

        /// <summary>
        /// A new failure is a test that ran, failed, changed state and is not shelved.
        /// </summary>
        public bool HasNewFailedUnitTests(int buildId)
        {
            return UnitTests(buildId).Any(x => !x.Success && x.Executed && x.TestResultChanged && !x.Shelved);
        }

        public bool HasShelvedUnitTests(int buildId)
        {
            return UnitTests(buildId).Any(x => x.Shelved);
        }

        /// <summary>
        /// Returns the first message linked to the test id, or null when there is none.
        /// </summary>
        public UnitTestMessageDTO GetErrorMessageForUnitTest(Guid testId)
        {
            var message = _session.Database.Query<UnitTestMessage>(false).FirstOrDefault(x => x.UnitTest.Id == testId);

            return message == null ? null : new UnitTestMessageDTO { Message = message.Text, StackTrace = message.StackTrace };
        }

        /// <summary>
        /// Each criterion that is null is skipped. A test type not listed in the switch adds no
        /// filter.
        /// </summary>
        public IPageableEnumeration<UnitTestEntityBase> GetUnitTestsForBuild(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            var query = UnitTests(buildId);

            if (searchCriteria.Assembly != null)
                query = query.Where(x => x.AssemblyName == searchCriteria.Assembly);
            if (searchCriteria.Namespace != null)
                query = query.Where(x => x.Namespace == searchCriteria.Namespace);
            if (searchCriteria.Fixture != null)
                query = query.Where(x => x.Fixture == searchCriteria.Fixture);

            // The same categories as the unit test summary views count.
            switch (searchCriteria.TestType)
            {
                case UnitTestType.Passed:
                    query = query.Where(x => x.Result == "Success" && !x.Shelved);
                    break;
                case UnitTestType.Fixed:
                    query = query.Where(x => x.Result == "Success" && x.TestResultChanged && !x.Shelved);
                    break;
                case UnitTestType.Failed:
                    query = query.Where(x => x.Result == "Failure" && !x.Shelved);
                    break;
                case UnitTestType.NewFailures:
                    query = query.Where(x => !x.Success && x.Executed && x.TestResultChanged && !x.Shelved);
                    break;
                case UnitTestType.Inconclusive:
                    query = query.Where(x => x.Result == "Inconclusive" && !x.Shelved);
                    break;
                case UnitTestType.Errors:
                    query = query.Where(x => x.Result == "Error" && !x.Shelved);
                    break;
                case UnitTestType.NotRun:
                    query = query.Where(x => !x.Executed && !x.Shelved);
                    break;
                case UnitTestType.Shelved:
                    query = query.Where(x => x.Shelved);
                    break;
            }

            // Without a sort expression, the list is ordered by the test's full name. Otherwise
            // the sort string is applied as given.
            var sorted = string.IsNullOrWhiteSpace(paging.Sort)
                ? query.OrderBy(x => x.AssemblyName).ThenBy(x => x.Namespace).ThenBy(x => x.Fixture).ThenBy(x => x.Name)
                : query.OrderBy(paging.Sort);

            // The total comes from the filtered query before paging, so it counts the matches on
            // every page.
            return Page(query.Count(), sorted, paging, x => (UnitTestEntityBase)x);
        }

        public IPageableEnumeration<UnitTestSummary> GetUnitTestsAssemblySummaryForBuild(int buildId, UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            // The summary view is filtered to rows whose count for the chosen category is above
            // zero.
            var query = Summaries(_session.Database.Query<UnitTestAssemblySummary>(false).Where(x => x.BuildId == buildId), searchCriteria.TestType);
            var sorted = string.IsNullOrWhiteSpace(paging.Sort) ? query.OrderBy(x => x.AssemblyName) : query.OrderBy(paging.Sort);

            return Page(query.Count(), sorted, paging, x => new UnitTestSummary(x));
        }

        public IPageableEnumeration<UnitTestSummary> GetUnitTestsNamespaceSummaryForBuild(Build build, UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            var query = _session.Database.Query<UnitTestNamespaceSummary>(false).Where(x => x.BuildId == build.Id);
            if (searchCriteria.Assembly != null)
                query = query.Where(x => x.AssemblyName == searchCriteria.Assembly);
            query = Summaries(query, searchCriteria.TestType);
            var sorted = string.IsNullOrWhiteSpace(paging.Sort) ? query.OrderBy(x => x.AssemblyName).ThenBy(x => x.Namespace) : query.OrderBy(paging.Sort);

            // Shelves are read once for the page. Passing no fixture and no name means only
            // namespace shelves mark a row.
            var shelves = GetShelveInfoForBuild(build);
            return Page(query.Count(), sorted, paging,
                x => new UnitTestSummary(x) { SummaryIsShelved = FindShelve(shelves, x.AssemblyName, x.Namespace, null, null) != null });
        }

        public IPageableEnumeration<UnitTestSummary> GetUnitTestsFixtureSummaryForBuild(Build build, UnitTestSearchCriteria searchCriteria, Paging paging)
        {
            var query = _session.Database.Query<UnitTestFixtureSummary>(false).Where(x => x.BuildId == build.Id);
            if (searchCriteria.Assembly != null)
                query = query.Where(x => x.AssemblyName == searchCriteria.Assembly);
            if (searchCriteria.Namespace != null)
                query = query.Where(x => x.Namespace == searchCriteria.Namespace);
            query = Summaries(query, searchCriteria.TestType);
            var sorted = string.IsNullOrWhiteSpace(paging.Sort)
                ? query.OrderBy(x => x.AssemblyName).ThenBy(x => x.Namespace).ThenBy(x => x.Fixture)
                : query.OrderBy(paging.Sort);

            // Passing a fixture but no name lets fixture or namespace shelves mark each row.
            var shelves = GetShelveInfoForBuild(build);
            return Page(query.Count(), sorted, paging,
                x => new UnitTestSummary(x) { SummaryIsShelved = FindShelve(shelves, x.AssemblyName, x.Namespace, x.Fixture, null) != null });
        }

        public UnitTestShelve ShelveTest(Guid? unitTestId, string fixture, string @namespace, string assembly, ShelveScope shelveScope, ShelveFor shelvedFor,
            User shelvedBy, DateTime shelvedOn, string comment, int buildId)
        {
            var build = _buildManager.GetBuildById(buildId);
            var project = build.Configuration.Project;
            // The shelve always records the build's project. A configuration is attached only for
            // configuration scope; a null configuration means it covers the whole project.
            var configuration = shelveScope == ShelveScope.Configuration ? build.Configuration : null;

            UnitTestShelve shelve;
            switch (shelvedFor)
            {
                case ShelveFor.Test:
                    // The test must exist and belong to this build; otherwise a
                    // ResourceNotFoundException is thrown.
                    var test = unitTestId == null ? null : _session.Database.Get<UnitTest>(unitTestId.Value);
                    if (test == null || test.BuildId != buildId)
                        throw new ResourceNotFoundException("unit test", "id", unitTestId);
                    shelve = new UnitTestShelve(test, project, configuration, shelvedFor, shelvedBy, shelvedOn, comment);
                    break;
                case ShelveFor.Fixture:
                    // Null names become empty, matching the empty strings that Cut gives test
                    // names.
                    shelve = new UnitTestShelve(fixture ?? string.Empty, @namespace ?? string.Empty, assembly ?? string.Empty, project, configuration, shelvedFor, shelvedBy, shelvedOn, comment);
                    break;
                // Every kind other than test and fixture is treated as a namespace shelve.
                default:
                    shelve = new UnitTestShelve(@namespace ?? string.Empty, assembly ?? string.Empty, project, configuration, shelvedFor, shelvedBy, shelvedOn, comment);
                    break;
            }

            // Shelving the same item again in the same scope replaces the comment of the first shelve.
            var existing = GetShelveInfoForBuild(build).FirstOrDefault(x => x.ShelvedFor == shelve.ShelvedFor && x.Configuration == configuration
                && Same(x.AssemblyName, shelve.AssemblyName) && Same(x.Namespace, shelve.Namespace) && Same(x.Fixture, shelve.Fixture) && Same(x.TestName, shelve.TestName));
            // When a match exists, its user and time are also updated in place and nothing new is
            // inserted.
            if (existing != null)
            {
                existing.ShelvedBy = shelvedBy;
                existing.ShelvedOn = shelvedOn;
                existing.Comment = comment;
                shelve = existing;
            }
            else
            {
                _session.Database.Insert(shelve);
            }

            // Every kind of shelve lies inside one assembly and namespace, so only that
            // namespace's tests are recomputed.
            UpdateShelvedTests(build, shelve.AssemblyName, shelve.Namespace);
            _session.Database.SaveChanges();
            return shelve;
        }

        public void UnShelveUnitTest(Guid? testid, string assembly, string @namespace, string fixture, int buildId)
        {
            var build = _buildManager.GetBuildById(buildId);
            // Finds the narrowest shelve covering the test or the names. Does nothing when there
            // is none.
            var shelve = FindShelve(build, testid, assembly, @namespace, fixture);
            if (shelve == null)
                return;

            _session.Database.Delete(shelve);
            UpdateShelvedTests(build, shelve.AssemblyName, shelve.Namespace);
            _session.Database.SaveChanges();
        }

        public ShelveFor GetUnitTestShelveType(Guid? testid, string assembly, string @namespace, string fixture, int buildId)
        {
            // Falls back to Test when no shelve covers the item.
            return FindShelve(_buildManager.GetBuildById(buildId), testid, assembly, @namespace, fixture)?.ShelvedFor ?? ShelveFor.Test;
        }

        public UnitTestShelve GetShelveInfoForTest(Guid testId, string assembly, string testNs, string fixture, Build build)
        {
            return FindShelve(build, testId, assembly, testNs, fixture);
        }

        /// <summary>
        /// Returns the configuration's own shelves plus the project-wide ones, which have no
        /// configuration.
        /// </summary>
        public IList<UnitTestShelve> GetShelveInfoForBuild(Build build)
        {
            var configurationId = build.Configuration.Id;
            var projectId = build.Configuration.Project.Id;

            return _session.Database.Query<UnitTestShelve>(false)
                .Where(x => x.Configuration.Id == configurationId || (x.Configuration == null && x.Project.Id == projectId))
                .ToList();
        }

        public void RemoveUnitTests(Guid stageId, int buildId)
        {
            // Deletes the stage's tests and messages with direct SQL.
            new UnitTestData(_databaseFactory, _log).RemoveUnitTests(stageId, buildId);

            // The rows went by SQL, so NHibernate's cache must not hand them out again.
            if (_session.Database is IDatabaseNH database)
            {
                database.CacheEvict<UnitTestMessage>();
                database.CacheEvict<UnitTest>();
            }
        }

        private IQueryable<UnitTest> UnitTests(int buildId)
        {
            return _session.Database.Query<UnitTest>(false).Where(x => x.BuildId == buildId);
        }

        /// <summary>
        /// The tests of the previous completed build of the same stage, by their full name.
        /// </summary>
        private Dictionary<string, PreviousUnitTestInfo> GetPreviousUnitTests(Build build, Stage stage, bool legacyUnitTestsExist)
        {
            // With no previous completed build the map is empty, so every test is marked new.
            var previousBuild = _buildManager.GetPreviousCompletedBuild(build, stage);
            if (previousBuild == null)
                return new Dictionary<string, PreviousUnitTestInfo>();

            var data = new UnitTestData(_databaseFactory, _log);
            var tests = data.GetPreviousBuildUnitTestInfo(previousBuild.Id, false);
            // The legacy table is read only when the current one has nothing for that build and
            // the legacy table still holds data.
            if (tests.Count == 0 && legacyUnitTestsExist)
                tests = data.GetPreviousBuildUnitTestInfo(previousBuild.Id, true);

            var result = new Dictionary<string, PreviousUnitTestInfo>();
            foreach (var test in tests)
            {
                var key = Key(test.AssemblyName, test.Namespace, test.Fixture, test.Name);
                // A name repeated in the previous build keeps its first row.
                if (!result.ContainsKey(key))
                    result.Add(key, test);
            }

            return result;
        }

        /// <summary>
        /// Marks the build's tests in a namespace as shelved where a shelve still covers them.
        /// </summary>
        private void UpdateShelvedTests(Build build, string assembly, string @namespace)
        {
            var shelves = GetShelveInfoForBuild(build);
            assembly = assembly ?? string.Empty;
            @namespace = @namespace ?? string.Empty;

            // Loaded into a list before the flags are set. The tracked entities are written by the
            // caller's SaveChanges.
            foreach (var test in UnitTests(build.Id).Where(x => x.AssemblyName == assembly && x.Namespace == @namespace).ToList())
                test.Shelved = FindShelve(shelves, test.AssemblyName, test.Namespace, test.Fixture, test.Name) != null;
        }

        /// <summary>
        /// The shelve of the build's project or configuration that covers the test with the given
        /// id, else the fixture, else the namespace; the narrowest one first.
        /// </summary>
        private UnitTestShelve FindShelve(Build build, Guid? testId, string assembly, string @namespace, string fixture)
        {
            var shelves = GetShelveInfoForBuild(build);
            // A null or empty id falls back to the names passed in.
            var test = testId == null || testId == Guid.Empty ? null : _session.Database.Get<UnitTest>(testId.Value);

            return test != null
                ? FindShelve(shelves, test.AssemblyName, test.Namespace, test.Fixture, test.Name)
                : FindShelve(shelves, assembly, @namespace, fixture, null);
        }

        private static UnitTestShelve FindShelve(IList<UnitTestShelve> shelves, string assembly, string @namespace, string fixture, string name)
        {
            // Null and empty names match each other here, through Same.
            var inNamespace = shelves.Where(x => Same(x.AssemblyName, assembly) && Same(x.Namespace, @namespace)).ToList();

            // Checks test, then fixture, then namespace shelves. With both a test shelve and a
            // namespace shelve, the test shelve is returned. A null name skips the test level and
            // a null fixture skips the fixture level.
            return inNamespace.FirstOrDefault(x => name != null && x.ShelvedFor == ShelveFor.Test && Same(x.Fixture, fixture) && Same(x.TestName, name))
                ?? inNamespace.FirstOrDefault(x => fixture != null && x.ShelvedFor == ShelveFor.Fixture && Same(x.Fixture, fixture))
                ?? inNamespace.FirstOrDefault(x => x.ShelvedFor == ShelveFor.Namespace);
        }

        /// <summary>
        /// Any test type not listed returns the query unfiltered.
        /// </summary>
        private static IQueryable<T> Summaries<T>(IQueryable<T> query, UnitTestType testType) where T : UnitTestAssemblySummaryEntityBase
        {
            switch (testType)
            {
                case UnitTestType.Passed: return query.Where(x => x.Passed > 0);
                case UnitTestType.Fixed: return query.Where(x => x.Fixed > 0);
                case UnitTestType.Failed: return query.Where(x => x.Failed > 0);
                case UnitTestType.NewFailures: return query.Where(x => x.NewFailures > 0);
                case UnitTestType.Inconclusive: return query.Where(x => x.Inconclusive > 0);
                case UnitTestType.Errors: return query.Where(x => x.Errors > 0);
                case UnitTestType.NotRun: return query.Where(x => x.NotRun > 0);
                case UnitTestType.Shelved: return query.Where(x => x.Shelved > 0);
                default: return query;
            }
        }

        private static IPageableEnumeration<TResult> Page<T, TResult>(int count, IQueryable<T> sorted, Paging paging, Func<T, TResult> select)
        {
            // Skip and Take run in the query, and the projection runs in memory after ToList.
            var items = sorted.Skip(paging.SkipCount).Take(paging.PageSize).ToList().Select(select);
            return new PageableEnumeration<TResult>(items, count, paging);
        }

        private static string Key(string assembly, string @namespace, string fixture, string name)
        {
            // Joins with newlines and treats nulls as empty, so ("A", null, "F", "T") gives
            // "A\n\nF\nT".
            return string.Join("\n", assembly ?? string.Empty, @namespace ?? string.Empty, fixture ?? string.Empty, name ?? string.Empty);
        }

        private static bool Same(string first, string second)
        {
            // Treats null and empty as equal, so a shelve name stored as empty matches a null
            // argument.
            return (first ?? string.Empty) == (second ?? string.Empty);
        }

        private static string Cut(string value)
        {
            // A null value becomes empty, and a longer value is cut to MaxNameLength.
            return value == null ? string.Empty : value.Length > MaxNameLength ? value.Substring(0, MaxNameLength) : value;
        }
    }
}
