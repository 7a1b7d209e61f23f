/*
 * Turns an NUnit XML report file into unit test records, totals and metrics for a build step.
 * ParseReport checks that the file exists, then ReadAndValidateReportFile detects the format from
 * the root element (test-results for NUnit 2, test-run for NUnit 3), may validate NUnit 2 files
 * against an embedded schema, and loads the document. ReportUnitTestStatistics walks each assembly
 * suite, and ProcessTestSuite recurses through the nested suites, carrying namespace and fixture
 * names down so GenerateTests can build one record per test-case with CreateUnitTest26 or
 * CreateUnitTest30. NUnit 2 counts come from the root element's attributes, but NUnit 3 counts are
 * tallied from the built records, so the records must exist before ExtractReportStatistics runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Shared.Metrics;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Continua.Stepping.Common;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    /// <summary>
    /// Parser for NUnit 2 and NUnit 3 XML reports; ParseOutput is not supported, so results come
    /// only through ParseReport using the ReportFile path from the base class.
    /// </summary>
    public class NUnitParserHelper : UnitTestParserHelperBase
    {
        #region Constants
        /// <summary>
        /// Suite types, in lower case, that name a fixture. They are compared against the lowered
        /// type attribute, so "TestFixture" and "testfixture" both match.
        /// </summary>
        private readonly static string[] TestSuiteFixtureTypes = { "testfixture", "genericfixture", "fixture", "testsuite", "assembly" };
        /// <summary>
        /// Extra suite types that count only toward the fixture count in ReportUnitTestStatistics;
        /// ProcessTestSuite does not take fixture names from them.
        /// </summary>
        private readonly static string[] AdditionalTestSuiteTypes = { "parameterizedtest", "genericmethod", "parameterizedmethod" };
        #endregion

        #region Constructors
        public NUnitParserHelper()
        {
            // The NUnit 2 total correction is on unless a caller turns it off after construction.
            ApplyTotalCountFix = true;
        }
        #endregion

        #region Properties

        /// <summary>
        /// When true, ExtractReportStatistics adds the not-run count to the NUnit 2 "total"
        /// attribute before deriving the pass count. It has no effect on NUnit 3 reports.
        /// </summary>
        public bool ApplyTotalCountFix { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Recursively derives namespace and fixture names for one suite, then passes them to each
        /// child suite and to each test-case. Example: an untyped parent, a Namespace suite "Foo",
        /// then a child Namespace "Bar" gives namespace "Foo.Bar"; a TestFixture child named
        /// "Foo.Bar.Baz" then gets fixture "Baz" after the namespace prefix is stripped. Test
        /// records are appended to unitTests in document order.
        /// </summary>
        protected void ProcessTestSuite(IBuildSteppingContext context, NUnitTestName parentNUnitName, List<IUnitTestInfo> unitTests, XElement testSuite, NUnitMajorVersion unitTestMajorVersion)
        {
            XElement testSuiteParent = testSuite;
            // NUnit 2 nests child suites and cases under a "results" element; a suite that has no
            // such element adds nothing.
            if (unitTestMajorVersion == NUnitMajorVersion.NUnit2)
            {
                testSuiteParent = testSuite.Element("results");
                if (testSuiteParent == null) return;
            }
            var namespaceName = parentNUnitName.NamespaceName;
            // A null type means no fixture or namespace name is taken from this suite, so both are
            // inherited from the parent.
            var testSuiteType = testSuite.ReadAttribute("type", null);
            var name = testSuite.ReadAttribute("name", string.Empty);
            string fixtureName = null;
            if (testSuiteType != null)
            {
                var testSuiteTypeLower = testSuiteType.ToLower();
                if (TestSuiteFixtureTypes.Contains(testSuiteTypeLower))
                {
                    fixtureName = name;
                }

                // A "testsuite" type appears in both lists, so it sets the fixture name and also
                // extends the namespace.
                if (testSuiteTypeLower == "namespace"
                    || testSuiteTypeLower == "testsuite")
                {
                    namespaceName = (string.IsNullOrEmpty(namespaceName)
                                         ? name
                                         : namespaceName + "." + name);
                }
            }
            // No fixture name of its own: keep the parent's. A new fixture under a parent fixture
            // with no namespace uses the parent fixture's name as the namespace instead.
            if (string.IsNullOrEmpty(fixtureName))
            {
                fixtureName = parentNUnitName.FixtureName;
            }
            else if (string.IsNullOrEmpty(namespaceName) && !string.IsNullOrEmpty(parentNUnitName.FixtureName))
            {
                namespaceName = parentNUnitName.FixtureName;
            }

            // A suite that leaves the namespace empty falls back to its own name as the namespace.
            if (string.IsNullOrEmpty(namespaceName))
            {
                namespaceName = name;
            }
            else if (fixtureName.StartsWith(namespaceName + "."))
            {
                // Removes the "namespace." prefix plus the dot, e.g. "Foo.Bar.Baz" with namespace
                // "Foo.Bar" becomes "Baz".
                fixtureName = fixtureName.Substring(namespaceName.Length + 1);
            }


            // Child suites are handled before this suite's own test-cases, so nested records come
            // first in the list.
            var childTestSuites = testSuiteParent.Elements("test-suite");
            foreach (var childTestSuite in childTestSuites)
            {
                ProcessTestSuite(context, new NUnitTestName(parentNUnitName.AssemblyName, namespaceName, fixtureName), unitTests, childTestSuite, unitTestMajorVersion);
            }

            var testCases = testSuiteParent.Elements("test-case");
            foreach (var testCase in testCases)
            {
                GenerateTests(context, new NUnitTestName(parentNUnitName.AssemblyName, namespaceName, fixtureName), testCase, unitTests, unitTestMajorVersion);
            }
        }

        /// <summary>
        /// Builds one record for a test-case with the builder for the report's version and appends
        /// it when a record comes back. If no fixture name was found higher up, the test-case's own
        /// name is used as the fixture.
        /// </summary>
        private static void GenerateTests(IBuildSteppingContext context, NUnitTestName nUnitTestName, XElement testCase, List<IUnitTestInfo> unitTests, NUnitMajorVersion unitTestMajorVersion)
        {
            nUnitTestName.FixtureName = nUnitTestName.FixtureName ?? testCase.Attribute("name").Value;
            IUnitTestInfo unitTest = null;
            switch (unitTestMajorVersion)
            {
                case NUnitMajorVersion.NUnit2:
                    {
                        unitTest = CreateUnitTest26(context, new NUnitTestName(nUnitTestName.AssemblyName, nUnitTestName.NamespaceName, nUnitTestName.FixtureName), testCase);
                        break;
                    }
                case NUnitMajorVersion.NUnit3:
                    {
                        unitTest = CreateUnitTest30(context, new NUnitTestName(nUnitTestName.AssemblyName, nUnitTestName.NamespaceName, nUnitTestName.FixtureName), testCase);
                        break;
                    }
                default:
                    {
                        // Unknown versions throw here, so an unrecognised report fails as soon as
                        // it reaches a test-case.
                        throw new ArgumentOutOfRangeException(nameof(unitTestMajorVersion), unitTestMajorVersion, null);
                    }
            }
            if (unitTest != null)
            {
                unitTests.Add(unitTest);
            }
        }

        /// <summary>
        /// Builds a record from an NUnit 2 test-case. The name loses its "namespace.fixture."
        /// prefix and underscores become spaces, e.g. "Foo.Baz.Should_work" under namespace "Foo"
        /// and fixture "Baz" becomes "Should work". The outcome depends on executed, success and
        /// result, as traced below.
        /// </summary>
        private static IUnitTestInfo CreateUnitTest26(IBuildSteppingContext context, NUnitTestName nUnitTestName, XElement testCase)
        {
            string testName = testCase.ReadAttribute("name", string.Empty);
            string baseName = nUnitTestName.NamespaceName + "." + nUnitTestName.FixtureName + ".";
            if (testName.StartsWith(baseName))
            {
                testName = testName.Substring(baseName.Length, testName.Length - baseName.Length);
            }
            testName = testName.Replace('_', ' ');

            string description = string.Empty;
            decimal time = 0;
            bool success = false;
            string stackTrace = string.Empty;
            // The result text is passed through unchanged to the record, except for tests not
            // executed, where it becomes "Ignored".
            string result = testCase.ReadAttribute("result", string.Empty);
            
            var buildStepUnitTestResult = BuildStepUnitTestResult.NotRunWithDescription;
            // A test-case with no executed attribute is treated as executed.
            var executed = testCase.ReadAttribute("executed", true);
            if (executed)
            {
                // Time is read with the invariant culture so a value such as "0.125" parses the
                // same on any machine locale.
                time = testCase.ReadAttribute("time", time, CultureInfo.InvariantCulture);
                success = testCase.ReadAttribute("success", false);
                if (!success)
                {
                    // First pass maps the three known failing result texts; any other text leaves
                    // the default in place for now.
                    switch (result)
                    {
                        case "Failure":
                            buildStepUnitTestResult = BuildStepUnitTestResult.Failure;
                            break;
                        case "Error":
                            buildStepUnitTestResult = BuildStepUnitTestResult.Error;
                            break;
                        case "Inconclusive":
                            buildStepUnitTestResult = BuildStepUnitTestResult.Inconclusive;
                            break;
                    }

                    // Second pass fills the description and stack trace. A failure element with an
                    // empty result still counts as a Failure.
                    switch (result)
                    {
                        case "Failure":
                        case "Error":
                        case "":
                            {
                                XElement failure = testCase.Element("failure");
                                if (failure != null)
                                {
                                    if (result == string.Empty)
                                    {
                                        buildStepUnitTestResult = BuildStepUnitTestResult.Failure;
                                    }

                                    var message = failure.Element("message");
                                    if (message != null)
                                    {
                                        description = message.Value;
                                    }
                                    var stackTraceElement = failure.Element("stack-trace");
                                    if (stackTraceElement != null)
                                    {
                                        stackTrace = stackTraceElement.Value;
                                    }
                                }
                                break;
                            }
                        case "Inconclusive":
                            {
                                var reason = testCase.Element("reason");
                                if (reason != null)
                                {
                                    var message = reason.Element("message");
                                    if (message != null)
                                    {
                                        description = message.Value;
                                    }
                                }

                                break;
                            }
                    }

                    // Any unsuccessful executed test not mapped above, such as an unknown result
                    // text, is reported as a Failure.
                    if (buildStepUnitTestResult == BuildStepUnitTestResult.NotRunWithDescription)
                    {
                        buildStepUnitTestResult = BuildStepUnitTestResult.Failure;
                    }
                }
                else
                {
                    buildStepUnitTestResult = BuildStepUnitTestResult.Success;
                }
            }
            else
            {
                // Here the result is still the NotRunWithDescription default, so every test not
                // executed is reported as Ignored, with the element's text as its description.
                if (buildStepUnitTestResult == BuildStepUnitTestResult.NotRunWithDescription)
                {
                    result = "Ignored";
                }
                description = testCase.Value;
            }

            return context.CreateUnitTest(nUnitTestName.AssemblyName, nUnitTestName.NamespaceName,
                nUnitTestName.FixtureName, testName, success, buildStepUnitTestResult,
                executed, time, description, stackTrace, result);
        }

        

        /// <summary>
        /// Builds a record from an NUnit 3 test-case, with the same name cleanup as
        /// CreateUnitTest26. A missing result is read as "Inconclusive". Passed sets success;
        /// Failed gives Failure, or Error when the label is error or invalid; unknown result texts
        /// keep the Inconclusive default.
        /// </summary>
        private static IUnitTestInfo CreateUnitTest30(IBuildSteppingContext context, NUnitTestName nUnitTestName, XElement testCase)
        {
            string testName = testCase.ReadAttribute("name", string.Empty);
            string baseName = nUnitTestName.NamespaceName + "." + nUnitTestName.FixtureName + ".";
            if (testName.StartsWith(baseName))
            {
                testName = testName.Substring(baseName.Length, testName.Length - baseName.Length);
            }
            testName = testName.Replace('_', ' ');

            string description = string.Empty;
            decimal time = 0;
            bool success = false;
            string stackTrace = string.Empty;
            string result = testCase.ReadAttribute("result", "Inconclusive");
            BuildStepUnitTestResult buildStepUnitTestResult = BuildStepUnitTestResult.Inconclusive;

            // NUnit 3 stores the elapsed time in "duration" rather than "time"; it stays 0 when
            // absent.
            time = testCase.ReadAttribute("duration", time, CultureInfo.InvariantCulture);

            switch (result.ToLower())
            {
                case "passed":
                    buildStepUnitTestResult = BuildStepUnitTestResult.Success;
                    success = true;
                    break;
                case "failed":
                    {
                        buildStepUnitTestResult = BuildStepUnitTestResult.Failure;

                        // The label is compared in lower case, so "Error" and "Invalid" both turn
                        // a failure into an Error.
                        if (testCase.HasAttribute("label")
                            && testCase.ReadAttribute("label", string.Empty).ToLower().In("error", "invalid"))
                        {
                            buildStepUnitTestResult = BuildStepUnitTestResult.Error;
                        }

                        XElement failure = testCase.Element("failure");
                        if (failure != null)
                        {
                            var message = failure.Element("message");
                            if (message != null)
                            {
                                description = message.Value;
                            }

                            var stackTraceElement = failure.Element("stack-trace");
                            if (stackTraceElement != null)
                            {
                                stackTrace = stackTraceElement.Value;
                            }
                        }
                    }
                    break;
                case "inconclusive":
                    {
                        buildStepUnitTestResult = BuildStepUnitTestResult.Inconclusive;
                    }
                    break;
                // Skipped tests count as successful and not executed. They are reported as not
                // run, under their result text, so they never fail the build.
                case "skipped":
                    {
                        buildStepUnitTestResult = BuildStepUnitTestResult.NotRunWithDescription;

                        success = true;

                        if (testCase.HasAttribute("label"))
                        {
                            // The label becomes the result only for "ignored", keeping the label's
                            // own case; any other label, such as "Explicit", becomes the
                            // description instead.
                            var label = testCase.ReadAttribute("label", result);

                            // Wierd case, when set to Ignored, the parser must trap the call
                            // and show the correct result.  In all cases, the parser will extract
                            // the correct records, but set the result to either Skipped or Ignored.
                            if (label.Equals("ignored", StringComparison.OrdinalIgnoreCase))
                            {
                                result = label;
                            }
                            else
                            {
                                description = label;
                            }
                        }

                        // Check reason node for any message to be used for skipped attribute.
                        var reason = testCase.Element("reason");
                        if (reason != null)
                        {
                            var message = reason.Element("message");
                            if (message != null)
                            {
                                // The reason message is joined to any label text, e.g. label
                                // "Explicit" and message "slow" give "Explicit: slow"; without a
                                // label the message stands alone.
                                description = string.IsNullOrWhiteSpace(description) ? message.Value : (description + ": " + message.Value);
                            }
                        }
                    }
                    break;
            }



            // Only passed, failed and inconclusive results count as executed, so skipped, ignored
            // and unknown results are reported as not run.
            var executed = result.ToLower().In("passed", "failed", "inconclusive");
            return context.CreateUnitTest(nUnitTestName.AssemblyName, nUnitTestName.NamespaceName,
                nUnitTestName.FixtureName, testName, success, buildStepUnitTestResult,
                executed, time, description, stackTrace, result);
        }

        /// <summary>
        /// Reads the report into an XDocument, counting schema and validation errors. A null
        /// Document in the returned result means parsing should stop, and ErrorCount is what gets
        /// reported. Exceptions from opening or loading the file are logged at debug level and
        /// rethrown.
        /// </summary>
        private ReportValidationResult ReadAndValidateReportFile(IBuildSteppingContext context, string reportFilename)
        {
            context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Started validating report XML File with filename:{0}", reportFilename);

            // The version is detected with a separate read of the file before the full load,
            // because it picks the schema to use.
            var nunitVersion = DetectXMLResultsVersion(reportFilename);
            string nUnitXMLSchemaFile = string.Empty;

            if (ValidateTestResultsAgainstSchema)
            {
                // Only NUnit 2 has an embedded schema; NUnit 3 files are loaded without schema
                // validation.
                switch (nunitVersion)
                {
                    case NUnitMajorVersion.NUnit3:
                        break;
                    case NUnitMajorVersion.NUnit2:
                        nUnitXMLSchemaFile = "Continua.Modules.Builds.Actions.UnitTest.ParserHelpers.NUnitResults26.xsd";
                        break;
                    default:
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Error reading NUnit XML Schema", true), false);
                            context.Log.Error(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Error reading NUnit Schema:{0}  ERROR:{1}", nUnitXMLSchemaFile, "Unable to detect version of NUnit in XML results file.");
                            // An undetected version with validation on stops here with one error.
                            // With validation off the load goes ahead, and ParseReport then looks
                            // for a test-results root that cannot be there.
                            return new ReportValidationResult(null, nunitVersion, 1);
                        }
                }
             
            }
            
            XmlSchema nUnitXMLSchema = null;
            if (!string.IsNullOrEmpty(nUnitXMLSchemaFile))
            {
                var errorCount = 0;

                // If the resource is missing, no schema is added and the report is loaded without
                // validation.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(nUnitXMLSchemaFile);
                if (stream != null)
                {
                    using (var sr = new StreamReader(stream))
                    {
                        // Schema errors are counted and logged; warnings only go to the debug log.
                        // One or more errors return a null document before the report is read.
                        nUnitXMLSchema = XmlSchema.Read(sr, (sender, args) =>
                        {
                            if (args.Severity == XmlSeverityType.Error)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, "Error reading NUnit XML Schema", true), false);
                                context.Log.Error(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Error reading NUnit Schema:{0}  ERROR:{1}", nUnitXMLSchemaFile, args.Message);
                                errorCount++;
                                return;
                            }
                            context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "recoverable error reading NUnit Schema:{0}  Warning:{1}", nUnitXMLSchemaFile, args.Message);
                        });
                    }
                }

                if (errorCount > 0)
                {
                    return new ReportValidationResult(null, nunitVersion, errorCount);
                }

            }
            var validationErrorsCount = 0;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            if (nUnitXMLSchema != null)
            {
                settings.Schemas.Add(nUnitXMLSchema);
                // Validation is enabled only when a schema was read; otherwise the handler below
                // is not expected to see validation errors.
                settings.ValidationType = ValidationType.Schema;
            }
            settings.ValidationEventHandler += (sender, args) =>
                {
                    if (args.Severity == XmlSeverityType.Error)
                    {
                        // Errors are counted rather than thrown, so every validation error in the
                        // file is reported before the load finishes.
                        string message = string.Format("Error found while processing NUnit Report File: {0} on line: {1} position: {2}",
                            args.Message, args.Exception.LineNumber, args.Exception.LinePosition);
                        context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
                        validationErrorsCount++;
                        return;
                    }
                    context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "recoverable error found while processing NUnit Report File: {0} on line: {1} position: {2}",
args.Message, args.Exception.LineNumber, args.Exception.LinePosition);
                };

            try
            {
                using (var reader = XmlReader.Create(reportFilename, settings))
                {
                    context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Started parsing Report XML File");
                    var doc = XDocument.Load(reader);
                    context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Finished parsing Report XML File");
                    // The whole document is loaded before the count is checked; any error discards
                    // it and returns only the count.
                    if (validationErrorsCount > 0)
                    {
                        return new ReportValidationResult(null, nunitVersion, validationErrorsCount);
                    }
                    return new ReportValidationResult(doc, nunitVersion, validationErrorsCount);
                }
            }
            catch (Exception ex)
            {
                context.Log.Debug(nameof(NUnitParserHelper) + ".ReadAndValidateReportFile", "Error encountered while loading test file:{0} ", ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reads only up to the first element, which is the root: test-results means NUnit 2,
        /// test-run means NUnit 3, and any other root or a file with no elements gives Unknown.
        /// </summary>
        private NUnitMajorVersion DetectXMLResultsVersion(string reportFilename)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;

            using (var reader = XmlReader.Create(reportFilename, settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            case "test-results":
                                return NUnitMajorVersion.NUnit2;
                            case "test-run":
                                return NUnitMajorVersion.NUnit3;
                            default:
                                return NUnitMajorVersion.Unknown;
                        }
                    }
                }
            }

            return NUnitMajorVersion.Unknown;

        }

        /// <summary>
        /// Carries the loaded document, or null when loading failed, together with the detected
        /// version and the error count.
        /// </summary>
        private readonly struct ReportValidationResult
        {
            public readonly XDocument Document;
            public readonly int ErrorCount;
            public readonly NUnitMajorVersion ReportFileVersion;
            public ReportValidationResult(XDocument doc, NUnitMajorVersion reportFileVersion, int errorCount = 0)
            {
                Document = doc;
                ErrorCount = errorCount;
                ReportFileVersion = reportFileVersion;
            }
        }

        /// <summary>
        /// Always throws, so callers must supply a report file and use ParseReport.
        /// </summary>
        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            // NUnit results are only read from its XML report file.
            throw new ParsingException("NUnit did not produce an XML report file.");
        }

        /// <summary>
        /// Parses the report file into records, totals and metrics. A missing file or missing root
        /// element throws a ParsingException; a file that failed validation returns a result
        /// holding only the error count.
        /// </summary>
        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var filename = ReportFile;
            if (!File.Exists(filename))
                throw new ParsingException("Report File Name: " + filename + " does not exist");

            var reportValidationResult = ReadAndValidateReportFile(context, filename);
            var doc = reportValidationResult.Document;

            if (doc == null)
            {
                return new UnitTestParseResult(reportValidationResult.ErrorCount);
            }

            var rootElementName = "test-results";
            if (reportValidationResult.ReportFileVersion == NUnitMajorVersion.NUnit3)
            {
                rootElementName = "test-run";
            }

            XElement testResults = doc.Element(rootElementName);
            if (testResults == null) throw new ParsingException("Report " + filename + " does not contain a " + rootElementName + " element");

            var unitTests = new List<IUnitTestInfo>();

            // Builds the test records and all counts in one pass; the metrics and the returned
            // result both read from these statistics.
            var testStats = ReportUnitTestStatistics(context, testResults, reportValidationResult.ReportFileVersion);

            // Metric totals under the "UnitTests" group. Shelved is always reported as zero here,
            // while the returned result carries the count from UnitTestHelper.
            var metricTotalInfos = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", testStats.TestFixtureCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", testStats.TestTotal, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", testStats.TestTotalTime, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", testStats.TestPassCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", testStats.TestFailCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", testStats.TestErrors, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", testStats.TestNotRunCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", testStats.TestInconclusive, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", testStats.TestIgnored, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", testStats.TestSkipped, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", testStats.TestInvalid, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", decimal.Zero, MetricType.Integer),
            };

            unitTests.AddRange(testStats.UnitTests);
            // The shelved count is taken from the finished record list, so it has to come after
            // the AddRange above.
            var unitTestShelved = UnitTestHelper.GetShelvedTestCount(context, unitTests, null);
            return new UnitTestParseResult(testStats.TestFixtureCount, testStats.TestTotal, testStats.TestTotal, testStats.TestPassCount,
                testStats.TestFailCount, testStats.TestErrors, testStats.TestInconclusive, testStats.TestNotRunCount,
                testStats.TestIgnored, testStats.TestSkipped, testStats.TestInvalid, unitTestShelved, unitTests, testStats.TestTotalTime, metricTotalInfos);
        }

        /// <summary>
        /// Converts a time attribute to seconds. A plain number such as "1.5" is taken as is; a
        /// TimeSpan text such as "00:01:30" becomes 90. Empty, missing or unreadable values give 0.
        /// </summary>
        private decimal ParseTimeValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0M;
            }

            if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                return result;
            }
            else if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time))
            {
                return (decimal)time.TotalSeconds;
            }
            else
            {
                return 0M;
            }
        }

        /// <summary>
        /// Builds the test records from the assembly suites and adds up their times, then counts
        /// fixtures over every suite in the report.
        /// </summary>
        private ReportStatistics ReportUnitTestStatistics(IBuildSteppingContext context, XElement report, NUnitMajorVersion nunitMagorVersion)
        {
            // Gets the assembly suites, and builds records and sums times from them only; the
            // fixture count below scans every suite in the report.
            var assemblies = GetAssemblyTestSuites(report);

            var unitTests = new List<IUnitTestInfo>();

            var testFixtureCount = 0;
            decimal testTotalTime = 0;

            var timeAttrib = "time";
            if (nunitMagorVersion == NUnitMajorVersion.NUnit3)
            {
                timeAttrib = "duration";
            }

            // Throws when every assembly has no child suites and a NotRunnable run state. An empty
            // assembly list also throws, because All is true for an empty sequence.
            if (assemblies.All(ats => !ats.Elements("test-suite").Any() && ats.ReadAttribute("runstate", string.Empty).Equals("NotRunnable", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ParsingException("There were no runnable assemblies");
            }

            foreach (var assembly in assemblies)
            {
                var time = assembly.ReadAttribute(timeAttrib, string.Empty);
                // Total time is the sum of each assembly's time (NUnit 2) or duration (NUnit 3)
                // attribute, not a sum over test-cases.
                testTotalTime += this.ParseTimeValue(time);

                // Only the file name part of the assembly path is kept as the assembly name on
                // each record.
                var name = Path.GetFileName(assembly.ReadAttribute("name", string.Empty));

                var currentAssembly = assembly;
                if (nunitMagorVersion == NUnitMajorVersion.NUnit2)
                {
                    currentAssembly = assembly.Element("results");

                    // An NUnit 2 assembly without a results element adds no records, though its
                    // time is already counted.
                    if (currentAssembly == null) { continue; }
                }

                var testSuites = currentAssembly.Elements("test-suite");

                foreach (var testSuite in testSuites)
                {
                    // Parse all test suite's test fixtures
                    ProcessTestSuite(context, new NUnitTestName(name), unitTests, testSuite, nunitMagorVersion);
                }
            }

            // Counts fixtures across every suite: a suite is counted when its type is in either
            // list (or, in NUnit 2, is untyped) and at least one suite below it also qualifies.
            // Example: Assembly > Namespace > TestFixture > ParameterizedMethod counts Assembly
            // and TestFixture, giving 2.
            var allTestSuites = report.Descendants("test-suite");

            foreach (var testSuite in allTestSuites)
            {
                var testSuiteType = testSuite.ReadAttribute("type", string.Empty);

                // In NUnit 3 an untyped suite lowers to an empty string, which is in neither list,
                // so it is skipped.
                if (!string.IsNullOrEmpty(testSuiteType) || nunitMagorVersion == NUnitMajorVersion.NUnit3)
                {
                    testSuiteType = testSuiteType.ToLower();
                    if (!TestSuiteFixtureTypes.Contains(testSuiteType) && !AdditionalTestSuiteTypes.Contains(testSuiteType))
                    {
                        //Not a valid node to process.
                        continue;
                    }
                }

                var testFixtureSuites = testSuite
                    .Descendants("test-suite")
                    .Where(ts =>
                    {
                        var type = ts.ReadAttribute("type", string.Empty);
                        // In NUnit 2 an untyped nested suite still counts as a fixture suite.
                        if (nunitMagorVersion == NUnitMajorVersion.NUnit2 && string.IsNullOrEmpty(type))
                        {
                            return true;
                        }
                        type = type.ToLower();
                        return TestSuiteFixtureTypes.Contains(type) || AdditionalTestSuiteTypes.Contains(type);
                    });

                if (!testFixtureSuites.Any())
                {
                    continue;
                }
                {
                    // Only count TestSuites that contain test fixture suites

                    testFixtureCount++;
                }
            }

            // The returned statistics come from ExtractReportStatistics, with the fixture count,
            // total time and record list set on top of them.
            var reportStatistics = ExtractReportStatistics(report, unitTests, nunitMagorVersion);
            reportStatistics.TestFixtureCount = testFixtureCount;
            reportStatistics.TestTotalTime = testTotalTime;
            reportStatistics.UnitTests = unitTests;
            return reportStatistics;
        }

        /// <summary>
        /// Returns every suite whose type is exactly "Assembly" (case-sensitive) anywhere in the
        /// document, or failing that the report's direct child suites.
        /// </summary>
        private static IList<XElement> GetAssemblyTestSuites(XElement report)
        {
            var assemblies = report.XPathSelectElements(@"//test-suite[@type=""Assembly""]").ToList();
            // If driven by the TRX task, there will not be any results in this node structure.
            // When this file is provided as raw report, it must be parsed properly to 
            // prevent a failed build due to skipped errors.
            if (assemblies.Count < 1)
            {
                // most likely driven by the TRX task
                assemblies.AddRange(report.Elements("test-suite"));
            }

            return assemblies;
        }

        /// <summary>
        /// Fills the counts for the detected version; any other version throws. NUnit 2 uses the
        /// root's attributes, while NUnit 3 counts the built records, so it needs the full
        /// unitTests list.
        /// </summary>
        private ReportStatistics ExtractReportStatistics(XElement report, List<IUnitTestInfo> unitTests, NUnitMajorVersion nunitMajorVersion)
        {
            var stats = new ReportStatistics();
            switch (nunitMajorVersion)
            {
                case NUnitMajorVersion.NUnit2:
                    {
                        stats.TestFailCount = report.ReadAttribute("failures", 0, CultureInfo.InvariantCulture);
                        stats.TestErrors = report.ReadAttribute("errors", 0, CultureInfo.InvariantCulture);
                        stats.TestTotal = report.ReadAttribute("total", 0, CultureInfo.InvariantCulture);
                        stats.TestInconclusive = report.ReadAttribute("inconclusive", 0, CultureInfo.InvariantCulture);
                        stats.TestIgnored = report.ReadAttribute("ignored", 0, CultureInfo.InvariantCulture);
                        stats.TestSkipped = report.ReadAttribute("skipped", 0, CultureInfo.InvariantCulture);
                        // -1 marks a missing invalid attribute, so it can be told apart from a
                        // real zero.
                        stats.TestInvalid = report.ReadAttribute("invalid", -1, CultureInfo.InvariantCulture);
                        stats.TestNotRunCount = report.ReadAttribute("not-run", 0, CultureInfo.InvariantCulture);

                        // We calculate invalid rather than trusting it as it appears to be buggy
                        if (stats.TestInvalid == -1)
                        {
                            // Example: not-run 3, ignored 1, skipped 1 and no invalid attribute
                            // give invalid 3 - (1 + 1) = 1.
                            stats.TestInvalid = stats.TestNotRunCount - (stats.TestIgnored + stats.TestSkipped);
                        }

                        if (ApplyTotalCountFix)
                        {
                            // HACK: Totals are lies! "total" is actually the number of tests that have run,
                            // so we need to adjust that.
                            stats.TestTotal = stats.TestTotal + stats.TestNotRunCount;
                        }

                        // Pass count is whatever remains. Example: total 10 plus not-run 3 gives
                        // 13; with 2 failures, 1 error and 0 inconclusive, passed is 13 - (1 + 2 +
                        // 0 + 3) = 7.
                        stats.TestPassCount = (stats.TestTotal - (stats.TestErrors + stats.TestFailCount + stats.TestInconclusive + stats.TestNotRunCount));
                        break;
                    }
                case NUnitMajorVersion.NUnit3:
                    {
                        var testSkippedCount = 0;
                        var testFailureCount = 0;
                        var testErrors = 0;
                        var testIngored = 0;
                        var testInvalid = 0;
                        var testNotRunCount = 0;
                        var testPassCount = 0;
                        var testInconclusive = 0;

                        var total = 0;

                        foreach (IUnitTestInfo unitTest in unitTests)
                        {
                            // Each record adds to at most one count by its result text, compared
                            // in lower case, and "ignored" adds to both skipped and ignored. The
                            // not-run count is separate and rests only on Executed, so a record
                            // can count in both.
                            switch (unitTest.Result.ToLower())
                            {
                                case "failure":
                                    testFailureCount++;
                                    break;
                                case "error":
                                    testErrors++;
                                    break;
                                case "skipped":
                                    testSkippedCount++;
                                    break;
                                case "invalid":
                                    testInvalid++;
                                    break;
                                case "success":
                                    testPassCount++;
                                    break;
                                case "inconclusive":
                                    testInconclusive++;
                                    break;
                                case "ignored":
                                    testSkippedCount++;
                                    testIngored++;
                                    break;
                                default:
                                    break;
                            }

                            if (!unitTest.Executed)
                            {
                                testNotRunCount++;
                            }

                            // Every record adds to the total, whatever its result text is.
                            total++;
                        }
                        stats.TestPassCount = testPassCount;
                        stats.TestFailCount = testFailureCount;
                        stats.TestErrors = testErrors;
                        stats.TestTotal = total;
                        stats.TestInconclusive = testInconclusive;
                        stats.TestIgnored = testIngored;
                        stats.TestSkipped = testSkippedCount;
                        stats.TestInvalid = testInvalid;
                        stats.TestNotRunCount = testNotRunCount;
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(nunitMajorVersion), nunitMajorVersion, null);
            }

            return stats;
        }

        #endregion
    }

}
