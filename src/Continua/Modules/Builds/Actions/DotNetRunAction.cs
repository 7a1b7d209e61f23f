/*
 * Turns plug-in settings into the argument list for a `dotnet run` build action. Properties are
 * serialized through DataContract and shown in the editor by group. GetCommandLine reads them in a
 * fixed sequence: it expands variables through the stepping context, anchors paths to the
 * workspace, and adds some options only for certain PropertyNamespace values or minimum .NET major
 * versions. The obsolete setters move values from older serialized data into the properties that
 * replaced them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Sealed plug-in action whose groups appear in the order Settings, Application, Flags,
	/// Additional Arguments, Options, Environment.
	/// </summary>
	[DataContract]
	[PlugIn("Execution", "DotNet Run", DefaultInstanceName = "DotNet Run [${Project}]", HelpUrlKey = "DotNetRunActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Settings", 1)]
	[PlugInGroupOrder("Application", 2)]
	[PlugInGroupOrder("Flags", 3)]
	[PlugInGroupOrder("Additional Arguments", 4)]
	[PlugInGroupOrder("Options", 5)]
	[PlugInGroupOrder("Environment", 6)]
	public sealed class DotNetRunAction : DotNetBuildActionBase
	{
		/// <summary>
		/// Overrides the base Runtime so that this action can give it its own serialization order,
		/// editor group and visibility rule.
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Settings", nameof(Runtime), Order = 12, IsRequired = false,
			Description = "Target runtime to restore packages for. For a list of Runtime Identifiers (RIDs), see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. [--runtime]", Expandable = true)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		public override string Runtime { get; set; }

		/// <summary>
		/// Migration-only member. The getter always returns null, so with EmitDefaultValue false it
		/// is never written back out. Old data is still read through the setter.
		/// </summary>
		[DataMember(Order = 90, EmitDefaultValue = false)]
		[Obsolete("Replaced with ApplicationArguments")]
		public string Arguments
		{
			get { return null; }
			set
			{
				// A null value leaves ApplicationArguments untouched. A stored value of "a b"
				// becomes a one-element array holding "a b" and is not split.
				if(value != null)
				{
					ApplicationArguments = new[] { value };
				}
			}
		}

		[DataMember(Order = 20)]
		[PlugInProperty("Application", "Ignore launch profile", Order = 20,
			Description = "Tick to skip reading a launch profile from launchSettings.json. [--no-launch-profile]",
			Type = PlugInPropertyType.Boolean)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		public bool IgnoreLaunchProfile { get; set; }

		/// <summary>
		/// Ignored by GetCommandLine whenever IgnoreLaunchProfile is true.
		/// </summary>
		[DataMember(Order = 21)]
		[PlugInProperty("Application", "Launch Profile", Order = 21, IsRequired = false,
			Description = "The name of the launch profile (if any) to use when launching the application. Launch profiles are defined in the launchSettings.json file and are typically called Development, Staging and Production. [--launch-profile]", 
			Expandable = true)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		[VisibilityRule(nameof(IgnoreLaunchProfile), PlugInRuleOperator.EqualTo, "True")]
		public string LaunchProfile { get; set; }

		[DataMember(Order = 31)]
		[PlugInProperty("Flags", "No build", Order = 31,
			Description = "When this flag is set, the project is not built before running. [--no-build]",
			Type = PlugInPropertyType.Boolean, Default = "True")]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		public bool NoBuild { get; set; }

		[DataMember(Order = 32)]
		[PlugInProperty("Flags", "No dependencies", Order = 32,
			Description = "Set this flag to ignore project-to-project references and only restores the root project. [--no-dependencies]",
			Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		public bool NoDependencies { get; set; }

		[DataMember(Order = 33)]
		[PlugInProperty("Flags", "Force all dependencies to be resolved even if the last restore was successful. [--force]", Order = 33,
			Type = PlugInPropertyType.Boolean, Default = "False")]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NetCore.App.1.")]
		public bool Force { get; set; }

		/// <summary>
		/// The three states map to flag output: Default emits nothing, True emits `--self-contained
		/// true`, and False emits `--self-contained false`.
		/// </summary>
		[DataMember(Order = 34)]
		[PlugInProperty("Flags", "Self-contained", Order = 34,
			Description = "Publish the .NET runtime with your application so the runtime doesn't need to be installed on the target machine. [--self-contained]",
			Type = PlugInPropertyType.Selection, UseSmallInputBox = true,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Default = "Default")]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.[1-5]\.")]
		public TrueFalseDefault SelfContainedOption { get; set; }

		[DataMember(Order = 22)]
		[PlugInProperty("Application", "Application Arguments", Order = 22, IsRequired = false,
			Size = 3, Type = PlugInPropertyType.Memo,
			Description = "Arguments to be passed to the application being run. [--]",
			Expandable = true)]
		public string[] ApplicationArguments { get; set; }

		/// <summary>
		/// Each non-blank line becomes its own `-e` argument, but only for .NET 9 or later.
		/// </summary>
		[DataMember(Order = 23)]
		[PlugInProperty("Application", "Application Environment Variables", Order = 23, IsRequired = false,
			Size = 3, Type = PlugInPropertyType.Memo,
			Description = "Environment variables to set in the process being run, one per line in KEY=VALUE format. [-e|--environment]", 
			PlaceHolderText = "ASPNETCORE_ENVIRONMENT=Development",
			Expandable = true)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.[1-8]\.")]
		public string[] RunEnvironmentVariables { get; set; }

		[DataMember(Order = 24)]
		[PlugInProperty("Application", "Application File", Order = 24, IsRequired = false,
			Description = "The path to the file-based app to run. If not specified, the current directory is used. [--file]",
			Expandable = true)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.MatchesRegEx, @"^NetCore\.App\.[1-9]\.")]
		public string FilePath { get; set; }
		#region Obsoleted


		/// <summary>
		/// Any stored value, including false, switches LoggingVerbosity to Detailed. The getter
		/// returns null so the value is not serialized again.
		/// </summary>
		[DataMember(Order = 91, EmitDefaultValue = false)]
		[Obsolete("Replaced with LoggingVerbosity")]
		public bool? Verbose
		{
			get { return null; }
			set
			{
				if(value.HasValue)
				{
					this.LoggingVerbosity = MSBuildVerbosity.Detailed;
				}
			}
		}

		/// <summary>
		/// Redeclared here only to give NoLogo its own DataMember order.
		/// </summary>
		[DataMember(Order = 60)]
		public override bool NoLogo { get; set; }
#endregion

		/// <summary>
		/// Builds the argument list in order: the "run" verb, project, namespace-gated flags,
		/// version-gated options, verbosity, common and additional arguments, environment
		/// variables, and last the application arguments after `--`.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("run");

			// A blank or whitespace project adds no `--project` argument, which leaves dotnet to
			// find the project in the working directory.
			string projectPath = context.ExpandSafeString(this.Project, "Project/Solution Path");
			if(!string.IsNullOrWhiteSpace(projectPath))
			{
				string resolvedProjectPath = context.AnchorPathToWorkspace(projectPath.Trim());
				processArguments.AddWithValue("--project", resolvedProjectPath, QuoteType.WhenSpaces);
			}

			// If PropertyNamespace is null, the comparison is null == false, which is false, so
			// the launch-profile and flag options are skipped. They are emitted only for a
			// non-null namespace that does not start with "NetCore.App.1.".
			if(this.PropertyNamespace?.StartsWith("NetCore.App.1.") == false)
			{

				// `--no-launch-profile` and `--launch-profile` are mutually exclusive here.
				// Ticking Ignore launch profile discards any profile name that has been entered.
				if(IgnoreLaunchProfile)
				{
					processArguments.Add("--no-launch-profile");
				}
				else
				{
					string resolvedLaunchProfile = context.ExpandSafeString(this.LaunchProfile, "Launch Profile");
					if(!string.IsNullOrWhiteSpace(resolvedLaunchProfile))
					{
						processArguments.AddWithValue("--launch-profile", resolvedLaunchProfile.Trim(), QuoteType.WhenSpaces);
					}
				}

				if(this.NoBuild)
				{
					processArguments.Add("--no-build");
				}

				if(this.NoDependencies)
				{
					processArguments.Add("--no-dependencies");
				}

				if(this.Force)
				{
					processArguments.Add("--force");
				}
			}

			// Self-contained is available only in NetCore.App 6.0 or later
			if(this.DotNetMajorVersionIsLeast(6) && this.SelfContainedOption != TrueFalseDefault.Default)
			{
				processArguments.AddWithValue("--self-contained", this.SelfContainedOption == TrueFalseDefault.True ? "true" : "false");
			}

			// The file option is available only in NetCore.App 10.0 or later
			if(this.DotNetMajorVersionIsLeast(10))
			{
				// The file path is expanded, trimmed, then anchored to the workspace, just as the
				// project path is.
				string fileOption = context.ExpandSafeString(this.FilePath, "File");
				if(!string.IsNullOrWhiteSpace(fileOption))
				{
					string resolvedFileOption = context.AnchorPathToWorkspace(fileOption.Trim());
					processArguments.AddWithValue("--file", resolvedFileOption, QuoteType.WhenSpaces);
				}
			}

			// With logging on, the enum name is lowercased, so Detailed becomes "detailed". With
			// logging off, verbosity is forced to "quiet" whatever LoggingVerbosity holds.
			string verbosity = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), this.LoggingVerbosity).ToLower() : "quiet";
			processArguments.AddWithValue("--verbosity", verbosity);

			// The true argument is passed through to the base class's common-argument logic.
			// User-supplied additional arguments follow the common ones.
			AddCommonArguments(context, processArguments, true);
			AddAdditionalArguments(context, processArguments);

			// Setting the Env. Var for the target process is supported only in NetCore.App 9.0 or later
			if(this.DotNetMajorVersionIsLeast(9))
			{
				// Blank entries are dropped after expansion. For example, ["A=1", "", " B=2 "]
				// yields `-e A=1 -e B=2`.
				foreach(string environmentVariable in context.ExpandSafeStrings(RunEnvironmentVariables, "Environment Variables")
							.Where(a => !string.IsNullOrWhiteSpace(a)))
				{
					processArguments.AddWithValue("-e", environmentVariable.Trim(), QuoteType.WhenSpaces);
				}
			}

			// Blank entries are filtered out and the rest are joined with single spaces. For
			// example, ["--port 5000", " ", "x"] becomes "--port 5000 x".
			IEnumerable<string> resolvedApplicationArguments = context.ExpandSafeStrings(this.ApplicationArguments, "Application Arguments").Where(a => !string.IsNullOrWhiteSpace(a));
			if(resolvedApplicationArguments.Any())
			{
				string arguments = String.Join(" ", resolvedApplicationArguments);
				if(!string.IsNullOrWhiteSpace(arguments))
				{
					//NOTE: Do not quote as values after `--` are passed as is.
					processArguments.AddWithValue("--", arguments.Trim(), QuoteType.Never);
				}
			}

			// The application arguments must stay the final addition, because everything after
			// `--` goes to the application rather than to dotnet.
			return processArguments;
		}
	}
}
