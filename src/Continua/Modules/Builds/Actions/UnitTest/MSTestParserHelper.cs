/*
 * Reads an MSTest .trx XML report into unit test records and summary metrics for a build step.
 * ParseReport checks that the file exists and deserializes it into a TestRun, using the namespace
 * taken from the root element's xmlns attribute. It then links each top-level result to its test
 * definition and test list by id. CreateTests walks the results and recurses into inner results so
 * that only leaf results become unit tests, while one MSTestCounts instance passed through the
 * recursion collects case, outcome and fixture tallies. The linking step must run before
 * CreateTests, which reads each result's Test.TestMethod.
 */
using Continua.Modules.Builds.Actions.UnitTest.ParserHelpers;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Metrics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using File = Alphaleonis.Win32.Filesystem.File;


namespace Continua.Modules.Builds.Actions.UnitTest
{
    public class MSTestParserHelper : UnitTestParserHelperBase
    {
        /// <summary>
        /// Throws ParsingException when the report is missing, cannot be loaded, has no xmlns
        /// attribute or cannot be deserialized; otherwise it returns the tests together with totals
        /// that match the logged figures.
        /// </summary>
        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var reportFilename = ReportFile;

            if (!File.Exists(reportFilename))
            {
                throw new ParsingException("Report File Name: " + reportFilename + " does not exist");
            }

            var testResults = GetTestRun(reportFilename);
            // Must come before CreateTests, because CreateTests takes the assembly, namespace and
            // fixture names from the Test definition attached here.
            PopulateTestResultsWithTestDefinitions(testResults);

            var tests = CreateTests(context, testResults, out var testCounts);

            // The Shelved metric total is a constant zero here; the shelvedCount computed below is
            // used only in the log line and in the returned result.
            var metricTotals = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", testCounts.FixtureCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", testCounts.CaseCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", testCounts.TotalTime, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", testCounts.PassedCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", testCounts.FailedCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", testCounts.ErrorCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", testCounts.NotRunCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", testCounts.InconclusiveCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", testCounts.IgnoredCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", testCounts.SkippedCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", testCounts.InvalidCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer)
            };

            var shelvedCount = UnitTestHelper.GetShelvedTestCount(context, tests);

            context.Log.Debug(
                nameof(MSTestParserHelper),
                $"MSTest parser results are: Fixtures: {testCounts.FixtureCount};  Cases: {testCounts.CaseCount};  Total: {testCounts.CaseCount};  Passes: {testCounts.PassedCount};  Failures: {testCounts.FailedCount};  Errors: {testCounts.ErrorCount}; Inconclusive: {testCounts.InconclusiveCount}; NotRun: {testCounts.NotRunCount}; Ignored: {testCounts.IgnoredCount}; Skipped: {testCounts.SkippedCount}; Invalid: {testCounts.InvalidCount}; Shelved: {shelvedCount}; TotalTime: {testCounts.TotalTime}");

