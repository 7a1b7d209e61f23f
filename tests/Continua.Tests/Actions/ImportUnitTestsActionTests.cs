/*
 * Tests the unit test import actions end to end on report files in the NUnit 2, NUnit 3, xUnit v1
 * and v2, TRX, JUnit and Mocha formats. Run writes a report into a StageRunner's workspace, points
 * the action's FilePatterns at it and runs the stage. The stage sends the imported tests to
 * UnitTestServer, a RealProxy that implements IAgentCallbackService and turns each registered test
 * into one comparable line. Each test then checks the stage result, those lines, the UnitTests
 * metrics on the StageDTO through Import.Totals, and the stage's error texts. Two tests call
 * parser helpers directly on a StageRunner built without a callback service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Modules.Builds.Actions.UnitTest.ParserHelpers;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.Actions
{
    /// <summary>
    /// The tests share no state beyond the thread culture, which the decimal comma test sets and
    /// then restores in a finally block.
    /// </summary>
    public class ImportUnitTestsActionTests
    {
        /// <summary>
        /// The server's side of IAgentCallbackService.RegisterUnitTests, where the agent context sends
        /// the imported tests; any other call is refused.
        /// </summary>
        private sealed class UnitTestServer : RealProxy
        {
            /// <summary>
            /// Passing the interface type lets GetTransparentProxy be cast to IAgentCallbackService
            /// and handed to StageRunner as the agent's callback.
            /// </summary>
            public UnitTestServer() : base(typeof(IAgentCallbackService)) { }

            /// <summary>
            /// Lines are appended in the order the importer registers them, across every
            /// RegisterUnitTests call of a run, so the tests that compare in a fixed order depend
            /// on that order.
            /// </summary>
            public List<string> Tests { get; } = new List<string>();

            /// <summary>
            /// Handles every call made through the transparent proxy and answers it with a
            /// ReturnMessage, so a call to any other callback method comes back to the caller as a
            /// NotSupportedException naming the method.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // Only the method name is compared, so any overload of RegisterUnitTests is
                // accepted.
                if (call.MethodName != nameof(IAgentCallbackService.RegisterUnitTests))
                    return new ReturnMessage(new NotSupportedException(call.MethodName), call);
                // The fourth argument is taken to be the results; walking assembly, namespace,
                // fixture and test gives lines such as 'X.dll/NS/MathTests/Adds two: Success
                // success=True executed=True', and TrimEnd drops the trailing space left when
                // Messages is empty.
                foreach (var assembly in ((UnitTestResultsDTO)call.Args[3]).Assemblies)
                foreach (var ns in assembly.Namespaces)
                foreach (var fixture in ns.Fixtures)
                foreach (var test in fixture.Tests)
                    Tests.Add($"{assembly.AssemblyName}/{ns.Namespace}/{fixture.Fixture}/{test.Name}: {test.Result} success={test.Success} executed={test.Executed} {test.Messages}".TrimEnd());
                // The reply has a null return value, no out arguments and the caller's logical
                // call context, so the call completes normally.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Holds what one Run produced, so a test can read the stage, its DTO, the captured tests
        /// and the report path together.
        /// </summary>
        private sealed class Import
        {
            public StageRunner Stage;
            public StageDTO StageDto;
            public UnitTestServer Server;
            public SteppingResult Result;
            public string Path;

            /// <summary>
            /// The stage's error texts joined with newlines; it is the empty string when no error
            /// was logged, which several tests compare against.
            /// </summary>
            public string Errors => string.Join("\n", Stage.Texts(MessageStatusType.Error));

            /// <summary>
            /// The stage's unit test totals after the import, as the server's build summary shows them.
            /// </summary>
            public string Totals => string.Join(" ", new[] { "CaseCount", "Passed", "Failed", "Error", "Inconclusive", "NotRun", "Ignored", "Skipped" }
                .Select(n => n + "=" + StageDto.Metrics.Single(m => m.Category == "UnitTests" && m.Name == n).Value.ToString("0")));
        }

        /// <summary>
        /// Writes the report into the workspace (unless null) and runs the import on it, with the fail
        /// options at their property defaults (on) unless asked.
        /// </summary>
        private static Import Run(ImportTestsBaseAction action, string fileName, string report, bool fail = true)
        {
            // The StageDTO is kept because the import writes its metrics onto it; Totals reads
            // them with Single, which throws unless each of the eight named UnitTests metrics
            // exists exactly once.
            var import = new Import { Server = new UnitTestServer(), StageDto = new StageDTO { Id = Guid.NewGuid() } };
            var build = new BuildDTO(7) { Configuration = new SecurableEntityDTO(Guid.NewGuid()) };
            import.Stage = new StageRunner((IAgentCallbackService)import.Server.GetTransparentProxy(), build, import.StageDto);
            import.Path = System.IO.Path.Combine(import.Stage.WorkspacePath, fileName);
            // A null report leaves no file behind, which drives the no-matching-file branch of
            // AMissingOrUnreadableReportFailsTheImport.
            if (report != null)
                File.WriteAllText(import.Path, report);
            // The pattern is the same bare file name the report was written under.
            action.FilePatterns = new[] { fileName };
            // Both fail options follow one flag; with it false, only other checks, such as the
            // JUnit System Out Error Match, can fail the stage.
            action.FailIfTestFails = fail;
            action.FailIfTestErrors = fail;
            import.Result = import.Stage.Run(action);
            return import;
        }

        /// <summary>
        /// One passing, one failing and one ignored, unexecuted case. The schema test strips the
        /// not-run attribute from this text. The report's total of 2 differs from the expected
        /// CaseCount of 3, so CaseCount is not taken from that attribute.
        /// </summary>
        private const string NUnit2Report = @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<test-results name=""/ws/Acme.Tests.dll"" total=""2"" errors=""0"" failures=""1"" not-run=""1"" inconclusive=""0"" ignored=""1"" skipped=""0"" invalid=""0"" date=""2024-01-02"" time=""10:11:12"">
  <environment nunit-version=""2.6.4.14350"" clr-version=""4.0.30319.42000"" os-version=""Unix 6.1.0.0"" platform=""Unix"" cwd=""/ws"" machine-name=""localhost"" user=""ci"" user-domain=""localhost"" />
  <culture-info current-culture=""en-US"" current-uiculture=""en-US"" />
  <test-suite type=""Assembly"" name=""/ws/Acme.Tests.dll"" executed=""True"" result=""Failure"" success=""False"" time=""0.150"" asserts=""0"">
    <results>
      <test-suite type=""Namespace"" name=""Acme"" executed=""True"" result=""Failure"" success=""False"" time=""0.140"" asserts=""0"">
        <results>
          <test-suite type=""TestFixture"" name=""MathTests"" executed=""True"" result=""Failure"" success=""False"" time=""0.130"" asserts=""0"">
            <results>
              <test-case name=""Acme.MathTests.Adds_two"" executed=""True"" result=""Success"" success=""True"" time=""0.010"" asserts=""1"" />
              <test-case name=""Acme.MathTests.Divides"" executed=""True"" result=""Failure"" success=""False"" time=""0.020"" asserts=""1"">
                <failure>
                  <message><![CDATA[Expected: 2 But was: 3]]></message>
                  <stack-trace><![CDATA[at Acme.MathTests.Divides()]]></stack-trace>
                </failure>
              </test-case>
              <test-case name=""Acme.MathTests.Later"" executed=""False"" result=""Ignored"">
                <reason>
                  <message><![CDATA[not yet]]></message>
                </reason>
              </test-case>
            </results>
          </test-suite>
        </results>
      </test-suite>
    </results>
  </test-suite>
</test-results>";

        [Fact]
        public void NUnit2ResultsAreValidatedAndRegistered()
        {
            // The stage fails because Divides failed and FailIfTestFails is on by default in Run.
            var import = Run(new ImportNUnitTestsAction(), "TestResult.xml", NUnit2Report);

            Assert.False(import.Result.Success);
            // The expected lines show the full case name cut to its last part with underscores
            // turned into spaces ('MathTests.Adds_two' becomes 'Adds two'), the assembly taken
            // without its directory, and the ignored reason 'not yet' as the message.
            Assert.Equal(new[]
            {
                "Acme.Tests.dll/Acme/MathTests/Adds two: Success success=True executed=True",
                "Acme.Tests.dll/Acme/MathTests/Divides: Failure success=False executed=True Expected: 2 But was: 3",
                "Acme.Tests.dll/Acme/MathTests/Later: Ignored success=False executed=False not yet",
            }, import.Server.Tests);
            // The ignored case counts under both NotRun and Ignored: Passed 1 + Failed 1 + NotRun
            // 1 gives CaseCount 3.
            Assert.Equal("CaseCount=3 Passed=1 Failed=1 Error=0 Inconclusive=0 NotRun=1 Ignored=1 Skipped=0", import.Totals);
            // The summary line is matched by its start only, so whatever follows the Errors count
            // is not checked.
            Assert.Contains(import.Stage.Texts(MessageStatusType.Information), t => t.StartsWith($"NUnit results from file '{import.Path}': Fixtures: 1; Cases: 3; Total: 3; Passes: 1; Failures: 1; Errors: 0;"));
            Assert.DoesNotContain("Error found while processing NUnit Report File", import.Errors);
        }

        /// <summary>
        /// The embedded NUnit 2 schema rejects a report without its required not-run count; the option
        /// to ignore schema errors imports it anyway.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NUnit2SchemaRejectsAMalformedReportUnlessIgnored(bool ignoreSchemaErrors)
        {
            // Removing not-run="1" breaks an attribute the embedded schema requires.
            var import = Run(new ImportNUnitTestsAction { IgnoreSchemaValidationErrors = ignoreSchemaErrors }, "TestResult.xml",
                NUnit2Report.Replace(@" not-run=""1""", ""));

            // The stage fails in both cases: when schema errors are ignored, Divides still fails
            // it.
            Assert.False(import.Result.Success);
            if (ignoreSchemaErrors)
            {
                Assert.Equal(3, import.Server.Tests.Count);
                // With schema errors ignored, nothing at all is logged as an error.
                Assert.Equal("", import.Errors);
            }
            else
            {
                Assert.Empty(import.Server.Tests);
                Assert.Contains("Error found while processing NUnit Report File", import.Errors);
                // The schema error text names the missing attribute.
                Assert.Contains("not-run", import.Errors);
            }
        }

        [Fact]
        public void NUnit3ResultsMapLabelsAndSkips()
        {
            // In NUnit 3, a Failed result labelled Error must become an Error, and Skipped results
            // must become Ignored or Skipped according to their label.
            var import = Run(new ImportNUnitTestsAction(), "TestResult.xml", @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""no""?>
<test-run id=""2"" testcasecount=""5"" result=""Failed"" total=""5"" passed=""1"" failed=""2"" inconclusive=""0"" skipped=""2"" asserts=""3"" engine-version=""3.16.3.0"" clr-version=""4.0.30319.42000"" start-time=""2024-01-02 10:11:12Z"" end-time=""2024-01-02 10:11:13Z"" duration=""0.5"">
  <test-suite type=""Assembly"" id=""0-1006"" name=""Acme.Tests.dll"" fullname=""/ws/Acme.Tests.dll"" runstate=""Runnable"" testcasecount=""5"" result=""Failed"" site=""Child"" duration=""0.4"" total=""5"" passed=""1"" failed=""2"" warnings=""0"" inconclusive=""0"" skipped=""2"" asserts=""3"">
    <test-suite type=""TestSuite"" id=""0-1007"" name=""Acme"" fullname=""Acme"" runstate=""Runnable"" testcasecount=""5"" result=""Failed"" site=""Child"" duration=""0.3"" total=""5"" passed=""1"" failed=""2"" warnings=""0"" inconclusive=""0"" skipped=""2"" asserts=""3"">
      <test-suite type=""TestFixture"" id=""0-1000"" name=""MathTests"" fullname=""Acme.MathTests"" classname=""Acme.MathTests"" runstate=""Runnable"" testcasecount=""5"" result=""Failed"" site=""Child"" duration=""0.2"" total=""5"" passed=""1"" failed=""2"" warnings=""0"" inconclusive=""0"" skipped=""2"" asserts=""3"">
        <test-case id=""0-1001"" name=""Adds_two"" fullname=""Acme.MathTests.Adds_two"" methodname=""Adds_two"" classname=""Acme.MathTests"" runstate=""Runnable"" result=""Passed"" duration=""0.01"" asserts=""1"" />
        <test-case id=""0-1002"" name=""Divides"" fullname=""Acme.MathTests.Divides"" methodname=""Divides"" classname=""Acme.MathTests"" runstate=""Runnable"" result=""Failed"" duration=""0.02"" asserts=""1"">
          <failure>
            <message><![CDATA[Expected: 2 But was: 3]]></message>
            <stack-trace><![CDATA[at Acme.MathTests.Divides()]]></stack-trace>
          </failure>
        </test-case>
        <test-case id=""0-1003"" name=""Crashes"" fullname=""Acme.MathTests.Crashes"" methodname=""Crashes"" classname=""Acme.MathTests"" runstate=""Runnable"" result=""Failed"" label=""Error"" duration=""0.01"" asserts=""1"">
          <failure>
            <message><![CDATA[System.Exception : boom]]></message>
          </failure>
        </test-case>
        <test-case id=""0-1004"" name=""Later"" fullname=""Acme.MathTests.Later"" methodname=""Later"" classname=""Acme.MathTests"" runstate=""Ignored"" result=""Skipped"" label=""Ignored"" duration=""0"" asserts=""0"">
          <reason>
            <message><![CDATA[not yet]]></message>
          </reason>
        </test-case>
        <test-case id=""0-1005"" name=""Slow"" fullname=""Acme.MathTests.Slow"" methodname=""Slow"" classname=""Acme.MathTests"" runstate=""Explicit"" result=""Skipped"" label=""Explicit"" duration=""0"" asserts=""0"">
          <reason>
            <message><![CDATA[needs db]]></message>
          </reason>
        </test-case>
      </test-suite>
    </test-suite>
  </test-suite>
</test-run>");

            Assert.False(import.Result.Success);
            // Sorted, so only the set of lines matters. The Explicit skip's message is prefixed
            // with its label ('Explicit: needs db'). Both skips count as success=True, unlike
            // NUnit 2's ignored case.
            Assert.Equal(new[]
            {
                "Acme.Tests.dll/Acme/MathTests/Adds two: Success success=True executed=True",
                "Acme.Tests.dll/Acme/MathTests/Crashes: Error success=False executed=True System.Exception : boom",
                "Acme.Tests.dll/Acme/MathTests/Divides: Failure success=False executed=True Expected: 2 But was: 3",
                "Acme.Tests.dll/Acme/MathTests/Later: Ignored success=True executed=False not yet",
                "Acme.Tests.dll/Acme/MathTests/Slow: Skipped success=True executed=False Explicit: needs db",
            }, import.Server.Tests.OrderBy(t => t));
            // NotRun and Skipped both count the two skipped cases, while only the case labelled
            // Ignored adds to Ignored.
            Assert.Equal("CaseCount=5 Passed=1 Failed=1 Error=1 Inconclusive=0 NotRun=2 Ignored=1 Skipped=2", import.Totals);
            // 0.4 is the assembly suite's duration, not the run's 0.5 and not the 0.04 the cases
            // add up to (0.01 + 0.02 + 0.01 + 0 + 0).
            Assert.Equal(0.4m, import.StageDto.Metrics.Single(m => m.Category == "UnitTests" && m.Name == "TotalTime").Value);
        }

        [Fact]
        public void XUnitV2ResultsAreRegistered()
        {
            var import = Run(new ImportXUnitTestsAction(), "results.xml", @"<?xml version=""1.0"" encoding=""utf-8""?>
<assemblies timestamp=""01/02/2024 10:11:12"">
  <assembly name=""/ws/Acme.Tests.dll"" run-date=""2024-01-02"" run-time=""10:11:12"" config-file="""" total=""3"" passed=""1"" failed=""1"" skipped=""1"" time=""0.250"" errors=""0"" test-framework=""xUnit.net 2.9.3.0"" environment=""64-bit .NET 4.8"">
    <errors />
    <collection total=""3"" passed=""1"" failed=""1"" skipped=""1"" name=""Test collection for Acme.MathTests"" time=""0.030"">
      <test name=""Acme.MathTests.Adds_two"" type=""Acme.MathTests"" method=""Adds_two"" time=""0.0100000"" result=""Pass"">
        <traits />
      </test>
      <test name=""Acme.MathTests.Divides"" type=""Acme.MathTests"" method=""Divides"" time=""0.0200000"" result=""Fail"">
        <failure exception-type=""Xunit.Sdk.EqualException"">
          <message><![CDATA[Assert.Equal() Failure: Expected 2, Actual 3]]></message>
          <stack-trace><![CDATA[   at Acme.MathTests.Divides()]]></stack-trace>
        </failure>
      </test>
      <test name=""Acme.MathTests.Later"" type=""Acme.MathTests"" method=""Later"" time=""0"" result=""Skip"">
        <reason><![CDATA[not yet]]></reason>
      </test>
    </collection>
  </assembly>
</assemblies>");

            Assert.False(import.Result.Success);
            // A skipped xUnit test keeps the report's word 'Skip' as its result and counts as
            // success=True.
            Assert.Equal(new[]
            {
                "Acme.Tests.dll/Acme/MathTests/Adds two: Success success=True executed=True",
                "Acme.Tests.dll/Acme/MathTests/Divides: Failure success=False executed=True Assert.Equal() Failure: Expected 2, Actual 3",
                "Acme.Tests.dll/Acme/MathTests/Later: Skip success=True executed=False not yet",
            }, import.Server.Tests);
            // Ignored stays 0 for xUnit; the skipped test counts under both NotRun and Skipped.
            Assert.Equal("CaseCount=3 Passed=1 Failed=1 Error=0 Inconclusive=0 NotRun=1 Ignored=0 Skipped=1", import.Totals);
        }

        /// <summary>
        /// xUnit writes its times in the invariant format; an agent whose culture uses a decimal
        /// comma reads them the same (v1 single-assembly and v2 reports).
        /// </summary>
        [Theory]
        [InlineData(@"<assembly name=""/ws/Acme.Tests.dll"" total=""1"" passed=""1"" failed=""0"" skipped=""0"" time=""0.250"">
  <class name=""Acme.MathTests"" total=""1"" passed=""1"" failed=""0"" skipped=""0"" time=""0.010"">
    <test name=""Acme.MathTests.Adds_two"" type=""Acme.MathTests"" method=""Adds_two"" result=""Pass"" time=""0.0100000"" />
  </class>
</assembly>")]
        [InlineData(@"<assemblies>
  <assembly name=""/ws/Acme.Tests.dll"" total=""1"" passed=""1"" failed=""0"" skipped=""0"" time=""0.250"" errors=""0"">
    <errors />
    <collection total=""1"" passed=""1"" failed=""0"" skipped=""0"" name=""Test collection for Acme.MathTests"" time=""0.010"">
      <test name=""Acme.MathTests.Adds_two"" type=""Acme.MathTests"" method=""Adds_two"" time=""0.0100000"" result=""Pass"" />
    </collection>
  </assembly>
</assemblies>")]
        public void XUnitTimesAreReadTheSameUnderADecimalCommaCulture(string report)
        {
            // The culture is saved so the finally block can restore it for the tests that run
            // later on this thread.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so a culture-sensitive parse of '0.250'
            // would not give 0.25.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                var import = Run(new ImportXUnitTestsAction(), "results.xml", report);

                // The error texts serve as the assertion message, so a failed import shows why it
                // failed.
                Assert.True(import.Result.Success, import.Errors);
                // In both report shapes, 0.25 is the assembly's time attribute, not the 0.010 of
                // its class or collection.
                Assert.Equal(0.25m, import.StageDto.Metrics.Single(m => m.Category == "UnitTests" && m.Name == "TotalTime").Value);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TrxResultsAreRegistered()
        {
            var import = Run(new ImportMSTestTestsAction(), "results.trx", @"<?xml version=""1.0"" encoding=""utf-8""?>
<TestRun id=""5e0ad2a4-5b40-4b8c-a4a1-6d1c0f5f3e01"" name=""ci@localhost 2024-01-02 10:11:12"" runUser=""ci"" xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/2010"">
  <Times creation=""2024-01-02T10:11:12.0000000+00:00"" queuing=""2024-01-02T10:11:12.0000000+00:00"" start=""2024-01-02T10:11:12.0000000+00:00"" finish=""2024-01-02T10:11:13.0000000+00:00"" />
  <Results>
    <UnitTestResult executionId=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0001"" testId=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0001"" testName=""Adds_two"" computerName=""localhost"" duration=""00:00:00.0100000"" startTime=""2024-01-02T10:11:12.0000000+00:00"" endTime=""2024-01-02T10:11:12.0100000+00:00"" testType=""13cdc9d9-ddb5-4fa4-a97d-d965ccfc6d4b"" outcome=""Passed"" testListId=""8c84fa94-04c1-424b-9868-57a2d4851a1d"" relativeResultsDirectory=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0001"" />
    <UnitTestResult executionId=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0002"" testId=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0002"" testName=""Divides"" computerName=""localhost"" duration=""00:00:00.0200000"" startTime=""2024-01-02T10:11:12.0100000+00:00"" endTime=""2024-01-02T10:11:12.0300000+00:00"" testType=""13cdc9d9-ddb5-4fa4-a97d-d965ccfc6d4b"" outcome=""Failed"" testListId=""8c84fa94-04c1-424b-9868-57a2d4851a1d"" relativeResultsDirectory=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0002"">
      <Output>
        <ErrorInfo>
          <Message>Assert.AreEqual failed. Expected:&lt;2&gt;. Actual:&lt;3&gt;.</Message>
          <StackTrace>   at Acme.MathTests.Divides() in /ws/MathTests.cs:line 12</StackTrace>
        </ErrorInfo>
      </Output>
    </UnitTestResult>
    <UnitTestResult executionId=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0003"" testId=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0003"" testName=""Later"" computerName=""localhost"" duration=""00:00:00"" startTime=""2024-01-02T10:11:12.0300000+00:00"" endTime=""2024-01-02T10:11:12.0300000+00:00"" testType=""13cdc9d9-ddb5-4fa4-a97d-d965ccfc6d4b"" outcome=""NotExecuted"" testListId=""8c84fa94-04c1-424b-9868-57a2d4851a1d"" relativeResultsDirectory=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0003"" />
  </Results>
  <TestDefinitions>
    <UnitTest name=""Adds_two"" storage=""/ws/acme.tests.dll"" id=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0001"">
      <Execution id=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0001"" />
      <TestMethod codeBase=""/ws/Acme.Tests.dll"" adapterTypeName=""executor://mstestadapter/v2"" className=""Acme.MathTests"" name=""Adds_two"" />
    </UnitTest>
    <UnitTest name=""Divides"" storage=""/ws/acme.tests.dll"" id=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0002"">
      <Execution id=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0002"" />
      <TestMethod codeBase=""/ws/Acme.Tests.dll"" adapterTypeName=""executor://mstestadapter/v2"" className=""Acme.MathTests"" name=""Divides"" />
    </UnitTest>
    <UnitTest name=""Later"" storage=""/ws/acme.tests.dll"" id=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0003"">
      <Execution id=""0b4b5c7e-1111-4c1e-9e35-0a6b1c1d0003"" />
      <TestMethod codeBase=""/ws/Acme.Tests.dll"" adapterTypeName=""executor://mstestadapter/v2"" className=""Acme.MathTests"" name=""Later"" />
    </UnitTest>
  </TestDefinitions>
  <TestLists>
    <TestList name=""Results Not in a List"" id=""8c84fa94-04c1-424b-9868-57a2d4851a1d"" />
    <TestList name=""All Loaded Results"" id=""19431567-8539-422a-85d7-44ee4e166bda"" />
  </TestLists>
  <ResultSummary outcome=""Failed"">
    <Counters total=""3"" executed=""2"" passed=""1"" failed=""1"" error=""0"" timeout=""0"" aborted=""0"" inconclusive=""0"" passedButRunAborted=""0"" notRunnable=""0"" notExecuted=""1"" disconnected=""0"" warning=""0"" completed=""0"" inProgress=""0"" pending=""0"" />
  </ResultSummary>
</TestRun>");

            Assert.False(import.Result.Success);
            // Assembly, namespace and fixture come from the test definitions. NotExecuted must
            // become Skipped with success=True and no message. XML escapes in the Message come
            // back as '<' and '>'.
            Assert.Equal(new[]
            {
                "Acme.Tests.dll/Acme/MathTests/Adds two: Success success=True executed=True",
                "Acme.Tests.dll/Acme/MathTests/Divides: Failure success=False executed=True Assert.AreEqual failed. Expected:<2>. Actual:<3>.",
                "Acme.Tests.dll/Acme/MathTests/Later: Skipped success=True executed=False",
            }, import.Server.Tests);
            // The one NotExecuted test counts under both NotRun and Skipped, and not under
            // Ignored.
            Assert.Equal("CaseCount=3 Passed=1 Failed=1 Error=0 Inconclusive=0 NotRun=1 Ignored=0 Skipped=1", import.Totals);
        }

        /// <summary>
        /// A pending Mocha test, reported with a skipped element, is recorded as not run, as the
        /// suite's skipped count has it.
        /// </summary>
        [Fact]
        public void MochaPendingTestsAreRecordedAsSkipped()
        {
            // No callback service is given, since the parser's result is read directly rather than
            // registered.
            var stage = new StageRunner(null, new BuildDTO(7) { Configuration = new SecurableEntityDTO(Guid.NewGuid()) }, new StageDTO { Id = Guid.NewGuid() });
            // The parser reads the xunit-style XML from ConsoleOutput, not from a file.
            var parser = new MochaXUnitParserHelper { ConsoleOutput = @"<testsuite name=""Mocha Tests"" tests=""2"" failures=""0"" errors=""0"" skipped=""1"" time=""0.02"">
<testcase classname=""Math"" name=""adds two"" time=""0.01""/>
<testcase classname=""Math"" name=""divides later"" time=""0""><skipped/></testcase>
</testsuite>" };

            var result = parser.Parse(stage.Context);

            // The test holding an empty <skipped/> element is Skipped and not executed, yet
            // counted as a success.
            Assert.Equal(new[] { "adds two: Success success=True executed=True", "divides later: Skipped success=True executed=False" },
                result.UnitTests.Select(t => $"{t.Name}: {t.Result} success={t.Success} executed={t.Executed}"));
        }

        /// <summary>
        /// VSTest.Console's TRX report: a test's assembly is the file of its test method's code base,
        /// the fixture count and total time metrics come from the tests read, and tests not executed
        /// count as skipped and not run.
        /// </summary>
        [Fact]
        public void VSTestTrxTestsAndTotalsAreRead()
        {
            var stage = new StageRunner(null, new BuildDTO(7) { Configuration = new SecurableEntityDTO(Guid.NewGuid()) }, new StageDTO { Id = Guid.NewGuid() });
            var report = System.IO.Path.Combine(stage.WorkspacePath, "results.trx");
            // A minimal TRX with no Times, executions or test lists: results and definitions are
            // linked only by testId.
            File.WriteAllText(report, @"<TestRun xmlns=""http://microsoft.com/schemas/VisualStudio/TeamTest/2010"">
  <Results>
    <UnitTestResult testId=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0001"" testName=""Adds_two"" duration=""00:00:00.0100000"" outcome=""Passed"" />
    <UnitTestResult testId=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0003"" testName=""Later"" duration=""00:00:00"" outcome=""NotExecuted"" />
  </Results>
  <TestDefinitions>
    <UnitTest name=""Adds_two"" id=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0001"">
      <TestMethod codeBase=""/ws/Acme.Tests.dll"" className=""Acme.MathTests"" name=""Adds_two"" />
    </UnitTest>
    <UnitTest name=""Later"" id=""9a6e4c3f-2222-4d1e-8f35-1a6b1c1d0003"">
      <TestMethod codeBase=""/ws/Acme.Tests.dll"" className=""Acme.MathTests"" name=""Later"" />
    </UnitTest>
  </TestDefinitions>
  <ResultSummary outcome=""Completed""><Counters total=""2"" passed=""1"" notExecuted=""1"" /></ResultSummary>
</TestRun>");

            // Parsing a report on a stage whose callback service is null shows this path reads the
            // file and returns results itself.
            var result = new VSTestConsoleParserHelper { ReportFile = report }.Parse(stage.Context);

            // Here names keep their underscores, unlike the import action lines, which show 'Adds
            // two'.
            Assert.Equal(new[] { "Acme.Tests.dll/Acme/MathTests/Adds_two", "Acme.Tests.dll/Acme/MathTests/Later" }, result.UnitTests.Select(t => $"{t.AssemblyName}/{t.Namespace}/{t.Fixture}/{t.Name}"));
            // TotalTime is 0.01 + 0 = 0.01 from the two durations. The format 0.## drops trailing
            // zeros, and the filter keeps the metrics in UnitTestTotals order.
            Assert.Equal(new[] { "FixtureCount=1", "TotalTime=0.01", "NotRun=1", "Skipped=1" },
                result.UnitTestTotals.Where(m => new[] { "FixtureCount", "TotalTime", "NotRun", "Skipped" }.Contains(m.Name)).Select(m => $"{m.Name}={m.Value:0.##}"));
        }

        /// <summary>
        /// Mocha registers the tests of its xunit console output, and writes them to the Report File
        /// only when one is given.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("out/results.xml")]
        public void MochaRegistersTheTestsOfItsOutputWithOrWithoutAReportFile(string reportFile)
        {
            var server = new UnitTestServer();
            var stage = new StageRunner((IAgentCallbackService)server.GetTransparentProxy(), new BuildDTO(7) { Configuration = new SecurableEntityDTO(Guid.NewGuid()) }, new StageDTO { Id = Guid.NewGuid() });
            var action = new MochaAction { WorkingDirectory = stage.WorkspacePath, ReportFile = reportFile };
            // OnInterpretResult is non-public, so it is reached by reflection and called with the
            // stage context, 'mocha', 0 and the console output.
            var interpret = typeof(MochaAction).GetMethod("OnInterpretResult", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            // A false return fails the assert, with the stage's error texts as the message.
            Assert.True((bool)interpret.Invoke(action, new object[] { stage.Context, "mocha", 0, @"<testsuite name=""Mocha Tests"" tests=""1"" failures=""0"" errors=""0"" skipped=""0"" time=""0.01"">
<testcase classname=""Math"" name=""adds two"" time=""0.01""/>
</testsuite>" }), string.Join("\n", stage.Texts(MessageStatusType.Error)));
            // The suite name becomes the assembly. The classname 'Math' has no dot, and the line
            // shows '_' as its namespace.
            Assert.Equal(new[] { "Mocha Tests/_/Math/adds two: Success success=True executed=True" }, server.Tests);
            // The report is written under out/ only when ReportFile is set; with a null ReportFile
            // no such file appears.
            Assert.Equal(reportFile != null, File.Exists(System.IO.Path.Combine(stage.WorkspacePath, "out", "results.xml")));
        }

        /// <summary>
        /// Failing and erroring tests are registered and counted; with the fail options off only the
        /// System Out Error Match decides, on the report's system-out text.
        /// </summary>
        [Theory]
        [InlineData("connected to localhost", true)]
        [InlineData("Error: disk full", false)]
        public void JUnitResultsAreRegisteredAndSystemOutIsMatched(string systemOut, bool success)
        {
            var action = new ImportJUnitTestsAction();
            // fail: false turns both fail options off, so only the System Out Error Match can fail
            // the stage here.
            var import = Run(action, "TEST-com.acme.MathTest.xml", @"<?xml version=""1.0"" encoding=""UTF-8""?>
<testsuites>
  <testsuite name=""com.acme.MathTest"" package=""acme-core"" tests=""4"" skipped=""1"" failures=""1"" errors=""1"" timestamp=""2024-01-02T10:11:12"" hostname=""localhost"" time=""0.25"">
    <properties>
      <property name=""java.version"" value=""17.0.9"" />
    </properties>
    <testcase name=""adds_two"" classname=""com.acme.MathTest"" time=""0.01"" />
    <testcase name=""divides"" classname=""com.acme.MathTest"" time=""0.02"">
      <failure message=""expected:&lt;2&gt; but was:&lt;3&gt;"" type=""java.lang.AssertionError"">java.lang.AssertionError: expected:&lt;2&gt; but was:&lt;3&gt;
	at com.acme.MathTest.divides(MathTest.java:12)</failure>
    </testcase>
    <testcase name=""crashes"" classname=""com.acme.MathTest"" time=""0.01"">
      <error message=""boom"" type=""java.lang.IllegalStateException"">java.lang.IllegalStateException: boom</error>
    </testcase>
    <testcase name=""later"" classname=""com.acme.MathTest"" time=""0"">
      <skipped message=""not yet"" />
    </testcase>
    <system-out><![CDATA[" + systemOut + @"]]></system-out>
    <system-err><![CDATA[]]></system-err>
  </testsuite>
</testsuites>", fail: false);

            Assert.Equal(success, import.Result.Success);
            // The package becomes the assembly, and the classname splits into namespace and
            // fixture. Messages come from the message attribute, not the element text. A skipped
            // JUnit case counts success=False, unlike NUnit 3 and xUnit skips.
            Assert.Equal(new[]
            {
                "acme-core/com.acme/MathTest/adds two: Success success=True executed=True",
                "acme-core/com.acme/MathTest/crashes: Error success=False executed=True boom",
                "acme-core/com.acme/MathTest/divides: Failure success=False executed=True expected:<2> but was:<3>",
                "acme-core/com.acme/MathTest/later: Skipped success=False executed=False not yet",
            }, import.Server.Tests.OrderBy(t => t));
            // The counts match the report's tests, failures, errors and skipped attributes, with
            // the skipped case also counted as NotRun.
            Assert.Equal("CaseCount=4 Passed=1 Failed=1 Error=1 Inconclusive=0 NotRun=1 Ignored=0 Skipped=1", import.Totals);
            // The logged error is the matching system-out text itself, and nothing else is logged
            // as an error.
            Assert.Equal(success ? "" : "Error: disk full", import.Errors);
        }

        /// <summary>
        /// Each importer's own error branches: no file matches the pattern, or the file is no report.
        /// </summary>
        [Theory]
        [InlineData(typeof(ImportNUnitTestsAction), false)]
        [InlineData(typeof(ImportNUnitTestsAction), true)]
        [InlineData(typeof(ImportXUnitTestsAction), false)]
        [InlineData(typeof(ImportXUnitTestsAction), true)]
        [InlineData(typeof(ImportMSTestTestsAction), false)]
        [InlineData(typeof(ImportMSTestTestsAction), true)]
        [InlineData(typeof(ImportJUnitTestsAction), false)]
        [InlineData(typeof(ImportJUnitTestsAction), true)]
        public void AMissingOrUnreadableReportFailsTheImport(Type importer, bool fileExists)
        {
            // 'Tests run: 3, Failures: 1' is plain text that no importer reads as a report, while
            // null writes no file at all.
            var import = Run((ImportTestsBaseAction)Activator.CreateInstance(importer), "results.xml", fileExists ? "Tests run: 3, Failures: 1" : null);

            // Both branches fail the stage and register no tests.
            Assert.False(import.Result.Success);
            Assert.Empty(import.Server.Tests);
            // Only the start is checked: the report path followed by two spaces.
            if (fileExists)
                Assert.StartsWith("Error importing file " + import.Path + "  ", import.Errors);
            else
                Assert.Equal("No input files were found that match the specified patterns.", import.Errors);
        }
    }
}
