/*
 * Defines the Cargo Build plug-in, which runs cargo build using the shared cargo settings plus a
 * target selection. It overrides the target properties only to give them build-specific labels and
 * visibility rules. Targets and the four target-name fields are hidden once All targets is set,
 * and each name field appears only when Targets contains the matching kind. GetCommandLine
 * assembles the toolchain prefix, the build subcommand and the common arguments, in that order.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.Cargo
{
	/// <summary>
	/// The instance-name template reads the hidden Project value, and this group order inserts
	/// Targets and Compilation among the groups declared by the cargo base.
	/// </summary>
	[DataContract]
	[PlugIn("Build Runners", "Cargo Build",
		DefaultInstanceName = "Cargo Build [${Project}]",
		HelpUrlKey = "CargoBuildActionHelp",
		HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Packages", 1)]
	[PlugInGroupOrder("Targets", 2)]
	[PlugInGroupOrder("Compilation", 3)]
	[PlugInGroupOrder("Output", 4)]
	[PlugInGroupOrder("Additional Arguments", 5)]
	[PlugInGroupOrder("Options", 6)]
	[PlugInGroupOrder("Environment", 7)]
	public class CargoBuildAction : CargoCompilationActionBase
	{
		/// <summary>
		/// Shown only while AllTargets is False; its choices are the CargoTargetSelection values,
		/// listed by the enum getter.
		/// </summary>
		[DataMember(Order = 51)]
		[PlugInProperty(
			"Targets", "Build Targets",
			Order = 51,
			Group = "Targets",
			Type = PlugInPropertyType.MultipleSelection,
			Description = "Select specific target types to build. Leave empty for default behaviour. " +
			              "[--lib, --bins, --examples, --tests, --benches]",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		public override CargoTargetSelection[] Targets { get; set; }

		/// <summary>
		/// Order 50 places it ahead of the Targets list it controls; when it is True, the
		/// visibility rules hide Targets, Bin, Example, Test and Bench.
		/// </summary>
		[DataMember(Order = 50)]
		[PlugInProperty(
			"Targets", "All targets",
			Order = 50,
			Group = "Targets",
			Type = PlugInPropertyType.Boolean,
			Default = "False",
			Description = "Build all targets. [--all-targets]",
			HoverInformation = "Build all target types: libraries, binaries, examples, test suites, and benchmarks. " +
			                   "Equivalent to selecting every option in the Targets list.")]
		public override bool AllTargets { get; set; }

		/// <summary>
		/// Carries two visibility rules: All targets must be off, and Bins must be among the
		/// selected Targets.
		/// </summary>
		[DataMember(Order = 52)]
		[PlugInProperty(
			"Targets", "Bin",
			Order = 52,
			Expandable = true,
			Group = "Targets",
			Type = PlugInPropertyType.Text,
			Description = "Space-separated binary target names. [--bin]",
			HoverInformation = "Build only the specified binary targets by name. Each space-separated name is " +
			                   "passed as a separate <code>--bin</code> argument. Use instead of <strong>Bins</strong> " +
			                   "(which selects all binaries) when you only need specific ones.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Bins")]
		public override string Bin { get; set; }

		/// <summary>
		/// Carries the same pair of rules as Bin, keyed on Examples.
		/// </summary>
		[DataMember(Order = 53)]
		[PlugInProperty(
			"Targets", "Example",
			Order = 53,
			Expandable = true,
			Group = "Targets",
			Type = PlugInPropertyType.Text,
			Description = "Space-separated example target names. [--example]",
			HoverInformation = "Build only the specified example targets by name. Each space-separated name is " +
			                   "passed as a separate <code>--example</code> argument.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Examples")]
		public override string Example { get; set; }

		/// <summary>
		/// Carries the same pair of rules as Bin, keyed on Tests.
		/// </summary>
		[DataMember(Order = 54)]
		[PlugInProperty(
			"Targets", "Test",
			Order = 54,
			Expandable = true,
			Group = "Targets",
			Type = PlugInPropertyType.Text,
			Description = "Space-separated test target names. [--test]",
			HoverInformation = "Build only the specified test targets (integration test files in the <code>tests/</code> " +
			                   "directory or test targets declared in Cargo.toml). Each space-separated name is passed " +
			                   "as a separate <code>--test</code> argument.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Tests")]
		public override string Test { get; set; }

		/// <summary>
		/// Carries the same pair of rules as Bin, keyed on Benches.
		/// </summary>
		[DataMember(Order = 55)]
		[PlugInProperty(
			"Targets", "Bench",
			Order = 55,
			Expandable = true,
			Group = "Targets",
			Type = PlugInPropertyType.Text,
			Description = "Space-separated benchmark target names. [--bench]",
			HoverInformation = "Build only the specified benchmark targets by name. Each space-separated name is " +
			                   "passed as a separate <code>--bench</code> argument.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Benches")]
		public override string Bench { get; set; }

		/// <summary>
		/// The +toolchain prefix has to come before the subcommand, so AddToolchainArgument runs
		/// before 'build' is added and AddCommonArguments runs after it; with Toolchain set to
		/// 'stable', the line starts '+stable build'.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// Arguments are joined with a single space.
			var args = new ProcessArguments(" ");

			AddToolchainArgument(args, context);
			args.Add("build");
			AddCommonArguments(args, context);

			return args;
		}
	}
}
