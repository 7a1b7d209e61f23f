/*
 * Runs pytest as a build step. The serialized plug-in properties hold the user's settings,
 * GetCommandLine turns them into a pytest argument list, and GetExecutablePath chooses the
 * executable. The JUnit-XML report named by ReportFile is written by pytest and then read back
 * through the JUnit parser to produce test results. When InstallPyTest is on, the agent is asked
 * for pip instead of pytest, and a PipInstallAction built from the Pip* properties runs before the
 * main action. Interrupted, internal-error, usage-error and no-tests exit codes abort the step
 * with a SteppingException, and all other codes are left to the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
	/// <summary>
	/// Registers the action under the "Testing" plug-in category and orders the property groups in
	/// the editor. IHasAdditionalExecuteActions lets it add a pip install step ahead of the pytest
	/// run.
	/// </summary>
	[DataContract]
	[PlugIn( "Testing", "PyTest", DefaultInstanceName = "PyTest [${ReportFile}]",
		HelpUrlKey = "PyTestActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources" )]
	[PlugInGroupOrder( "Pip", 2 )]
	[PlugInGroupOrder( "Settings", 3 )]
	[PlugInGroupOrder( "Configuration", 4 )]
	[PlugInGroupOrder( "Collection", 5 )]
	[PlugInGroupOrder( "Doctests", 6 )]
	[PlugInGroupOrder( "Logging", 7 )]
	[PlugInGroupOrder( "Extra Arguments", 8 )]
	[PlugInGroupOrder( "Options", 9 )]
	[PlugInGroupOrder( "Environment", 10 )]
	public class PyTestAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
	{
		#region Private Constants

		/// <summary>
		/// pytest's documented exit codes. 0 (all passed) has no constant and falls through to the
		/// base class in OnInterpretResult.
		/// </summary>
		private const int TESTS_FAILED = 1;
		private const int INTERRUPTED = 2;
		private const int INTERNAL_ERROR = 3;
		private const int USAGE_ERROR = 4;
		private const int NO_TESTS_COLLECTED = 5;
		
		#endregion
		
		#region Action Settings Properties

		/// <summary>
		/// Expanded and anchored to the workspace in GetWorkingDirectory. When left blank, the
		/// workspace path itself is used.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Working Folder", Order = 1, Type = PlugInPropertyType.Text, Expandable = true, Description="The working directory for the pytest command line. Leave blank to default to the workspace folder." )]
		public string WorkingFolder { get; set; }

		/// <summary>
		/// Each non-blank line becomes a positional argument at the very end of the command line,
		/// after every option.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Tests", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true, Description="Path to files or directories containing tests to run. Run specific tests within a module by specifying its node id.<br/>One path per line.",
			PlaceHolderText = "pytestfile.py\npytestdir\ntest_mod.py::test_func\ntest_mod.py::TestClass::test_method")]
		public string[] TestPaths { get; set; }
		
		/// <summary>
		/// Adds --pyargs just before the test paths, so pytest treats those paths as package names.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Try to interpret all tests as python packages.", Order = 3, Description="This options allows you to specify package names for tests. If the package exists, its file system location will be used to find and run tests. [--pyargs]", Type = PlugInPropertyType.Boolean, Group="Settings" )]
		public bool PyArgs { get; set; }

		/// <summary>
		/// Passed as --rootdir=value after expansion and trimming. Validate checks it as a path
		/// expression when it is set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Root Directory", Order = 4, Type = PlugInPropertyType.Text, Expandable = true, Description="Path to root directory for tests. [--rootdir]",
			PlaceHolderText = "pytest\\root")]
		public string Root { get; set; }

		/// <summary>
		/// Used twice: as the --junit-xml target in GetCommandLine, and again in
		/// GetUnitTestReportFiles to find the report to parse. Validate throws if it is blank.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Report File", Order = 5, Type = PlugInPropertyType.Text, Expandable = true, IsRequired = true, Description="Path to store JUnit-XML style report. [--junit-xml]",
			PlaceHolderText = @"output\tests\TestResults.xml")]
		public string ReportFile { get; set; }

		/// <summary>
		/// Read only by GetExecutablePath and only when pytest is not being installed. In that case
		/// it prefers the pytest.exe under the VIRTUAL_ENV Scripts folder.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Use command line executable in virtual environment scripts folder if it exists.", Order = 6, Default="True", Type = PlugInPropertyType.Boolean )]
		public bool UseExecutableInVirtualEnvironment { get; set; }

		/// <summary>
		/// Switches the action into install mode. The agent requirement becomes the pip namespace,
		/// the pytest collector fields are hidden, and GetFirstAdditionalAction returns a pip
		/// install step.
		/// </summary>
		[DataMember]
		[PlugInProperty("Installation", "Install PyTest on agent using Pip", Order = 7, Type = PlugInPropertyType.Boolean )]
		public bool InstallPyTest { get; set; }

		/// <summary>
		/// Collector namespace that locates the pytest executable. It is shown only when pytest is
		/// not installed through pip, which matches PropertyNamespaceIsVisible.
		/// </summary>
		[DataMember]
		[PlugInProperty("Collector", "Using", Type = PlugInPropertyType.Selection, UseSmallInputBox = true, Order = 11, 
			ValueOptionsGetterType = typeof( CollectorPropertyValueOptionsGetter ),
			ValueOptionsGetterTagFilter = "PyTest")]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "false" )]
		public override string PropertyNamespace { get; set; }

		/// <summary>
		/// Explicit executable path, used only when the collector selection is "Custom" and pip
		/// install is off.
		/// </summary>
		[DataMember]
		[PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, DependencyFieldName = "PropertyNamespace",
			DependencyValue = "Custom", IsRequired = true, Order = 12, Description = "Directory and filename of executable used to run this action." )]
		[VisibilityRule( nameof( PropertyNamespace ), PlugInRuleOperator.EqualTo, "Custom" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "false" )]
		public override string CustomProperty { get; set; }
		
		/// <summary>
		/// Only when this is set does GetPipPackageId consider PipPackageSource instead of the
		/// plain "pytest" package id.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Use an alternate source to PyPI to install PyTest", Order = 1, Type = PlugInPropertyType.Boolean, Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public bool PipUseAlternateSource { get; set; }

		/// <summary>
		/// Passed to pip unexpanded as the package id whenever it expands to something non-blank.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Package Source", Order = 2,
			Type = PlugInPropertyType.Text,
			Expandable = true,
			IsRequired = true,
			Description = "PyTest package source to use for the install.",
			PlaceHolderText = "git+https://git.repo/pytest.git#egg=pytest",
			Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		[VisibilityRule( nameof( PipUseAlternateSource ), PlugInRuleOperator.EqualTo, "true" )]
		public string PipPackageSource { get; set; }
		
		/// <summary>
		/// Copied into the pip action's EditableMode. When it is on, PipSrc is also path-validated.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Install project in editable mode", Order = 3, Type = PlugInPropertyType.Boolean, Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public bool PipEditableMode { get; set; }
		
		/// <summary>
		/// Copied to the pip action's Src. It is only validated when editable mode and install mode
		/// are both on.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Source Directory", Order = 4,
			Type = PlugInPropertyType.Text,
			Expandable = true,
			Description = "Directory to check out editable projects into. The default in a virtualenv is “&lt;venv path&gt;\\src”. The default for global installs is “&lt;current dir&gt;\\src”.",
			PlaceHolderText = @"MyProject",
			Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		[VisibilityRule( nameof( PipEditableMode ), PlugInRuleOperator.EqualTo, "true" )]
		public string PipSrc { get; set; }
		
		/// <summary>
		/// Copied to IncludePreRelease on the generated pip action.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Install prerelease or development package version", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public bool PipPreRelease { get; set; }
		
		/// <summary>
		/// Copied to NoCache on the generated pip action.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Disable cache", Order = 6, Type = PlugInPropertyType.Boolean, Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public bool PipDisableCache { get; set; }
		
		/// <summary>
		/// Copied as-is to the pip action's Verbosity. It is independent of the pytest Verbosity
		/// option.
		/// </summary>
		[DataMember]
		[PlugInProperty("Pip", "Pip Verbosity", Order = 7, Group = "Pip", UseSmallInputBox = true,
			Type = PlugInPropertyType.Selection,
			Description = "Specifies the amount of information to display in the build log.",
			ValueOptionsGetterType = typeof( EnumPlugInPropertyValueOptionsGetter ),
			Default = "Normal" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public PipVerbosity PipVerbosityOption { get; set; }
		
		/// <summary>
		/// Copied to the pip action's UseExecutableInVirtualEnvironment. It does not affect how the
		/// pytest executable itself is chosen.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Use command line executable in virtual environment scripts folder if it exists.", Order = 8, Default="True", Type = PlugInPropertyType.Boolean, Group = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public bool PipUseExecutableInVirtualEnvironment { get; set; }

		/// <summary>
		/// Pip collector namespace. In install mode, GetAgentRequirements demands its ".Path"
		/// property from the agent.
		/// </summary>
		[DataMember]
		[PlugInProperty("Collector", "Using Pip", Order = 9, Group = "Pip", UseSmallInputBox = true,
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof( CollectorPropertyValueOptionsGetter ),
			ValueOptionsGetterTagFilter = "Pip" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public string PipPropertyNamespace { get; set; }
        
		/// <summary>
		/// Explicit pip path, used when PipPropertyNamespace is "Custom". Validate checks it as a
		/// path only in that case.
		/// </summary>
		[DataMember]
		[PlugInProperty("Runtime", "Pip Custom Path", Order = 9, Type = PlugInPropertyType.Text,
			DependencyFieldName = "PipPropertyNamespace", Group = "Pip",
			DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of the Pip executable." )]
		[VisibilityRule( nameof( PipPropertyNamespace ), PlugInRuleOperator.EqualTo, "Custom" )]
		[VisibilityRule( nameof( InstallPyTest ), PlugInRuleOperator.EqualTo, "true" )]
		public string PipCustomProperty { get; set; }
		
		#endregion
        
		#region Test Settings Properties

		/// <summary>
		/// Passed as -k with the value always quoted, so multi-word expressions stay one argument.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Keyword Expression", Order = 1, Type = PlugInPropertyType.Text, Expandable = true, Group = "Settings", Description = "Run tests which contain names that match the given string expression. [-k]",
			PlaceHolderText = "MyClass and not method" )]
		public string KeywordExpression { get; set; }
		
		/// <summary>
		/// Passed as -m and always quoted, for the same reason as the keyword expression.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Mark Expression", Order = 2, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true, Description = "Run tests which match the given mark expression. [-m]",
			PlaceHolderText = "mark1 and not mark2" )]
		public string MarkExpression { get; set; }	

		/// <summary>
		/// Kept as a string and parsed with int.TryParse. Only a positive parsed value reaches the
		/// command line.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Max Fails", Order = 3, Validation = PluginValidationType.PositiveIntegerOr0, Description = "Maximum number of errors or failures before exiting. Leave zero for continue on all errors and failures. [--maxfail]",
			Group = "Settings", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default="0" )]
		public string MaxFails { get; set; }
        
		/// <summary>
		/// Passed as --junit-prefix after removing only leading whitespace.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "JUnit Classname Prefix", Order = 5, Expandable = true, MaxLength = 10240, Type = PlugInPropertyType.Text, Description = "Prefix to prepend to classnames in junit-xml output. [--junit-prefix]",
			PlaceHolderText = "prefix", Group = "Settings" )]
		public string JUnitClassnamePrefix { get; set; }

		/// <summary>
		/// Only Prepend and Append produce an --import-mode flag. Default leaves the choice to
		/// pytest.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Import Mode", Order = 6, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, Description = "Select whether to prepend or append to sys.path when importing test modules. Default is to 'prepend'. [--import-mode]",
			ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter), Default = "Default", Group = "Settings" )]
		public PyTestImportMode ImportMode { get; set; }
        
		#endregion
		
		#region Configuration Properties

		/// <summary>
		/// Passed as -c without trimming. Validate checks it as a path expression when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Configuration File", Order = 1, Expandable = true, MaxLength = 10240, Type = PlugInPropertyType.Text, Description = "Path to the PyTest configuration or INI file. Path can be full or relative to working directory e.g. test\\pytest.ini. [-c]",
			PlaceHolderText = "pytest.ini",
			Group = "Configuration" )]
		public string ConfigurationFile { get; set; }

		/// <summary>
		/// Each non-blank line becomes its own -o argument, added after the fixed "-o
		/// log_cli=true".
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Override INI Options", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Override or set INI options with 'option=value' style. One per line. [-o]",
			PlaceHolderText = "log_cli=true", Group = "Configuration" )]
		public string[] OverrideIniOptions { get; set; }

		/// <summary>
		/// Adds --strict-markers when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Markers not registered in the 'markers' section of the configuration file will raise errors. [--strict-markers]", Order = 3, Type = PlugInPropertyType.Boolean, Group = "Configuration" )]
		public bool StrictMarkers { get; set; }

		/// <summary>
		/// Each non-blank line is passed untrimmed as a separate -p argument, for example "-p
		/// no:NAME2".
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Plugin Loading", Order = 4, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Early-load given plugin module names or entry points. Use the 'no:' prefix to disable given plugin. One per line. [-p]",
			PlaceHolderText = "NAME\nNO:NAME2", Group = "Configuration" )]
		public string[] PluginFilter { get; set; }

		/// <summary>
		/// When set, --noconftest is added and ConfCutDir is neither expanded nor validated.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Don't load any conftest.py files. [--noconftest]", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Configuration" )]
		public bool NoConfTestFiles { get; set; }

		/// <summary>
		/// Passed as --confcutdir only when NoConfTestFiles is off and the expanded value is
		/// non-blank.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Root Directory For Conftest Files", Order = 6, Description = "Only load conftest.py's relative to specified directory. [--confcutdir]",
			Type = PlugInPropertyType.Text, Expandable = true,
			PlaceHolderText = "ConftestRoot",
			Group = "Configuration" )]
		[VisibilityRule( nameof( NoConfTestFiles ), PlugInRuleOperator.EqualTo, "false" )]
		public string ConfCutDir { get; set; }

		/// <summary>
		/// Passed as --basetemp after trimming.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Base Temporary Directory", Order = 7, Expandable = true, MaxLength = 10240, Type = PlugInPropertyType.Text, Description = "Base temporary directory for this test run. Note that this directory is removed if it exists. [--basetemp]",
			PlaceHolderText = "BaseTempDir", Group = "Settings" )]
		public string BaseTempDir { get; set; }
		
		#endregion

		#region Collection Properties

		/// <summary>
		/// Each non-blank line gives a repeated --ignore=path argument.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Ignore Paths", Order = 1, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Specify paths to ignore during collection of tests to run. One path per line. [--ignore]",
			PlaceHolderText = "mypytest.py", Group = "Collection" )]
		public string[] IgnorePaths { get; set; }

		/// <summary>
		/// Each non-blank line gives a repeated --ignore-glob=pattern argument. Validate checks
		/// these with a different flag than plain paths.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Ignore Path Patterns", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Specify path patterns to ignore during collection of tests to run. Globbing patterns are allowed. One path per line.<br/>[--ignore-glob]",
			 PlaceHolderText = "mypytest.py\ntests*", Group = "Collection" )]
		public string[] IgnoreGlobs { get; set; }

		/// <summary>
		/// Each non-blank line gives a repeated --deselect=nodeid argument.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Deselect By Node Id", Order = 3, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Specify items by node id to deselect during collection. One per line. [--deselect]",
			 PlaceHolderText = "mypytest.py\nmypytest.py::my_test", Group = "Collection" )]
		public string[] DeselectByNodeIds { get; set; }

		/// <summary>
		/// Adds --keep-duplicates when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Keep duplicate tests. [--keep-duplicates]", Order = 4, Type = PlugInPropertyType.Boolean, Group = "Collection" )]
		public bool KeepDuplicateTests { get; set; }

		/// <summary>
		/// Adds --collect-in-virtualenv when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Don't ignore tests in a local virtualenv directory. [--collect-in-virtualenv]", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Collection" )]
		public bool CollectInVirtualEnv { get; set; }

		/// <summary>
		/// Adds --continue-on-collection-errors when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Force test execution even if collection errors occur. [--continue-on-collection-errors]", Order = 6, Type = PlugInPropertyType.Boolean, Group = "Collection" )]
		public bool ContinueOnCollectionErrors { get; set; }

		#endregion

		#region Doctests Properties

		/// <summary>
		/// Adds --doctest-modules when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Run doctests in all python modules. [--doctest-modules]", Order = 1, Type = PlugInPropertyType.Boolean, Group = "Doctests" )]
		public bool Doctest { get; set; }

		/// <summary>
		/// Each non-blank line gives a repeated --doctest-glob=pattern argument. These are
		/// validated like the ignore globs.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Doctests Paths", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Include doctests in files matching globbing pattern. Leave empty to default to test*.txt. One path per line. [--doctest-glob]",
			 PlaceHolderText = "doctest1.py\ndoctest*", Group = "Doctests" )]
		public string[] DoctestPathGlob { get; set; }
        
		/// <summary>
		/// Mapped to the lowercase pytest names in GetCommandLine. Default adds nothing.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Doctest Report Format", Order = 3, Type = PlugInPropertyType.Selection, UseSmallInputBox = true, Description = "The output report format for diffs on doctest failure. [--doctest-report]",
			ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter), Default = "Default", Group = "Doctests" )]
		public PyTestDoctestReportFormat DoctestReportFormat { get; set; }

		/// <summary>
		/// Adds --doctest-ignore-import-errors when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Ignore doctest import errors. [--doctest-ignore-import-errors]", Order = 4, Type = PlugInPropertyType.Boolean, Group = "Doctests" )]
		public bool DoctestIgnoreImportErrors { get; set; }

		/// <summary>
		/// Adds --doctest-continue-on-failure when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "For a given doctest, continue to run after the first failure. [--doctest-continue-on-failure]", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Doctests" )]
		public bool DoctestContinueOnFailure { get; set; }
		
		#endregion
		
		#region Logging Properties

		/// <summary>
		/// Passed as --log-file after trimming. Validate checks it as a path expression.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Log File", Order = 1, Type = PlugInPropertyType.Text, Expandable = true, Description = "Path to file to write the log to. [--log-file]",
			 PlaceHolderText = "Logfile.txt", Group = "Logging" )]
		public string LogFile { get; set; }

		/// <summary>
		/// Passed as --log-level after trimming, for example "--log-level=INFO".
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Log Level", Order = 2, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the amount of information to be written to the log file. [--log-level]",
			 PlaceHolderText = "INFO", Group = "Logging" )]
		public string LogLevel { get; set; }

		/// <summary>
		/// Passed as --log-format with only leading whitespace removed, so trailing characters of
		/// the format are kept.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Log Format", Order = 3, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the format as used by the logging module. [--log-format]",
			 PlaceHolderText = "%(asctime)s [%(levelname)8s] %(message)s (%(filename)s:%(lineno)s)", Group = "Logging" )]
		public string LogFormat { get; set; }
		
		/// <summary>
		/// Passed as --log-date-format with only leading whitespace removed.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Log Date Format", Order = 4, Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the log date format as used by the logging module. [--log-date-format]",
			 PlaceHolderText = "%Y-%m-%d %H:%M:%S", Group = "Logging" )]
		public string LogDateFormat { get; set; }

		/// <summary>
		/// A plain int, unlike MaxFails. Only values above zero are passed, so 0 adds no
		/// --durations argument.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Number of Slowest Durations", Order = 5, Validation = PluginValidationType.PositiveIntegerOr0, Description = "Specify the number of slowest durations to output. Leave 0 for all. [--durations]",
			Group = "Logging", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default="0" )]
		public int Durations { get; set; }
		
		/// <summary>
		/// Adds --setup-show when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Show setup of fixtures while executing tests. [--setup-show]", Order = 5, Type = PlugInPropertyType.Boolean, Group = "Logging" )]
		public bool SetupShow { get; set; }

		/// <summary>
		/// Adds --runxfail when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Report the results of 'xfail' tests as if they were not marked. [--runxfail]", Order = 6, Type = PlugInPropertyType.Boolean, Group = "Logging" )]
		public bool RunXFail { get; set; }
		
		/// <summary>
		/// Passed as -r with the characters trimmed, for example "-r Ef".
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Extra Test Summary", Order = 6, Type = PlugInPropertyType.Text,
			Expandable = true,
			Description = "Enter one or more characters which represent extra test summary info to output to log. [-r]",
			 PlaceHolderText = "Ef", Group = "Logging",
			 HoverInformation = @"
				<p>Here is the full list of available characters that can be used:</p>
				<dl class=""dl-horizontal"">
					<dt>f</dt><dd>failed</dd>
					<dt>E</dt><dd>error</dd>
					<dt>s</dt><dd>skipped</dd>
					<dt>x</dt><dd>xfailed</dd>
					<dt>X</dt><dd>xpassed</dd>
					<dt>p</dt><dd>passed</dd>
					<dt>P</dt><dd>passed with output</dd>
					<dt>a</dt><dd>all except pP</dd>
					<dt>A</dt><dd>all</dd>
				</dl>" )]
		public string TestSummary { get; set; }
        
		#endregion

		#region Extra Arguments

		/// <summary>
		/// Each non-blank line is added as one bare argument, quoted if required. "--tb=short" must
		/// therefore be written on a single line, not split into a name and a value.
		/// </summary>
		[DataMember]
		[PlugInProperty("Settings", "Extra Arguments", Order = 1, Size = 10, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Extra arguments to be supplied to the command line. One per line.", Group = "Extra Arguments" )]
		public string[] ExtraOptions { get; set; }
		
		#endregion
        
		#region Options Properties

		/// <summary>
		/// Mapped to -q, -v or -vv in GetCommandLine. Normal adds no flag.
		/// </summary>
		[DataMember]
		[PlugInProperty("Options", "Verbosity", Order = 1,
			Type = PlugInPropertyType.Selection, UseSmallInputBox = true,
			Description = "Select the level of information to display in the build log.",
			ValueOptionsGetterType = typeof (EnumPlugInPropertyValueOptionsGetter), Default = "Normal", Group = "Options" )]
		public PyTestVerbosity Verbosity { get; set; }

		/// <summary>
		/// Adds --cache-clear when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Options", "Remove all cache contents at start of test run. [--cache-clear]", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 2 )]
		public bool CacheClear { get; set; }

		/// <summary>
		/// Adds --disable-warnings when set.
		/// </summary>
		[DataMember]
		[PlugInProperty("Options", "Disable warnings [--disable-warnings]", Type = PlugInPropertyType.Boolean, Group = "Options", Order = 3 )]
		public bool DisableWarnings { get; set; }
        
		/// <summary>
		/// Each non-blank line becomes its own -W argument, in the order entered.
		/// </summary>
		[DataMember]
		[PlugInProperty("Options", "Warning Control", Order = 4, Group = "Options", Type = PlugInPropertyType.Memo, PlaceHolderText = "ignore\ndefault:::module", 
			Description="This option controls how often warnings are output to stderr. Leave blank to default to one warning for each source line where it occurs. [-W]",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter) ,
			HoverInformation= @"<p>Multiple options may be given; when a warning matches more than one option, the action for the last matching option is performed. Invalid options are ignored(though, a warning message is printed about invalid options when the first warning is issued).</p>
				<p>The simplest form of argument is one of the following action strings:</p>
				<dl class=""dl-horizontal"">
					<dt>ignore</dt><dd>Ignore all warnings.</dd>
					<dt>default</dt><dd>Explicitly request the default behaviour (printing each warning once per source line).</dd>
					<dt>all</dt><dd>Print a warning each time it occurs (this may generate many messages if a warning is triggered repeatedly for the same source line, such as inside a loop).</dd>
					<dt>module</dt><dd>Print each warning only the first time it occurs in each module.</dd>
					<dt>once</dt><dd>Print each warning only the first time it occurs in the program.</dd>
					<dt>error</dt><dd>Raise an exception instead of printing a warning message.</dd>
				</dl>
				<p>The full form of argument is: <pre>action:message:category:module:line</pre></p>

				<p>See <a href=""https://docs.python.org/3.7/library/warnings.html#module-warnings"" target=""_blank"">the warnings module</a> in the python documentation for further information</p>" )]
		public string[] WarningOptions { get; set; }
        
		#endregion

		#region Overrides of UnitTestAction

		/// <returns>
		///     The fully qualified path to the executable tied to this action.
		/// </returns>
		protected override string GetExecutablePath( IBuildSteppingContext context )
		{
			// Only when the option is on, a virtualenv is active in the agent process, and its
			// Scripts\pytest.exe exists does the venv executable win. Otherwise the base class
			// resolves the path from the collector property.
			if ( UseExecutableInVirtualEnvironment )
			{
				// VIRTUAL_ENV is read from this process's environment, so the agent itself must
				// run with the virtualenv activated for this branch to apply.
				string venvPath = Environment.GetEnvironmentVariable( "VIRTUAL_ENV", EnvironmentVariableTarget.Process );
				if (!string.IsNullOrWhiteSpace(venvPath)) {
					string scriptsPytestPath = PathUtilities.Combine(venvPath, @"Scripts\pytest.exe");
					if (File.Exists(scriptsPytestPath)) {
						return scriptsPytestPath;
					}
				}
			}

			// Fallback covers the option being off, VIRTUAL_ENV being unset or blank, and
			// pytest.exe missing from the venv.
			return base.GetExecutablePath(context);
		}

		/// <summary>
		/// A fresh JUnit parser is returned on each access. It matches the --junit-xml report
		/// format that GetCommandLine always requests.
		/// </summary>
		protected override IUnitTestParserHelper Parser { get { return new JUnitParserHelper(); } }

		/// <param name="context">Stepping context in which to evaluate this commands.</param>
		/// <returns>
		///     Collection of command lines parameters names and their values. Corresponds to a process argument.
		///     For example: &quot;-s Banana12&quot; would give &quot;-s&quot; as the parameter name, and &quot;Banana12&quot; as the value.
		/// </returns>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			// Arguments are appended in a fixed order: constant flags, then option groups, with
			// extra arguments, -c, -o, verbosity and warnings next, and the positional test paths
			// last. Keeping the paths at the end keeps them from being read as the value of a
			// preceding option.
			var arguments = new ProcessArguments();

			// These three are always sent. --color=no keeps ANSI colour codes out of the captured
			// log, --show-capture=no stops captured output from being repeated for failures, and
			// log_cli=true turns on live logging.
			arguments.Add( "--color=no" );
			arguments.Add( "--show-capture=no" );
			arguments.AddWithValue("-o", "log_cli=true");

			// The pattern repeats for every text option below. Each value is expanded with
			// masking, skipped when blank, and the masked copy travels with the real value. A
			// value like "pytest\\root" becomes "--rootdir=pytest\\root", quoted only if needed.
			MaskedString rootPath = context.ExpandStringWithMask( Root, "Root Directory");
			if (!string.IsNullOrWhiteSpace(rootPath.Value)) {
				arguments.AddWithValue( "--rootdir", rootPath.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: rootPath.MaskedValue.Trim() );
			}

			MaskedString keywordExpression = context.ExpandStringWithMask( KeywordExpression, "Test Expression" );
			if (!string.IsNullOrWhiteSpace( keywordExpression.Value ))
			{
				arguments.AddWithValue("-k", keywordExpression.Value, QuoteType.Always, maskedValue: keywordExpression.MaskedValue );
			}
			
			MaskedString markExpression = context.ExpandStringWithMask( MarkExpression, "Mark Expression" );
			if (!string.IsNullOrWhiteSpace( markExpression.Value ))
			{
				arguments.AddWithValue("-m", markExpression.Value, QuoteType.Always, maskedValue: markExpression.MaskedValue );
			}

			// Validate rejects an empty ReportFile, but the expanded text can still be blank; then
			// no --junit-xml is sent and the report read later may not exist. The path is always
			// quoted.
			MaskedString reportFile = context.ExpandStringWithMask( ReportFile, "Report File" );
			if (!string.IsNullOrWhiteSpace( reportFile.Value ))
			{
				arguments.AddWithValue("--junit-xml", reportFile.Value.Trim(), "=", QuoteType.Always, maskedValue: reportFile.MaskedValue.Trim());
			}

			// The null check covers expansion returning no array. Blank lines are dropped, so an
			// accidental empty line in the memo adds no stray --ignore.
			MaskedString[] ignorePaths = context.ExpandStringsWithMask( IgnorePaths, "Ignore Paths" );
			if (ignorePaths != null) {
				foreach (MaskedString ignore in ignorePaths) {
					if (!string.IsNullOrWhiteSpace(ignore.Value)) {
						arguments.AddWithValue( "--ignore", ignore.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: ignore.MaskedValue.Trim());
					}
				}
			}
			
			MaskedString[] ignoreGlobs = context.ExpandStringsWithMask( IgnoreGlobs, "Ignore Path Patterns");
			if (ignoreGlobs != null) {
				foreach (MaskedString ignore in ignoreGlobs) {
					if (!string.IsNullOrWhiteSpace(ignore.Value)) {
						arguments.AddWithValue( "--ignore-glob", ignore.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: ignore.MaskedValue.Trim());
					}
				}
			}
			
			MaskedString[] deselectNodes = context.ExpandStringsWithMask( DeselectByNodeIds, "Deselect By Node Id" );
			if ((deselectNodes != null) && deselectNodes.Length != 0) {
				foreach (MaskedString node in deselectNodes) {
					if (!string.IsNullOrWhiteSpace(node.Value)) {
						arguments.AddWithValue( "--deselect", node.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: node.MaskedValue.Trim());
					}
				}
			}

			if (KeepDuplicateTests) {
				arguments.Add("--keep-duplicates");
			}

			if (CollectInVirtualEnv) {
				arguments.Add("--collect-in-virtualenv");
			}

			if (ContinueOnCollectionErrors) {
				arguments.Add("--continue-on-collection-errors");
			}

			// Doctests:
			if (Doctest) {
				arguments.Add("--doctest-modules");
			}
			
			MaskedString[] doctestPathGlobs = context.ExpandStringsWithMask( DoctestPathGlob, "Doctests Paths" );
			if ((doctestPathGlobs != null) && doctestPathGlobs.Length != 0) {
				foreach (MaskedString globPath in doctestPathGlobs) {
					if (!string.IsNullOrWhiteSpace(globPath.Value)) {
						arguments.AddWithValue( "--doctest-glob", globPath.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: globPath.MaskedValue.Trim());
					}
				}
			}
			
			// Example: Udiff gives "--doctest-report=udiff" and OnlyFirstFailure gives
			// "only_first_failure". Any other non-Default value falls to "none".
			if (DoctestReportFormat != PyTestDoctestReportFormat.Default) {
				string format;
				switch (DoctestReportFormat) {
					case PyTestDoctestReportFormat.Cdiff:
						format = "cdiff";
						break;
					case PyTestDoctestReportFormat.Ndiff:
						format = "ndiff";
						break;
					case PyTestDoctestReportFormat.Udiff:
						format = "udiff";
						break;
					case PyTestDoctestReportFormat.OnlyFirstFailure:
						format = "only_first_failure";
						break;
					default:
						format = "none";
						break;
				}
				arguments.AddWithValue("--doctest-report", format, "=");
			}
			
			if (DoctestIgnoreImportErrors) {
				arguments.Add("--doctest-ignore-import-errors");
			}

			if (DoctestContinueOnFailure) {
				arguments.Add("--doctest-continue-on-failure");
			}

			int maxFailsValue;
			// Example: "3" gives "--maxfail=3". "0", a blank value or non-numeric text fails one
			// of the two checks and adds nothing.
			if (int.TryParse(MaxFails, out maxFailsValue)) {
				if (maxFailsValue > 0) {
					arguments.AddWithValue("--maxfail", maxFailsValue.ToString().Trim(), "=", QuoteType.IfRequired);
				}
			}
			
			MaskedString baseTempDir = context.ExpandStringWithMask( BaseTempDir, "Base Temporary Directory" );
			if (!string.IsNullOrWhiteSpace( baseTempDir.Value ))
			{
				arguments.AddWithValue("--basetemp", baseTempDir.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: baseTempDir.MaskedValue.Trim() );
			}
			
			MaskedString jUnitClassnamePrefix = context.ExpandStringWithMask( JUnitClassnamePrefix, "JUnit Classname Prefix" );
			if (!string.IsNullOrWhiteSpace( jUnitClassnamePrefix.Value ))
			{
				arguments.AddWithValue("--junit-prefix", jUnitClassnamePrefix.Value.TrimStart(), "=", QuoteType.IfRequired, maskedValue: jUnitClassnamePrefix.MaskedValue.Trim() );
			}

			// Values other than Prepend and Append, including Default, add no import-mode flag.
			switch (ImportMode) {
				case PyTestImportMode.Prepend:
					arguments.Add("--import-mode=prepend");
					break;
				case PyTestImportMode.Append:
					arguments.Add("--import-mode=append");
					break;
			}

			// Logging Settings
			if (Durations > 0) {
				arguments.AddWithValue("--durations", Durations.ToString(), "=", QuoteType.IfRequired);
			}

			// Configuration
			MaskedString[] pluginFilters = context.ExpandStringsWithMask(PluginFilter, "Plugin Loading");
			if (pluginFilters != null) {
				foreach (MaskedString pluginFilter in pluginFilters) {
					if (!string.IsNullOrWhiteSpace(pluginFilter.Value)) {
						// Plugin names are passed as the separate value of -p, not joined with
						// '=', and are not trimmed.
						arguments.AddWithValue( "-p", pluginFilter.Value, QuoteType.IfRequired, maskedValue: pluginFilter.MaskedValue );
					}
				}
			}
     
			// --noconftest and --confcutdir are mutually exclusive here. When conftest loading is
			// disabled, ConfCutDir is not even expanded.
			if (NoConfTestFiles) {
				arguments.Add("--noconftest");
			} else {
				MaskedString confCutDir = context.ExpandStringWithMask(ConfCutDir, "Conftest.py Relative Directory");
				if (!string.IsNullOrWhiteSpace(confCutDir.Value)) {
					arguments.AddWithValue( "--confcutdir", confCutDir.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: confCutDir.MaskedValue.Trim() );
				}
			}
			
			MaskedString logFile = context.ExpandStringWithMask( LogFile, "Log File" );
			if (!string.IsNullOrWhiteSpace( logFile.Value ))
			{
				arguments.AddWithValue("--log-file", logFile.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: logFile.MaskedValue.Trim() );
			}
			
			MaskedString logLevel = context.ExpandStringWithMask( LogLevel, "Log Level" );
			if (!string.IsNullOrWhiteSpace( logLevel.Value ))
			{
				arguments.AddWithValue("--log-level", logLevel.Value.Trim(), "=", QuoteType.IfRequired, maskedValue: logLevel.MaskedValue.Trim() );
			}
			
			MaskedString logFormat = context.ExpandStringWithMask( LogFormat, "Log Format" );
			if (!string.IsNullOrWhiteSpace( logFormat.Value ))
			{
				arguments.AddWithValue("--log-format", logFormat.Value.TrimStart(), "=", QuoteType.IfRequired, maskedValue: logFormat.MaskedValue.Trim() );
			}
			
			MaskedString logDateFormat = context.ExpandStringWithMask( LogDateFormat, "Log Date Format" );
			if (!string.IsNullOrWhiteSpace( logDateFormat.Value ))
			{
				arguments.AddWithValue("--log-date-format", logDateFormat.Value.TrimStart(), "=", QuoteType.IfRequired, maskedValue: logDateFormat.MaskedValue.Trim() );
			}
			
			if (SetupShow)
			{
				arguments.Add("--setup-show");
			}

			if (RunXFail) {
				arguments.Add("--runxfail");
			}

			MaskedString testSummary = context.ExpandStringWithMask( TestSummary, "Extra Test Summary" );
			if (!string.IsNullOrWhiteSpace( testSummary.Value ))
			{
				arguments.AddWithValue("-r", testSummary.Value.Trim(), maskedValue: testSummary.MaskedValue.Trim(), quote: QuoteType.IfRequired );
			}
			
			MaskedString[] extraOptions = context.ExpandStringsWithMask( ExtraOptions, "Extra Arguments" );
			if (extraOptions != null) {
				foreach (MaskedString extraOption in extraOptions) {
					if (!string.IsNullOrWhiteSpace(extraOption.Value)) {
						// Extra arguments are bare tokens, not name/value pairs. They come before
						// -c, -o and the test paths, so a dangling option here could capture a
						// later argument.
						arguments.Add( extraOption.Value, QuoteType.IfRequired, maskedValue: extraOption.MaskedValue );
					}
				}
			}

			MaskedString configurationFile = context.ExpandStringWithMask(ConfigurationFile, "Configuration File");
			if (!string.IsNullOrWhiteSpace(configurationFile.Value )) {
				// The configuration file goes as the separate value of -c, untrimmed. Pytest
				// resolves a relative path from the working directory chosen in
				// GetWorkingDirectory.
				arguments.AddWithValue( "-c", configurationFile.Value, QuoteType.IfRequired, maskedValue: configurationFile.MaskedValue );
			}

			MaskedString[] overrideIniOptions = context.ExpandStringsWithMask(OverrideIniOptions, "Override INI Options");
			if (overrideIniOptions != null) {
				foreach (MaskedString overrideIni in overrideIniOptions) {
					if (!string.IsNullOrWhiteSpace(overrideIni.Value)) {
						// User overrides are appended after the constant "-o log_cli=true" added
						// at the top.
						arguments.AddWithValue( "-o", overrideIni.Value, QuoteType.IfRequired, maskedValue: overrideIni.MaskedValue );
					}
				}
			}

			if (StrictMarkers)
			{
				arguments.Add("--strict-markers");
			}

			// Example: Quiet gives "-q", VeryVerbose gives "-vv", and any other non-Normal value
			// gives "-v".
			if (Verbosity != PyTestVerbosity.Normal) {
				string verbosity;
				switch (Verbosity) {
					case PyTestVerbosity.Quiet:
						verbosity = "-q";
						break;
					case PyTestVerbosity.VeryVerbose:
						verbosity = "-vv";
						break;
					default:
						verbosity = "-v";
						break;
				}
				arguments.Add(verbosity);
			}
			
			if (CacheClear) {
				arguments.Add("--cache-clear");
			}

			if (DisableWarnings) {
				arguments.Add("--disable-warnings");
			}
			
			MaskedString[] warningOptions = context.ExpandStringsWithMask( WarningOptions, "Warning Control");
			if (warningOptions != null) {
				foreach (MaskedString warningOption in warningOptions) {
					if (!string.IsNullOrWhiteSpace(warningOption.Value)) {
						arguments.AddWithValue("-W", warningOption.Value, QuoteType.IfRequired, maskedValue: warningOption.MaskedValue);
					}
				}
			}

			if (PyArgs) {
				arguments.Add("--pyargs");
			}
			
			// Test paths are expanded as a list. Each non-blank entry becomes a positional
			// argument quoted only when required, for example
			// "test_mod.py::TestClass::test_method".
			MaskedString[] testPaths = context.ExpandStringsWithMask( TestPaths, "PyTest Path" );
			if (testPaths != null && testPaths.Length != 0) {
				foreach (MaskedString testPath in testPaths) {
					if (!string.IsNullOrWhiteSpace(testPath.Value)) {
						arguments.Add( testPath.Value, QuoteType.IfRequired, maskedValue: testPath.MaskedValue );
					}
				}
			}

			return arguments;
		}

		protected override bool IsFailedExitCode(int exitCode)
		{
			// Only exit code 1 (tests ran and some failed) counts as failed. Interruptions and
			// errors are handled as separate cases.
			return exitCode == TESTS_FAILED;
		}

		protected override bool IsErroredExitCode(int exitCode)
		{
			// Only internal error (3) and usage error (4) count as errored. Interrupted (2) and no
			// tests collected (5) fall in neither group.
			return !IsFailedExitCode(exitCode) && (exitCode == INTERNAL_ERROR || exitCode == USAGE_ERROR);
		}

		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
		{
			// Exit codes 2 to 5 end the step with a SteppingException carrying a fixed message. 0,
			// 1 and any unlisted code are passed to the base class, which interprets them with the
			// report.
			switch (exitCode) {
				case INTERRUPTED:
					throw new SteppingException("PyTest executable was interrupted");
				case INTERNAL_ERROR:
					throw new SteppingException("PyTest executable terminated unexpectedly");
				case USAGE_ERROR:
					throw new SteppingException("Pytest executable was misused");
				case NO_TESTS_COLLECTED:
					throw new SteppingException("No tests were collected");
				default:
					return base.OnInterpretResult(context, commandName, exitCode, output);
			}
		}

		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput,
			bool isErrorStream = false, bool isWarning=false )
		{
			if (isErrorStream) {
				// Any text on the error stream sets the build-failed message. The output is still
				// forwarded unchanged to the base handler.
				context.BuildFailedMessage = "PyTest reported an error";
			}

			return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
		}

		protected override string GetWorkingDirectory(IBuildSteppingContext context)
		{
			// working directory should really be supplied by the author but we'll leave it here just in case they don't know what they want to target
			if (!String.IsNullOrWhiteSpace( WorkingFolder ))
			{
				// The folder is expanded and then anchored to the workspace, so a relative value
				// like "tests" resolves under the workspace path.
				string folder = context.ExpandSafeString( WorkingFolder, "Working Folder" );
				folder = context.AnchorPathToWorkspace( folder );
				return folder;
			}
			return context.GetWorkspacePath();
		}

		public override string PropertyCollectorPattern
		{
			// Once {0} is filled with a namespace such as "PyTest.Default", the regex matches that
			// name exactly or followed by a dot. It therefore matches "PyTest.Default.Path" but
			// not "PyTest.Defaults".
			get { return @"^{0}(?:\.|$)"; }
		}
		
		/// <returns>
		///     The specific property namespaces required before this action can execute. This is used during
		///     capability negotiation when adding stepping jobs.
		/// </returns>
		public override IEnumerable<string> GetAgentRequirements()
		{
			// When installing pytest through pip, the agent only needs the pip executable
			if (InstallPyTest)
			{
				// With no pip namespace chosen, the single requirement returned is a message
				// naming the action rather than a property path.
				if (string.IsNullOrWhiteSpace(PipPropertyNamespace))
				{
					return new[] {$"'Using Pip property is empty for action with name {SafeExpandedName()}'"};
				}

				// Example: a pip namespace "Pip.Default" makes the agent requirement
				// "Pip.Default.Path".
				return new[] { $"{PipPropertyNamespace}.Path" };
			}

			// Without pip install, requirements come from the base class and the pytest
			// PropertyNamespace.
			return base.GetAgentRequirements();
		}
		
		public override bool PropertyNamespaceIsVisible()
		{
			// Mirrors the VisibilityRule on PropertyNamespace: the pytest collector field is shown
			// only when pytest is not installed through pip.
			return !InstallPyTest;
		}

		public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
		{
			// One default collector, "PyTest.Default", searches every %PATH% directory for
			// Pytest.exe and stores the result under its "Path" property. That name is what
			// PropertyCollectorPattern matches.
			return new[]
			{
				new PropertyCollectorDefinition(new Guid("{6C42A41C-790A-4652-80C7-19668F0F8DCB}"), "PyTest.Default", "Default property collector for PyTest.",
					new PathFinderPlugIn
					{
						Executable = "Pytest.exe",
						PropertyName = "Path",
						SearchPaths = new[] { "%PATH%" },
					}),
			};
		}
		
		public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
		{
			// Pip install only runs before execution and only when installing pytest is enabled
			if (executionTiming == ActionExecutionTiming.AfterMainAction || !InstallPyTest)
			{
				// A null return means no extra action. This happens both after the main action and
				// whenever InstallPyTest is off.
				return null;
			}

			// The pip step runs with this action's environment variables. PipExists is set to
			// Ignore, and its settings are copied one-to-one from the Pip* properties.
			return new PipInstallAction()
			{
				EnvironmentVariables = GetEnvironmentVars(),
				Enabled = true,
				PipExists = PipExistsAction.Ignore,
				Name = "Pip Install for PyTest",
				PackageID = GetPipPackageId(context),
				UseExecutableInVirtualEnvironment = PipUseExecutableInVirtualEnvironment, 
				PropertyNamespace = PipPropertyNamespace,
				CustomProperty = PipCustomProperty,
				EditableMode = PipEditableMode,
				Src = PipSrc,
				NoCache = PipDisableCache,
				IncludePreRelease = PipPreRelease,
				Verbosity = PipVerbosityOption,
			};
		}

		private string GetPipPackageId(IBuildSteppingContext context)
		{
			// Expansion is used only to test whether the alternate source is non-blank. The
			// unexpanded text is what gets returned.
			if (PipUseAlternateSource) {
				var result = context.ExpandStringWithMask(PipPackageSource, "Pip Package Source");
				if (!string.IsNullOrWhiteSpace(result.Value)) {
					// Unexpanded, so the pip install expands it and logs its masked form.
					return PipPackageSource;
				}
			}
			
			// Reached when the alternate source is off or expands to blank. For example, a source
			// that is an unset variable yields "pytest".
			return "pytest";
		}

		protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string output)
		{
			// ReportFile is expanded, trimmed and anchored to the working directory, not the
			// workspace. That matches pytest writing a relative --junit-xml path from its own
			// working directory.
			string testReportSource = context.ExpandSafeString(ReportFile, "Report File");
			string path = AnchorPathToWorkingDirectory(context, testReportSource.Trim());
			return new List<string> {path};
		}

		protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
		{
			// The message always has Success status with the parse result filled into "{0}".
			// exitCode is not used here.
			var message = new Message(MessageStatusType.Success, "PyTest results: {0} ", parseResult);
			context.SendLogMessage(message, false); 
		}

		public override bool Validate(IExpansionContext context)
		{
			// Optional path fields are validated only when non-blank. Unlike GetCommandLine, they
			// are checked before any expansion.
			if (!String.IsNullOrWhiteSpace( WorkingFolder ))
			{
				ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);
			}
			
			if (!String.IsNullOrWhiteSpace( Root ))
			{
				ExpressionUtils.ValidateExpressionPathField(Root, "Root Directory", false, true);
			}

			// ReportFile is the only field this method requires, and a blank value throws before
			// any other check.
			if (String.IsNullOrWhiteSpace(ReportFile)) {
				throw new Shared.Exceptions.ValidationException("Report File is required");
			}
			
			ExpressionUtils.ValidateExpressionPathField(ReportFile, "Report File", false, false);
			
			// Pip-related paths are checked only in install mode, and the custom pip path only
			// when its collector is "Custom".
			if (InstallPyTest) {
				if (PipEditableMode && !string.IsNullOrWhiteSpace(PipSrc)) {
					ExpressionUtils.ValidateExpressionPathField(PipSrc, "Source Directory", false, true);
				}

				if (PipPropertyNamespace == "Custom" &&
				    !String.IsNullOrWhiteSpace( PipCustomProperty )) {

					ExpressionUtils.ValidateExpressionPathField( PipCustomProperty, "Pip Custom Path", false, false );
				}
			}
			
			// List entries are validated one by one, skipping blanks, just as GetCommandLine skips
			// them.
			if (IgnorePaths != null) {
				foreach (string ignorePath in IgnorePaths) {
					if (!string.IsNullOrWhiteSpace(ignorePath)) {
						ExpressionUtils.ValidateExpressionPathField(ignorePath, "Ignore Paths", false, true);
					}
				}
			}
			
			// Both glob lists use true for the first flag, where plain paths use false.
			if (IgnoreGlobs != null) {
				foreach (string ignorePath in IgnoreGlobs) {
					if (!string.IsNullOrWhiteSpace(ignorePath)) {
						ExpressionUtils.ValidateExpressionPathField(ignorePath, "Ignore Path Patterns", true, true);
					}
				}
			}
			
			if (DoctestPathGlob != null) {
				foreach (string ignorePath in DoctestPathGlob) {
					if (!string.IsNullOrWhiteSpace(ignorePath)) {
						ExpressionUtils.ValidateExpressionPathField(ignorePath, "Doctests Paths", true, true);
					}
				}
			}
			
			if (!String.IsNullOrWhiteSpace( BaseTempDir ))
			{
				ExpressionUtils.ValidateExpressionPathField(BaseTempDir, "Base Temporary Directory", false, true);
			}
			
			// ConfCutDir is validated only when it would actually be used, that is when conftest
			// loading is not disabled.
			if (!NoConfTestFiles && !String.IsNullOrWhiteSpace( ConfCutDir ))
			{
				ExpressionUtils.ValidateExpressionPathField(ConfCutDir, "Root Directory For Conftest Files", false, true);
			}
			
			if (!String.IsNullOrWhiteSpace( LogFile ))
			{
				ExpressionUtils.ValidateExpressionPathField(LogFile, "Log File", false, false);
			}
			
			if (!String.IsNullOrWhiteSpace( ConfigurationFile ))
			{
				ExpressionUtils.ValidateExpressionPathField(ConfigurationFile, "Configuration File", false, false);
			}

			// The base class validation runs last, after every PyTest-specific check has passed
			// without throwing.
			return base.Validate( context );
		}
		
		#endregion
	}
}
