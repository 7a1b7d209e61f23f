/*
 * Reads xUnit XML results, from captured console output or from a report file, into per-test
 * records and summary metrics. Both entry points end in ParseReportXmlDocument, which sends a
 * document rooted at assemblies to the multi-assembly parser and any other document to the
 * single-assembly parser. Each parser takes summary counts from assembly attributes, walks class
 * or collection elements, and hands every test element to ParseTestNode, which appends one record
 * to a shared list. The finished list feeds the shelved-test count and is returned together with
 * the counts and metric totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    public class XUnitParserHelper : UnitTestParserHelperBase
    {
        #region Implementation of IUnitTestParserHelper

        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            // The whole console output must be one XML document; otherwise XDocument.Parse throws,
            // and Parse in the base class wraps that as a SteppingException.
            var document = XDocument.Parse(ConsoleOutput);
            // A null filename makes the validation messages refer to the output instead of a
            // report.
            return ParseReportXmlDocument(context, null, document);
        }

        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            var reportFilename = ReportFile;

            // A missing file becomes a ParsingException, which the base class rethrows with its
            // parsing prefix.
            if (File.Exists(reportFilename) == false)
            {
                throw new ParsingException("Report File Name: " + reportFilename + " does not exist");
            }

            // Open the results file for reading
            XDocument doc;
            // FileShare.ReadWrite lets the file open even while another process still holds it
            // open for writing.
            using (var fs = File.Open(reportFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var reader = new XmlTextReader(fs);
                // With no resolver set, references to external resources in the report are not
                // fetched while loading.
                reader.XmlResolver = null;
                try
                {
                    doc = XDocument.Load(reader);
                }
                catch (Exception ex)
                {
                    // Load failures are reported as a ParsingException that carries the filename
                    // and the loader's message.
                    throw new ParsingException(
                        "The report file '" + reportFilename + "' is invalid XML. Details: " + ex.Message);
                }
                finally
                {
                    // The reader is closed whether or not loading succeeded; the surrounding using
                    // then disposes the stream.
                    reader.Close();
                }
            }

            return ParseReportXmlDocument(context, reportFilename, doc);
        }

        #endregion Implementation of IUnitTestParserHelper

        #region Parsers

        /// <summary>
        /// Handles a document whose root is a single assembly element: the summary counts come from
        /// its attributes, while the fixture and case counts come from counting class and test
        /// elements.
        /// </summary>
        private static UnitTestParseResult ParseReportV1XmlDocument(IBuildSteppingContext context,
            string reportFilename, XDocument doc)
        {
            var fixtureCount = 0;
            var testCount = 0;
            var assemblyName = string.Empty;

            var passed = 0;
            var failed = 0;
            var notRun = 0;

            var totalTime = 0.0M;

            // Validation
            var testsResult = doc.Element("assembly");
            // Throws a plain Exception, which the base class wraps as a SteppingException.
            if (testsResult == null)
            {
                throw reportFilename == null
                    ? new Exception("output does not contain a assembly element")
                    : new Exception("report " + reportFilename + " does not contain a assembly element");
            }

            // A missing count attribute leaves zero; a non-numeric value makes int.Parse throw.
            if (testsResult.HasAttribute("passed"))
                passed = int.Parse(testsResult.Attribute("passed").Value);

            if (testsResult.HasAttribute("failed"))
                failed = int.Parse(testsResult.Attribute("failed").Value);

            if (testsResult.HasAttribute("skipped"))
                notRun = int.Parse(testsResult.Attribute("skipped").Value);

            // The assembly name is frequently really a fully qualified file name
            //  lets ensure we always just get the filename
            if (testsResult.HasAttribute("name"))
            {
                assemblyName = testsResult.Attribute("name").Value;
                // For example, a name of C:\build\out\Calc.Tests.dll becomes Calc.Tests.dll.
                assemblyName = Path.GetFileName(assemblyName);
            }

            // Invariant culture makes a time such as 1.234 parse the same on machines that use a
            // comma as the decimal separator.
            if (testsResult.HasAttribute("time"))
                totalTime = decimal.Parse(testsResult.Attribute("time").Value, CultureInfo.InvariantCulture);

            var unitTests = new List<IUnitTestInfo>();

            // Every class element counts as one fixture and every test element inside it as one
            // case, even when ParseTestNode later drops the test for lacking a name.
            foreach (var classElement in testsResult.Elements("class"))
            {
                fixtureCount++;
                var fullClassName = (string)classElement.Attribute("name");

                foreach (var test in classElement.Elements("test"))
                {
                    testCount++;

                    // The method attribute is preferred, with name as the fallback.
                    var testName = (string)test.Attribute("method") ?? (string)test.Attribute("name");
                    ParseTestNode(context, unitTests, test, assemblyName, fullClassName, testName);
                }
            }

            // This layout supplies no error, inconclusive, ignored or invalid counts, so those
            // stay zero, and the skipped count fills both NotRun and Skipped.
            var totals = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", fixtureCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", testCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", totalTime, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", passed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", failed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", notRun, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", notRun, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer),
            };

            // Shelving is counted over the parsed tests, while the Shelved metric total above
            // stays zero.
            var shelvedCount = UnitTestHelper.GetShelvedTestCount(context, unitTests);

            return new UnitTestParseResult(fixtureCount, testCount, testCount, passed, failed, 0, 0, notRun, 0, notRun,
                0, shelvedCount, unitTests, totalTime, totals);
        }

        /// <summary>
        /// Handles a root assemblies element that holds one or more assembly elements; the counts
        /// and time from each assembly's attributes are summed across all of them.
        /// </summary>
        private static UnitTestParseResult ParseReportV2XmlDocument(IBuildSteppingContext context,
            string reportFilename, XElement assembliesNode)
        {
            var fixtureCount = 0;
            var testCount = 0;
            var assemblyName = string.Empty;

            var total = 0;
            var passed = 0;
            var failed = 0;
            var errors = 0;
            var notRun = 0;

            var totalTime = 0.0M;

            // Validation
            var assemblies = assembliesNode.Elements("assembly");
            // Elements never returns null, so in practice this checks for zero assembly children.
            if (assemblies == null || !assemblies.Any())
            {
                throw reportFilename == null
                    ? new Exception("output does not contain assembly elements")
                    : new Exception("report " + reportFilename + " does not contain assembly elements");
            }

            var unitTests = new List<IUnitTestInfo>();

            foreach (var assembly in assemblies)
            {
                // ReSharper disable PossibleMultipleEnumeration

                if (assembly.HasAttribute("total"))
                {
                    total += int.Parse(assembly.Attribute("total").Value);
                }

                if (assembly.HasAttribute("passed"))
                    passed += int.Parse(assembly.Attribute("passed").Value);

                if (assembly.HasAttribute("failed"))
                    failed += int.Parse(assembly.Attribute("failed").Value);

                if (assembly.HasAttribute("errors"))
                    errors += int.Parse(assembly.Attribute("errors").Value);

                if (assembly.HasAttribute("skipped"))
                    notRun += int.Parse(assembly.Attribute("skipped").Value);

                // The assembly name is frequently really a fully qualified file name
                //  lets ensure we always just get the filename
                if (assembly.HasAttribute("name"))
                {
                    // Set for each assembly before its tests are parsed, so each test record
                    // carries its own assembly's file name; an assembly without a name attribute
                    // keeps the previous one's name.
                    assemblyName = assembly.Attribute("name").Value;
                    assemblyName = Path.GetFileName(assemblyName);
                }

                if (assembly.HasAttribute("time"))
                    totalTime += decimal.Parse(assembly.Attribute("time").Value, CultureInfo.InvariantCulture);

                // When an assembly has collection elements, its tests are read from them, and the
                // continue below means that assembly's class elements are not visited.
                var collections = assembly.Elements("collection");
                if (collections.Any())
                {
                    // Reset for each assembly. A fixture is counted each time the class name
                    // differs from the previous test's, so test types A, A, B, A give three
                    // fixtures, not two.
                    var lastClassName = string.Empty;

                    foreach (var collection in collections)
                    {
                        foreach (var test in collection.Elements("test"))
                        {
                            testCount++;

                            // The class name comes from the test's type attribute, then from the
                            // collection's name, then from the literal Unknown.
                            var fullClassName = (string)test.Attribute("type") ??
                                                (string)collection.Attribute("name") ??
                                                "Unknown";

                            if (fullClassName != lastClassName)
                            {
                                fixtureCount++;
                                lastClassName = fullClassName;
                            }

                            var testName = (string)test.Attribute("method") ?? (string)test.Attribute("name");
                            ParseTestNode(context, unitTests, test, assemblyName, fullClassName, testName);
                        }
                    }

                    continue;
                }

                // Assemblies without collections fall back to class elements, counted as in the
                // single-assembly layout.
                foreach (var classElement in assembly.Elements("class"))
                {
                    fixtureCount++;
                    var fullClassName = (string)classElement.Attribute("name");

                    foreach (var test in classElement.Elements("test"))
                    {
                        testCount++;

                        var testName = (string)test.Attribute("method") ?? (string)test.Attribute("name");
                        ParseTestNode(context, unitTests, test, assemblyName, fullClassName, testName);
                    }
                }
                // ReSharper restore PossibleMultipleEnumeration
            }

            // Unlike the single-assembly totals, Error here carries the summed errors attribute.
            var totals = new List<IMetricTotalInfo>
                {
                    context.CreateMetricTotal("UnitTests", "FixtureCount", fixtureCount, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "CaseCount", testCount, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "TotalTime", totalTime, MetricType.Time),
                    context.CreateMetricTotal("UnitTests", "Passed", passed, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Failed", failed, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Error", errors, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "NotRun", notRun, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Inconclusive", 0, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Ignored", 0, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Skipped", notRun, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Invalid", 0, MetricType.Integer),
                    context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer),
                };

            var shelvedCount = UnitTestHelper.GetShelvedTestCount(context, unitTests);

            return new UnitTestParseResult(fixtureCount, testCount, testCount, passed, failed, errors, 0, notRun, 0, notRun,
                0, shelvedCount, unitTests, totalTime, totals);
        }

        /// <summary>
        /// Turns one test element into a record and appends it to unitTests; a null element or a
        /// blank test name adds nothing. Underscores in the name become spaces, so Adds_two_numbers
        /// is recorded as Adds two numbers.
        /// </summary>
        private static void ParseTestNode(IBuildSteppingContext context, List<IUnitTestInfo> unitTests,
            XElement test, string assemblyName, string fullClassName, string testName)
        {
            if (test == null || string.IsNullOrWhiteSpace(testName))
            {
                return;
            }

            // Tests with spaces in their name get mangled during conversion (.NET XML comment identifiers cannot contain spaces)
            testName = testName.Replace('_', ' ');
            var testResult = (string)test.Attribute("result");

            var unitTestResult = BuildStepUnitTestResult.NotRunWithDescription;
            // Skipped tests get zero time; any other result reads the time attribute through the
            // XAttribute decimal conversion, which throws ArgumentNullException when the attribute
            // is missing, and the base class then wraps that exception.
            var totalTime = testResult == "Skip" ? 0 : (decimal)test.Attribute("time");
            // Defaults are not executed, successful and a not-run result; each branch below
            // overrides only what it sets.
            var testExecuted = false;
            var testSuccessful = true;
            var message = string.Empty;
            var stackTrace = string.Empty;

            // Result attribute values are different depending on whether it's a console run or GUI run.
            if (testResult == "Fail")
            {
                // Test executed but did not pass
                unitTestResult = BuildStepUnitTestResult.Failure;

                // Message and stack trace come from the failure child, and missing parts become
                // empty strings; the executed and successful flags keep their defaults here.
                var failureResultNode = test.Element("failure");
                if (failureResultNode != null)
                {
                    message = failureResultNode.Element("message")?.Value ?? string.Empty;
                    stackTrace = failureResultNode.Element("stack-trace")?.Value ?? string.Empty;
                }
            }
            else if (testResult == "Skip")
            {
                // Test skipped
                unitTestResult = BuildStepUnitTestResult.NotRunWithDescription;

                var skipResultNode = test.Element("reason");

                // The message is the reason's message child, or else the reason's own text; a bare
                // true or false is cleared to empty.
                message = skipResultNode?.Element("message")?.Value ?? skipResultNode?.Value ?? string.Empty;
                if (message == "true" || message == "false")
                {
                    message = string.Empty;
                }

                // A skipped test is flagged as executed and unsuccessful, while its result stays
                // not-run.
                testExecuted = true;
                testSuccessful = false;
            }
            else
            {
                // Failure, Error and Inconclusive set only the result; Pass and Success also mark
                // the test as executed. Any other or missing result keeps the not-run default.
                switch (testResult)
                {
                    case "Failure":
                        // Test executed but did not pass
                        unitTestResult = BuildStepUnitTestResult.Failure;
                        break;

                    case "Error":
                        // Test failed
                        unitTestResult = BuildStepUnitTestResult.Error;
                        break;

                    case "Inconclusive":
                        // Inconclusive
                        unitTestResult = BuildStepUnitTestResult.Inconclusive;
                        break;

                    case "Pass":
                    case "Success":
                        unitTestResult = BuildStepUnitTestResult.Success;
                        testExecuted = true;
                        break;
                }
            }

            var fixtureName = string.Empty;
            var namespaceName = string.Empty;

            if (!string.IsNullOrWhiteSpace(fullClassName))
            {
                // Splits at the last dot: My.Tests.MathTests gives namespace My.Tests and fixture
                // MathTests, while a name without dots is all fixture with an empty namespace.
                var lastDot = fullClassName.LastIndexOf('.');

                fixtureName = lastDot < 0 ? fullClassName : fullClassName.Substring(lastDot + 1);
                namespaceName = lastDot < 0 ? string.Empty : fullClassName.Substring(0, lastDot);
            }

            // The raw result attribute is passed along as well, next to the mapped result.
            unitTests.Add(context.CreateUnitTest(assemblyName, namespaceName, fixtureName, testName, testExecuted,
                unitTestResult, testSuccessful, totalTime, message, stackTrace, testResult));
        }

        /// <summary>
        /// doc.Element looks only at the root, so an assemblies root selects the multi-assembly
        /// parser and any other root goes to the single-assembly parser, which requires an assembly
        /// root.
        /// </summary>
        private static UnitTestParseResult ParseReportXmlDocument(IBuildSteppingContext context,
            string reportFilename, XDocument doc)
        {
            var assemblies = doc.Element("assemblies");
            if (assemblies != null)
            {
                return ParseReportV2XmlDocument(context, reportFilename, assemblies);
            }

            return ParseReportV1XmlDocument(context, reportFilename, doc);
        }

        #endregion Parsers
    }
}
