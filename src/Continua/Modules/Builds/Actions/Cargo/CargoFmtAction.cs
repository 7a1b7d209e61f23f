/*
 * Defines a build action that runs cargo fmt on an agent and turns its exit code into a pass or a
 * fail. The serialized properties drive every step. GetDefaultCollectors registers a path finder
 * for cargo-fmt.exe, and GetAgentRequirements asks for the property that finder produces unless a
 * custom path is chosen. Validate checks that custom path, GetCommandLine builds the cargo
 * argument list from the flags, and OnInterpretResult reads the exit code. The collector name and
 * the requirement fallback share the literal Cargo.Fmt.Default, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Cargo;

/// <summary>
/// Formats Rust source code using <c>cargo fmt</c>.
/// </summary>
[DataContract]
[PlugIn("Quality Assurance", "Cargo Fmt",
    DefaultInstanceName = "Cargo Fmt [${Project}]",
    HelpUrlKey = "CargoFmtActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
[PlugInGroupOrder("Packages", 1)]
[PlugInGroupOrder("Output", 2)]
[PlugInGroupOrder("Additional Arguments", 3)]
[PlugInGroupOrder("Options", 4)]
[PlugInGroupOrder("Environment", 5)]
public class CargoFmtAction : CargoActionBase
{
    /// <summary>
    /// Adds --check in GetCommandLine. With it, cargo fmt reports problems instead of rewriting
    /// files, and its non-zero exit for unformatted code is then judged by FailOnFormattingErrors.
    /// </summary>
    [DataMember(Order = 6)]
    [PlugInProperty("Settings", "Check", Order = 6, Type = PlugInPropertyType.Boolean, Default = "True",
        Description = "Check formatting without modifying files. Recommended for CI. [--check]",
        HoverInformation = "Exits with code 0 if all files are correctly formatted, or code 1 if any files need formatting changes. No files are modified. <strong>Recommended for CI</strong> to enforce formatting standards.")]
    public bool Check { get; set; }

    [DataMember(Order = 30)]
    [PlugInProperty("Packages", "All", Order = 30, Group = "Packages", Type = PlugInPropertyType.Boolean,
        Default = "False", Description = "Format all packages in the workspace. [--all]",
        HoverInformation = "Format every package in the workspace. Without this flag, only the current (root) package is formatted.")]
    public bool All { get; set; }

    [DataMember(Order = 31)]
    [PlugInProperty("Packages", "Packages", Order = 31, Expandable = true, Group = "Packages", Type = PlugInPropertyType.Text,
        Description = "Space-separated package names to format. [--package]",
        HoverInformation = "Each space-separated name is passed as a separate <code>--package</code> argument. Use to format specific packages in a workspace rather than all of them.")]
    [VisibilityRule("All", PlugInRuleOperator.EqualTo, "False")]
    public override string? Packages { get; set; }

    /// <summary>
    /// In GetCommandLine each entry is expanded, trimmed and appended after a single -- separator.
    /// Blank entries are dropped, and if every entry is blank no separator is written.
    /// </summary>
    [DataMember(Order = 70)]
    [PlugInProperty("Settings", "Rustfmt Arguments", Order = 70, Size = 6, Type = PlugInPropertyType.Memo,
        MaxLength = 10240, Group = "Additional Arguments", Expandable = true,
        Description = "Arguments passed to rustfmt after the -- separator.",
        HoverInformation = "Arguments passed to <code>rustfmt</code> after the <code>--</code> separator. Common options:<br/><code>--edition 2021</code> — override the Rust edition<br/><code>--emit stdout</code> — write formatted output to stdout instead of modifying files<br/><br/>Configure persistent formatting rules in <code>rustfmt.toml</code> or <code>.rustfmt.toml</code> in the project root.",
        PlaceHolderText = "--edition 2021")]
    public string[]? RustfmtArguments { get; set; }

    /// <summary>
    /// Only consulted for a non-zero exit code, and only when WaitForCompletion is set and the
    /// build has not already failed.
    /// </summary>
    [DataMember(Order = 80)]
    [PlugInProperty("Options", "Fail action on formatting errors", Order = 80, Group = "Options",
        Type = PlugInPropertyType.Boolean, Default = "True",
        Description = "Fail the action if cargo fmt returns a non-zero exit code.")]
    public bool FailOnFormattingErrors { get; set; }

    /// <summary>
    /// Names the property collector namespace that supplies the executable path. A blank value
    /// falls back to Cargo.Fmt.Default in GetAgentRequirements, and the exact value Custom switches
    /// to FmtCustomProperty instead.
    /// </summary>
    [DataMember(Order = 101)]
    [PlugInProperty("Runtime", "Fmt Using", Order = 101,
        UseSmallInputBox = true, Type = PlugInPropertyType.Selection,
        ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
        ValueOptionsGetterTagFilter = "Cargo.Fmt")]
    public string? FmtPropertyNamespace { get; set; }

    /// <summary>
    /// Checked in Validate only while FmtPropertyNamespace is exactly Custom. It must then be
    /// non-blank and pass the expression path check.
    /// </summary>
    [DataMember(Order = 102)]
    [PlugInProperty("Runtime", "Fmt Path", Type = PlugInPropertyType.Text, Order = 102, Expandable = true,
        DependencyFieldName = "FmtPropertyNamespace", DependencyValue = "Custom", IsRequired = true,
        Description = "Directory and filename of the cargo-fmt executable.")]
    [VisibilityRule("FmtPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
    public string? FmtCustomProperty { get; set; }

    public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
    {
        // Copies the base collectors first so the inherited ones are kept, then appends the fmt
        // finder.
        List<PropertyCollectorDefinition> definitions = new List<PropertyCollectorDefinition>(base.GetDefaultCollectors());

        // This name is the default namespace that GetAgentRequirements falls back to. The finder
        // stores its result under Path, which gives the requirement Cargo.Fmt.Default.Path. It
        // runs on the agent, so the search paths are resolved on the agent's machine.
        definitions.Add(new PropertyCollectorDefinition(new Guid("{B7C9D3E5-2A4F-4E8B-9D1C-6F3A5B8E2C7D}"),
            "Cargo.Fmt.Default", "Default property collector for Cargo Fmt (Rust).",
            new Continua.Shared.PropertyCollectors.PlugIns.PathFinderPlugIn
            {
                Executable = "cargo-fmt.exe",
                PropertyName = "Path",
                SearchPaths = new[] { @"%CARGO_HOME%\bin", @"%USERPROFILE%\.cargo\bin", "%PATH%" }
            },
            runon: PropertyCollectorRunOn.Agent));

        return definitions;
    }

    public override IEnumerable<string> GetAgentRequirements()
    {
        List<string> definitions = new List<string>(base.GetAgentRequirements());
        string? ns = FmtPropertyNamespace;
        // A blank or whitespace selection means the default collector. For example, null becomes
        // Cargo.Fmt.Default and the requirement becomes Cargo.Fmt.Default.Path.
        if (String.IsNullOrWhiteSpace(ns))
            ns = "Cargo.Fmt.Default";

        // A custom path adds no requirement, since no collector supplies it.
        if (!String.Equals("Custom", ns))
            definitions.Add(ns + ".Path");

        return definitions;
    }

    public override bool Validate(IExpansionContext context)
    {
        // Uses the same exact, case-sensitive Custom comparison as GetAgentRequirements, so the
        // two decide alike.
        if (FmtPropertyNamespace == "Custom")
        {
            if (String.IsNullOrWhiteSpace(FmtCustomProperty))
            {
                throw new ValidationException("Fmt Path is required");
            }

            // Throws instead of returning false on a bad path, like the blank check above.
            // base.Validate runs only if both checks pass.
            ExpressionUtils.ValidateExpressionPathField(FmtCustomProperty, "Fmt Path", false);
        }

        return base.Validate(context);
    }

    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
    {
        var arguments = new ProcessArguments(" ");

        // The toolchain argument is added before the fmt subcommand, so it precedes every fmt
        // flag.
        AddToolchainArgument(arguments, context);
        arguments.Add("fmt");

        if (Check)
            arguments.Add("--check");

        if (All)
            arguments.Add("--all");

        AddPackageArguments(arguments, context);
        AddBaseArguments(arguments, context);

        // Expansion goes through the stepping context at build time. A null array skips both the
        // expansion and the separator.
        string?[]? rustfmtArgs = RustfmtArguments != null ? context.ExpandSafeStrings(RustfmtArguments, "Rustfmt Arguments") : null;
        // The separator is written only if at least one expanded entry is non-blank. For example,
        // ["", " --emit stdout "] gives -- followed by --emit stdout, while ["", " "] adds
        // nothing.
        if (rustfmtArgs != null && rustfmtArgs.Any(p => !String.IsNullOrWhiteSpace(p)))
        {
            arguments.Add("--");
            foreach (string? arg in rustfmtArgs)
            {
                if (!String.IsNullOrWhiteSpace(arg))
                    arguments.Add(arg.Trim());
            }
        }

        return arguments;
    }

    protected override bool OnInterpretResult(IBuildSteppingContext context, string? commandName, int exitCode, string? consoleOutput)
    {
        // Without waiting for the process there is no exit code to judge, so the action reports
        // success.
        if (WaitForCompletion == false)
            return true;

        // A failure already recorded on the context wins over the exit code, even an exit code of
        // 0.
        if (context.BuildFailedMessage != null)
            return false;

        // With Check set, a non-zero code means files need formatting. Either way the outcome
        // rests only on FailOnFormattingErrors: for example, exit 1 with it off logs a warning and
        // returns true.
        if (exitCode != 0)
        {
            if (FailOnFormattingErrors)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"Cargo fmt failed with exit code {exitCode}."));
                return false;
            }

            context.SendLogMessage(new Message(MessageStatusType.Warning,
                $"Cargo fmt returned exit code {exitCode} but FailOnFormattingErrors is disabled, continuing."));
        }
        else
        {
            context.SendLogMessage(new Message(MessageStatusType.Success, "Cargo fmt passed."));
        }

        return true;
    }
}
