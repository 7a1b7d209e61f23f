/*
 * Defines a build action that runs cargo test, registers the parsed test results with the server
 * and decides pass or fail from the exit code. The constructor turns on output capture so that
 * OnInterpretResult receives the console text that CargoTestParserHelper parses. Before base
 * validation, Validate rejects a doc-test run combined with target selection, No Run or named
 * targets. GetCommandLine lays out the toolchain, the subcommand, the flags, shared arguments and
 * the name filter, then harness arguments after one -- separator. Parsing feeds only registration
 * and logging; the return value depends on WaitForCompletion, any earlier build failure, the exit
 * code and FailOnTestFailure.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Cargo;

/// <summary>
/// Compiles and runs Rust test targets using <c>cargo test</c>.
/// </summary>
[DataContract]
[PlugIn("Testing", "Cargo Test",
    DefaultInstanceName = "Cargo Test [${Project}]",
    HelpUrlKey = "CargoTestActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
[PlugInGroupOrder("Packages", 1)]
[PlugInGroupOrder("Targets", 2)]
[PlugInGroupOrder("Compilation", 3)]
[PlugInGroupOrder("Output", 4)]
[PlugInGroupOrder("Additional Arguments", 5)]
[PlugInGroupOrder("Options", 6)]
[PlugInGroupOrder("Environment", 7)]
public class CargoTestAction : CargoCompilationActionBase
{
    public CargoTestAction() : base()
    {
        // cargo test writes textual summary output this plugin parses in OnInterpretResult.
        RequireOutput = true;
    }

    /// <summary>
    /// Adds --doc. Validate rejects it together with any target type, All Targets, No Run or a
    /// named target, and the VisibilityRules on those properties hide them while it is ticked.
    /// </summary>
    [DataMember(Order = 49)]
    [PlugInProperty("Targets", "Doc tests only", Order = 49, Group = "Targets",
        Type = PlugInPropertyType.Boolean, Default = "False", Description = "Test only documentation examples. [--doc]",
        HoverInformation = "Runs only the code examples embedded in documentation comments. Each example is compiled and executed separately to verify it works. Cannot be combined with target selection or No Run.")]
    public bool Doc { get; set; }

    // ── Targets (override base for VisibilityRule on Doc) ──────────────────

    [DataMember(Order = 50)]
    [PlugInProperty("Targets", "Test all targets", Order = 50, Group = "Targets",
        Type = PlugInPropertyType.Boolean, Default = "False", Description = "Test all targets. [--all-targets]")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override bool AllTargets { get; set; }

    /// <summary>
    /// Validate treats null and an empty array alike as no selection; only a non-empty array
    /// conflicts with Doc.
    /// </summary>
    [DataMember(Order = 51)]
    [PlugInProperty("Targets", "Test Targets", Order = 51, Group = "Targets",
        Type = PlugInPropertyType.MultipleSelection, Description = "Select specific target types to test. Leave empty for default behaviour. [--lib, --bins, --examples, --tests, --benches]",
        HoverInformation = "<strong>Lib</strong> — library unit tests<br/><strong>Bins</strong> — binary unit tests<br/><strong>Examples</strong> — example targets (compiled, not run unless named)<br/><strong>Tests</strong> — integration tests in the <code>tests/</code> directory<br/><strong>Benches</strong> — benchmark targets<br/><br/>Leave empty for default behaviour (lib + bins + tests).", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
    [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override CargoTargetSelection[]? Targets { get; set; }

    /// <summary>
    /// Bin, Example, Test and Bench are shown only when their matching target type is selected, All
    /// Targets is off and Doc is off. A non-blank value in any of them makes Validate fail when Doc
    /// is set.
    /// </summary>
    [DataMember(Order = 52)]
    [PlugInProperty("Targets", "Bin", Order = 52, Expandable = true, Group = "Targets",
        Type = PlugInPropertyType.Text, Description = "Space-separated binary target names. [--bin]",
        HoverInformation = "Test only the specified binary targets by name. Each space-separated name is passed as a separate <code>--bin</code> argument. Use instead of <strong>Bins</strong> (which selects all binaries) when you only need specific ones.")]
    [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Bins")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override string? Bin { get; set; }

    [DataMember(Order = 53)]
    [PlugInProperty("Targets", "Example", Order = 53, Expandable = true, Group = "Targets",
        Type = PlugInPropertyType.Text, Description = "Space-separated example target names. [--example]",
        HoverInformation = "Test only the specified example targets by name. Each space-separated name is passed as a separate <code>--example</code> argument.")]
    [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Examples")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override string? Example { get; set; }

    /// <summary>
    /// Chooses which test binaries are built, unlike TestName, which is added as a positional
    /// filter on the command line.
    /// </summary>
    [DataMember(Order = 54)]
    [PlugInProperty("Targets", "Test", Order = 54, Expandable = true, Group = "Targets",
        Type = PlugInPropertyType.Text, Description = "Space-separated test target names. [--test]",
        HoverInformation = "Test only the specified test targets (integration test files in the <code>tests/</code> directory or test targets declared in Cargo.toml). Each space-separated name is passed as a separate <code>--test</code> argument.<br/><br/>This selects <em>which test binary to build</em> — distinct from the Test Name filter which selects <em>which test functions to run</em> within a binary.")]
    [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Tests")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override string? Test { get; set; }

    [DataMember(Order = 55)]
    [PlugInProperty("Targets", "Bench", Order = 55, Expandable = true, Group = "Targets",
        Type = PlugInPropertyType.Text, Description = "Space-separated benchmark target names. [--bench]",
        HoverInformation = "Test only the specified benchmark targets by name. Each space-separated name is passed as a separate <code>--bench</code> argument.")]
    [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Benches")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public override string? Bench { get; set; }

    /// <summary>
    /// Expanded and trimmed in GetCommandLine and placed before any -- separator. If it is blank
    /// after expansion, no filter argument is added at all.
    /// </summary>
    [DataMember(Order = 56)]
    [PlugInProperty("Targets", "Test Name", Order = 56, Expandable = true, Group = "Targets",
        Type = PlugInPropertyType.Text, Description = "Filter tests by name substring. Only tests containing this string will be run. [TESTNAME]",
        HoverInformation = "Substring filter — only tests whose fully qualified name contains this string will run. This is not a regex; it is a simple substring match.")]
    public string? TestName { get; set; }

    // ── Compilation ────────────────────────────────────────────────────────

    [DataMember(Order = 65)]
    [PlugInProperty("Compilation", "No run (compile only)", Order = 65, Group = "Compilation",
        Type = PlugInPropertyType.Boolean, Default = "False", Description = "Compile tests but do not run them. [--no-run]",
        HoverInformation = "Compiles all test targets without executing them. Useful for verifying that tests compile successfully, for example in a separate CI stage before running them.")]
    [VisibilityRule("Doc", PlugInRuleOperator.EqualTo, "False")]
    public bool NoRun { get; set; }

    // ── Options ────────────────────────────────────────────────────────────

    [DataMember(Order = 72)]
    [PlugInProperty("Options", "No fail fast", Order = 72, Group = "Options",
        Type = PlugInPropertyType.Boolean, Default = "False", Description = "Run all tests regardless of failure. [--no-fail-fast]",
        HoverInformation = "By default, Cargo stops as soon as any test suite fails. Enable this to run <em>all</em> test suites regardless of failures. <strong>Recommended for CI</strong> so that all failures are reported in a single run.")]
    public bool NoFailFast { get; set; }

    /// <summary>
    /// Kept as a string so it can hold an expression. After expansion only a positive integer is
    /// used, so blank, 0, negative or non-numeric values leave the cargo default. For example, " 4
    /// " gives --test-threads with 4, while "x" is ignored without a message.
    /// </summary>
    [DataMember(Order = 80)]
    [PlugInProperty("Options", "Test Threads", Order = 80, Group = "Options",
        Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default = "0", Expandable = true,
        Validation = PluginValidationType.PositiveIntegerOr0,
        Description = "Number of threads for running tests in parallel. Set to 0 to use the cargo default (number of logical CPUs). [-- --test-threads]",
        HoverInformation = "Controls how many tests run concurrently within each test suite. This is independent of the Jobs setting, which controls <em>build</em> parallelism. Set to 1 to run tests sequentially — useful when tests share state or files.")]
    public string? TestThreads { get; set; }

    /// <summary>
    /// Non-blank entries are trimmed and written after the thread count, behind the same single --
    /// separator.
    /// </summary>
    [DataMember(Order = 81)]
    [PlugInProperty("Settings", "Test Binary Arguments", Order = 81, Size = 6, Type = PlugInPropertyType.Memo,
        MaxLength = 10240, Group = "Additional Arguments", Expandable = true,
        Description = "Arguments passed to the test binary after the -- separator.",
        HoverInformation = "Arguments passed directly to the Rust test harness after the <code>--</code> separator. Common options:<br/><code>--nocapture</code> — show println!/eprintln! output from tests<br/><code>--test-threads N</code> — override thread count<br/><code>--ignored</code> — run only <code>#[ignore]</code> tests<br/><code>--include-ignored</code> — run ignored tests alongside normal tests<br/><code>--exact</code> — match test name exactly instead of substring",
        PlaceHolderText = "--nocapture")]
    public string[]? TestArguments { get; set; }

    // ── Output/reporting ───────────────────────────────────────────────────

    [DataMember(Order = 85)]
    [PlugInProperty("Options", "Fail action if any tests fail", Order = 85, Group = "Options",
        Type = PlugInPropertyType.Boolean, Default = "True", Description = "Fail the action if any tests fail. Untick to always succeed regardless of test results.")]
    public bool FailOnTestFailure { get; set; }

    // ── Validation ─────────────────────────────────────────────────────────

    public override bool Validate(IExpansionContext context)
    {
        // Each check throws on the first conflict it meets, so only one message is reported even
        // when several settings clash.
        if (Doc)
        {
            // The property pattern is false for a null Targets array, so null and empty both pass.
            if (Targets is { Length: > 0 } || AllTargets)
                throw new ValidationException("Doc tests cannot be combined with target selection flags.");

            if (NoRun)
                throw new ValidationException("Doc tests cannot be combined with No Run.");

            if (!String.IsNullOrWhiteSpace(Bin) || !String.IsNullOrWhiteSpace(Example) ||
                !String.IsNullOrWhiteSpace(Test) || !String.IsNullOrWhiteSpace(Bench))
                throw new ValidationException("Doc tests cannot be combined with named target selection.");
        }

        // The base checks run only after the doc-test rules pass.
        return base.Validate(context);
    }

    // ── Command line ───────────────────────────────────────────────────────

    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
        // Each step appends in turn, so the order of these statements is the order of the cargo
        // command line.
        var arguments = new ProcessArguments(" ");

        // The toolchain argument comes before the test subcommand.
        AddToolchainArgument(arguments, context);
        arguments.Add("test");

        if (Doc)
            arguments.Add("--doc");

        if (NoRun)
            arguments.Add("--no-run");

        if (NoFailFast)
            arguments.Add("--no-fail-fast");

        // Shared compilation arguments go after the test-specific flags and before the name
        // filter.
        AddCommonArguments(arguments, context);

        // Test filter goes just before any -- separator
        string? testName = context.ExpandSafeString(TestName, "Test Name");
        // The trimmed filter is added as one argument with AutoDouble quoting.
        if (!String.IsNullOrWhiteSpace(testName))
            arguments.Add(testName!.Trim(), QuoteType.AutoDouble);

        // Test runner arguments (after --)
        string? testThreads = context.ExpandSafeString(TestThreads, "Test Threads");
        // A null TestArguments skips expansion, which leaves testBinaryArgs null and hasBinaryArgs
        // false.
        string?[]? testBinaryArgs = TestArguments != null ? context.ExpandSafeStrings(TestArguments, "Test Binary Arguments") : null;

        bool hasBinaryArgs = testBinaryArgs != null && testBinaryArgs.Any(p => !String.IsNullOrWhiteSpace(p));
        // TryParse fails for a null or non-numeric value, and the > 0 test drops 0 and negatives,
        // so 0 keeps the cargo default as the property text says.
        bool hasTestThreads = int.TryParse(testThreads?.Trim(), out int threadCount) && threadCount > 0;

        // The separator is written once, and only when something follows it. With neither value
        // set, the command ends at the filter.
        if (hasTestThreads || hasBinaryArgs)
        {
            arguments.Add("--");

            // The thread count comes before the user's harness arguments. For example, threads 2
            // and the entry --nocapture give --, then --test-threads with 2, then --nocapture.
            if (hasTestThreads)
                arguments.AddWithValue("--test-threads", threadCount.ToString());

            if (hasBinaryArgs)
            {
                foreach (string? arg in testBinaryArgs!)
                {
                    if (!String.IsNullOrWhiteSpace(arg))
                        arguments.Add(arg.Trim());
                }
            }
        }

        return arguments;
    }

    // ── Result interpretation ──────────────────────────────────────────────

    protected override bool OnInterpretResult(IBuildSteppingContext context, string? commandName, int exitCode, string? consoleOutput)
    {
        // Without waiting for the process there is no exit code or output to read, so success is
        // reported.
        if (!WaitForCompletion)
            return true;

        // A failure already recorded on the context returns false before any parsing or
        // registration.
        if (context.BuildFailedMessage != null)
            return false;

        // Parse test results from textual output
        UnitTestParseResult? results = null;
        // Blank output skips parsing and leaves results null, so only the exit code decides.
        if (!String.IsNullOrWhiteSpace(consoleOutput))
        {
            CargoTestParserHelper parser = new CargoTestParserHelper { ConsoleOutput = consoleOutput! };
            // A ParsingException or SteppingException becomes a warning and leaves results null,
            // so a bad parse never fails the action by itself. Other exception types are not
            // caught here.
            try
            {
                results = parser.ParseOutput(context);
            }
            catch (ParsingException pe)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    "Could not parse cargo test output: " + pe.Message));
            }
            catch (SteppingException ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    "An error occurred while parsing cargo test output: " + ex.Message));
            }
        }

        // Registration happens only when the parser counted at least one test, so a parse that
        // finds zero tests sends nothing to the server.
        if (results != null && results.Total > 0)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information,
                $"Cargo test results: {results}"));
            // The logged count falls back to 0 when UnitTests is null, even though Total was
            // positive.
            int registeredCount = results.UnitTests?.Count ?? 0;
            context.SendLogMessage(new Message(MessageStatusType.Information,
                $"Registering {registeredCount} unit tests with server"));
            context.RegisterUnitTests(results.UnitTests, results.UnitTestTotals);
            // Called after registration and given the whole result object.
            context.AdjustMetricsForShelvedUnitTests(results);
            context.SendLogMessage(new Message(MessageStatusType.Success,
                $"Finished registering {registeredCount} unit tests with server"));
        }

        // The exit code is judged separately from the parsed results. Tests registered from the
        // output together with a non-zero exit code still return false when FailOnTestFailure is
        // set.
        if (exitCode != 0)
        {
            if (FailOnTestFailure)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"Cargo test failed with exit code {exitCode}."));
                return false;
            }

            // With FailOnTestFailure off, a non-zero code only logs a warning and the action still
            // returns true.
            context.SendLogMessage(new Message(MessageStatusType.Warning,
                $"Cargo test returned exit code {exitCode} but FailOnTestFailure is disabled, continuing."));
        }
        else
        {
            context.SendLogMessage(new Message(MessageStatusType.Success, "Cargo tests passed."));
        }

        return true;
    }
}
