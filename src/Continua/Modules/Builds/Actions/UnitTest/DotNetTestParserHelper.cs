/*
 * Reads a dotnet test XML results report and turns each test case into a unit test record, with
 * per-outcome counts and metric totals. ParseOutput always throws, so results come only through
 * ParseReport. ParseReport opens the base class's ReportFile read-only, loads it as XML with
 * external resolution turned off, and passes the document to ParseReportXmlDocument. That method
 * walks testResults, then testSuite, then testCase. For each case it splits the name into
 * namespace, fixture and test, builds a message, maps the outcome to a result and counter, and
 * sums durations into the returned UnitTestParseResult.
 */
namespace Continua.Modules.Builds.Actions.UnitTest
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using File = Alphaleonis.Win32.Filesystem.File;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Constants;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Metrics;

    public class DotNetTestParserHelper : UnitTestParserHelperBase
    {
        #region Overrides

        ///<inheritdoc/>
        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            // Results are only read from the logger's report files.
            throw new ParsingException("dotnet test did not produce a test results file.");
        }

        ///<inheritdoc/>
        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var file = ReportFile;
            // ReportFile comes from the base class; a missing file fails here with a
            // ParsingException before any open is tried.
            if (!File.Exists(file))
                throw new ParsingException("Report File Name: " + file + " does not exist");

            XDocument doc = null;
            // FileShare.ReadWrite lets the report be read even while another process still has it
            // open for writing.
            using (var f = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var reader = new XmlTextReader(f);
                // With a null XmlResolver the reader will not fetch external DTDs or entities
                // referenced from the report.
                reader.XmlResolver = null;
                try
                {
                    doc = XDocument.Load(reader);
                }
                catch (Exception ex)
                {
                    // Any load failure is rethrown as a ParsingException carrying the file name
                    // and the parser's message; the finally block closes the reader on both paths.
                    throw new ParsingException("The report file '" + file + @"' is invalid XML. Details: " + ex.Message);
                }
                finally
                {
                    reader.Close();
                }
            }
            return ParseReportXmlDocument(context, file, doc);
        }

        private static UnitTestParseResult ParseReportXmlDocument(IBuildSteppingContext context, string reportFilename, XDocument doc)
        {
            int caseCount = 0;
            int passedCount = 0;
            int failed = 0;
            int error = 0;
            int skipped = 0;
            int notRun = 0;
            int ignored = 0;
            decimal totalTime = 0;

            var testRoot = doc.Element("testResults");
            // A document without a testResults root fails with a plain Exception rather than a
            // ParsingException.
            if (testRoot == null)
                throw new Exception("report " + reportFilename + " does not contain a testResults element");

            var tests = new List<IUnitTestInfo>();
            // Only testSuite elements directly under the root are read, and only testCase elements
            // directly under each suite are counted.
            var testSuites = testRoot.Elements("testSuite");
            var fixtureNames = new HashSet<string>();
            foreach (var testSuite in testSuites)
            {
                string suiteName = (string)testSuite.Attribute("name");

                foreach (var testCase in testSuite.Elements("testCase"))
                {
                    caseCount++;
                    var fullName = (string)testCase.Attribute("name");
                    // The name is split twice on the last period. For "A.B.C.Test1" this gives
                    // name "Test1", then "A.B.C" splits into namespace "A.B" and fixture "C". A
                    // bare "Test1" leaves both fixture and namespace empty, and "C.Test1" gives
                    // fixture "C" with an empty namespace.
                    var lastPeriod = fullName.LastIndexOf('.');
                    var name = lastPeriod < 0 ? fullName : fullName.Substring(lastPeriod + 1);
                    var fullFixtureName = lastPeriod < 0 ? string.Empty : fullName.Substring(0, lastPeriod);
                    lastPeriod = fullFixtureName.LastIndexOf('.');
                    var nameSpace = lastPeriod < 0 ? string.Empty : fullFixtureName.Substring(0, lastPeriod);
                    fullFixtureName = lastPeriod < 0 ? fullFixtureName : fullFixtureName.Substring(lastPeriod + 1);
                    // Fixtures are deduplicated by the bare fixture name, so the same class name
                    // in two namespaces counts as one fixture.
                    if (!fixtureNames.Contains(fullFixtureName))
                        fixtureNames.Add(fullFixtureName);

                    var messageText = new StringBuilder();
                    bool exception = false;
                    var outcome = (string)testCase.Attribute("outcome");
                    // Whitespace-only messages are skipped. The attribute checks run in order
                    // additionalInfo, error, then debugTrace, and only the error kind marks the
                    // case as an exception.
                    foreach (var messageElement in testCase.Elements("message"))
                    {
                        if (messageElement != null && !string.IsNullOrWhiteSpace(messageElement.Value))
                        {
                            if (messageElement.HasAttribute("additionalInfo"))
                            {
                                messageText.AppendLine("Additional Info: " + messageElement.Value);
                            }
                            else if (messageElement.HasAttribute("error"))
                            {
                                messageText.AppendLine("Error: " + messageElement.Value);
                                exception = true;
                            }
                            else if (messageElement.HasAttribute("debugTrace"))
                            {
                                messageText.AppendLine("Debug: " + messageElement.Value);
                            }
                            else
                                messageText.AppendLine(messageElement.Value);
                        }
                    }

                    var errorMessageElement = testCase.Element("errorMessage");
                    if (errorMessageElement != null && !string.IsNullOrWhiteSpace(errorMessageElement.Value))
                    {
                        // An errorMessage containing ".Exception :" is appended unprefixed and
                        // marks an exception. Otherwise it gets a "Failure: " prefix when the
                        // outcome is failed, or "Reason: " for any other outcome.
                        if (errorMessageElement.Value.Contains(".Exception :"))
                        {
                            messageText.AppendLine(errorMessageElement.Value);
                            exception = true;
                        }
                        else if (outcome == "failed")
                        {
                            messageText.AppendLine("Failure: " + errorMessageElement.Value);
                        }
                        else
                            messageText.AppendLine("Reason: " + errorMessageElement.Value);
                    }

                    var stackTraceElement = testCase.Element("errorStackTrace");
                    var stackTrace = stackTraceElement == null ? string.Empty : stackTraceElement.Value;

                    // These defaults stand for any outcome the switch does not list, including a
                    // missing attribute. Such a case stays NotRunWithDescription and raises no
                    // counter, yet still counts in caseCount.
                    var passed = false;
                    var success = false;
                    var result = BuildStepUnitTestResult.NotRunWithDescription;
                    var status = string.Empty;

                    switch (outcome)
                    {
                        case "none":
                            result = BuildStepUnitTestResult.Inconclusive;
                            notRun++;
                            break;

                        case "passed":
                            passed = true;
                            success = true;
                            result = BuildStepUnitTestResult.Success;
                            passedCount++;
                            break;

                        case "failed":
                            // An exception flag from either an error message or an errorMessage
                            // makes a failed case an Error instead of a Failure.
                            if (exception)
                            {
                                result = BuildStepUnitTestResult.Error;
                                error++;
                            }
                            else
                            {
                                result = BuildStepUnitTestResult.Failure;
                                failed++;
                            }
                            success = true;
                            break;

                        case "skipped":
                            result = BuildStepUnitTestResult.Inconclusive;
                            status = "Skipped";
                            skipped++;
                            break;

                        case "notfound":
                            result = BuildStepUnitTestResult.Inconclusive;
                            status = "Ignored";
                            ignored++;
                            break;
                    }

                    decimal time;
                    // A missing or unparsable duration counts as 0, so it adds nothing to
                    // totalTime.
                    if (!Decimal.TryParse((string)testCase.Attribute("duration"), out time))
                        time = 0;
                    totalTime += time;

                    tests.Add(context.CreateUnitTest(suiteName, nameSpace, fullFixtureName, name, passed, result, success, time, messageText.ToString(), stackTrace, status));
                }
            }
            var fixtureCount = fixtureNames.Count;
            // NotRun groups the none, notfound and skipped outcomes; for example, 2 none, 1
            // notfound and 3 skipped give 6.
            var notRunCount = notRun + ignored + skipped;

            // The Inconclusive, Invalid and Shelved metric totals are fixed at zero here.
            var metricTotals = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", fixtureCount),
                context.CreateMetricTotal("UnitTests", "CaseCount", caseCount),
                context.CreateMetricTotal("UnitTests", "TotalTime", totalTime, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", passedCount),
                context.CreateMetricTotal("UnitTests", "Failed", failed),
                context.CreateMetricTotal("UnitTests", "Error", error),
                context.CreateMetricTotal("UnitTests", "NotRun", notRunCount),
                context.CreateMetricTotal("UnitTests", "Inconclusive", 0),
                context.CreateMetricTotal("UnitTests", "Ignored", ignored),
                context.CreateMetricTotal("UnitTests", "Skipped", skipped),
                context.CreateMetricTotal("UnitTests", "Invalid", 0),
                context.CreateMetricTotal("UnitTests", "Shelved", 0)
            };
            // The shelved count is computed from the finished list of test records by
            // UnitTestHelper. caseCount fills two consecutive arguments of the result constructor.
            var shelvedCount = UnitTestHelper.GetShelvedTestCount(context, tests, null);
            return new UnitTestParseResult(fixtureCount, caseCount, caseCount, passedCount, failed, error, 0, notRunCount, ignored, skipped, 0, shelvedCount, tests, totalTime, metricTotals);
        }
        #endregion
    }
}
