/*
 * Turns a Mocha report in xUnit XML form into per-test records and summary metrics; the report is
 * taken either from a report file or from the step's console output. ParseReport and ParseOutput
 * only obtain an XDocument, and both hand it to ParseReportXmlDocument. That method reads the
 * single testsuite root's count attributes, then calls ParseTestCases to build the case records
 * and count classes, cases and error cases. The error count is moved out of the suite's failure
 * total before metrics are built. Failure text is split into a message and a stack trace by a
 * regular expression.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using File = Alphaleonis.Win32.Filesystem.File;


namespace Continua.Modules.Builds.Actions.UnitTest
{
    /// <summary>
    /// Parser helper for XUnit
    /// </summary>
    public class MochaXUnitParserHelper : UnitTestParserHelperBase
    {
        /// <summary>
        /// Splits trimmed failure text into three parts. Message is the first line with its
        /// newline. ErrorMessage starts at a word ending in "Error:" and runs up to the first run
        /// of four or more whitespace characters followed by "at". StackTrace is everything from
        /// there to the end. Singleline lets the groups span lines. For "expected
        /// 2\nAssertionError: expected 2\n    at f (t.js:3:7)", ErrorMessage is "AssertionError:
        /// expected 2\n" and StackTrace is "    at f (t.js:3:7)".
        /// </summary>
        private static readonly Regex _failureMessageRegex = new Regex(@"^(?<Message>[^\n]*\n)(?<ErrorMessage>\w*Error:((?<!\s{4,}at)[\s\S])*)(?<StackTrace>\s{4,}at.*)$",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Parses the build steps output and converts it into a result that BuildStepUnitTest expects
        /// </summary>
        /// <param name="context"></param>
        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            // The console output is parsed as XML as a whole, so it must be exactly the report
            // document. A null file name selects the output wording if the testsuite root is
            // missing.
            var resultDoc = XDocument.Parse(ConsoleOutput);
            return ParseReportXmlDocument(context, null, resultDoc);
        }

        /// <summary>
        /// Parses the report.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>The parse result.</returns>
        /// <exception cref="Exception">An exception.</exception>
        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var filepath = ReportFile;

            if (!File.Exists(filepath))
            {
                throw new ParsingException("Report File Name: " + filepath + " does not exist");
            }

            XDocument doc;
            // The file is opened read-only with FileShare.ReadWrite so a writer still holding it
            // open does not block reading. With the resolver cleared, external DTDs and entities
            // are not fetched.
            using (var fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var rdr = new XmlTextReader(fs))
            {
                rdr.XmlResolver = null;
                try
                {
                    doc = XDocument.Load(rdr);
                }
                catch (Exception ex)
                {
                    // Malformed XML is rethrown as a ParsingException carrying the path and the
                    // original message.
                    throw new ParsingException("The report file '" + filepath + "' is invalid XML. Details: " + ex.Message);
                }
                finally
                {
                    rdr.Close();
                }
            }

            // The path is passed on so that a missing testsuite root is reported with the file
            // name.
            return ParseReportXmlDocument(context, filepath, doc);
        }

        private static UnitTestParseResult ParseReportXmlDocument(IBuildSteppingContext context, string reportFilename, XDocument doc)
        {
            int numberOfClass = 0;
            int numberOfTests = 0;
            var testSuiteName = string.Empty;

            int testTotal = 0;
            int failures = 0;
            int skipped = 0;
            decimal time = 0;

            // Only a testsuite root is read. A report wrapped in any other root element is
            // rejected here.
            var testSuiteElement = doc.Element("testsuite");
            if (testSuiteElement == null)
            {
                if (reportFilename == null)
                {
                    throw new Exception("output does not contain a testsuite element");
                }
                throw new Exception("report " + reportFilename + " does not contain a testsuite element");
            }

            // Count attributes missing from the suite stay zero.
            if (testSuiteElement.HasAttribute("tests"))
            {
                testTotal = int.Parse(testSuiteElement.Attribute("tests").Value);
            }

            if (testSuiteElement.HasAttribute("failures"))
            {
                failures = int.Parse(testSuiteElement.Attribute("failures").Value);
            }

            if (testSuiteElement.HasAttribute("skipped"))
            {
                skipped = int.Parse(testSuiteElement.Attribute("skipped").Value);
            }

            // Passed comes from suite attributes: tests=10, failures=3, skipped=1 gives 6. It is
            // fixed here, so the later removal of errors from failures does not change it.
            var passed = testTotal - (failures + skipped);

            if (testSuiteElement.HasAttribute("name"))
            {
                testSuiteName = testSuiteElement.Attribute("name").Value;
            }

            if (testSuiteElement.HasAttribute("time"))
            {
                // Time is read with the invariant culture, so a dot is always the decimal
                // separator.
                time = decimal.Parse(testSuiteElement.Attribute("time").Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            var unitTests = new List<IUnitTestInfo>();
            var testCaseElements = testSuiteElement.Elements("testcase");

            var errors = 0;
            // When the suite has no testcase children, the class, case and error counts stay zero
            // and the record list stays empty.
            if (!testCaseElements.IsNullOrEmpty())
            {
                ParseTestCases(context, testCaseElements, unitTests, testSuiteName,
                 out numberOfClass, out numberOfTests, out errors);
            }

            // Error cases are included in the suite's failures attribute, so they are moved out.
            // With failures=3 and one case whose message starts with "Error:", Failed becomes 2
            // and Error becomes 1.
            failures -= errors;

            // NotRun and Skipped both carry the suite's skipped count, because this parser
            // recognises no other not-run kind.
            var metrics = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", numberOfClass, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", numberOfTests, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", time, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", passed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", failures, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", errors, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", skipped, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", skipped, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer),
            };
            var shelvedTests = UnitTestHelper.GetShelvedTestCount(context, unitTests, null);
            return new UnitTestParseResult(numberOfClass, numberOfTests, numberOfTests, passed, failures, errors, 0, skipped, 0, skipped, 0, shelvedTests, unitTests, time, metrics);
        }

        private static void ParseTestCases(IBuildSteppingContext context,
                                        IEnumerable<XElement> testCases,
                                        List<IUnitTestInfo> unitTests,
                                        string testSuiteName,
                                        out int classCount,
                                        out int testCount,
                                        out int errors)
        {
            // Classes are counted by changes of classname between consecutive cases, so the order
            // A, A, B, A counts 3 classes, not 2.
            var currentClassName = string.Empty;
            classCount = 0;
            testCount = 0;
            errors = 0;

            foreach (var testCaseElement in testCases)
            {
                // A case lacking either classname or name is ignored entirely and adds nothing to
                // the case, class or error counts.
                if (testCaseElement.HasAttribute("classname") && testCaseElement.HasAttribute("name"))
                {
                    var className = testCaseElement.Attribute("classname").Value;
                    var methodName = testCaseElement.Attribute("name").Value;

                    if (className != currentClassName)
                    {
                        classCount += 1;
                        currentClassName = className;
                    }

                    testCount += 1;

                    decimal time = 0;
                    if (testCaseElement.HasAttribute("time"))
                    {
                        time = decimal.Parse(testCaseElement.Attribute("time").Value, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // A failure child takes precedence over a skipped child. Only failed cases
                    // carry message text to examine.
                    var failed = testCaseElement.Element("failure") != null;
                    var skipped = !failed && testCaseElement.Element("skipped") != null;
                    var testResult = failed ? BuildStepUnitTestResult.Failure : skipped ? BuildStepUnitTestResult.NotRunWithDescription : BuildStepUnitTestResult.Success;

                    var message = failed ? testCaseElement.Element("failure").Value : string.Empty;
                    var stackTrace = string.Empty;

                    // If the regex does not match, the whole trimmed text stays as the message and
                    // the stack trace stays empty. On a match, the ErrorMessage part is preferred,
                    // then the first line.
                    var failureMessage = message.Trim();
                    var match = _failureMessageRegex.Match(failureMessage);

                    if (match.Success)
                    {
                        var messageGroup = match.Groups["Message"];
                        var errorMessageGroup = match.Groups["ErrorMessage"];
                        var stackTraceGroup = match.Groups["StackTrace"];

                        if (errorMessageGroup != null && !string.IsNullOrWhiteSpace(errorMessageGroup.Value))
                        {
                            failureMessage = errorMessageGroup.Value;
                        }
                        else if (messageGroup != null && !string.IsNullOrWhiteSpace(messageGroup.Value))
                        {
                            failureMessage = messageGroup.Value;
                        }

                        if (stackTraceGroup != null && !string.IsNullOrWhiteSpace(stackTraceGroup.Value))
                        {
                            stackTrace = stackTraceGroup.Value;
                        }
                    }

                    // Only a message starting with a bare "Error:" turns the failure into an
                    // error; "AssertionError:" does not. Passing and skipped cases have empty text
                    // and never match.
                    if (failureMessage.StartsWith("Error:"))
                    {
                        testResult = BuildStepUnitTestResult.Error;
                        errors += 1;
                    }

                    var name = className;
                    var fixture = "_";

                    // A classname such as "Math # adds" is split at its last '#', giving name
                    // "adds" and fixture "Math". With no '#', or one at position 0, the whole
                    // classname is the name and the fixture is "_".
                    var len = className.LastIndexOf('#');
                    if (len > 0)
                    {
                        name = className.Substring(len + 1).Trim();
                        fixture = className.Substring(0, len).Trim();
                    }

                    // The suite name goes in the slot where the JUnit parser puts the assembly
                    // name. Passing !failed marks skipped cases as passed, while error cases,
                    // reclassified above, still pass false.
                    var unitTest = context.CreateUnitTest(testSuiteName, fixture, name, methodName, !failed, testResult, !skipped, time, failureMessage, stackTrace, skipped ? "Skipped" : string.Empty);
                    unitTests.Add(unitTest);
                }
            }
        }
    }
}
