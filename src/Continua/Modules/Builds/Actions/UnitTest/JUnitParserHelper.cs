/*
 * Reads a JUnit-style XML report file and turns it into one unit test record per test case, plus
 * summary totals and metrics for a build step. ParseReport loads the file into an XDocument and
 * accepts either a testsuites wrapper or a testsuite root. For each suite it adds the suite's
 * count attributes to running totals, then walks the suite's testcase children and creates their
 * records through the context. The three constructor settings decide which assembly name each
 * suite's cases are filed under. Totals come from suite attributes, not from counting testcase
 * elements, so the two can differ when a report's attributes disagree with its cases.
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
using System.Xml;
using System.Xml.Linq;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    /// <summary>
    /// JUnit unit test output parser helper.
    /// </summary>
    public class JUnitParserHelper : UnitTestParserHelperBase
    {
        /// <summary>
        /// When true, a suite's package attribute is the first choice for the assembly name given
        /// to its cases.
        /// </summary>
        private readonly bool _usePackageAttribute;
        /// <summary>
        /// When true and no usable package name was found, the report file's name without its
        /// directory is used as the assembly name.
        /// </summary>
        private readonly bool _useFileName;
        /// <summary>
        /// Fallback assembly name used when neither the package attribute nor the file name
        /// supplies one; if this is blank too, "_" is used instead.
        /// </summary>
        private readonly string _assemblyValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="JUnitParserHelper" /> class.
        /// </summary>
        public JUnitParserHelper() : this(true, false, "_")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JUnitParserHelper" /> class.
        /// </summary>
        /// <param name="usePackageAttribute">if set to <c>true</c> [use package attribute] to determine assembly.</param>
        /// <param name="useFileName">if set to <c>true</c> [use file name] to determines assemlby.</param>
        /// <param name="assemblyValue">The assembly value to use when assembly is not available from report.</param>
        public JUnitParserHelper(bool usePackageAttribute, bool useFileName, string assemblyValue)
        {
            _assemblyValue = assemblyValue;
            _useFileName = useFileName;
            _usePackageAttribute = usePackageAttribute;
        }

        /// <summary>
        /// Parse report file and return Unit Test info (IEnumerable)
        /// </summary>
        /// <param name="context"></param>
        /// <returns>JUnit unit test results</returns>
        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var filepath = ReportFile;

            // A missing file is reported as a ParsingException before any totals are built.
            if (!File.Exists(filepath))
            {
                throw new ParsingException("Report File Name: " + filepath + " does not exist");
            }

            // Running totals across all suites. Each suite adds to them once from its own
            // attributes, and they feed both the metrics list and the result object.
            var totalCases = 0;
            var totalErrors = 0;
            var totalPassed = 0;
            var totalFailed = 0;
            var totalSkipped = 0;
            var totalTime = 0M;
            var totalFixture = 0;
            var totalDisabled = 0;
            var total = 0;

            var unitTests = new List<IUnitTestInfo>();
            XDocument doc;
            // The file is opened read-only with FileShare.ReadWrite, so it can still be read while
            // another process has it open for writing.
            using (var fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var rdr = new XmlTextReader(fs))
            {
                // With no resolver, the reader does not fetch external DTDs or entities that the
                // report refers to.
                rdr.XmlResolver = null;
                try
                {
                    // Any load failure, such as malformed XML, is rethrown as a ParsingException
                    // carrying the file path and the original message.
                    doc = XDocument.Load(rdr);
                }
                catch (Exception ex)
                {
                    throw new ParsingException("The report file '" + filepath + "' is invalid XML. Details: " + ex.Message);
                }
                finally
                {
                    rdr.Close();
                }
            }

            var testSuites = doc.Element("testsuites");
            // Suites are taken from under a testsuites root if there is one. Otherwise
            // doc.Elements("testsuite") yields the root itself when it is a testsuite element.
            var testSuiteElements = testSuites == null ? doc.Elements("testsuite").ToList() : testSuites.Elements("testsuite").ToList();

            // A report with no suite at either level fails here, before any output text or metrics
            // are gathered.
            if (testSuiteElements == null || testSuiteElements.Count < 1)
            {
                throw new Exception("report " + filepath + " does not contain a testsuite element");
            }

            // Standard output and error text are gathered across all suites. A newline goes before
            // a suite's text only once something has been collected, so suites holding "a" and "b"
            // give "a", newline, "b".
            var systemOutMessage = string.Empty;
            var systemErrMessage = string.Empty;
            foreach (var testSuite in testSuiteElements)
            {
                var systemOutElement = testSuite.Element("system-out");
                if (systemOutElement != null)
                {
                    if (!string.IsNullOrEmpty(systemOutMessage))
                    {
                        systemOutMessage += Environment.NewLine;
                    }

                    systemOutMessage += systemOutElement.Value;
                }

                var systemErrElement = testSuite.Element("system-err");
                if (systemErrElement != null)
                {
                    if (!string.IsNullOrEmpty(systemErrMessage))
                    {
                        systemErrMessage += Environment.NewLine;
                    }

                    systemErrMessage += systemErrElement.Value;
                }

                // The assembly name is chosen in this order: package attribute (if
                // _usePackageAttribute), then file name (if _useFileName), then _assemblyValue,
                // then "_". Blank or whitespace values fall through to the next choice. With the
                // default constructor, a suite with package="com.example" gets "com.example" and
                // one without gets "_".
                string assemblyName = null;

                if (_usePackageAttribute && testSuite.HasAttribute("package"))
                {
                    assemblyName = testSuite.Attribute("package").Value;
                }

                if (string.IsNullOrWhiteSpace(assemblyName) && _useFileName)
                {
                    assemblyName = Path.GetFileName(filepath);
                }

                if (string.IsNullOrWhiteSpace(assemblyName))
                {
                    assemblyName = _assemblyValue;
                }

                if (string.IsNullOrWhiteSpace(assemblyName))
                {
                    assemblyName = "_";
                }

                // A missing count attribute counts as zero. A present one goes through
                // XAttribute's explicit int conversion, which reads it culture-invariantly and
                // throws on non-integer text.
                var tests = 0;
                if (testSuite.HasAttribute("tests"))
                {
                    tests = (int)testSuite.Attribute("tests");
                }

                var errors = 0;
                if (testSuite.HasAttribute("errors"))
                {
                    errors = (int)testSuite.Attribute("errors");
                }

                var failures = 0;
                if (testSuite.HasAttribute("failures"))
                {
                    failures = (int)testSuite.Attribute("failures");
                }

                var disabled = 0;
                if (testSuite.HasAttribute("disabled"))
                {
                    disabled = (int)testSuite.Attribute("disabled");
                }

                var skipped = 0;
                if (testSuite.HasAttribute("skipped"))
                {
                    skipped = (int)testSuite.Attribute("skipped");
                }

                var time = 0M;
                if (testSuite.HasAttribute("time"))
                {
                    // The explicit decimal conversion is culture-invariant, so "1.25" means one
                    // and a quarter seconds on any machine.
                    time = (decimal)testSuite.Attribute("time");
                }

                totalCases += tests;
                totalErrors += errors;
                totalFailed += failures;
                totalDisabled += disabled;
                totalSkipped += skipped;
                // Passed is derived, not read. For tests=10, errors=1, failures=2, disabled=0,
                // skipped=1 the suite adds 6. It uses suite attributes only, independent of the
                // testcase elements that follow.
                totalPassed += tests - (errors + failures + disabled + skipped);
                totalTime += time;

                // Every testsuite element counts as one fixture, however many cases it holds.
                totalFixture++;

                foreach (var testcaseElement in testSuite.Elements("testcase"))
                {
                    var classname = string.Empty;
                    var name = string.Empty;
                    var fixtureName = string.Empty;
                    bool passed;
                    BuildStepUnitTestResult testResult;
                    var testTime = 0M;
                    var failMessage = string.Empty;
                    var stackTrace = string.Empty;

                    if (testcaseElement.HasAttribute("name"))
                    {
                        name = testcaseElement.Attribute("name").Value;
                    }

                    // Time is parsed with the invariant culture and the Number style. A missing or
                    // unparsable value leaves the case at zero seconds.
                    if (testcaseElement.HasAttribute("time") && !decimal.TryParse(testcaseElement.Attribute("time").Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out testTime))
                    {
                        testTime = 0;
                    }

                    // Underscores in case names become spaces, so "adds_two_numbers" is shown as
                    // "adds two numbers".
                    name = name.Replace('_', ' ');

                    var fullClassname = string.Empty;
                    if (testcaseElement.HasAttribute("classname"))
                    {
                        fullClassname = testcaseElement.Attribute("classname").Value;
                    }

                    // classname is split at its last dot: "com.example.MathTest" gives class
                    // "MathTest" and fixture "com.example". A name with no dot becomes the class,
                    // with an empty fixture.
                    var classStartPos = fullClassname.LastIndexOf('.');
                    if (classStartPos > -1)
                    {
                        classname = fullClassname.Substring(classStartPos + 1);
                        fixtureName = fullClassname.Substring(0, classStartPos);
                    }
                    else
                    {
                        classname = fullClassname;
                        fixtureName = "";
                    }

                    var errorElement = testcaseElement.Element("error");
                    var failureElement = testcaseElement.Element("failure");
                    var skipElement = testcaseElement.Element("skipped");
                    var ignoreElement = testcaseElement.Element("disabled");
                    var shelvedBy = string.Empty;
                    // isShelved starts true and is cleared only for skipped and disabled cases;
                    // error, failure and passing cases keep it true.
                    var isShelved = true;
                    // Only the first matching child decides the outcome, checked in the order
                    // error, failure, skipped, disabled. A case with both error and failure
                    // children is recorded as an error. The chosen child's message attribute
                    // becomes the fail message and its text becomes the stack trace.
                    if (errorElement != null)
                    {
                        passed = false;
                        testResult = BuildStepUnitTestResult.Error;

                        if (errorElement.HasAttribute("message"))
                        {
                            failMessage = errorElement.Attribute("message").Value;
                        }

                        stackTrace = errorElement.Value;
                    }
                    else if (failureElement != null)
                    {
                        passed = false;
                        testResult = BuildStepUnitTestResult.Failure;

                        if (failureElement.HasAttribute("message"))
                        {
                            failMessage = failureElement.Attribute("message").Value;
                        }

                        stackTrace = failureElement.Value;
                    }
                    else if (skipElement != null)
                    {
                        // Skipped and disabled cases share the not-run result and differ only in
                        // the "Skipped" or "Ignored" label passed with it.
                        passed = false;
                        testResult = BuildStepUnitTestResult.NotRunWithDescription;
                        shelvedBy = "Skipped";
                        isShelved = false;

                        if (skipElement.HasAttribute("message"))
                        {
                            failMessage = skipElement.Attribute("message").Value;
                        }

                        stackTrace = skipElement.Value;
                    }
                    else if (ignoreElement != null)
                    {
                        passed = false;
                        isShelved = false;
                        testResult = BuildStepUnitTestResult.NotRunWithDescription;
                        shelvedBy = "Ignored";
                        if (ignoreElement.HasAttribute("message"))
                        {
                            failMessage = ignoreElement.Attribute("message").Value;
                        }

                        stackTrace = ignoreElement.Value;
                    }
                    else
                    {
                        // A case with none of the four children is a success with empty message
                        // and stack trace.
                        passed = true;
                        testResult = BuildStepUnitTestResult.Success;
                    }

                    // Each case is filed under the assembly name resolved for its enclosing suite.
                    unitTests.Add(context.CreateUnitTest(assemblyName, fixtureName, classname,
                        name, passed, testResult, isShelved, testTime, failMessage, stackTrace, shelvedBy));
                }
            }

            // NotRun combines the disabled and skipped suite counts. Disabled counts appear in no
            // metric of their own, because Ignored is reported as zero here.
            total = totalDisabled + totalSkipped;
            var metrics = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", totalFixture, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", totalCases, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", totalTime, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", totalPassed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", totalFailed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", totalErrors, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", total, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", totalSkipped, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer),
            };
            // The shelved count is worked out by UnitTestHelper from the finished list of case
            // records, not from the report's attributes.
            var shelvedTests = UnitTestHelper.GetShelvedTestCount(context, unitTests, null);
            // The collected system-out and system-err text travels with the result through these
            // two properties.
            return new UnitTestParseResult(totalFixture, totalCases, totalCases, totalPassed, totalFailed, totalErrors, 0, total, totalDisabled, totalSkipped, 0, shelvedTests, unitTests, totalTime, metrics)
            {
                SystemErrorMessage = systemErrMessage,
                SystemOutMessage = systemOutMessage,
            };
        }

        /// <summary>
        /// Parses the output of the build step and returns Unit Test info (IEnumerable)
        /// </summary>
        /// <param name="context"></param>
        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            throw new NotImplementedException();
        }
    }
}