            // CaseCount is passed twice, filling both the case-count argument and the total
            // argument, just as the log line reports Total as the case count.
            return new UnitTestParseResult(
                testCounts.FixtureCount,
                testCounts.CaseCount,
                testCounts.CaseCount,
                testCounts.PassedCount,
                testCounts.FailedCount,
                testCounts.ErrorCount,
                testCounts.InconclusiveCount,
                testCounts.NotRunCount,
                testCounts.IgnoredCount,
                testCounts.SkippedCount,
                testCounts.InvalidCount,
                shelvedCount,
                tests,
                testCounts.TotalTime,
                metricTotals);
        }

        /// <summary>
        /// Builds lookups keyed by id, so a report with duplicate definition or test list ids makes
        /// ToDictionary throw ArgumentException. Only top-level results are linked; inner results
        /// get their names from their outer result instead.
        /// </summary>
        private void PopulateTestResultsWithTestDefinitions(TestRun testRun)
        {
            var testDefinitionsToUnitTests = testRun.TestDefinitions.UnitTest.ToDictionary(ut => ut.Id, ut => ut);
            var testListsToTestDefinitions = testRun.TestLists.TestListsList.ToDictionary(ut => ut.Id, ut => ut);

            foreach (var unitTestResult in testRun.Results.UnitTestResults)
            {
                // Results with an empty or unknown id keep whatever Test or TestList they already
                // had, which is usually none after deserialization.
                if (unitTestResult.TestId != Guid.Empty && testDefinitionsToUnitTests.ContainsKey(unitTestResult.TestId))
                {
                    unitTestResult.Test = testDefinitionsToUnitTests[unitTestResult.TestId];
                }

                if (unitTestResult.TestListId != Guid.Empty && testListsToTestDefinitions.ContainsKey(unitTestResult.TestListId))
                {
                    unitTestResult.TestList = testListsToTestDefinitions[unitTestResult.TestListId];
                }
            }
        }

        /// <summary>
        /// Each leaf inner result is recorded under the assembly, namespace and fixture of its
        /// top-level result. Intermediate results that have children of their own produce no test
        /// and are not counted. For example, a data-driven test with three inner rows adds three
        /// cases and three outcomes.
        /// </summary>
        private void CreateInnerTests(IBuildSteppingContext context, List<IUnitTestInfo> tests, List<UnitTestResult> testResults, string assemblyName, string namespaceName, string fixtureName, MSTestCounts testCounts)
        {
            foreach (var innerTest in testResults)
            {
                var testCase = GetTestCaseDetails(innerTest);

                var innerTests = innerTest.InnerResults?.UnitTestResults;

                if (innerTests != null && innerTests.Count > 0)
                {
                    // Recursive case
                    CreateInnerTests(context, tests, innerTests, assemblyName, namespaceName, fixtureName, testCounts);
                }
                else
                {
                    // Base case
                    var test = context.CreateUnitTest(assemblyName, namespaceName, fixtureName, testCase.TestName, testCase.Success, testCase.Result, testCase.Executed, testCase.Time, testCase.Message,
                        testCase.StackTrace, testCase.NotRunDescription);

                    // Inner results add to CaseCount and the outcome tallies but not to
                    // TotalDuration, which counts only the top-level durations.
                    testCounts.CaseCount++;
                    testCounts.AddOutcome(innerTest.Outcome);

                    tests.Add(test);
                }
            }
        }

        /// <summary>
        /// Turns one result into the values that CreateUnitTest needs. Outcome mapping is delegated
        /// to TrxTestResultMapping, and a null TestName throws at the Replace call.
        /// </summary>
        private static MSTestCaseDetails GetTestCaseDetails(UnitTestResult unitTestResult)
        {
            var testCase = new MSTestCaseDetails();

            var testName = unitTestResult.TestName;
            // For example, "Add_Two_Numbers" becomes "Add Two Numbers".
            testName = testName.Replace('_', ' ');

            testCase.TestName = testName;

            testCase.Result = TrxTestResultMapping.MapResult(unitTestResult.Outcome, out var notRunDescription);
            testCase.NotRunDescription = notRunDescription;

            testCase.Success = TrxTestResultMapping.IsTestSuccessful(unitTestResult.Outcome);
            testCase.Executed = TrxTestResultMapping.HasTestExecuted(unitTestResult.Outcome);

            // Converts the duration to decimal seconds; for example, 1 minute 2.5 seconds becomes
            // 62.5.
            testCase.Time = Convert.ToDecimal(unitTestResult.Duration.TotalSeconds);

            // When there is no error info, Message and StackTrace stay at the empty strings set by
            // the MSTestCaseDetails constructor.
            if (unitTestResult.Output != null && unitTestResult.Output.ErrorInfo != null)
            {
                var testErrorInfo = unitTestResult.Output.ErrorInfo;

                testCase.Message = testErrorInfo.Message != null ? testErrorInfo.Message.MessageOutput : string.Empty;
                testCase.StackTrace = testErrorInfo.StackTrace != null ? testErrorInfo.StackTrace.StackTraceOutput : string.Empty;
            }

            return testCase;
        }

        /// <summary>
        /// Creates one unit test per top-level result that has no inner results, and defers to
        /// CreateInnerTests for results that do. A result that was not linked to a definition has a
        /// null Test and throws at the first name lookup.
        /// </summary>
        private List<IUnitTestInfo> CreateTests(IBuildSteppingContext context, TestRun testResults, out MSTestCounts testCounts)
        {
            testCounts = new MSTestCounts();
            var tests = new List<IUnitTestInfo>();
            // Fixtures are counted by name only, so two fixtures with the same name in different
            // namespaces or assemblies count as one.
            var fixtures = new HashSet<string>();

            var unitTestResults = testResults.Results.UnitTestResults;

            foreach (var unitTestResult in unitTestResults)
            {
                var assemblyName = unitTestResult.Test.TestMethod.AssemblyName;
                var namespaceName = unitTestResult.Test.TestMethod.NamespaceName ;
                var fixtureName = unitTestResult.Test.TestMethod.FixtureName;

                if (!fixtures.Contains(fixtureName))
                {
                    fixtures.Add(fixtureName);
                }

                var testCase = GetTestCaseDetails(unitTestResult);

                // Added for every top-level result, including a parent whose children are counted
                // as cases, so each parent's time is counted once and its children's times are not
                // added separately.
                testCounts.TotalDuration += unitTestResult.Duration;

                // Recurse through the inner tests
                var innerTests = unitTestResult.InnerResults?.UnitTestResults;

                if (innerTests != null && innerTests.Count > 0)
                {
                    CreateInnerTests(context, tests, innerTests, assemblyName, namespaceName, fixtureName, testCounts);
                }
                else
                {
                    var test = context.CreateUnitTest(assemblyName, namespaceName, fixtureName, testCase.TestName, testCase.Success, testCase.Result, testCase.Executed, testCase.Time, testCase.Message,
                        testCase.StackTrace, testCase.NotRunDescription);

                    testCounts.CaseCount++;
                    testCounts.AddOutcome(unitTestResult.Outcome);

                    tests.Add(test);
                }
            }

            testCounts.FixtureCount = fixtures.Count;

            return tests;
        }

        /// <summary>
        /// The file is opened twice: once by GetNamespace to read the root xmlns, and again here
        /// for deserialization.
        /// </summary>
        private TestRun GetTestRun(string reportFilename)
        {
            TestRun testResults = null;

            using (var reportReader = XmlReader.Create(reportFilename))
            {
                var serializer = new XmlSerializer(typeof(TestRun), GetNamespace(reportFilename));

                // CanDeserialize checks that the root element is a TestRun in the namespace that
                // was read, and a mismatch becomes a ParsingException instead of an
                // InvalidOperationException from Deserialize.
                if (!serializer.CanDeserialize(reportReader))
                {
                    throw new ParsingException($"The report file '{reportFilename}' cannot be deserialised.");
                }

                testResults = (TestRun)serializer.Deserialize(reportReader);
            }

            return testResults;
        }

        /// <summary>
        /// Returns the value of the root element's default xmlns attribute. Any load or lookup
        /// failure, including a root element without xmlns, is wrapped in a ParsingException that
        /// carries the inner message.
        /// </summary>
        private string GetNamespace(string reportFilename)
        {
            try
            {
                var reportDoc = new XmlDocument();
                reportDoc.Load(reportFilename);

                if (reportDoc == null)
                {
                    throw new Exception($"The XML document loaded from report file '{reportFilename}' is null.");
                }

                var xmlns = reportDoc.DocumentElement.Attributes["xmlns"];
                if (xmlns == null)
                {
                    throw new Exception($"Could not get xmlns attribute out of the document element from the report file '{reportFilename}'.");
                }

                return xmlns.Value;
            }
            catch (Exception e)
            {
                throw new ParsingException($"Could not load document and get namespace from report file '{reportFilename}. Error: {e.Message}");
            }

        }

        /// <summary>
        /// Always throws, so this parser can only produce results from a trx report file and not
        /// from console output.
        /// </summary>
        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            throw new ParsingException("MSTest did not produce a trx report file.");
        }

        /// <summary>
        /// Holds the per-result values that GetTestCaseDetails fills in for a single CreateUnitTest
        /// call. Message and StackTrace start out empty so that results without error info do not
        /// pass null.
        /// </summary>
        class MSTestCaseDetails
        {
            public MSTestCaseDetails()
            {
                Message = string.Empty;
                StackTrace = string.Empty;
            }
            public string TestName { get; set; }
            public bool Success { get; set; }
            public BuildStepUnitTestResult Result { get; set; }
            public bool Executed { get; set; }
            public decimal Time { get; set; }
            public string Message { get; set; }
            public string StackTrace { get; set; }
            public string NotRunDescription { get; set; }

        }

        /// <summary>
        /// Collects the tallies for one CreateTests run. It is created there and shared by
        /// reference with every recursive CreateInnerTests call.
        /// </summary>
        private class MSTestCounts
        {
            public int CaseCount { get; set; }
            public int FixtureCount { get; set; }

            /// <summary>
            /// Derived from TotalDuration; for example, 2 minutes 3.5 seconds gives 123.5.
            /// </summary>
            public decimal TotalTime => Convert.ToDecimal(TotalDuration.TotalSeconds);

            public int PassedCount { get; set; }
            public int FailedCount { get; set; }
            public int ErrorCount { get; set; }
            public int NotRunCount { get; set; }
            public int InconclusiveCount { get; set; }

            public int IgnoredCount { get; set; }
            public int SkippedCount { get; set; }
            public int InvalidCount { get; set; }
            public TimeSpan TotalDuration { get; set; } = TimeSpan.Zero;

            /// <summary>
            /// Each call adds to one bucket, except Pending, NotExecuted and None, which add to
            /// both SkippedCount and NotRunCount. For example, the outcomes Passed and NotExecuted
            /// give Passed 1, Skipped 1 and NotRun 1 across 2 cases. IgnoredCount is never
            /// increased here.
            /// </summary>
            public void AddOutcome(TrxResultOutcome outcome)
            {
                switch (outcome)
                {
                    case TrxResultOutcome.NotRunnable:
                        NotRunCount++;
                        break;

                    case TrxResultOutcome.Pending:
                    case TrxResultOutcome.NotExecuted:
                    case TrxResultOutcome.None:
                        SkippedCount++;
                        NotRunCount++;
                        break;

                    case TrxResultOutcome.Timeout:
                    case TrxResultOutcome.Aborted:
                    case TrxResultOutcome.Inconclusive:
                    case TrxResultOutcome.PassedButRunAborted:
                    case TrxResultOutcome.Disconnected:
                    case TrxResultOutcome.Warning:
                    case TrxResultOutcome.Completed:
                    case TrxResultOutcome.InProgress:
                    case TrxResultOutcome.Executed:
                        InconclusiveCount++;
                        break;

                    case TrxResultOutcome.Passed:
                        PassedCount++;
                        break;

                    case TrxResultOutcome.Error:
                        ErrorCount++;
                        break;

                    case TrxResultOutcome.Failed:
                        FailedCount++;
                        break;


                    // Outcome values that are not listed above, for example an undefined enum
                    // value, are counted as Invalid.
                    default:
                        InvalidCount++;
                        break;
                }
            }
        }

    }
}
