/*
 * Parses a VSTest TRX report into unit test records and summary metrics. `ParseReport` loads the
 * XML and takes the namespace from the root. It requires a `TestRun` with `Results`,
 * `TestDefinitions` and `ResultSummary`. It reads counters from the summary, reads definitions and
 * results into Trx DTOs, and pairs each result with its definition by `TestId`.
 * `CreateUnitTestDtoFromTrx` turns each pair into a context unit test. Fixture count and total
 * time come from those units; the other totals come from the report counters. `ParseOutput` always
 * throws, so this helper works only from a report file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
    public class VSTestConsoleParserHelper : UnitTestParserHelperBase
	{
		/// <summary>
		/// Builds one unit test record from a result and its matching definition. Names come from
		/// the definition, while outcome, duration and error details come from the result.
		/// </summary>
		private static IUnitTestInfo CreateUnitTestDtoFromTrx(TrxUnitTestResult result, TrxUnitTestDefinition definition, IBuildSteppingContext context)
		{
			string namespaceName = string.Empty;
			string fixtureName = string.Empty;

			// The assembly name is the file name of the test method's code base.
			string assemblyName = PathUtilities.GetFileName(definition.TestMethod.CodeBase);

			// Parse the class name into the namespace and fixture name.
			var regEx = new Regex("^(?<namespace>.*)\\.(?<fixture>.*)");
			// The greedy first group stops at the last dot, so "A.B.C" gives namespace "A.B" and
			// fixture "C". A class name with no dot leaves both empty.
			var match = regEx.Match(definition.TestMethod.ClassName);
			if (match.Success)
			{
				namespaceName = match.Groups["namespace"].Value;
				fixtureName = match.Groups["fixture"].Value;
			}

			string testName = result.TestName;
			var testResult = TrxTestResultMapping.MapResult(result.Outcome, out var message);
			var testExecuted = TrxTestResultMapping.HasTestExecuted(result.Outcome);
			var testSuccessful = TrxTestResultMapping.IsTestSuccessful(result.Outcome);
			// Seconds as a decimal, for example 00:00:01.5 gives 1.5.
			var duration = Convert.ToDecimal(result.Duration.TotalSeconds);

			// A missing message or stack trace becomes an empty string.
			var errorMessage = result.Output.ErrorInfo.Message ?? string.Empty;
			var stackTrace = result.Output.ErrorInfo.StackTrace ?? string.Empty;

			var unitTest = context.CreateUnitTest(assemblyName, namespaceName, fixtureName, testName, testSuccessful, testResult, testExecuted, duration, errorMessage, stackTrace, message);

			return unitTest;
		}

		public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
		{
			var fileName = ReportFile;

			// A missing file or unparsable XML is reported as `ParsingException`, so callers
			// handle one exception type.
			if (!File.Exists(fileName))
			{
				throw new ParsingException($"Report File Name: {fileName} does not exist");
			}

			XDocument testDocument = null;

			try
			{
				testDocument = XDocument.Load(fileName);
			}
			catch (Exception e)
			{
				throw new ParsingException($"The report file '{fileName}' is invalid XML. Details: {e.Message}");
			}

			// TRX files put elements in a default namespace. Taking it from the root lets the
			// element lookups below match; it stays empty if there is no root.
			XNamespace nameSpace = string.Empty;

			if (testDocument.Root != null)
			{
				nameSpace = testDocument.Root.Name.Namespace;
			}

			// The first `TestRun` anywhere in the document is used. The three sections below must
			// be its direct children, or parsing stops with `ParsingException`.
			var testRunRootElement = testDocument.Descendants(nameSpace + "TestRun").FirstOrDefault();
			if (testRunRootElement == null)
				throw new ParsingException($"Report {fileName} does not contain a TestRun element");

			var testResultsNode = testRunRootElement.Element(nameSpace + "Results");
			if (testResultsNode == null)
				throw new ParsingException($"Report {fileName} does not contain a Results element");
			var testDefinitionsNode = testRunRootElement.Element(nameSpace + "TestDefinitions");
			if (testDefinitionsNode == null)
				throw new ParsingException($"Report {fileName} does not contain a TestDefinitions element");
			var testSummaryNode = testRunRootElement.Element(nameSpace + "ResultSummary");
			if (testSummaryNode == null)
				throw new ParsingException($"Report {fileName} does not contain a ResultSummary element");

			var trxResultSummary = GetTrxResultsSummary(testSummaryNode);
			// `testDefinitions` is a deferred query, so each lookup below enumerates and rebuilds
			// the definition elements again.
			var testDefinitions = GetTrxUnitTestDefinitions(testDefinitionsNode);
			var units = GetTrxUnitTestResults(testResultsNode)
				.Select(result =>
				{
					// Pairs a result with its definition by `TestId`. If no id matches,
					// `definition` is null.
					var definition = testDefinitions.FirstOrDefault(def => def.TestId == result.TestId);
					var unit = CreateUnitTestDtoFromTrx(result, definition, context);
					return unit;
				}).ToList();

			// Fixtures and the total time come from the parsed units, while the other summary
			// metrics use the report's own counters, so the two can differ.
			var fixtures = units.Select(x => x.FixtureHash).Distinct().Count();
			var cases = units.Count();
			trxResultSummary.FixtureCount = fixtures;
			trxResultSummary.TotalTime = units.Sum(x => x.TestTime);

			// The Shelved metric is recorded as 0 here. The shelved count computed below goes into
			// the log and the returned result.
			var summaryMetrics = new List<IMetricTotalInfo>
			{
				context.CreateMetricTotal("UnitTests", "FixtureCount", trxResultSummary.FixtureCount, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "CaseCount", trxResultSummary.Total, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "TotalTime", trxResultSummary.TotalTime, MetricType.Time),
				context.CreateMetricTotal("UnitTests", "Passed", trxResultSummary.Passed, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Failed", trxResultSummary.Failed, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Error", trxResultSummary.Errors, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "NotRun", trxResultSummary.NotRun, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Inconclusive", trxResultSummary.Inconclusive, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Ignored", trxResultSummary.Ignored, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Skipped", trxResultSummary.Skipped, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Invalid", trxResultSummary.Invalid, MetricType.Integer),
				context.CreateMetricTotal("UnitTests", "Shelved", 0m, MetricType.Integer)
			};

			// Counted from the parsed units through the context.
			var shelved = UnitTestHelper.GetShelvedTestCount(context, units);
			context.Log.Debug(
				nameof(VSTestConsoleParserHelper),
				"VSTest parser results are: Fixtures: {0};  Cases: {1};  Total: {2};  Passes: {3};  Failures: {4};  Errors: {5}; Inconclusive: {6}; NotRun: {7}; Ignored: {8}; Skipped: {9}; Invalid: {10}; Shelved: {11}; TotalTime: {12}",
				fixtures, cases, trxResultSummary.Total, trxResultSummary.Passed, trxResultSummary.Failed,
				trxResultSummary.Errors, trxResultSummary.Inconclusive, trxResultSummary.NotRun, trxResultSummary.Ignored, trxResultSummary.Skipped,
				trxResultSummary.Invalid, shelved, trxResultSummary.TotalTime);

			// The first two values are the computed fixtures and cases; the remaining counts come
			// from the report's counters.
			return new UnitTestParseResult(fixtures, cases, trxResultSummary.Total, trxResultSummary.Passed,
				trxResultSummary.Failed, trxResultSummary.Errors, trxResultSummary.Inconclusive, trxResultSummary.NotRun, 
				trxResultSummary.Ignored, trxResultSummary.Skipped, trxResultSummary.Invalid, shelved, units, trxResultSummary.TotalTime, summaryMetrics);
		}

		/// <summary>
		/// No text output parsing exists for this runner, so this always throws.
		/// </summary>
		public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
		{
			throw new ParsingException("VSTest.Console did not produce a trx report file.");
		}

		/// <summary>
		/// Reads only direct `UnitTest` children in the element's default namespace; other
		/// definition element names are skipped.
		/// </summary>
		private static IEnumerable<TrxUnitTestDefinition> GetTrxUnitTestDefinitions(XElement testDefinitions)
		{
			XNamespace ns = testDefinitions.GetDefaultNamespace();
			return testDefinitions.Elements(ns + "UnitTest").Select(e => GetTrxUnitTestDefinition(e));
		}

		/// <summary>
		/// Missing attributes leave defaults. A malformed `id` makes `new Guid` throw
		/// `FormatException`.
		/// </summary>
		private static TrxUnitTestDefinition GetTrxUnitTestDefinition(XElement testDefinition)
		{
			var def = new TrxUnitTestDefinition();

			var attribute = testDefinition.Attribute("name");
			if (attribute != null)
				def.Name = attribute.Value;
			attribute = testDefinition.Attribute("id");
			if (attribute != null)
				def.TestId = new Guid(attribute.Value);

			XNamespace ns = testDefinition.GetDefaultNamespace();
			XElement testMethod = testDefinition.Element(ns + "TestMethod");
			if (testMethod != null)
			{
				attribute = testMethod.Attribute("codeBase");
				if (attribute != null)
					def.TestMethod.CodeBase = attribute.Value;
				attribute = testMethod.Attribute("className");
				if (attribute != null)
					def.TestMethod.ClassName = attribute.Value;
				attribute = testMethod.Attribute("name");
				if (attribute != null)
					def.TestMethod.Name = attribute.Value;
			}

			return def;
		}

		/// <summary>
		/// Reads only direct `UnitTestResult` children. Nested `InnerResults` are not visited.
		/// </summary>
		private static IEnumerable<TrxUnitTestResult> GetTrxUnitTestResults(XElement testResults)
		{
			XNamespace ns = testResults.GetDefaultNamespace();
			return testResults.Elements(ns + "UnitTestResult").Select(e => GetTrxUnitTestResult(e));
		}

		/// <summary>
		/// Counters missing from the report stay zero; FixtureCount and TotalTime are not set
		/// here but from the parsed units.
		/// </summary>
		private static TrxResultsSummary GetTrxResultsSummary(XElement testSummary)
		{
			// As a struct, every counter starts at zero, which is the value kept for any missing
			// attribute.
			var counters = new TrxResultsSummary();

			XNamespace ns = testSummary.GetDefaultNamespace();
			// Takes the first `Counters` element anywhere under the summary; without one, all
			// counters stay zero.
			XElement countersElement = testSummary.Descendants(ns + "Counters").FirstOrDefault();
			if (countersElement != null)
			{
				// `Convert.ToInt32` throws on non-numeric attribute text.
				var attribute = countersElement.Attribute("total");
				if (attribute != null)
					counters.Total = Convert.ToInt32(attribute.Value);

				attribute = countersElement.Attribute("passed");
				if (attribute != null)
					counters.Passed = Convert.ToInt32(attribute.Value);

				attribute = countersElement.Attribute("failed");
				if (attribute != null)
					counters.Failed = Convert.ToInt32(attribute.Value);

				attribute = countersElement.Attribute("error");
				if (attribute != null)
					counters.Errors = Convert.ToInt32(attribute.Value);

				// For example, aborted=1 and notExecuted=3 give Skipped 3 and then NotRun 4 after
				// the sum below.
				attribute = countersElement.Attribute("aborted");
				if (attribute != null)
					counters.NotRun = Convert.ToInt32(attribute.Value);

				attribute = countersElement.Attribute("inconclusive");
				if (attribute != null)
					counters.Inconclusive = Convert.ToInt32(attribute.Value);

				attribute = countersElement.Attribute("notExecuted");
				if (attribute != null)
					counters.Skipped = Convert.ToInt32(attribute.Value);

				// This adds Ignored, Invalid and Skipped to the aborted value read above; only
				// Skipped is set, so NotRun is the aborted and not executed counts.
				counters.NotRun += counters.Ignored + counters.Invalid + counters.Skipped;
			}

			return counters;
		}

		private static TrxUnitTestResult GetTrxUnitTestResult(XElement testResult)
		{
			var result = new TrxUnitTestResult();

			// `Guid`, `TimeSpan`, `DateTime` and `Enum` parsing each throw on malformed text,
			// which aborts the whole report parse.
			var attribute = testResult.Attribute("executionId");
			if (attribute != null)
				result.ExecutionId = new Guid(attribute.Value);
			attribute = testResult.Attribute("testId");
			if (attribute != null)
				result.TestId = new Guid(attribute.Value);
			attribute = testResult.Attribute("testName");
			if (attribute != null)
				result.TestName = attribute.Value;
			attribute = testResult.Attribute("computerName");
			if (attribute != null)
				result.ComputerName = attribute.Value;
			attribute = testResult.Attribute("duration");
			if (attribute != null)
				result.Duration = TimeSpan.Parse(attribute.Value);
			attribute = testResult.Attribute("startTime");
			if (attribute != null)
				result.StartTime = DateTime.Parse(attribute.Value);
			attribute = testResult.Attribute("endTime");
			if (attribute != null)
				result.EndTime = DateTime.Parse(attribute.Value);
			attribute = testResult.Attribute("outcome");
			if (attribute != null)
				result.Outcome = (TrxResultOutcome)Enum.Parse(typeof(TrxResultOutcome),attribute.Value);

			XNamespace ns = testResult.GetDefaultNamespace();
			// `Output` is assigned only when an `Output` element is present.
			XElement testOutput = testResult.Element(ns + "Output");
			if (testOutput != null)
				result.Output = GetTrxResultOutput(testOutput);

			return result;
		}

		private static TrxResultOutput GetTrxResultOutput(XElement element)
		{
			var output = new TrxResultOutput();

			XNamespace ns = element.GetDefaultNamespace();
			// Message and stack trace are read only as direct children of `ErrorInfo`; absent ones
			// keep their defaults.
			XElement testOutputErrorInfo = element.Element(ns + "ErrorInfo");
			if (testOutputErrorInfo != null)
			{
				XElement errorInfoMessage = testOutputErrorInfo.Element(ns + "Message");
				if (errorInfoMessage != null)
					output.ErrorInfo.Message = errorInfoMessage.Value;
				XElement errorInfoStackTrace = testOutputErrorInfo.Element(ns + "StackTrace");
				if (errorInfoStackTrace != null)
					output.ErrorInfo.StackTrace = errorInfoStackTrace.Value;
			}

			return output;
		}
	}

	/// <summary>
	/// A value type, so `ParseReport` edits its own local copy. `Ignored` and `Invalid` are never
	/// assigned in this file and stay zero.
	/// </summary>
	public struct TrxResultsSummary
	{
		public int Skipped { get; set; }
		public int Ignored{ get; set; }
		public int NotRun { get; set; }
		public int Invalid { get; set; }
		public int Inconclusive { get; set; }
		public int Total { get; set; }
		public int FixtureCount { get; set; }

		public int Errors { get; set; }
		public int Failed { get; set; }
		public int Passed { get; set; }
		public decimal TotalTime { get; set; }
	}
}
