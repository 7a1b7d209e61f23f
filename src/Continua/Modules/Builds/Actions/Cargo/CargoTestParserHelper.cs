using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Shared.Exceptions;
using Continua.Shared.Metrics;

namespace Continua.Modules.Builds.Actions.Cargo
{
    /// <summary>
    /// Parses the console text of a cargo test run; there are no report files, so only ParseOutput
    /// is supported.
    /// </summary>
    public class CargoTestParserHelper : UnitTestParserHelperBase
    {
        /// <summary>
        /// Group 1 is the crate or binary name, which becomes the assembly for the tests that
        /// follow until the next header.
        /// </summary>
        private static readonly Regex SuiteHeaderRegex = new Regex(@"Running (?:unittests|tests) (.+?) \((.+?)\)", RegexOptions.Compiled);
        private static readonly Regex DocTestHeaderRegex = new Regex(@"^Doc-tests (.+)", RegexOptions.Compiled);
        /// <summary>
        /// Group 3 is the optional text after "ignored," and is used as the ignore reason.
        /// </summary>
        private static readonly Regex TestResultLineRegex = new Regex(
            @"^test (.+?) \.\.\. (ok|FAILED|ignored)(?:,\s*(.+))?",
            RegexOptions.Compiled);
        private static readonly Regex FailureDetailHeaderRegex = new Regex(
            @"^---- (.+?) stdout ----",
            RegexOptions.Compiled);
        /// <summary>
        /// Group 7 is the elapsed seconds, e.g. "finished in 0.02s" yields 0.02; one summary
        /// appears per suite and all are summed.
        /// </summary>
        private static readonly Regex SummaryRegex = new Regex(
            @"^test result: (ok|FAILED)\. (\d+) passed; (\d+) failed; (\d+) ignored; (\d+) measured; (\d+) filtered out; finished in (.+)s",
            RegexOptions.Compiled);

        // New-style panic messages (Rust 1.73+):
        //   thread 'tests::my_test' panicked at src/lib.rs:42:9:
        //   assertion failed: false
        // An optional numeric thread id in parentheses may follow the thread name.
        private static readonly Regex PanicNewRegex = new Regex(
            @"thread '.*?' (?:\(\d+\) )?panicked at .+:\d+:\d+:\s*\n(.+)",
            RegexOptions.Compiled | RegexOptions.Singleline);

        // Old-style panic messages (pre-1.73):
        //   thread 'tests::my_test' panicked at 'my error message', src/lib.rs:42:9
        // The message is single-quoted on the same line and file:line:col follows after the quote.
        private static readonly Regex PanicOldRegex = new Regex(
            @"thread '.*?' panicked at ['\""](.+?)['\""],?\s*.+:\d+:\d+",
            RegexOptions.Compiled | RegexOptions.Singleline);

        public override UnitTestParseResult ParseReport(IBuildSteppingContext context)
        {
            throw new NotImplementedException("Cargo test does not produce report files. Use ParseOutput instead.");
        }

