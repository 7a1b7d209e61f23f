/*
 * Shared base for build actions that run cargo: it holds the serialized settings common to every
 * cargo action, defines a default property collector that locates cargo.exe, and resolves the
 * working directory and output logging for a run. Derived actions build their command line from
 * the protected helpers. Each helper expands its setting against the stepping context and appends
 * to a ProcessArguments list. AddToolchainArgument has to run before the subcommand is added,
 * because its +toolchain prefix must be the first argument. Validate checks the two path settings
 * before deferring to base validation.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Cargo
{
	[DataContract]
	[PlugInGroupOrder("Packages", 1)]
	[PlugInGroupOrder("Output", 2)]
	[PlugInGroupOrder("Additional Arguments", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public abstract class CargoActionBase : BuildExecuteAction
	{
		/// <summary>
		/// Hidden value read by instance-name templates such as ${Project}; the rule attribute
		/// takes it from WorkingFolder while ManifestPath is empty and from ManifestPath otherwise.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty(
			"Settings", "Project",
			Order = 1,
			Description = "Hidden control to store action identifier.",
			Type = PlugInPropertyType.Hidden)]
		[ConditionalValueRule("ManifestPath",
			PlugInRuleOperator.EqualTo,
			"",
			FieldIfTrue = "WorkingFolder",
			FieldIfFalse = "ManifestPath")]
		public string Project { get; set; }

		/// <summary>
		/// Takes priority over ManifestPath when GetWorkingDirectory picks the folder; it is only
		/// validated and used when not blank.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty(
			"Settings", "Working Folder",
			Order = 2,
			Expandable = true,
			Type = PlugInPropertyType.Text,
			Description = "Working directory for cargo. If not specified, derived from the Manifest Path or defaults to the current workspace.",
			PlaceHolderText = "$Workspace$\\my-project")]
		public string WorkingFolder { get; set; }

		/// <summary>
		/// Read twice per run: GetWorkingDirectory falls back to its directory for the working
		/// folder, and AddBaseArguments passes it, anchored to the workspace, as --manifest-path.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty(
			"Settings", "Manifest Path",
			Order = 3,
			Expandable = true,
			UseFileSpecs = true,
			FileSpecs = "Cargo.toml",
			Type = PlugInPropertyType.Text,
			Description = "Path to Cargo.toml. [--manifest-path]",
			HoverInformation = "By default, Cargo searches the current directory and parent directories for Cargo.toml. " +
			                   "Only specify this when the manifest is not discoverable from the working folder.",
			PlaceHolderText = @"$Source.MyRepository$\Cargo.toml")]
		public string ManifestPath { get; set; }

		/// <summary>
		/// AddToolchainArgument trims it and prefixes it with '+'; a blank value adds no argument.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty(
			"Settings", "Toolchain",
			Order = 4,
			Expandable = true,
			Type = PlugInPropertyType.Text,
			Description = "Rust toolchain override, e.g. stable, nightly, 1.75.0. " +
			              "Prepended as +{value} to the command. [+<toolchain>]",
			HoverInformation = "Common values:<br/>" +
			                   "<strong>stable</strong> — current stable release<br/>" +
			                   "<strong>nightly</strong> — latest nightly build<br/>" +
			                   "<strong>1.75.0</strong> — specific version<br/><br/>" +
			                   "The toolchain must already be installed on the build agent via <code>rustup toolchain install</code>.",
			PlaceHolderText = "stable")]
		public string Toolchain { get; set; }

		/// <summary>
		/// Virtual so derived actions can restate its attributes; AddPackageArguments splits the
		/// expanded value on spaces only.
		/// </summary>
		[DataMember(Order = 5)]
		[PlugInProperty(
			"Packages", "Packages",
			Order = 5,
			Expandable = true,
			Group = "Packages",
			Type = PlugInPropertyType.Text,
			Description = "Space-separated package names. Each name is passed as --package. [--package]",
			HoverInformation = "Each space-separated name is passed as a separate <code>--package</code> argument. " +
			                   "Supports glob patterns (<code>*</code>, <code>?</code>, <code>[]</code>) — quote " +
			                   "patterns to prevent shell expansion.")]
		public virtual string Packages { get; set; }

		[DataMember(Order = 23)]
		[PlugInProperty(
			"Output", "Verbose",
			Order = 23,
			Group = "Output",
			Type = PlugInPropertyType.Boolean,
			Default = "False",
			Description = "Use verbose output. [--verbose]",
			HoverInformation = "Produces detailed output including compiler invocations and full command lines. " +
			                   "Equivalent to <code>cargo -v</code>.")]
		public bool VerboseOutput { get; set; }

		/// <summary>
		/// Each element is expanded, trimmed and appended as one argument with no added quoting;
		/// blank elements are dropped.
		/// </summary>
		[DataMember(Order = 40)]
		[PlugInProperty(
			"Settings", "Additional Arguments",
			Order = 40,
			Size = 8,
			Type = PlugInPropertyType.Memo,
			MaxLength = 10240, // 10 KB
			Group = "Additional Arguments",
			Expandable = true,
			Description = "Additional arguments appended to the cargo command line.",
			PlaceHolderText = "--config net.retry=10")]
		public string[] AdditionalArguments { get; set; }

		/// <summary>
		/// Only gates standard output: HandleProcessOutput forwards error-stream text whatever this
		/// is set to.
		/// </summary>
		[DataMember(Order = 50)]
		[PlugInProperty(
			"Output", "Log cargo output",
			Order = 50,
			Group = "Output",
			Type = PlugInPropertyType.Boolean,
			Default = "True",
			Description = "Log standard output from cargo.")]
		public bool LogCargoOutput { get; set; }

		/// <summary>
		/// The default 'Cargo.Default' is the name given to the collector built in
		/// GetDefaultCollectors.
		/// </summary>
		[DataMember(Order = 99)]
		[PlugInProperty(
			"Collector", "Using",
			Order = 99,
			Type = PlugInPropertyType.Selection,
			UseSmallInputBox = true,
			Default = "Cargo.Default",
			ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
			ValueOptionsGetterTagFilter = "Cargo")]
		public override string PropertyNamespace { get; set; }

		/// <summary>
		/// Regex template for collector property names: once {0} is filled in, it matches that
		/// prefix followed by a dot or the end of the name, but not when .Clippy or .Fmt comes
		/// straight after. With {0} as Cargo, 'Cargo' and 'Cargo.Default' match, while
		/// 'Cargo.Clippy' and 'CargoX' do not.
		/// </summary>
		public override string PropertyCollectorPattern { get { return "^{0}(?!\\.Clippy)(?!\\.Fmt)(?:\\.|$)"; } }

		/// <summary>
		/// Builds a new list holding a single definition on each call; the fixed GUID and the name
		/// 'Cargo.Default' tie it to the PropertyNamespace default.
		/// </summary>
		public override System.Collections.Generic.IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			var collectors = new System.Collections.Generic.List<PropertyCollectorDefinition>();

			// The path finder looks for cargo.exe and stores it under the Path property, with
			// search paths listed as CARGO_HOME\bin, the user profile's .cargo\bin, and then PATH.
			collectors.Add(new PropertyCollectorDefinition(
				new Guid("{A3B782C1-8D4E-4E6A-9B1C-2E5D7F8A7C6B}"),
				"Cargo.Default",
				"Default property collector for Cargo (Rust).",
				new Continua.Shared.PropertyCollectors.PlugIns.PathFinderPlugIn
				{
					Executable = "cargo.exe",
					PropertyName = "Path",
					SearchPaths = new[]
					{
						@"%CARGO_HOME%\bin",
						@"%USERPROFILE%\.cargo\bin",
						"%PATH%"
					}
				}));

			return collectors;
		}

		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			// Priority: explicit WorkingFolder → directory of ManifestPath → workspace root
			string folder = context.ExpandSafeString(WorkingFolder, "Working Folder");
			// A value that is blank after expansion counts as unset, so an expression that expands
			// to nothing falls through to the manifest.
			if (!string.IsNullOrWhiteSpace(folder))
				return context.AnchorPathToWorkspace(folder);

			string manifestPath = context.ExpandSafeString(ManifestPath, "Manifest Path");
			if (!string.IsNullOrWhiteSpace(manifestPath))
			{
				string anchoredManifest = context.AnchorPathToWorkspace(manifestPath);
				// Takes the directory of the anchored manifest using the AlphaFS Path; for
				// example, <workspace>\src\Cargo.toml yields <workspace>\src.
				string dir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(anchoredManifest);
				// A null or empty directory, as for a path with no directory part, falls through
				// to the workspace root.
				if (!string.IsNullOrWhiteSpace(dir))
					return dir;
			}

			return context.AnchorPathToWorkspace(string.Empty);
		}

		protected override string HandleProcessOutput(
			IBuildSteppingContext context, string commandName, string processOutput,
			bool isErrorStream = false, bool isWarning = false)
		{
			// Standard output is dropped here when LogCargoOutput is off; error-stream text still
			// reaches the base handler.
			if (!LogCargoOutput && !isErrorStream)
				return null;

			return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
		}

		/// <summary>
		/// Must be called before the subcommand is added, since the +toolchain prefix has to be the
		/// first argument; for example, ' nightly ' becomes +nightly.
		/// </summary>
		protected void AddToolchainArgument(ProcessArguments args, IBuildSteppingContext context)
		{
			var toolchain = context.ExpandSafeString(Toolchain, "Toolchain");
			if (!string.IsNullOrWhiteSpace(toolchain))
			{
				// Toolchain override is a plain positional prefix argument (+stable, +nightly, etc.)
				args.Add("+" + toolchain.Trim());
			}
		}

		protected void AddPackageArguments(ProcessArguments args, IBuildSteppingContext context)
		{
			var packages = context.ExpandSafeString(Packages, "Packages");
			if (!string.IsNullOrWhiteSpace(packages))
			{
				// Only the space character separates names, and the empty entries left by repeated
				// spaces are dropped; for example, 'core  cli' gives --package core --package cli,
				// each value using AutoDouble quoting.
				var names = packages.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (var name in names)
				{
					if (!string.IsNullOrWhiteSpace(name))
						args.AddWithValue("--package", name.Trim(), QuoteType.AutoDouble);
				}
			}
		}

		/// <summary>
		/// Appends, in this order, --manifest-path, --verbose and the additional arguments,
		/// expanding each setting at the time of the call.
		/// </summary>
		protected void AddBaseArguments(ProcessArguments args, IBuildSteppingContext context)
		{
			// --manifest-path
			var manifestPath = context.ExpandSafeString(ManifestPath, "Manifest Path");
			if (!string.IsNullOrWhiteSpace(manifestPath))
			{
				// The expanded path is trimmed and anchored, so a relative entry such as
				// src\Cargo.toml is resolved against the workspace before it is quoted.
				string anchored = context.AnchorPathToWorkspace(manifestPath.Trim());
				args.AddWithValue("--manifest-path", anchored, QuoteType.AutoDouble);
			}

			// --verbose
			if (VerboseOutput)
				args.Add("--verbose");

			// Additional arguments
			if (AdditionalArguments != null)
			{
				// Reached only for a non-null array; each element is expanded, and blank results
				// are skipped rather than passed as empty arguments.
				foreach (var arg in context.ExpandSafeStrings(AdditionalArguments, "Additional Arguments"))
				{
					if (!string.IsNullOrWhiteSpace(arg))
						args.Add(arg.Trim());
				}
			}
		}

		/// <summary>
		/// Checks the raw, unexpanded path expressions, and only when they are not blank, then
		/// returns the result of base validation.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			if (!string.IsNullOrWhiteSpace(ManifestPath))
				ExpressionUtils.ValidateExpressionPathField(ManifestPath, "Manifest Path", false, false);

			if (!string.IsNullOrWhiteSpace(WorkingFolder))
				ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);

			return base.Validate(context);
		}
	}
}
