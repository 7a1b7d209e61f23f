/*
 * Turns the user-set properties of an abstract Cargo action into command-line flags, and rejects
 * contradictory settings. String properties hold expressions. The protected AddCommonArguments
 * expands each one through the build context, then appends flags to a shared ProcessArguments in a
 * fixed order: profile, packages, targets, features, compilation, options, colour and message
 * format. It finishes by calling AddBaseArguments, so base-class flags come last. Validate checks
 * the raw, unexpanded property values for mutually exclusive combinations and throws
 * ValidationException on the first conflict before deferring to the base class.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Cargo
{
	/// <summary>
	/// Base class providing shared compilation, feature, target, and package
	/// properties used by <c>cargo build</c>, <c>cargo test</c>, and <c>cargo clippy</c>.
	/// </summary>
	[DataContract]
	public abstract class CargoCompilationActionBase : CargoActionBase
	{
		// ==================================================================
		// Packages
		// ==================================================================

		[DataMember(Order = 30)]
		[PlugInProperty("Packages", "Workspace", Order = 30, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Apply to all members of the workspace. [--workspace]", HoverInformation = "A Cargo workspace is a project that contains multiple packages (similar to a solution with multiple projects). Without this option, Cargo only operates on the package in the current directory. Enable this to build/test/lint every package in the workspace.")]
		public bool Workspace { get; set; } = false;

		/// <summary>
		/// Overrides the base property to attach the plug-in metadata. Emission happens in
		/// AddPackageArguments rather than here, and Validate rejects a non-blank value when
		/// Workspace is on.
		/// </summary>
		[DataMember(Order = 31)]
		[PlugInProperty("Packages", "Packages", Order = 31, Expandable = true, Group = "Packages",
			Description = "Space-separated package names. Each name is passed as --package. [--package]", HoverInformation = "Each space-separated name is passed as a separate <code>--package</code> argument. Supports glob patterns (<code>*</code>, <code>?</code>, <code>[]</code>) — quote patterns to prevent shell expansion. Mutually exclusive with Workspace.")]
		[VisibilityRule("Workspace", PlugInRuleOperator.EqualTo, "False")]
		public override string Packages { get; set; }

		/// <summary>
		/// Read only inside the Workspace branch of AddCommonArguments, so a value set while
		/// Workspace is off produces no flags.
		/// </summary>
		[DataMember(Order = 32)]
		[PlugInProperty("Packages", "Exclude", Order = 32, Expandable = true, Group = "Packages",
			Description = "Space-separated packages to exclude. [--exclude]", HoverInformation = "Only applies when Workspace is enabled. Supports glob patterns. Useful for skipping packages that are broken, platform-specific, or intentionally excluded from CI.")]
		[VisibilityRule("Workspace", PlugInRuleOperator.EqualTo, "True")]
		public string Exclude { get; set; }

		/// <summary>
		/// Validate rejects this together with a non-blank Features or with NoDefaultFeatures.
		/// </summary>
		[DataMember(Order = 35)]
		[PlugInProperty("Packages", "All features", Order = 35, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Activate all available features. [--all-features]", HoverInformation = "Rust packages can define optional features that enable additional functionality or dependencies. This activates every feature declared in the package, including optional dependencies.")]
		public bool AllFeatures { get; set; } = false;

		/// <summary>
		/// Unlike Bin or Exclude, the expanded text is not split: "serde json" becomes a single
		/// --features argument with quote type WhenSpaces.
		/// </summary>
		[DataMember(Order = 36)]
		[PlugInProperty("Packages", "Features", Order = 36, Expandable = true, Group = "Packages",
			Description = "Space-separated list of features to activate. [--features]", HoverInformation = "Specify which optional features to activate. Use <code>package-name/feature-name</code> syntax when targeting a specific package in a workspace. Can also be comma-separated. Cargo always activates the <code>default</code> feature unless No Default Features is ticked.")]
		[VisibilityRule("AllFeatures", PlugInRuleOperator.EqualTo, "False")]
		public string Features { get; set; }

		[DataMember(Order = 37)]
		[PlugInProperty("Packages", "No default features", Order = 37, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Do not activate the default feature. [--no-default-features]", HoverInformation = "Prevents activation of the <code>default</code> feature. Useful for testing minimal dependency builds. Can be combined with Features to selectively re-enable specific features.")]
		[VisibilityRule("AllFeatures", PlugInRuleOperator.EqualTo, "False")]
		public bool NoDefaultFeatures { get; set; }

		/// <summary>
		/// Validate rejects Frozen combined with Locked or Offline, so at most one of these three
		/// paths through the flag block is normally taken.
		/// </summary>
		[DataMember(Order = 40)]
		[PlugInProperty("Packages", "Frozen", Order = 40, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Equivalent to specifying both --locked and --offline. [--frozen]", HoverInformation = "Combines <code>--locked</code> and <code>--offline</code>: prevents both lock file changes and network access. Use for fully reproducible builds in air-gapped or offline environments.")]
		public bool Frozen { get; set; } = false;

		[DataMember(Order = 41)]
		[PlugInProperty("Packages", "Locked", Order = 41, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Assert that Cargo.lock will remain unchanged. [--locked]", HoverInformation = "Ensures deterministic builds by requiring that the existing <code>Cargo.lock</code> is exactly up to date. Fails if the lock file is missing or if Cargo would need to modify it. <strong>Recommended for CI builds</strong> to catch dependency drift.")]
		[VisibilityRule("Frozen", PlugInRuleOperator.EqualTo, "False")]
		public bool Locked { get; set; } = false;

		[DataMember(Order = 42)]
		[PlugInProperty("Packages", "Offline", Order = 42, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Packages",
			Description = "Run without accessing the network. [--offline]", HoverInformation = "Prevents Cargo from accessing the network for any reason. Only locally cached packages will be used. Run <code>cargo fetch</code> beforehand to ensure all dependencies are cached.")]
		[VisibilityRule("Frozen", PlugInRuleOperator.EqualTo, "False")]
		public bool Offline { get; set; } = false;

		// ==================================================================
		// Targets
		// ==================================================================

		[DataMember(Order = 50)]
		[PlugInProperty("Targets", "All targets", Order = 50, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Targets",
			Description = "Build/test/lint all targets. [--all-targets]", HoverInformation = "Includes all target types: libraries, binaries, examples, test suites, and benchmarks. Equivalent to selecting every option in the Targets list.")]
		public virtual bool AllTargets { get; set; } = false;

		/// <summary>
		/// Each selected entry maps to one flag in AddCommonArguments. Duplicates in the array are
		/// emitted again, and nothing here clears this array when AllTargets is set.
		/// </summary>
		[DataMember(Order = 51)]
		[PlugInProperty("Targets", "Targets", Order = 51, Group = "Targets", Type = PlugInPropertyType.MultipleSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Description = "Select specific target types. Leave empty for default behaviour. [--lib, --bins, --examples, --tests, --benches]", HoverInformation = "<strong>Lib</strong> — the library (<code>--lib</code>)<br/><strong>Bins</strong> — all executables (<code>--bins</code>)<br/><strong>Examples</strong> — all example programs (<code>--examples</code>)<br/><strong>Tests</strong> — all test suites (<code>--tests</code>)<br/><strong>Benches</strong> — all benchmarks (<code>--benches</code>)<br/><br/>Leave empty to use Cargo's default selection.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		public virtual CargoTargetSelection[] Targets { get; set; }

		/// <summary>
		/// The visibility rules only govern display. AddCommonArguments emits --bin for any
		/// non-blank value, whatever Targets contains.
		/// </summary>
		[DataMember(Order = 52)]
		[PlugInProperty("Targets", "Bin", Order = 52, Expandable = true, Group = "Targets",
			Description = "Space-separated binary target names. [--bin]", HoverInformation = "Build/test/lint only the specified binary targets by name. Each space-separated name is passed as a separate <code>--bin</code> argument. Use instead of <strong>Bins</strong> (which selects all binaries) when you only need specific ones.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Bins")]
		public virtual string Bin { get; set; }

		[DataMember(Order = 53)]
		[PlugInProperty("Targets", "Example", Order = 53, Expandable = true, Group = "Targets",
			Description = "Space-separated example target names. [--example]", HoverInformation = "Build/test/lint only the specified example targets by name. Each space-separated name is passed as a separate <code>--example</code> argument.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Examples")]
		public virtual string Example { get; set; }

		[DataMember(Order = 54)]
		[PlugInProperty("Targets", "Test", Order = 54, Expandable = true, Group = "Targets",
			Description = "Space-separated test target names. [--test]", HoverInformation = "Build/test/lint only the specified test targets (integration test files in the <code>tests/</code> directory or test targets declared in Cargo.toml). Each space-separated name is passed as a separate <code>--test</code> argument.<br/><br/>This selects <em>which test binary to build</em> — distinct from the Test Name filter which selects <em>which test functions to run</em> within a binary.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Tests")]
		public virtual string Test { get; set; }

		[DataMember(Order = 55)]
		[PlugInProperty("Targets", "Bench", Order = 55, Expandable = true, Group = "Targets",
			Description = "Space-separated benchmark target names. [--bench]", HoverInformation = "Build/test/lint only the specified benchmark targets by name. Each space-separated name is passed as a separate <code>--bench</code> argument.")]
		[VisibilityRule("AllTargets", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("Targets", PlugInRuleOperator.Contains, "Benches")]
		public virtual string Bench { get; set; }

		// ==================================================================
		// Compilation
		// ==================================================================

		[DataMember(Order = 60)]
		[PlugInProperty("Compilation", "Release", Order = 60, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Compilation",
			Description = "Build artifacts in release mode with optimisations. [--release]", HoverInformation = "Shorthand for <code>--profile release</code>. Enables compiler optimisations (<code>opt-level = 3</code>) and disables debug assertions. Compilation is slower but produces faster, smaller binaries.")]
		public bool Release { get; set; }

		/// <summary>
		/// When this expands to non-blank text it wins over Release in AddCommonArguments.
		/// Validate, however, rejects setting both.
		/// </summary>
		[DataMember(Order = 61)]
		[PlugInProperty("Compilation", "Profile", Order = 61, Expandable = true, Group = "Compilation",
			Description = "Build profile to use. Leave empty for default (dev). [--profile]", PlaceHolderText = "release", HoverInformation = "Built-in profiles: <code>dev</code> (default for build/test), <code>release</code> (optimised), <code>test</code>, <code>bench</code>. Custom profiles can be defined in Cargo.toml under <code>[profile.&lt;name&gt;]</code>.")]
		[VisibilityRule("Release", PlugInRuleOperator.EqualTo, "False")]
		public string Profile { get; set; }

		[DataMember(Order = 62)]
		[PlugInProperty("Compilation", "Target", Order = 62, Expandable = true, Group = "Compilation",
			Description = "Build for the target triple. [--target]", PlaceHolderText = "x86_64-pc-windows-msvc", HoverInformation = "Cross-compile for a different platform, e.g. <code>x86_64-unknown-linux-gnu</code> or <code>aarch64-apple-darwin</code>. The target platform must be installed on the agent via <code>rustup target add</code>. Run <code>rustc --print target-list</code> to list all supported platforms.")]
		public string Target { get; set; }

		/// <summary>
		/// The expanded value is anchored to the workspace before being passed as --target-dir, and
		/// Validate runs a path-expression check on the raw text.
		/// </summary>
		[DataMember(Order = 63)]
		[PlugInProperty("Compilation", "Target Directory", Order = 63, Expandable = true, Group = "Compilation",
			Description = "Directory for all generated artifacts. [--target-dir]", HoverInformation = "Overrides the default <code>target/</code> directory in the workspace root. Can also be set via the <code>CARGO_TARGET_DIR</code> environment variable or <code>build.target-dir</code> config value.")]
		public string TargetDir { get; set; }

		[DataMember(Order = 64)]
		[PlugInProperty("Compilation", "Ignore Rust version", Order = 64, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Compilation",
			Description = "Ignore rust-version field in Cargo.toml. [--ignore-rust-version]", HoverInformation = "Cargo.toml can declare a minimum supported Rust version. Enable this to skip that check and allow building with any installed Rust toolchain, even if it is older or newer than the package requires.")]
		public bool IgnoreRustVersion { get; set; }

		// ==================================================================
		// Options
		// ==================================================================

		[DataMember(Order = 70)]
		[PlugInProperty("Options", "Jobs", Order = 70, UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Default = "0", Group = "Options",
			Description = "Number of parallel jobs. Set to 0 to use the Cargo default (number of logical CPUs). [--jobs]", HoverInformation = "Controls how many compiler processes run simultaneously.")]
		public string Jobs { get; set; }

		/// <summary>
		/// Stored as a string so it can hold an expression. Only a value that parses to a positive
		/// integer yields --jobs.
		/// </summary>
		[DataMember(Order = 71)]
		[PlugInProperty("Options", "Keep going", Order = 71, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Options",
			Description = "Don't abort on first error; show all errors. [--keep-going]", HoverInformation = "Continues building as many crates in the dependency graph as possible after a failure, rather than stopping at the first error. Useful for identifying all broken crates in a single build run.")]
		public bool KeepGoing { get; set; }

		// ==================================================================
		// Output
		// ==================================================================

		[DataMember(Order = 80)]
		[PlugInProperty("Output", "Timings", Order = 80, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Output",
			Description = "Generate build timing report. [--timings]", HoverInformation = "Generates an HTML timing report in the <code>target/cargo-timings/</code> directory showing how long each crate took to compile. Useful for identifying bottlenecks in large builds.")]
		public bool Timings { get; set; }

		/// <summary>
		/// Only Short and Json add a flag. Human, and any other value, leave Cargo's own default in
		/// place.
		/// </summary>
		[DataMember(Order = 81)]
		[PlugInProperty("Output", "Message Format", Order = 81, UseSmallInputBox = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Human", Group = "Output",
			Description = "Diagnostic output format. [--message-format]", HoverInformation = "<strong>Human</strong> — default human-readable output.<br/><strong>Short</strong> — shorter one-line diagnostics.<br/><strong>JSON</strong> — machine-readable JSON messages, one per line. Useful for integration with external tools.")]
		public CargoMessageFormat MessageFormat { get; set; }

		// ==================================================================
		// Common argument helpers
		// ==================================================================

		protected void AddCommonArguments(ProcessArguments args, IBuildSteppingContext context)
		{
			// Expansion happens before the blank check, so an expression that expands to
			// whitespace falls through to the Release branch.
			var profileValue = context.ExpandSafeString(Profile, "Profile");
			if (!string.IsNullOrWhiteSpace(profileValue))
				args.AddWithValue("--profile", profileValue.Trim(), QuoteType.WhenSpaces);
			else if (Release)
				args.Add("--release");

			// Packages
			AddPackageArguments(args, context);
			// Relies on Validate having rejected Workspace combined with Packages, since
			// AddPackageArguments runs regardless of this flag.
			if (Workspace)
				args.Add("--workspace");

			// cargo rejects --exclude without --workspace, so
			// only emit it when Workspace is on.
			if (Workspace)
			{
				var exclude = context.ExpandSafeString(Exclude, "Exclude");
				if (!string.IsNullOrWhiteSpace(exclude))
				{
					// Only the space character separates names. Runs of spaces produce empty
					// pieces, which the check below drops. For example, "core  cli" splits into
					// ["core", "", "cli"] and yields --exclude core --exclude cli.
					var excludes = exclude.Trim().Split(' ');
					foreach (var e in excludes)
					{
						if (!string.IsNullOrWhiteSpace(e))
							args.AddWithValue("--exclude", e.Trim(), QuoteType.WhenSpaces);
					}
				}
			}

			// Targets
			if (Targets != null)
			{
				// Flags follow array order, so [Tests, Lib] emits --tests then --lib.
				foreach (var t in Targets)
				{
					switch (t)
					{
						case CargoTargetSelection.Lib:
							args.Add("--lib");
							break;
						case CargoTargetSelection.Bins:
							args.Add("--bins");
							break;
						case CargoTargetSelection.Examples:
							args.Add("--examples");
							break;
						case CargoTargetSelection.Tests:
							args.Add("--tests");
							break;
						case CargoTargetSelection.Benches:
							args.Add("--benches");
							break;
					}
				}
			}
			// Emitted after any individual target flags rather than instead of them.
			if (AllTargets)
				args.Add("--all-targets");

			// Each call expands, splits on spaces and repeats the flag per name. For example, Bin
			// "server cli" gives --bin server --bin cli.
			AddSpaceSeparatedArgs(args, context, Bin, "Bin", "--bin");
			AddSpaceSeparatedArgs(args, context, Example, "Example", "--example");
			AddSpaceSeparatedArgs(args, context, Test, "Test", "--test");
			AddSpaceSeparatedArgs(args, context, Bench, "Bench", "--bench");

			// Features
			var features = context.ExpandSafeString(Features, "Features");
			if (!string.IsNullOrWhiteSpace(features))
				args.AddWithValue("--features", features.Trim(), QuoteType.WhenSpaces);
			if (AllFeatures)
				args.Add("--all-features");
			if (NoDefaultFeatures)
				args.Add("--no-default-features");

			// Compilation
			var target = context.ExpandSafeString(Target, "Target");
			if (!string.IsNullOrWhiteSpace(target))
				args.AddWithValue("--target", target.Trim(), QuoteType.WhenSpaces);
			var targetDir = context.ExpandSafeString(TargetDir, "Target Directory");
			if (!string.IsNullOrWhiteSpace(targetDir))
			{
				// Trimmed before anchoring, so surrounding whitespace in the expanded text does
				// not become part of the path.
				var anchoredTargetDir = context.AnchorPathToWorkspace(targetDir.Trim());
				args.AddWithValue("--target-dir", anchoredTargetDir, QuoteType.WhenSpaces);
			}

			// Options
			var jobsStr = context.ExpandSafeString(Jobs, "Jobs")?.Trim();
			// TryParse fails on null, empty or non-numeric text, and zero or negative values are
			// skipped. "8" emits --jobs 8, while "0", "-2" and "abc" emit nothing, leaving Cargo's
			// default.
			if (int.TryParse(jobsStr, out int jobs) && jobs > 0)
				args.AddWithValue("--jobs", jobs.ToString());

			// Each boolean maps to exactly one flag in a fixed order. Mutual exclusions are not
			// rechecked here and depend on Validate having run.
			if (Locked)
				args.Add("--locked");
			if (Frozen)
				args.Add("--frozen");
			if (Offline)
				args.Add("--offline");
			if (Timings)
				args.Add("--timings");
			if (KeepGoing)
				args.Add("--keep-going");
			if (IgnoreRustVersion)
				args.Add("--ignore-rust-version");

			// Force plain ANSI-free output.
			args.AddWithValue("--color", "never");

			// Message format
			switch (MessageFormat)
			{
				// The lowercase spellings here are the values Cargo accepts for --message-format.
				case CargoMessageFormat.Short:
					args.AddWithValue("--message-format", "short");
					break;
				case CargoMessageFormat.Json:
					args.AddWithValue("--message-format", "json");
					break;
					// Human uses default, no flag needed
			}

			// Called last, so whatever the base class adds appears after every flag above.
			AddBaseArguments(args, context);
		}

		/// <summary>
		/// Shared by the four named-target properties. fieldName is passed to ExpandSafeString
		/// along with the raw value, and flag is repeated once per non-blank piece.
		/// </summary>
		private void AddSpaceSeparatedArgs(ProcessArguments args, IBuildSteppingContext context, string value, string fieldName, string flag)
		{
			var val = context.ExpandSafeString(value, fieldName);
			if (!string.IsNullOrWhiteSpace(val))
			{
				// Splitting happens after trimming, so leading and trailing spaces create no empty
				// pieces. Inner double spaces still do, which is why each piece is checked again.
				var parts = val.Trim().Split(' ');
				foreach (var p in parts)
				{
					// Each piece is trimmed and passed with quote type WhenSpaces. Since splitting
					// is on spaces, a piece can still contain tabs or other whitespace but not a
					// space.
					if (!string.IsNullOrWhiteSpace(p))
						args.AddWithValue(flag, p.Trim(), QuoteType.WhenSpaces);
				}
			}
		}

		/// <summary>
		/// Checks run in a fixed order and the first conflict throws, so a configuration with
		/// several conflicts reports only the earliest. The method throws instead of returning
		/// false. Its return value is whatever the base Validate gives once all local checks pass.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			// Tests the raw Profile text, not its expansion, so an expression that would expand to
			// blank still conflicts with Release.
			if (!string.IsNullOrWhiteSpace(Profile) && Release)
				throw new ValidationException("Profile and Release are mutually exclusive. Release is equivalent to --profile release.");

			// Both sides are raw values. Packages here is the overridden property, so the check
			// sees the same value AddPackageArguments uses.
			if (Workspace && !string.IsNullOrWhiteSpace(Packages))
				throw new ValidationException("Workspace and individual Packages are mutually exclusive.");

			// Skipped for blank input, because AddCommonArguments omits --target-dir when the
			// expanded value is blank.
			if (!string.IsNullOrWhiteSpace(TargetDir))
				ExpressionUtils.ValidateExpressionPathField(TargetDir, "Target Directory", false);

			if (AllFeatures && !string.IsNullOrWhiteSpace(Features))
				throw new ValidationException("All Features cannot be combined with a specific Features list.");

			// Keeps the two feature switches from being emitted together, since AddCommonArguments
			// would otherwise add both flags.
			if (AllFeatures && NoDefaultFeatures)
				throw new ValidationException("All Features cannot be combined with No Default Features.");

			// AddCommonArguments would emit --locked, --frozen and --offline side by side if this
			// check were bypassed.
			if (Frozen && (Locked || Offline))
				throw new ValidationException("Frozen cannot be combined with Locked or Offline (frozen implies both).");

			// Reached only when no local conflict was found, and the base class may still apply
			// its own checks.
			return base.Validate(context);
		}

	}
}