        public override UnitTestParseResult ParseOutput(IBuildSteppingContext context)
        {
            if (string.IsNullOrWhiteSpace(ConsoleOutput))
            {
                throw new ParsingException("No console output available to parse.");
            }

            // Both line endings are accepted so output captured on any platform splits the same
            // way.
            var lines = ConsoleOutput.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var testResults = new List<IUnitTestInfo>();

            int passed = 0;
            int failed = 0;
            int ignored = 0;
            decimal totalDurationSeconds = 0m;

            // Holds one key per distinct assembly-and-fixture pair; its size becomes FixtureCount.
            var seenFilteredNames = new HashSet<string>(StringComparer.Ordinal);

            // Tests seen before any suite header are grouped under "_".
            string currentAssembly = "_";

            // First pass: collect failure details for each test
            var failureMessages = new Dictionary<string, string>(StringComparer.Ordinal);
            // Failure details are printed after the result lines, so they must be gathered in a
            // separate pass before results are built.
            CollectFailureDetails(lines, failureMessages);

            // Second pass: parse test results and summaries
            for (int i = 0; i < lines.Length; i++)
            {
                // Only leading whitespace is removed, so suite headers indented by cargo still
                // match the anchored patterns.
                string line = lines[i].TrimStart();

                // Track suite header
                var suiteMatch = SuiteHeaderRegex.Match(line);
                if (suiteMatch.Success)
                {
                    currentAssembly = suiteMatch.Groups[1].Value;
                    continue;
                }
                var docMatch = DocTestHeaderRegex.Match(line);
                if (docMatch.Success)
                {
                    // The "Doc-tests" prefix is what SplitTestName checks to switch to the " - "
                    // separator, so it must stay.
                    currentAssembly = "Doc-tests " + docMatch.Groups[1].Value;
                    continue;
                }

                // Parse test result lines
                var resultMatch = TestResultLineRegex.Match(line);
                if (resultMatch.Success)
                {
                    string fullTestName = resultMatch.Groups[1].Value;
                    string resultWord = resultMatch.Groups[2].Value;
                    string ignoreReason = resultMatch.Groups[3].Success ? resultMatch.Groups[3].Value.Trim() : null;

                    SplitTestName(fullTestName, currentAssembly, out var fixture, out var testName);

                    // Track unique fixtures for FixtureCount.
                    // Use assembly::fixture for uniqueness across assemblies.
                    if (!string.IsNullOrEmpty(fixture))
                    {
                        seenFilteredNames.Add(currentAssembly + "::" + fixture);
                    }
                    else
                    {
                        // Tests with no module path count the assembly itself as one fixture.
                        seenFilteredNames.Add(currentAssembly);
                    }

                    bool passedTest = false;
                    bool analyzeResult = true;
                    BuildStepUnitTestResult testResult = BuildStepUnitTestResult.Success;
                    string errorMessage = string.Empty;
                    string stackTrace = string.Empty;
                    string resultState = string.Empty;

                    switch (resultWord)
                    {
                        case "ok":
                            passedTest = true;
                            testResult = BuildStepUnitTestResult.Success;
                            passed++;
                            break;

                        case "FAILED":
                            passedTest = false;
                            testResult = BuildStepUnitTestResult.Failure;
                            failed++;
                            // Keyed by the exact full test name; a failed test with no matching
                            // "---- name stdout ----" section keeps empty message and stack trace.
                            if (failureMessages.TryGetValue(fullTestName, out var detail))
                            {
                                ParseFailureDetail(detail, out errorMessage, out stackTrace);
                            }

                            break;

                        case "ignored":
                            passedTest = false;
                            testResult = BuildStepUnitTestResult.Inconclusive;
                            resultState = string.IsNullOrEmpty(ignoreReason) ? "Ignored" : "Ignored: " + ignoreReason;
                            // Ignored tests are reported but excluded from result analysis, and
                            // are counted as both NotRun and Ignored.
                            analyzeResult = false;
                            ignored++;
                            break;
                    }

                    // Per-test duration is not in the output, so every test gets 0; only the
                    // summed summary time is reported.
                    testResults.Add(context.CreateUnitTest(
                        currentAssembly,
                        string.Empty,
                        fixture,
                        testName,
                        passedTest,
                        testResult,
                        analyzeResult,
                        0m,
                        errorMessage,
                        stackTrace,
                        resultState));
                    continue;
                }

                // Parse the summary line for total duration
                var summaryMatch = SummaryRegex.Match(line);
                if (summaryMatch.Success)
                {
                    // Invariant culture keeps the decimal point fixed regardless of the agent's
                    // locale; an unparsable time is skipped.
                    if (decimal.TryParse(summaryMatch.Groups[7].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dur))
                    {
                        totalDurationSeconds += dur;
                    }
                }
            }

            int caseCount = passed + failed + ignored;
            int fixtureCount = seenFilteredNames.Count;
            var metrics = new List<IMetricTotalInfo>
            {
                context.CreateMetricTotal("UnitTests", "FixtureCount", fixtureCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "CaseCount", caseCount, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "TotalTime", totalDurationSeconds, MetricType.Time),
                context.CreateMetricTotal("UnitTests", "Passed", passed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Failed", failed, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Error", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "NotRun", ignored, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Inconclusive", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Ignored", ignored, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Skipped", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Invalid", 0, MetricType.Integer),
                context.CreateMetricTotal("UnitTests", "Shelved", 0, MetricType.Integer)
            };
            // Shelved count is computed from the built results rather than from the output.
            int shelvedTestCount = UnitTestHelper.GetShelvedTestCount(context, testResults, null);
            return new UnitTestParseResult(
                fixtureCount, caseCount, caseCount,
                passed, failed, 0, 0,
                ignored, ignored, 0, 0,
                shelvedTestCount,
                testResults, totalDurationSeconds, metrics);
        }

