/*
 * Configures a Cargo Clippy lint step as a build-action plug-in, and turns its settings into a
 * cargo command line and a pass/fail result. The designer reads the property attributes to show
 * fields, with visibility rules that hide per-target name fields unless the matching target type
 * is selected. A default property collector locates cargo-clippy.exe on agents.
 * GetAgentRequirements then asks for that collector's Path property unless a custom path is
 * chosen, and Validate checks the custom path. At run time GetCommandLine builds the arguments,
 * and OnInterpretResult maps the exit code and any earlier build failure to success or failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions.Cargo
{
    /// <summary>
    /// The Cargo Clippy Action.
    /// </summary>
    [DataContract]
    [PlugIn("Quality Assurance", "Cargo Clippy",
        DefaultInstanceName = "Cargo Clippy [${Project}]",
        HelpUrlKey = "CargoClippyActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Packages", 1)]
    [PlugInGroupOrder("Targets", 2)]
    [PlugInGroupOrder("Compilation", 3)]
    [PlugInGroupOrder("Output", 4)]
    [PlugInGroupOrder("Additional Arguments", 5)]
    [PlugInGroupOrder("Options", 6)]
    [PlugInGroupOrder("Environment", 7)]
    public class CargoClippyAction : CargoCompilationActionBase
    {
        #region Properties

        /// <summary>
        /// Shown only while AllTargets is false; its selections also drive the visibility of the
        /// Bin, Example, Test and Bench name fields below.
        /// </summary>
        [DataMember(Order = 51)]
        [PlugInProperty(
            "Targets", "Clippy Targets", Order = 51,
            Group = "Targets",
            Type = PlugInPropertyType.MultipleSelection,
            Description = "Select specific target types to lint. Leave empty for default behaviour. [--lib, --bins, --examples, --tests, --benches]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
        public override CargoTargetSelection[] Targets { get; set; }

        /// <summary>
        /// Order 50 puts this switch ahead of the Targets list it hides, so turning it on collapses
        /// every per-target selection field in the group.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty(
            "Targets", "All targets", Order = 50,
            Group = "Targets",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "Lint all targets. [--all-targets]",
            HoverInformation = "Lint all target types: libraries, binaries, examples, test suites, and benchmarks. Equivalent to selecting every option in the Targets list.")]
        public override bool AllTargets { get; set; }

        /// <summary>
        /// Visible only when AllTargets is false and the Targets selection contains Bins; Example,
        /// Test and Bench follow the same two-rule pattern with their own target value.
        /// </summary>
        [DataMember(Order = 52)]
        [PlugInProperty(
            "Targets", "Bin", Order = 52,
            Expandable = true,
            Group = "Targets",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated binary target names. [--bin]",
            HoverInformation = "Lint only the specified binary targets by name. Each space-separated name is passed as a separate <code>--bin</code> argument. Use instead of <strong>Bins</strong> (which selects all binaries) when you only need specific ones.")]
        [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
        [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Bins")]
        public override string Bin { get; set; }

        [DataMember(Order = 53)]
        [PlugInProperty(
            "Targets", "Example", Order = 53,
            Expandable = true,
            Group = "Targets",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated example target names. [--example]",
            HoverInformation = "Lint only the specified example targets by name. Each space-separated name is passed as a separate <code>--example</code> argument.")]
        [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
        [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Examples")]
        public override string Example { get; set; }

        [DataMember(Order = 54)]
        [PlugInProperty(
            "Targets", "Test", Order = 54,
            Expandable = true,
            Group = "Targets",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated test target names. [--test]",
            HoverInformation = "Lint only the specified test targets (integration test files in the <code>tests/</code> directory or test targets declared in Cargo.toml). Each space-separated name is passed as a separate <code>--test</code> argument.")]
        [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
        [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Tests")]
        public override string Test { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty(
            "Targets", "Bench", Order = 55,
            Expandable = true,
            Group = "Targets",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated benchmark target names. [--bench]",
            HoverInformation = "Lint only the specified benchmark targets by name. Each space-separated name is passed as a separate <code>--bench</code> argument.")]
        [VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
        [VisibilityRule("Targets", PlugInRuleOperator.Contains, "Benches")]
        public override string Bench { get; set; }

        /// <summary>
        /// Emitted as --no-deps before the -- separator, because it is a cargo option and anything
        /// after the separator goes to the lint tool.
        /// </summary>
        [DataMember(Order = 56)]
        [PlugInProperty(
            "Targets", "No deps", Order = 56,
            Group = "Targets",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "Only lint the specified crates, skip dependencies. [--no-deps]",
            HoverInformation = "Only lint your own code — skip analysing third-party dependencies. Useful in workspaces with many packages to get focused feedback without noise from upstream libraries.")]
        public bool NoDeps { get; set; }

        /// <summary>
        /// Emitted as --fix right after --no-deps, before the common arguments and before the
        /// separator.
        /// </summary>
        [DataMember(Order = 57)]
        [PlugInProperty(
            "Targets", "Fix", Order = 57,
            Group = "Targets",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "Automatically apply Clippy suggestions. [--fix]",
            HoverInformation = "Automatically applies Clippy's suggested fixes to the source code. Implies <code>--all-targets</code>. Review changes before committing — some fixes may alter semantics.")]
        public bool Fix { get; set; }

        /// <summary>
        /// Defaults to true, so a new action passes -D warnings after the separator unless the user
        /// clears it.
        /// </summary>
        [DataMember(Order = 80)]
        [PlugInProperty(
            "Options", "Deny warnings", Order = 80,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Description = "Treat all warnings as errors. Recommended for CI. [-- -D warnings]",
            HoverInformation = "Passes <code>-D warnings</code> after the <code>--</code> separator, which treats <em>all</em> compiler and Clippy warnings as hard errors. For stricter control, you can use <code>-D clippy::all</code> via Clippy Arguments to error only on Clippy-specific lints.")]
        public bool DenyWarnings { get; set; }

        /// <summary>
        /// Each non-blank entry is expanded, trimmed and appended after the -- separator; entries
        /// that are empty or whitespace after expansion are dropped.
        /// </summary>
        [DataMember(Order = 81)]
        [PlugInProperty("Settings", "Clippy Arguments", Order = 81,
            Size = 6,
            Type = PlugInPropertyType.Memo,
            MaxLength = 10240,
            Group = "Additional Arguments",
            Expandable = true,
            Description = "Extra arguments passed to Clippy after the -- separator.",
            HoverInformation = "Lint control flags passed after the <code>--</code> separator. Syntax:<br/><code>-D &lt;lint&gt;</code> — deny (error)<br/><code>-W &lt;lint&gt;</code> — warn<br/><code>-A &lt;lint&gt;</code> — allow (suppress)<br/><br/>Lint categories: <code>clippy::correctness</code>, <code>clippy::suspicious</code>, <code>clippy::style</code>, <code>clippy::complexity</code>, <code>clippy::perf</code>, <code>clippy::pedantic</code>, <code>clippy::restriction</code>.<br/><br/><strong>Warning:</strong> Do not enable <code>clippy::restriction</code> wholesale — its lints intentionally contradict each other.",
            PlaceHolderText = "-W clippy::pedantic")]
        public string[] ClippyArguments { get; set; }

        /// <summary>
        /// Only consulted when the exit code is non-zero; it chooses between failing the action
        /// with an error message and continuing with a warning.
        /// </summary>
        [DataMember(Order = 85)]
        [PlugInProperty(
            "Options", "Fail action on warnings", Order = 85,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Description = "Fail the action if Clippy returns a non-zero exit code.")]
        public bool FailOnWarnings { get; set; }

        /// <summary>
        /// Names the property collector whose Path value locates the tool; the options are filtered
        /// by the Cargo.Clippy tag. The value Custom switches to ClippyCustomProperty, and a blank
        /// value falls back to Cargo.Clippy.Default in GetAgentRequirements.
        /// </summary>
        [DataMember(Order = 101)]
        [PlugInProperty(
            "Runtime", "Clippy Using", Order = 101,
            UseSmallInputBox = true,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "Cargo.Clippy")]
        public string ClippyPropertyNamespace { get; set; }

        /// <summary>
        /// Used only when ClippyPropertyNamespace is exactly Custom; Validate then rejects a blank
        /// value and checks it as an expression path.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty("Runtime", "Clippy Path",
            Type = PlugInPropertyType.Text,
            Order = 102,
            Expandable = true,
            DependencyFieldName = "ClippyPropertyNamespace",
            DependencyValue = "Custom",
            IsRequired = true,
            Description = "Directory and filename of the cargo-clippy executable.")]
        [VisibilityRule("ClippyPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        public string ClippyCustomProperty { get; set; }

        #endregion

        #region SteppingActionBase Members

        /// <summary>
        /// Keeps every collector from the base class and appends one that searches for
        /// cargo-clippy.exe and publishes it as the Path property under the name
        /// Cargo.Clippy.Default.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            var collecors = new List<PropertyCollectorDefinition>(base.GetDefaultCollectors());

            // This collector name must match the fallback in GetAgentRequirements, because that
            // method turns it into the requirement Cargo.Clippy.Default.Path.
            collecors.Add(new PropertyCollectorDefinition(
                new Guid("{D4A8E6F2-1B3C-4D7E-8F9A-5C6B2E3D1A4F}"),
                "Cargo.Clippy.Default",
                "Default property collector for Cargo Clippy (Rust).",
                new PathFinderPlugIn
                {
                    Executable = "cargo-clippy.exe",
                    PropertyName = "Path",
                    SearchPaths = new[]
                    {
                        @"%CARGO_HOME%\bin",
                        @"%USERPROFILE%\.cargo\bin",
                        "%PATH%"
                    },
                }));

            return collecors;
        }

        /// <summary>
        /// Adds a requirement for the chosen collector's Path property on top of the base
        /// requirements. For example, a null namespace yields Cargo.Clippy.Default.Path, while
        /// Custom adds nothing because the path comes from ClippyCustomProperty.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            var list = new List<string>(base.GetAgentRequirements());
            var propertyNamespace = ClippyPropertyNamespace;
            if (string.IsNullOrWhiteSpace(propertyNamespace))
                propertyNamespace = "Cargo.Clippy.Default";
            // An ordinal, case-sensitive comparison, so only the exact value Custom skips the
            // requirement.
            if (!string.Equals("Custom", propertyNamespace))
                list.Add(propertyNamespace + ".Path");

            return list;
        }

        /// <summary>
        /// Reports problems with the custom path by throwing ValidationException rather than
        /// returning false. Only after these checks does the base class validation run.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (ClippyPropertyNamespace == "Custom")
            {
                if (string.IsNullOrWhiteSpace(ClippyCustomProperty))
                    throw new ValidationException("Clippy Path is required");

                ExpressionUtils.ValidateExpressionPathField(
                    ClippyCustomProperty, "Clippy Path");
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Builds the arguments in a fixed order: the toolchain argument, the clippy subcommand,
        /// --no-deps and --fix, the common arguments, and finally the lint flags behind a --
        /// separator.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments(" ");

            // Runs before the subcommand, so whatever it adds precedes clippy on the command line.
            AddToolchainArgument(args, context);

            // Subcommand
            args.Add("clippy");

            // Options (before -- separator)
            if (NoDeps)
            {
                args.Add("--no-deps");
            }

            if (Fix)
            {
                args.Add("--fix");
            }

            // Common arguments
            AddCommonArguments(args, context);

            // --- separator for tool/clippy lint flags ---
            // Only required when there is at least one argument to forward after it.
            var expandedArgs = ClippyArguments != null
                ? context.ExpandSafeStrings(ClippyArguments, "Clippy Arguments")
                : null;

            // True only when at least one expanded entry has non-whitespace text. For example, an
            // input of [" ", ""] counts as no arguments and adds no separator on its own.
            bool hasClippyArgs = expandedArgs != null && expandedArgs.Any(a => !string.IsNullOrWhiteSpace(a));
            bool hasDenyWarnings = DenyWarnings;

            // With DenyWarnings on and ClippyArguments set to ["  -W clippy::pedantic ", ""], the
            // tail becomes -- then -D warnings then -W clippy::pedantic. With both off, no
            // separator is added.
            if (hasDenyWarnings || hasClippyArgs)
            {
                args.Add("--");

                if (hasDenyWarnings)
                {
                    // Added as one argument element that contains a space, ahead of any user lint
                    // flags.
                    args.Add("-D warnings");
                }

                if (hasClippyArgs)
                {
                    foreach (var arg in expandedArgs)
                    {
                        if (!string.IsNullOrWhiteSpace(arg))
                        {
                            // Trimmed so that padding around an entry does not reach the argument
                            // list.
                            args.Add(arg.Trim());
                        }
                    }
                }
            }

            return args;
        }

        /// <summary>
        /// Decides whether the action succeeds. Each message is queued with processImmediately set
        /// to false instead of being sent at once.
        /// </summary>
        protected override bool OnInterpretResult(
            IBuildSteppingContext context,
            string commandName,
            int exitCode,
            string consoleOutput)
        {
            // When the action does not wait for the process, the exit code and output are ignored
            // and the action always reports success.
            if (!WaitForCompletion)
                return true;

            // Respect pre-existing build failure signal.
            if (context.BuildFailedMessage != null)
            {
                // An earlier failure message fails the action even when clippy itself exited with
                // zero.
                return false;
            }

            // cargo-clippy returns 0 on success, non-zero on warnings/errors.
            if (exitCode != 0)
            {
                // With FailOnWarnings on, any non-zero exit code fails the action, whatever its
                // cause. For example, exit code 101 logs an error and returns false.
                if (FailOnWarnings)
                {
                    context.SendLogMessage(
                        new Message(MessageStatusType.Error,
                            $"Cargo clippy failed with exit code {exitCode}."),
                        processImmediately: false);
                    return false;
                }

                // With FailOnWarnings off, a non-zero exit is logged as a warning and the action
                // still succeeds.
                context.SendLogMessage(
                    new Message(MessageStatusType.Warning,
                        $"Cargo clippy returned exit code {exitCode} but FailOnWarnings is disabled, continuing."),
                    processImmediately: false);
                return true;
            }

            // Reached only for exit code 0 with no earlier build failure.
            context.SendLogMessage(
                new Message(MessageStatusType.Success, "Cargo clippy passed."),
                processImmediately: false);
            return true;
        }

        #endregion
    }
}
