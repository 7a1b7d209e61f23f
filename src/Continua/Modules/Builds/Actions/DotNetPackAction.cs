/*
 * Defines the pack action, which builds an argument list beginning with pack to produce NuGet
 * packages from a project or solution. GetCommandLine adds the anchored project path, the output
 * directory, the version suffix and the package flags. It then adds the restore switches, but only
 * for namespaces outside version 1, followed by verbosity, the logger argument, the shared build
 * switches from DotNetBuildActionBase, and finally any additional arguments. Two obsolete data
 * members stay in the contract: BuildBasePath, and Verbose, which turns an old stored value into
 * LoggingVerbosity.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
	[SuppressMessage("ReSharper", "RedundantNameQualifier")]
	[DataContract]
	[PlugIn("Package Managers", "DotNet Pack",
		DefaultInstanceName = "DotNet Pack [${Project}]",
		HelpUrlKey = "DotNetPackActionHelp",
		HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Settings", 1)]
	[PlugInGroupOrder("Flags", 2)]
	[PlugInGroupOrder("Additional Arguments", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public sealed class DotNetPackAction : DotNetBuildActionBase
	{
		#region Existing Parameters

		                   /// <summary>
		                   /// Redeclared with its own description and a rule that shows the field
		                   /// only for namespaces starting with NetCore.App.1. GetCommandLine calls
		                   /// AddCommonArguments with includeRuntime left true, so a non-blank
		                   /// stored value is sent as --runtime.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Runtime",
			Order        = 12,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "Target runtime to restore packages for. For a list of Runtime Identifiers (RIDs), see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. [--runtime]")]
		[VisibilityRule(
			"PropertyNamespace",
			PlugInRuleOperator.StartsWith,
			"NetCore.App.1.")]
		[DataMember(Order = 12)]
		public override string Runtime { get; set; }
		#endregion

		#region New Parameters

		                   /// <summary>
		                   /// Trimmed and anchored to the workspace in GetCommandLine before being
		                   /// sent as --output; Validate checks it as a directory expression.
		                   /// </summary>
		                   [PlugInProperty("Settings",    "Output Directory",
			Order        = 15,
			IsRequired   = false,
			Type         = PlugInPropertyType.Text,
			Expandable   = true,
			Description  = "Directory in which to place the built packages. [--output]")]
		[DataMember(Order = 15)]
		public string OutputDirectory { get; set; }

		                   /// <summary>
		                   /// Not read when building arguments. With EmitDefaultValue = false, a
		                   /// null value is left out when the action is serialized.
		                   /// </summary>
		                   [Obsolete("No longer supported by dotnet cli")]
		[DataMember(Order = 90, EmitDefaultValue = false)]
		public string BuildBasePath { get; set; }
		
		                   [PlugInProperty("Settings",    "Version Suffix",
			Order        = 16,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Text,
			IsRequired   = false,
			Expandable   = true,
			Group        = "Settings",
			Description  = "The version suffix for an asterisk (*) in the version field of the project file. The format follows NuGet's version guidelines. [--version-suffix]")]
		[DataMember(Order = 16)]
		public string VersionSuffix { get; set; }

		                   /// <summary>
		                   /// Defaults to True in the UI, so --no-build is sent unless the user
		                   /// clears the flag.
		                   /// </summary>
		                   [PlugInProperty("Flags",       "No build",
			Order        = 31,
			Description  = "When this flag is set, the build phase of the packing process is skipped. [--no-build]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "True",
			Group        = "Flags")]
		[DataMember(Order = 31)]
		public bool NoBuild { get; set; }
		
		                   [PlugInProperty("Flags",       "Include symbols",
			Order        = 32,
			Description  = "Set this flag to generate symbol files in the NuGet package. [--include-symbols]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 32)]
		public bool IncludeSymbols { get; set; }
		
		                   [PlugInProperty("Flags",       "Include source",
			Order        = 33,
			Description  = "Set this flag to include the source files in the NuGet package. The sources files are included in the src folder within the package. [--include-source]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 33)]
		public bool IncludeSource { get; set; }
		
		                   [PlugInProperty("Flags",       "Serviceable",
			Order        = 34,
			Description  = "Set the serviceable flag in the package. [--serviceable]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[DataMember(Order = 34)]
		public bool Serviceable { get; set; }
		
		                   [PlugInProperty("Flags",       "No dependencies",
			Order        = 35,
			Description  = "Set this flag to ignore project-to-project references and only restore the root project. [--no-dependencies]",
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[VisibilityRule(
			"PropertyNamespace",
			PlugInRuleOperator.DoesNotStartWith,
			"NetCore.App.1.")]
		[DataMember(Order = 35)]
		public bool NoDependencies { get; set; }

		                   /// <summary>
		                   /// The long text is passed as the display name and no separate
		                   /// Description is set. The flag shares the version-2 visibility rule
		                   /// with NoDependencies and is sent as --force.
		                   /// </summary>
		                   [PlugInProperty("Flags",       "Force all dependencies to be resolved even if the last restore was successful. [--force]",
			Order        = 36,
			Validation   = PluginValidationType.None,
			Type         = PlugInPropertyType.Boolean,
			Default      = "False",
			Group        = "Flags")]
		[VisibilityRule(
			"PropertyNamespace",
			PlugInRuleOperator.DoesNotStartWith,
			"NetCore.App.1.")]
		[DataMember(Order = 36)]
		public bool Force { get; set; }

		/// <summary>
		/// The getter always returns null, so with EmitDefaultValue = false this member is never
		/// written back. The setter turns any stored value, true or false alike, into
		/// LoggingVerbosity Detailed; a stored Verbose of false still yields --verbosity detailed.
		/// </summary>
		[DataMember(Order = 91, EmitDefaultValue = false)]
		[Obsolete("Replaced with LoggingVerbosity")]
		public bool? Verbose
		{
			get => null;
			set
			{
				if (value.HasValue)
				{
					LoggingVerbosity = MSBuildVerbosity.Detailed;
				}
			}
		}

		/// <summary>
		/// Overrides the base Framework with a DataMember of the same order, 11, and carries no
		/// PlugInProperty on this declaration; it is still sent as --framework through
		/// AddCommonArguments.
		/// </summary>
		[DataMember(Order = 11)]
		public override string Framework { get; set; }
		
		#endregion

		#region Overrides of DotNetActionBase
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			var args = new ProcessArguments();
			args.Add("pack");

			// The project path is trimmed, anchored to the workspace and added as a positional
			// argument right after pack; a blank value adds no positional argument.
			var projectPath = context.ExpandSafeString(Project, "Project/Solution Path");
			if (!string.IsNullOrWhiteSpace(projectPath))
			{
				var fullProjPath = context.AnchorPathToWorkspace(projectPath.Trim());
				args.Add(fullProjPath, QuoteType.Auto);
			}

			var outputDirectory = context.ExpandSafeString(OutputDirectory, "Output Directory");
			if (!string.IsNullOrWhiteSpace(outputDirectory))
			{
				var output = context.AnchorPathToWorkspace(outputDirectory.Trim());
				args.AddWithValue("--output", output, QuoteType.Auto);
			}

			var versionSuffix = context.ExpandSafeString(VersionSuffix, "Version Suffix");
			if (!string.IsNullOrWhiteSpace(versionSuffix))
			{
				args.AddWithValue("--version-suffix", versionSuffix.Trim(), QuoteType.Auto);
			}

			// These package flags have no version check and are sent whenever they are set.
			if (IncludeSymbols)
			{
				args.Add("--include-symbols");
			}

			if (IncludeSource)
			{
				args.Add("--include-source");
			}

			if (Serviceable)
			{
				args.Add("--serviceable");
			}

			if (NoBuild)
			{
				args.Add("--no-build");
			}

			// These two switches are sent only when the namespace exists and does not start with
			// the version 1 prefix, matching the UI, which shows the fields from version 2 on
			// (dotnet pack restores, and takes these restore switches, only from version 2).
			if (PropertyNamespace?.StartsWith("NetCore.App.1.") == false)
			{
				if (NoDependencies)
				{
					args.Add("--no-dependencies");
				}

				if (Force)
				{
					args.Add("--force");
				}
			}

			// Same rule as the new action: quiet when LogDotNetOutput is off, otherwise the
			// lower-cased MSBuildVerbosity name.
			var verbosityLevelString = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet";

			args.AddWithValue("--verbosity", verbosityLevelString);

			// The logger argument goes after verbosity. AddCommonArguments then appends
			// configuration, framework, runtime, no-restore and no-logo, ahead of anything the
			// base class adds.
			AddLoggerArgument(args);

			AddCommonArguments(context, args);

			// Last, so user-supplied arguments follow every generated one.
			AddAdditionalArguments(context, args);

			return args;
		}

		#endregion

		#region Overrides of PlugInBase

		/// <summary>
		/// Checks the raw OutputDirectory expression as a directory only when it is non-blank, then
		/// returns the result of base.Validate.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			if (!string.IsNullOrWhiteSpace(OutputDirectory))
			{
				Shared.Utils.ExpressionUtils.ValidateExpressionPathField(
					OutputDirectory,
					"Output Directory",
					false, isDirectory: true);
			}
			return base.Validate(context);
		}

		#endregion
	}
}