        /// <summary>
        /// Collects all failure detail sections from the output and stores them keyed by
        /// the test name from the section header so they can be looked up later by TEST line.
        /// </summary>
        private void CollectFailureDetails(
            string[] lines,
            Dictionary<string, string> failureMessages)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimStart();
                var detailMatch = FailureDetailHeaderRegex.Match(line);
                if (!detailMatch.Success)
                {
                    continue;
                }

                string testName = detailMatch.Groups[1].Value;
                var contentLines = new List<string>();

                // Skip to next line after header, collect until next header or end
                i++;
                // Collection starts on the line after the header and stops at the next header, the
                // "failures:" list or the end.
                for (; i < lines.Length; i++)
                {
                    string contentLine = lines[i];
                    string trimmed = contentLine.TrimStart();

                    if (FailureDetailHeaderRegex.IsMatch(trimmed))
                    {
                        // Steps back one line so the outer loop's increment lands on this header
                        // and it is processed as a new section.
                        i--; // back up so outer loop processes this header
                        break;
                    }

                    // Stop at the "failures:" listing
                    if (trimmed == "failures:")
                    {
                        break;
                    }

                    contentLines.Add(contentLine);
                }

                // Trim trailing blank lines
                while (contentLines.Count > 0 &&
                       string.IsNullOrWhiteSpace(contentLines[contentLines.Count - 1]))
                {
                    contentLines.RemoveAt(contentLines.Count - 1);
                }

                // A repeated test name overwrites the earlier section.
                failureMessages[testName] = string.Join(Environment.NewLine, contentLines);
            }
        }

        /// <summary>
        /// Parses failure detail content into result message and stack trace.
        /// </summary>
        /// <remarks>
        /// Handles two Rust panic formats:
        /// - New-style (Rust 1.73+): "thread 'name' panicked at file:line:col:\n  message"
        ///   The file:line:col is on the line BEFORE the actual message.
        /// - Old-style (pre-1.73): "thread 'name' panicked at 'message', file:line:col"
        ///   The message is in single quotes on the same line.
        /// </remarks>
        private static void ParseFailureDetail(string detail, out string message, out string stackTrace)
        {
            // Try new-style format first
            var match = PanicNewRegex.Match(detail);
            // The new style is tried first because the old pattern needs a quote after "panicked
            // at", which new-style output lacks.
            if (match.Success)
            {
                message = match.Groups[1].Value.Trim();
                // Stack trace = everything before the message
                stackTrace = detail.Substring(0, match.Groups[1].Index).Trim();
                return;
            }

            // Try old-style format
            match = PanicOldRegex.Match(detail);
            if (match.Success)
            {
                message = match.Groups[1].Value.Trim();
                // Stack trace = everything up to the end of the match
                stackTrace = detail.Substring(0, match.Index + match.Length).Trim();
                return;
            }

            // No panic format recognized, use full content as message
            message = detail.Trim();
            stackTrace = string.Empty;
        }

        /// <summary>
        /// Splits a full test name into Fixture and TestName components.
        /// For regular tests, the fixture is the module path before the last "::" (e.g. "add" in "add::simple").
        /// An empty module path leaves the Fixture empty.
        /// Doc-tests use " - " as the separator, splitting at its first occurrence.
        /// </summary>
        internal static void SplitTestName(string fullTestName, string assembly,
            out string fixture, out string testName)
        {
            if (assembly != null && assembly.StartsWith("Doc-tests"))
            {
                int separatorIndex = fullTestName.IndexOf(" - ", StringComparison.Ordinal);
                // A separator at position 0 is treated as absent, so the fixture is never
                // empty-before-separator.
                if (separatorIndex > 0)
                {
                    fixture = fullTestName.Substring(0, separatorIndex);
                    testName = fullTestName.Substring(separatorIndex + 3);
                }
                else
                {
                    fixture = string.Empty;
                    testName = fullTestName;
                }
                return;
            }

            int idx = fullTestName.LastIndexOf("::", StringComparison.Ordinal);
            // Splits at the last "::", e.g. "a::b::c" gives fixture "a::b" and name "c"; a leading
            // "::" leaves the fixture empty.
            if (idx > 0)
            {
                fixture = fullTestName.Substring(0, idx);
                testName = fullTestName.Substring(idx + 2);
            }
            else
            {
                fixture = string.Empty;
                testName = fullTestName;
            }
        }
    }
}
