/*
 * Runs a NuGet pack step by expanding the settings below into a "pack" command line and running
 * the process from the folder of the project or nuspec file. GetCommandLine, GetWorkingDirectory
 * and GetEnvironmentVars supply the process setup to BuildExecuteAction. HandleProcessOutput and
 * OnInterpretResult share the success field, so the step result depends only on whether anything
 * was written to the error stream, not on the exit code. The default property collector looks for
 * NuGet.exe on %PATH% and stores it under "Path", and its name "NuGet.Default" matches
 * PropertyCollectorPattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Helpers;
using Continua.Stepping;

namespace Continua.Modules.Builds.Stepping.Actions
{
	[PlugInGroupOrder("Options", 1)]
	[PlugInGroupOrder("Environment", 2)]
	[DataContract]
	[PlugIn("NuGet", "NuGet Pack", DefaultInstanceName = "NuGet Build [${File}]", HelpUrlKey = "NuGetPackActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
	public class NuGetPackAction : BuildExecuteAction
	{
		/// <summary>
		/// Starts true and is only ever set to false, by the first non-empty error-stream line;
		/// OnInterpretResult returns it as the step result.
		/// </summary>
		private bool success = true;

		/// <summary>
		/// Expanded and anchored to the workspace, then used twice: as the first pack argument and,
		/// through GetWorkingDirectory, as the source of the process's working directory.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Settings", "Project/NuSpec File", IsRequired = true, Type = PlugInPropertyType.String, Expandable = true, Description = "The project or NuSpec file.", PlaceHolderText = @"$Source.YourRepo$\nuget\myproj.nuspec")]
		public String File { get; set; }

		[PlugInProperty("Settings", "Output Directory", IsRequired = true, Type = PlugInPropertyType.String, Expandable = true, Description = "Specify the directory for the created NuGet package file.", PlaceHolderText = @"$Workspace$\nuget\")]
		[DataMember(Order = 2)]
		public string OutputDirectory { get; set; }
		
		/// <summary>
		/// Expanded and anchored like File, and sent as -BasePath only when the result is
		/// non-empty.
		/// </summary>
		[PlugInProperty("Options", "Base Path", Validation = PluginValidationType.Path, Type = PlugInPropertyType.String, Expandable = true, Description = "The base path of the files defined in the nuspec file. Optional.", PlaceHolderText = @"$Source.YourRepo$\nuget\")]
		[DataMember(Order = 3)]
		public String BasePath { get; set; }

		/// <summary>
		/// Only expanded, not anchored, and sent as -Version when the expansion is non-empty.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Options", "Version", Validation = PluginValidationType.Path, Type = PlugInPropertyType.String, Expandable = true, Description = "Overrides the version number from the nuspec file. Optional.", PlaceHolderText = @"2.0")]
		public String Version { get; set; }

		[DataMember(Order = 5)]
		[PlugInProperty("Options", "Exclude Patterns", Validation = PluginValidationType.Path, Type = PlugInPropertyType.String, Expandable = true, Description = "Specify one or more wildcard patterns to exclude when creating a package. Optional.", PlaceHolderText = @"")]
		public String ExcludePatterns { get; set; }

		[DataMember(Order = 6)]
		[PlugInProperty("Options", "Included sources and symbols", Type = PlugInPropertyType.Boolean, Group = "Options")]
		public Boolean Symbols { get; set; }

		[DataMember(Order = 7)]
		[PlugInProperty("Options", "Use the Tool Folder", Type = PlugInPropertyType.Boolean, Description = "Determines if the output files of the project should be in the tool folder.", Group = "Options")]
		public Boolean UseToolFolder { get; set; }

		[PlugInProperty("Options", "Build Project", Type = PlugInPropertyType.Boolean, Description = "Determines if the project should be built before building the package.", Group = "Options")]
		[DataMember(Order = 8)]
		public Boolean BuildProject { get; set; }

		[DataMember(Order = 9)]
		[PlugInProperty("Options", "Prevent default exclusions", Type = PlugInPropertyType.Boolean, Group = "Options")]
		public Boolean NoDefaultExcludes { get; set; }

		[DataMember(Order = 10)]
		[PlugInProperty("Options", "No Package Analysis", Type = PlugInPropertyType.Boolean, Description = "Specify if the command should not run package analysis after building the package.", Group = "Options")]
		public Boolean NoPackageAnalysis { get; set; }

		[PlugInProperty("Options", "Include Referenced Projects", Type = PlugInPropertyType.Boolean, Description = "Include referenced projects either as dependencies or as part of the package. If a referenced project has a corresponding nuspec file that has the same name as the project, then that referenced project is added as a dependency. Otherwise, the referenced project is added as part of the package.", Group = "Options")]
		[DataMember(Order = 11)]
		public Boolean IncludeReferencedProjects { get; set; }

		[PlugInProperty("Options", "Exclude Empty Directories", Type = PlugInPropertyType.Boolean, Description = "Prevent inclusion of empty directories when building the package.", Group = "Options")]
		[DataMember(Order = 12)]
		public Boolean ExcludeEmptyDirectories { get; set; }

		/// <summary>
		/// Sent as -Properties Configuration=&lt;value&gt;; an empty expansion omits the switch
		/// entirely.
		/// </summary>
		[DataMember(Order = 13)]
		[PlugInProperty("Options", "Configuration", Validation = PluginValidationType.Path, Type = PlugInPropertyType.String, Expandable = true, Description = "Specify the configuration to pack. The command line equivalent to -Properties Configuration=<value you enter>. Optional.", PlaceHolderText = "Release")]
		public String Configuration { get; set; }

		/// <summary>
		/// Its attribute has no Expandable flag, yet GetCommandLine still passes the value through
		/// ExpandQueries.
		/// </summary>
		[DataMember(Order = 14)]
		[PlugInProperty("Options", "Min Client Version", Validation = PluginValidationType.Path, Type = PlugInPropertyType.String, Description = "Set the minClientVersion attribute for the created package. This value will override the value of the existing minClientVersion attribute (if any) in the .nuspec file.", PlaceHolderText = "", Group = "Options")]
		public String MinClientVersion { get; set; }

		/// <summary>
		/// Each line is a name=value pair handed to the process through GetEnvironmentVars.
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Environment", "Environment Variables", Description = "Specify name=value per line", PlaceHolderText = "variable_name=variable_value", Expandable = true, FullWidth = true, Size = 12, MaxLength = 10240, Type = PlugInPropertyType.MultiLineString, Group = "Environment")]
		public string[] EnvironmentVariables { get; set; }

		protected override string[] GetEnvironmentVars() { return EnvironmentVariables; }

		/// <summary>
		/// Builds the arguments in a fixed order: the verb, the file and -OutputDirectory come
		/// first and are always present, followed by the optional switches. Each string option is
		/// added only when its expansion is non-empty, and each boolean adds its flag only when
		/// true.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			ProcessArguments command = new ProcessArguments();

			// File, OutputDirectory and BasePath are anchored to the workspace after expansion;
			// the other strings are only expanded.
			var fileExpanded = context.AnchorPathToWorkspace(context.ExpandQueries(File));
			var outputDir = context.AnchorPathToWorkspace(context.ExpandQueries(OutputDirectory));
			var configurationExpanded = context.ExpandQueries(Configuration);
			var versionExpanded = context.ExpandQueries(Version);
			var basePath = context.AnchorPathToWorkspace(context.ExpandQueries(this.BasePath));
			var excludePatterns = context.ExpandQueries(ExcludePatterns);
			var minClientVersion = context.ExpandQueries(MinClientVersion);

			command.Add("pack");
			command.Add(fileExpanded);
			// Always emitted, because the property is marked required and there is no empty check.
			command.AddWithValue("-OutputDirectory", outputDir, QuoteType.WholeQuote);

			if (!string.IsNullOrEmpty(basePath))
				command.AddWithValue("-BasePath", basePath, QuoteType.WholeQuote);

			if (!string.IsNullOrEmpty(versionExpanded))
				command.AddWithValue("-Version", versionExpanded, QuoteType.WholeQuote);

			// Passed with QuoteType.None, so the expanded pattern text goes onto the command line
			// as typed.
			if (!string.IsNullOrEmpty(excludePatterns))
				command.AddWithValue("-Exclude", excludePatterns, QuoteType.None);

			if (Symbols)
				command.Add("-Symbols");

			if (NoDefaultExcludes)
				command.Add("-NoDefaultExcludes");

			if (UseToolFolder)
				command.Add("-Tool");

			if (BuildProject)
				command.Add("-Build");

			if (NoPackageAnalysis)
				command.Add("-NoPackageAnalysis");

			if (IncludeReferencedProjects)
				command.Add("-IncludeReferencedProjects");

			if (ExcludeEmptyDirectories)
				command.Add("-ExcludeEmptyDirectories");

			// For example, a Configuration of "Release" becomes the single quoted value
			// Configuration=Release after -Properties.
			if (!string.IsNullOrEmpty(configurationExpanded))
				command.AddWithValue("-Properties", "Configuration=" + configurationExpanded, QuoteType.WholeQuote);

			// Always added, so NuGet does not stop to prompt for input during a build.
			command.Add("-NonInteractive");

			// Uses the overload without a quote type, and the value is expanded but not anchored.
			if (!string.IsNullOrEmpty(minClientVersion))
				command.AddWithValue("-MinClientVersion", minClientVersion);

			return command;
		}

		/// <summary>
		/// Passes each line to the base handler first and returns that result unchanged; the only
		/// addition here is recording failure.
		/// </summary>
		protected override string HandleProcessOutput(IBuildSteppingContext context, string processOutput, bool isErrorStream = false)
		{
			var outputLine = base.HandleProcessOutput(context, processOutput, isErrorStream);

			// A blank error line does not count. Any other error-stream text marks the whole step
			// as failed, even if NuGet exits with 0.
			if (isErrorStream && !string.IsNullOrEmpty(processOutput))
				success = false;

			return outputLine;
		}

		/// <summary>
		/// Ignores exitCode entirely; the outcome is whatever HandleProcessOutput recorded in
		/// success.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, int exitCode) { return success; }

		/// <summary>
		/// Returns one collector, with a fixed Guid, that searches %PATH% for NuGet.exe and records
		/// its location in the "Path" property.
		/// </summary>
		public override IEnumerable<PropertyCollector> GetDefaultCollectors()
		{
			return new[]
				{
					new PropertyCollector(new Guid("{DE89360D-131D-412D-9ACE-1CE8580CFB56}"),
					                      "NuGet.Default",
					                      "Default property collector for NuGet.",
					                      new PathFinderPlugIn
						                      {
							                      Executable = "NuGet.exe",
							                      PropertyName = "Path",
							                      SearchPaths = new[] {"%PATH%"}
						                      }) 
				};
		}

		/// <summary>
		/// Matches collector names that start with "NuGet", such as "NuGet.Default" above.
		/// </summary>
		public override string PropertyCollectorPattern { get { return "^NuGet.*"; }}

		/// <summary>
		/// Re-expands and anchors File the same way GetCommandLine does and takes its folder. For
		/// example, an anchored path of C:\Work\nuget\myproj.nuspec gives C:\Work\nuget.
		/// </summary>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			var fileExpanded = context.AnchorPathToWorkspace(context.ExpandQueries(File));

			return Path.GetDirectoryName(fileExpanded);
		}
	}
}
