/*
 * Runs a PowerShell script step by launching the shell with switches taken from the settings and a
 * -Command wrapper that invokes the script file with its arguments. GetCommandLine builds the
 * switches, GetWorkingDirectory runs the process from the script's folder, and GetEnvironmentVars
 * passes the configured variables. The default collector locates powershell.exe and stores it
 * under "Path", under a name that PropertyCollectorPattern matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Stepping;

namespace Continua.Modules.Builds.Stepping.Actions
{
	[PlugInGroupOrder("Environment", 1)]
	[DataContract]
	[PlugIn("Scripting", "PowerShell", DefaultInstanceName = "Run PowerShell Script [${ScriptFile}]", HelpUrlKey = "PowerShellActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
	public class PowerShellAction : BuildExecuteAction
	{
		/// <summary>
		/// An Undefined policy and the Default version make GetCommandLine emit neither
		/// -ExecutionPolicy nor -Version until other values are chosen.
		/// </summary>
		public PowerShellAction()
		{
			ExecutionPolicy = PowershellExecutionPolicy.Undefined;
			Version = PowerShellVersion.Default;
		}

		[DataMember(Order = 1)]
		[PlugInProperty("File", "Script File (.ps1 file)", Type = PlugInPropertyType.String, IsRequired = true, Expandable = true, Description = @"The path and file name of powershell script file.", PlaceHolderText = @"\\server\scripts\runner.ps1")]
		public String ScriptFile { get; set; }

		[DataMember(Order = 2)]
		[PlugInProperty("File", "Script Arguments", Type = PlugInPropertyType.String, Description = @"The arguments to pass to your script.", Expandable = true, PlaceHolderText = "username=foo execute=all")]
		public String ScriptArgs { get; set; }

		[DataMember(Order = 3)]
		[PlugInProperty("File", "Console File (.psc1 file)", Type = PlugInPropertyType.String, Expandable = true, Description = @"The path and file name of the console script to use when executing your script.", PlaceHolderText = @"\\server\scripts\env.ps1")]
		public String ConsoleFile { get; set; }

		[DataMember(Order = 4)]
		[PlugInProperty("ExecutionPolicy", "Powershell Exection Policy", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public PowershellExecutionPolicy ExecutionPolicy { get; set; }
		
		[DataMember(Order = 5)]
		[PlugInProperty("ApartmentType", "ApartmentType", Description = @"Starts PowerShell using a multi-threaded apartment. PS3.0  and above", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public ApartmentType ApartmentType { get; set; }

		[DataMember(Order = 6)]
		[PlugInProperty("Version", "Powershell Version", Description = @"Starts PowerShell Version", Type = PlugInPropertyType.Enum, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public PowerShellVersion Version { get; set; }

		[DataMember(Order = 7)]
		[PlugInProperty("Environment", "Environment Variables", FullWidth = true, Description = "Specify 1 name & value pair per line", PlaceHolderText = "variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 12, Type = PlugInPropertyType.MultiLineString, Group = "Environment")]
		public string[] EnvironmentVariables { get; set; }

		protected override string[] GetEnvironmentVars() { return EnvironmentVariables; }

		/// <summary>
		/// Uses the folder of the expanded, anchored script path. Any exception from
		/// Path.GetDirectoryName is rethrown as a SteppingException that names the path and the
		/// original message and keeps the original as its inner exception.
		/// </summary>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			string script = context.ExpandQueries(ScriptFile);
			string scriptFile = context.AnchorPathToWorkspace(script);
			var workingDirectory = string.Empty;
			try
			{
				workingDirectory = System.IO.Path.GetDirectoryName(scriptFile);
			}
			catch (Exception ex)
			{
				throw new SteppingException(string.Format("An error occurred while getting working directory from the script file '{0}'. Details: {1}", scriptFile, ex.Message), ex);
			}
			return workingDirectory;
		}

		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// The console file is expanded and anchored only when set, so an unset one leaves
			// psConsoleFile empty and -PSConsoleFile is skipped.
			var psConsoleFile = string.Empty;
			if (!string.IsNullOrEmpty(ConsoleFile))
			{
				psConsoleFile = context.AnchorPathToWorkspace(context.ExpandQueries(ConsoleFile));
			}

			var scriptFile = context.AnchorPathToWorkspace(context.ExpandQueries(ScriptFile));
			var scriptArgs = context.ExpandQueries(ScriptArgs);

			var command = new ProcessArguments();
			
			// Maps One to Four onto "1.0" to "4.0".
			switch (Version)
			{
				case PowerShellVersion.One:
					command.AddWithValue("-Version", "1.0");
					break;
				case PowerShellVersion.Two:
					command.AddWithValue("-Version", "2.0");
					break;
				case PowerShellVersion.Three:
					command.AddWithValue("-Version", "3.0");
					break;
				case PowerShellVersion.Four:
					command.AddWithValue("-Version", "4.0");
					break;
				default: break; //use powershell default if the user didnt select a valid version
			}

			command.Add("-NonInteractive");
			// Sta and Mta each add their switch; any unlisted value adds nothing, the same as
			// Default.
			switch (this.ApartmentType)
			{
				case ApartmentType.Sta:
					command.Add("-Sta");
					break;
				case ApartmentType.Mta:
					command.Add("-Mta");
					break;
				case ApartmentType.Default:
					break; //do nothing, use default apartment load
			}
			
			if (ExecutionPolicy != PowershellExecutionPolicy.Undefined)
			{
				command.AddWithValue("-ExecutionPolicy", ExecutionPolicy.ToString());
			}

			if (!string.IsNullOrEmpty(psConsoleFile))
			{
				command.AddWithValue("-PSConsoleFile", psConsoleFile, QuoteType.WholeQuote);
			}

			// The file and the arguments end up inside a single-quoted PowerShell string, so
			// single quotes are doubled. The arguments also have each double quote turned into \"
			// for the process command line.
			if (!string.IsNullOrEmpty(scriptArgs))
			{
				scriptArgs = scriptArgs.Replace(@"""", @"\""").Replace("'", "''");
			}

			if (!string.IsNullOrEmpty(scriptFile))
			{
				// For example, a script C:\s\a'b.ps1 with arguments mode='all' becomes
				// 'C:\s\a''b.ps1 mode=''all''' inside the command.
				scriptFile = scriptFile.Replace("'", "''");
			}

			// Added last because powershell.exe takes the rest of the line as the command.
			// invoke-expression runs the script line, and exit $lastexitcode hands back the exit
			// code left by the last native program. The catch block writes the first error and
			// exits with 1. Braces are doubled for string.Format.
			command.AddWithValue("-Command", string.Format("try {{ invoke-expression -Command '{0} {1}'; exit $lastexitcode }} catch {{   $Error[0];  exit 1}}", scriptFile, scriptArgs), QuoteType.SingleQuote);
			return command;
		}

		/// <summary>
		/// Returns one collector, with a fixed Guid, that searches %PATH% and
		/// %WINDIR%\System32\WindowsPowerShell\v1.0 for powershell.exe and stores it in "Path".
		/// </summary>
		public override IEnumerable<PropertyCollector> GetDefaultCollectors()
		{
			return new[]
				{
					new PropertyCollector(new Guid("{9431592B-036E-4749-BC18-FF8B91A076FD}"),
					                      "PowerShell.Default",
					                      "Default property collector for PowerShell.",
					                      new PathFinderPlugIn
						                      {
							                      Executable = "powershell.exe",
							                      PropertyName = "Path",
							                      SearchPaths = new[] {"%PATH%", @"%WINDIR%\System32\WindowsPowerShell\v1.0"}
						                      }) 
				};
		}

		/// <summary>
		/// Matches collector names beginning with "PowerShell", including "PowerShell.Default".
		/// </summary>
		public override string PropertyCollectorPattern { get { return "^PowerShell.*"; } }
	}
}
