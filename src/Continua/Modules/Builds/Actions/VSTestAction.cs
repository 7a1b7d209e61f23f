/*
 * Turns the plug-in's configured properties into a vstest.console command line, then finds the
 * .trx results file the run left behind. GetCommandLine first requires at least one assembly
 * entry. It resolves the entries to real files through GetTestableFiles, then adds switches for
 * settings, tests, framework, platform, the trx logger and the optional flags. After the run,
 * GetUnitTestReportFiles looks for the last .trx path printed in the console output. If none is
 * printed, GetResultFileFromResultDirectoryOrWorkspace searches the settings file's
 * ResultsDirectory, or else the workspace, and picks the newest .trx there. Validate checks the
 * assembly and settings path expressions before deferring to the base action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Modules.Builds.Actions
{
	[DataContract]
	[PlugIn("Testing", "VSTest", "VSTest.Console.exe is an automated unit and coded UI testing command line tool. It has been optimised for performance and is used in place of MSTest.exe in Visual Studio 2012 and above.", DefaultInstanceName = "VSTest.Console [${TestAssemblies}]", HelpUrlKey = "VSTestActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", Keywords = "visual studio")]
	[PlugInGroupOrder("Settings", 2)]
	[PlugInGroupOrder("Options", 3)]
	[PlugInGroupOrder("Environment", 24)]

	public class VSTestAction : UnitTestAction
	{
		private const string _trxFilePathPattern = @":\s(?<trxpath>(?:[\w]\:|\\)(?:\\[a-z_\-\s0-9\.]+)+\.trx)";
		private const string _resultsDirectoryPathPattern = @"\<ResultsDirectory\>(?<resultsdir>[^<]*)\</ResultsDirectory\>";

		/// <summary>
		/// Matches ": " followed by an absolute path that starts with a drive letter and colon, or
		/// a backslash, then one or more backslash segments of letters, digits, underscore, hyphen,
		/// whitespace or dots, ending in .trx. IgnoreCase lets upper-case letters match a-z.
		/// Example: "Results File: C:\w\Test Results\run.trx" captures "C:\w\Test Results\run.trx",
		/// while a path containing parentheses fails to match.
		/// </summary>
		private static Regex _trxFilePathRegex = new Regex(@":\s(?<trxpath>(?:[\w]\:|\\)(?:\\[a-z_\-\s0-9\.]+)+\.trx)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Case-sensitive, and callers feed it one line at a time, so the opening and closing tags
		/// must sit on the same line to be found.
		/// </summary>
		private static Regex _resultsDirectoryRegex = new Regex(@"\<ResultsDirectory\>(?<resultsdir>[^<]*)\</ResultsDirectory\>", RegexOptions.Compiled);

		/// <summary>
		/// Each entry may be a pattern; it is expanded and anchored to the workspace before file
		/// matching, and null or empty makes GetCommandLine throw.
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("VSTest",
			"Assembly Files",
			Group = "VSTest",
			Order = 1,
			Type = PlugInPropertyType.Memo,
			Description = "List of test assemblies.",
			PlaceHolderText = @"Source\UnitTests\Tests*.dll",
			Expandable = true,
			IsRequired = true,
			Patternable = true)]
		public virtual string[] TestAssemblies { get; set; }

		/// <summary>
		/// Used twice: passed as /Settings, and read again after the run to find a ResultsDirectory
		/// when the console output names no .trx file.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("VSTest",
			"Settings File",
			Group = "VSTest",
			Order = 2,
			Type = PlugInPropertyType.Text,
			Description = "Path to file listing test settings. [/Settings]",
			PlaceHolderText = @"Source\UnitTests\solution.runsettings",
			Expandable = true)]
		public virtual string SettingsFile { get; set; }

		/// <summary>
		/// Comma separated; if any name survives expansion, TestCaseFilters is ignored with a
		/// warning.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("VSTest",
			"Tests",
			Group = "VSTest",
			Order = 3,
			Description = "Limit testing to the specified test names. Comma separated. [/Tests]",
			PlaceHolderText = "TestMethod1,TestMethod3,TestMethod10",
			Expandable = true)]
		public virtual string Tests { get; set; }

		[DataMember(Order = 4)]
		[PlugInProperty("VSTest",
			"Test Case Filters",
			Group = "VSTest",
			Order = 4,
			Description = "Run tests that match the given expression. &lt;Expression&gt; is of the format &lt;property&gt;=&lt;value&gt;[|&lt;Expression&gt;]. [/TestCaseFilter]",
			PlaceHolderText = "TestCategory=Nightly|Name=Namespace.ClassName.MethodName",
			Expandable = true)]
		public virtual string TestCaseFilters { get; set; }

		[DataMember(Order = 5)]
		[PlugInProperty("Options",
			"Use VSIX extensions",
			Group = "Settings",
			Order = 5,
			Description = "This makes the vstest.console.exe process use the VSIX extensions installed (if any) in the test run. [/UseVsixExtensions]",
			Type = PlugInPropertyType.Boolean)]
		public virtual bool UseVsixExtensions { get; set; }

		[DataMember(Order = 6)]
		[PlugInProperty("Options",
			"In isolation",
			Group = "Settings",
			Order = 6,
			Description = "Run the tests in an isolated process. [/InIsolation]",
			Type = PlugInPropertyType.Boolean)]
		public virtual bool InIsolation { get; set; }

		/// <summary>
		/// Visibility rules hide this option for the 2012 and 2013 property collectors defined in
		/// GetDefaultCollectors.
		/// </summary>
		[DataMember(Order = 7)]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.DoesNotContain, ".2012")]
		[VisibilityRule("PropertyNamespace", PlugInRuleOperator.DoesNotContain, ".2013")]
		[PlugInProperty("Options",
			"Parallel",
			Group = "Settings",
			Order = 7,
			Description = "Run the tests in parallel. [/Parallel]",
			Type = PlugInPropertyType.Boolean)]
		public virtual bool Parallel { get; set; }

		[DataMember(Order = 8)]
		[PlugInProperty("Options",
			"Enable code coverage",
			Group = "Settings",
			Order = 8,
			Description = "Enables data diagnostic adapter CodeCoverage in the test run. [/EnableCodeCoverage]",
			Type = PlugInPropertyType.Boolean)]
		public virtual bool EnableCodeCoverage { get; set; }

		/// <summary>
		/// Custom emits the expanded CustomFrameworkVersion text instead of a fixed Framework
		/// value.
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Options",
			".NET Framework",
			Group = "Settings",
			Order = 9,
			Description = "Target .NET version to be used for test execution. [/Framework]",
			Default = "Version45",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual Framework FrameworkVersion { get; set; }

		/// <summary>
		/// Only visible when FrameworkVersion is Custom; if it expands to blank, no /Framework
		/// switch is written at all.
		/// </summary>
		[DataMember(Order = 10)]
		[VisibilityRule("FrameworkVersion", PlugInRuleOperator.EqualTo, "Custom")]
		[PlugInProperty("Options",
			"Custom .NET Framework",
			Group = "Settings",
			Order = 10,
			Expandable = true,
			Type = PlugInPropertyType.Text)]
		public virtual string CustomFrameworkVersion { get; set; }

		[DataMember(Order = 11)]
		[PlugInProperty("Options",
			"Platform Architecture",
			Group = "Settings",
			Order = 11,
			Description = "Target platform architecture to be used for test execution. [/Platform]",
			Default = "X64",
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual Platform PlatformVersion { get; set; }

		[DataMember(Order = 12)]
		[PlugInProperty("VSTest",
			"Test Adapter Path",
			Group = "Settings",
			Order = 12,
			Description = "Path to custom test adapters to use in the test run. [/TestAdapterPath]",
			PlaceHolderText = @"Source\packages",
			Expandable = true)]
		public virtual string TestAdapterPath { get; set; }

		/// <summary>
		/// Each member maps to exactly one /Platform value in GetCommandLine.
		/// </summary>
		public enum Platform
		{
			[Description("x86")]
			X86,

			[Description("x64")]
			X64,

			[Description("ARM")]
			ARM
		}

		public enum Framework
		{
			[Description(".Net Framework 4.5")]
			Version45,

			[Description(".Net Framework 4.0")]
			Version40,

			[Description(".Net Framework 3.5")]
			Version35,

			Custom
		}

		/// <summary>
		/// The workspace root serves as the anchor for relative paths and as the last-resort folder
		/// searched for .trx files.
		/// </summary>
		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			return context.GetWorkspacePath();
		}

		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// The separator given here joins each AddWithValue switch to its value, giving the
			// same /Switch:value form as the literal switches below.
			var executableArguments = new ProcessArguments(":");

			if (TestAssemblies == null || TestAssemblies.Length == 0)
			{
				throw new SteppingException("No test file(s) provided");
			}

			// GetTestableFiles throws when nothing matches, so the loop below always adds at least
			// one assembly.
			var testableFiles = GetTestableFiles(context, TestAssemblies);

			foreach (var testableFile in testableFiles)
			{
				executableArguments.Add(testableFile, QuoteType.DoubleWhenRequired);
			}

			if (!string.IsNullOrWhiteSpace(SettingsFile))
			{
				// Expansion happens before anchoring, so variables may resolve to relative paths
				// that are then placed under the workspace.
				var settingsPath = context.AnchorPathToWorkspace(context.ExpandSafeString(SettingsFile));
				if (!string.IsNullOrWhiteSpace(settingsPath))
				{
					executableArguments.AddWithValue("/Settings", settingsPath, QuoteType.DoubleWhenRequired);
				}
			}

			var testsSpecified = false;

			if (!string.IsNullOrWhiteSpace(Tests))
			{
				var builtTestsArg = string.Empty;
				// RemoveEmptyEntries drops only truly empty pieces. For "A, ,B", the " " piece
				// expands to whitespace and is skipped. "A" and "B" are trimmed, passed through
				// DoubleQuote(true) and each followed by a comma, and TrimEnd removes the final
				// comma.
				var testsSpecifiedArray = Tests.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

				foreach (var test in testsSpecifiedArray)
				{
					var expandedTest = context.ExpandSafeString(test);
					if (!string.IsNullOrWhiteSpace(expandedTest))
					{
						builtTestsArg += expandedTest.Trim().DoubleQuote(true) + ",";
					}
				}

				if (!string.IsNullOrWhiteSpace(builtTestsArg))
				{
					// QuoteType.None because each test name was already quoted on its own; quoting
					// the whole list again would wrap the commas too.
					executableArguments.AddWithValue("/Tests", builtTestsArg.TrimEnd(','), QuoteType.None);
					// Read later to decide whether TestCaseFilters may be emitted.
					testsSpecified = true;
				}
			}

			#region Framework Version

			// Any value outside the four enum members throws rather than silently omitting
			// /Framework.
			switch (FrameworkVersion)
			{
				case Framework.Version45:
					executableArguments.Add("/Framework:Framework45");
					break;

				case Framework.Version40:
					executableArguments.Add("/Framework:Framework40");
					break;

				case Framework.Version35:
					executableArguments.Add("/Framework:Framework35");
					break;

				case Framework.Custom:
					{
						var expandedCustomFramework = context.ExpandSafeString(CustomFrameworkVersion);
						if (!string.IsNullOrWhiteSpace(expandedCustomFramework))
						{
							executableArguments.AddWithValue("/Framework", expandedCustomFramework, QuoteType.DoubleWhenRequired);
						}

						break;
					}

				default:
					throw new ArgumentOutOfRangeException();
			}

			#endregion Framework Version

			#region Platform Version

			switch (PlatformVersion)
			{
				case Platform.X86:
					executableArguments.Add("/Platform:x86");
					break;

				case Platform.X64:
					executableArguments.Add("/Platform:x64");
					break;

				case Platform.ARM:
					executableArguments.Add("/Platform:ARM");
					break;

				default:
					throw new ArgumentOutOfRangeException();
			}

			#endregion Platform Version

			// Always requested so that a .trx file exists for GetUnitTestReportFiles to locate
			// after the run.
			executableArguments.AddWithValue("/Logger", "trx");

			if (EnableCodeCoverage)
			{
				executableArguments.Add("/EnableCodeCoverage");
			}

			if (InIsolation)
			{
				executableArguments.Add("/InIsolation");
			}

			if (Parallel)
			{
				executableArguments.Add("/Parallel");
			}

			if (!string.IsNullOrWhiteSpace(TestCaseFilters))
			{
				var expandedTestCaseFilters = context.ExpandSafeString(TestCaseFilters);
				if (!string.IsNullOrWhiteSpace(expandedTestCaseFilters))
				{
					// /Tests and /TestCaseFilter are treated as mutually exclusive, so the filters
					// are dropped and the build log gets a warning instead.
					if (testsSpecified)
					{
						context.SendLogMessage(new Message(MessageStatusType.Warning, "The Test Case Filters have been ignored. They cannot be used when Tests have been specified.", true));
					}
					else
					{
						executableArguments.AddWithValue("/TestCaseFilter", expandedTestCaseFilters, QuoteType.DoubleWhenRequired);
					}
				}
			}

			if (UseVsixExtensions)
			{
				executableArguments.AddWithValue("/UseVsixExtensions", "true");
			}

			if (!string.IsNullOrWhiteSpace(TestAdapterPath))
			{
				var adapterPath = context.ExpandSafeString(TestAdapterPath);
				if (!string.IsNullOrWhiteSpace(adapterPath))
				{
					executableArguments.AddWithValue("/TestAdapterPath", adapterPath, QuoteType.DoubleWhenRequired);
				}
			}

			return executableArguments;
		}

		/// <summary>
		/// Expands the patterns, skips blank results, anchors each to the workspace, and resolves
		/// them to existing files with FileMatcher. It throws if there are no matches and logs
		/// every file it returns.
		/// </summary>
		private IEnumerable<string> GetTestableFiles(IBuildSteppingContext context, string[] patterns)
		{
			var testableFiles = new List<string>();
			foreach (var testableFile in context.ExpandSafeStrings(patterns, "Assembly Files"))
			{
				if (string.IsNullOrWhiteSpace(testableFile)) continue;
				var testableFilePath = context.AnchorPathToWorkspace(testableFile);
				testableFiles.Add(testableFilePath);
			}

			// Passed to FileMatcher as its timeout, one second.
			const int matchTimeoutMs = 1000;
			List<string> allFiles;
			using (var fileMatcher = new FileMatcher(false, matchTimeoutMs))
			{
				// ToList forces every match while the matcher is still alive; a lazy sequence read
				// after disposal would run against a disposed matcher.
				allFiles = fileMatcher.GetMatches(testableFiles).ToList();
			}

			if (allFiles.Count == 0)
			{
				throw new SteppingException("No testable files found. Check that you have entered valid paths for the Assembly Files field. Also ensure that the Workspace and Repository Rules are set up correctly to copy the files to the agent.");
			}

			foreach (var file in allFiles)
			{
				context.SendLogMessage(new Message(MessageStatusType.Information, "Testing file " + file + ".", true));
			}

			return allFiles;
		}

		/// <summary>
		/// Selects collectors whose names start with "VSTest.Console" followed by a dot or the end
		/// of the name. Example: "VSTest.Console.2019" matches, but "VSTest.ConsoleX" does not.
		/// </summary>
		public override string PropertyCollectorPattern
		{
			get { return @"^VSTest\.Console(?:\.|$)"; }
		}

		/// <summary>
		/// Returns seven collectors, one per VSTestVersion, each with a fixed Guid; only the 2019
		/// one carries the default-collector description.
		/// </summary>
		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			return new[]
				   {
					   new PropertyCollectorDefinition(
						   new Guid("{1DD1C380-B39F-430D-9F16-9B3B2D2A79AD}"),
						   "VSTest.Console.2012",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2012 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{1DD1C382-B39F-430D-9F16-9B3B2D2A79AD}"),
						   "VSTest.Console.2013",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2013 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{1DD1C389-B39F-430D-9F16-9B3B2D2A79AD}"),
						   "VSTest.Console.2015",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2015 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{4ACAEC0F-3D4E-4D25-92CD-CF30FDD14377}"),
						   "VSTest.Console.2017",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2017 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{8AB831FA-8213-43CC-A170-9588E2B65A88}"),
						   "VSTest.Console.2019",
						   "Default property collector for VSTest.Console",
						   new VSTestPlugIn { Version = VSTestVersion.VS2019 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{F216CF76-3963-4D89-BBD2-2CEA7D61AEC5}"),
						   "VSTest.Console.2022",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2022 }
						   ),
					   new PropertyCollectorDefinition(
						   new Guid("{36ED6887-77F1-40CD-8029-C7957563F614}"),
						   "VSTest.Console.2026",
						   string.Empty,
						   new VSTestPlugIn { Version = VSTestVersion.VS2026 }
						   )
				   };
		}

		protected override Modules.Builds.Actions.UnitTest.IUnitTestParserHelper Parser
		{
			// A new parser instance is created on every read of this property.
			get { return new Continua.Modules.Builds.Actions.UnitTest.ParserHelpers.VSTestConsoleParserHelper(); }
		}

		protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
		{
			// Logs the parse result's text; the exit code takes no part in this message.
			var resultMessage = new Message(MessageStatusType.Information, "VSTest results: {0} ", parseResult.ToString());
			context.SendLogMessage(resultMessage);
		}

		/// <summary>
		/// Gets the path of the last .trx results file listed in the console output.
		/// </summary>
		/// <returns>The results file path, or an empty string if none is listed.</returns>
		private string GetResultFileFromVSTestConsoleOutput(string consoleOutputLines)
		{
			// Splitting on the characters of NewLine makes \r and \n separate delimiters, so CRLF
			// output yields blank entries, which the filter removes. Reverse makes the last .trx
			// line in the output win. Example: if two lines name a.trx and then b.trx, b.trx is
			// returned.
			var trxLines = consoleOutputLines.Split(Environment.NewLine.ToCharArray())
				.Where(l => !string.IsNullOrWhiteSpace(l) && l.Contains(".trx"))
				.Reverse();

			foreach (var line in trxLines)
			{
				var match = _trxFilePathRegex.Match(line);
				if (!match.Success) continue;

				var trxFile = match.Groups["trxpath"]?.Value;
				if (!string.IsNullOrWhiteSpace(trxFile))
				{
					return trxFile;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// With empty console output the list is returned empty and no directory search runs.
		/// Otherwise it holds exactly one entry, which can be an empty string when no .trx file was
		/// found anywhere.
		/// </summary>
		protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
		{
			var resultsFiles = new List<string>();

			if (!string.IsNullOrEmpty(consoleOutput))
			{
				var resultsFile = GetResultFileFromVSTestConsoleOutput(consoleOutput);
				if (string.IsNullOrWhiteSpace(resultsFile))
				{
					resultsFile = GetResultFileFromResultDirectoryOrWorkspace(context);
				}
				resultsFiles.Add(resultsFile);
			}

			return resultsFiles;
		}

		/// <summary>
		/// Returns the first non-blank ResultsDirectory value exactly as written, without expansion
		/// or anchoring, or an empty string if none is found.
		/// </summary>
		private string GetResultsDirectoryFromSettingsFile(string fileContent)
		{
			var lines = fileContent.Split(Environment.NewLine.ToCharArray())
								.Where(l => !string.IsNullOrWhiteSpace(l));

			foreach (var line in lines)
			{
				var match = _resultsDirectoryRegex.Match(line);
				if (!match.Success) continue;

				var resultsDirectory = match.Groups["resultsdir"]?.Value;
				if (!string.IsNullOrWhiteSpace(resultsDirectory))
				{
					return resultsDirectory;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Search order: the ResultsDirectory from the settings file, then the workspace root. The
		/// result is the newest .trx file in the chosen folder, or an empty string if it has none.
		/// </summary>
		private string GetResultFileFromResultDirectoryOrWorkspace(IBuildSteppingContext context)
		{
			var resultsDirectory = string.Empty;

			// Learn the location within test settings and if it does not exist at workspace
			if (!string.IsNullOrWhiteSpace(SettingsFile))
			{
				// Any failure to expand, locate or read the settings file is swallowed, which
				// leaves resultsDirectory empty so the workspace fallback applies.
				try
				{
					var settingsFilePath = context.AnchorPathToWorkspace(context.ExpandSafeString(SettingsFile));
					if (!string.IsNullOrWhiteSpace(settingsFilePath) && File.Exists(settingsFilePath))
					{
						var settingsFileContent = File.ReadAllText(settingsFilePath);
						resultsDirectory = GetResultsDirectoryFromSettingsFile(settingsFileContent);
					}
				}
				catch
				{
				}
			}

			if (string.IsNullOrWhiteSpace(resultsDirectory))
			{
				resultsDirectory = GetWorkingDirectory(context);
			}

			if (string.IsNullOrWhiteSpace(resultsDirectory))
			{
				return string.Empty;
			}

			// Without a SearchOption only the top level of the folder is listed, so .trx files in
			// subfolders are not found.
			var localTrxFiles = Directory.EnumerateFiles(resultsDirectory, "*.trx");
			// Count enumerates the folder once, and the later Last or OrderBy calls enumerate it
			// again.
			var filesCount = localTrxFiles.Count();
			if (filesCount < 1)
			{
				return string.Empty;
			}

			// With several files, the one with the latest last-write time wins. If reading any
			// timestamp fails, execution falls through to the final line, which takes the last
			// file in enumeration order.
			if (filesCount > 1)
			{
				try
				{
					return localTrxFiles.OrderBy(x => File.GetLastWriteTime(x)).Last();
				}
				catch
				{
				}
			}

			// Reached with a single file, or when ordering by timestamp failed.
			return localTrxFiles.Last();
		}

		#region Validate

		public override bool Validate(IExpansionContext context)
		{
			#region Required test files must be present

			// At least one non-blank entry is required; blank entries are allowed alongside it and
			// skipped below.
			if (TestAssemblies == null || !TestAssemblies.Any(f => !string.IsNullOrWhiteSpace(f)))
			{
				throw new ValidationException("Assembly Files is required");
			}

			foreach (var file in TestAssemblies)
			{
				if (!string.IsNullOrWhiteSpace(file))
				{
					// Each non-blank entry is checked as a path expression under the "Assembly
					// Files" label.
					ExpressionUtils.ValidateExpressionPathField(file, "Assembly Files");
				}
			}

			#endregion Required test files must be present

			if (!string.IsNullOrWhiteSpace(SettingsFile))
			{
				ExpressionUtils.ValidateExpressionPathField(SettingsFile, "Settings File", false);
			}

			// The base validation runs only if every check above passes, since each failure
			// throws.
			return base.Validate(context);
		}

		#endregion Validate
	}
}
