/*
 * Builds and interprets a `dotnet test` command line as a build action whose settings are
 * user-editable, serialized plug-in properties. GetCommandLine turns those properties into
 * arguments, expanding each with the stepping context and anchoring paths to the workspace. When
 * the internal logger is on, HandleProcessOutput removes results-file marker lines from the
 * process output and collects their paths in _loggedResultsFiles. After the process ends,
 * OnInterpretResult drains that list through GetResultFiles, parses and registers the unit tests,
 * and HandleFailOn decides whether the test outcome fails the action. The paths are gathered
 * during one run and consumed once at its end, because GetResultFiles clears the list after
 * reading it.
 */
using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// DataMember Order values fix the serialized member order, and the PlugInGroupOrder attributes
    /// rank the property groups independently of declaration order: Settings 1, Test 2, Flags 3,
    /// Logging 4, Additional Arguments 5, Options 6, Environment 7.
    /// </summary>
    [DataContract]
    [PlugIn(
        "Testing",
        "DotNet Test",
        DefaultInstanceName = "DotNet Test [${Project}]",
        HelpUrlKey = "DotNetTestActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder(ActionPropertyGroups.Settings, 1)]
    [PlugInGroupOrder(ActionPropertyGroups.Logging, 4)]
    [PlugInGroupOrder(ActionPropertyGroups.Options, 6)]
    [PlugInGroupOrder(ActionPropertyGroups.Flags, 3)]
    [PlugInGroupOrder(ActionPropertyGroups.Test, 2)]
    [PlugInGroupOrder(ActionPropertyGroups.Environment, 7)]
    [PlugInGroupOrder(ActionPropertyGroups.AdditionalArguments, 5)]
    public sealed class DotNetTestAction : DotNetBuildActionBase
    {
        /// <summary>
        /// Results-file paths reported by the internal logger are collected here.
        /// HandleProcessOutput adds to the list while output is being handled, and GetResultFiles
        /// reads it and then empties it, so paths from one run are never parsed again on a later
        /// run.
        /// </summary>
        private readonly ConcurrentList<string> _loggedResultsFiles = new ConcurrentList<string>();

        /// <summary>
        /// Test failures do not fail the action by default, which matches the "False" default
        /// declared on FailOnErrorOrFailure.
        /// </summary>
        public DotNetTestAction() : base()
        {
            FailOnErrorOrFailure = false;
        }

        /// <summary>
        /// Blank values add no path argument, so dotnet falls back to its own lookup. A non-blank
        /// value is expanded, trimmed, anchored to the workspace, stripped of any trailing
        /// delimiter and quoted automatically, so "tests\" and "tests" produce the same argument.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty(ActionPropertyGroups.Settings, "Project/Solution/\nAssembly Path",
          Order = 2,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          PlaceHolderText = "$Workspace$\\project.csproj",
          UseFileSpecs = true,
          FileSpecs = @".*proj|slnx?|dll|exe",
          Description = "Path to project file, solution file, assembly (dll or exe), or folder. " +
            "If a folder is specified, it will be searched for a file that has a file extension " +
            "that ends in 'proj' or,  is 'sln' or 'slnx'. Defaults to the workspace folder."
          )]
        public override string Project { get; set; }

        /// <summary>
        /// The value is passed as --output after it has been anchored and its trailing delimiter
        /// removed. Validate allows wildcards in this field.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty(
          ActionPropertyGroups.Settings, "Output Directory",
          Order = 4,
          IsRequired = false,
          Type = PlugInPropertyType.Text,
          Expandable = true,
          Description = "Directory where test binaries can be found. [--output]")]
        public string OutputDirectory { get; set; }

        /// <summary>
        /// The value is anchored to the workspace and passed as --settings. Unlike the output
        /// directory, no trailing delimiter is removed.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty(
          ActionPropertyGroups.Settings, "Settings File",
          Order = 5,
          IsRequired = false,
          Type = PlugInPropertyType.Text,
          Expandable = true,
          Description = "Path to file with settings to use when running tests. [--settings]")]
        public string SettingsFile { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty(
          ActionPropertyGroups.Settings, "Framework",
          Order = 11,
          Group = ActionPropertyGroups.Settings,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "Look for test binaries for a specified framework. [--framework]")]
        public override string Framework { get; set; }

        /// <summary>
        /// The regex matches namespaces beginning NetCore.App.1., NetCore.App.2.0. or
        /// NetCore.App.2.1. For example, "NetCore.App.2.1.x" matches, while "NetCore.App.2.2.x" and
        /// "NetCore.App.10.x" do not, because "1" must be followed directly by a dot.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty(
          ActionPropertyGroups.Settings, "Runtime",
          Order = 12,
          Group = ActionPropertyGroups.Settings,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "Target runtime to build for. For a list of Runtime Identifiers (RIDs), " +
            "see the <a target=\"_blank\" href=\"https://docs.microsoft.com/en-us/dotnet/core/rid-catalog\">RID catalog</a>. [--runtime]")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.(1|2\.0|2\.1)\.")]
        public override string Runtime { get; set; }

        /// <summary>
        /// This member is kept only so stored data still deserializes. No code here reads it, and
        /// with EmitDefaultValue false a null value is not written back out.
        /// </summary>
        [DataMember(Order = 90, EmitDefaultValue = false)]
        [Obsolete("No longer supported by dotnet cli")]
        public string BuildBasePath { get; set; }


        /// <summary>
        /// The getter always returns null, so with EmitDefaultValue false this member is never
        /// serialized again. A value read in during deserialization is moved into TestArguments
        /// instead.
        /// </summary>
        [DataMember(Order = 91, EmitDefaultValue = false)]
        [Obsolete("Replaced by TestArguments")]
        public string Arguments
        {
            get => null;
            set
            {
                // Blank or whitespace values are ignored, so they cannot overwrite TestArguments.
                if (!String.IsNullOrWhiteSpace(value))
                {
                    // The whole string becomes a single entry, which GetCommandLine later joins
                    // with the other entries after "--".
                    TestArguments = new[] { value };
                }
            }
        }

        /// <summary>
        /// Each non-blank line is expanded, and the lines are joined with spaces and placed last on
        /// the command line, unquoted, after "--". For example, ["-xml out.xml", "", "-v"] produces
        /// `-- -xml out.xml -v`.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty(
          ActionPropertyGroups.Test, "Test Runner Arguments",
          Order = 21,
          Group = ActionPropertyGroups.Test,
          Type = PlugInPropertyType.Memo,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Size = 3,
          Description = "Arguments to be passed to the test runner. [--]",
          HoverInformation = "Use this field to specify the XML results file for use with an Import Unit Tests action. Use the relevant argument for the test runner you are using e.g. -xml for XUnit and --resultxml for NUnit",
          PlaceHolderText = "-xml $Workspace$\\test\\test-output.xml"
          )]
        public string[] TestArguments { get; set; }

    /// <summary>
    /// The expression is trimmed and passed to --filter. It is not treated as a path.
    /// </summary>
    [DataMember(Order = 22)]
        [PlugInProperty(
          ActionPropertyGroups.Test, "Filter",
          Order = 22,
          Group = ActionPropertyGroups.Test,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "Use to filter tests using an expression. For more information " +
            "on filtering support, see " +
            "<a target=\"_blank\" href=\"https://github.com/Microsoft/vstest-docs/blob/master/docs/filter.md\">VSTest TestCase filter</a>. [--filter]"
          )]
        public string Filter { get; set; }

        /// <summary>
        /// The value is anchored to the workspace and passed as --diag.
        /// </summary>
        [DataMember(Order = 23)]
        [PlugInProperty(
          ActionPropertyGroups.Test, "Test Diagnostics File",
          Order = 23,
          Group = ActionPropertyGroups.Test,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "The path to test diagnostics file. [--diag]"
          )]
        public string TestDiagnosticsFile { get; set; }

        /// <summary>
        /// The value is emitted as --collect only when PropertyNamespace is non-null and does not
        /// start with "NetCore.App.1.". It is passed without trimming.
        /// </summary>
        [DataMember(Order = 24)]
        [PlugInProperty(
          ActionPropertyGroups.Test, "Data Collector",
          Order = 24,
          Group = ActionPropertyGroups.Test,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "The name of a data collector to collect code coverage data for the test run. [--collect]"
          )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotContain,
          "NetCore.App.1.")]
        public string Collector { get; set; }

        /// <summary>
        /// GetResultsDirectory expands and anchors this value. It is emitted under the same
        /// namespace condition as the collector.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Results Directory",
          Order = 40,
          IsRequired = false,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Text,
          Expandable = true,
          Description = "The directory where the test results files are saved to. If left blank, " +
            "a TestResults folder under the Working Folder is used. " +
            "If the specified directory doesn't exist, it's created. [--results-directory]"
          )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.DoesNotContain,
          "NetCore.App.1.")]
        public string ResultsDirectory { get; set; }


        /// <summary>
        /// This switch decides two things. When it is true, the command uses the built-in logger
        /// and adapter path and ignores Logger and TestAdapterPath. Result-file capture and parsing
        /// also run only when it is true, so turning it off means OnInterpretResult registers no
        /// tests.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Use internal logger",
          Order = 41,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Boolean,
          Description = "Untick to specify an alternative logger to use to write out the test results.",
          Default = "True"
          )]
        public bool UseInternalLogger { get; set; }

        /// <summary>
        /// The flag is formatted into the internal logger argument as Verbose=True or
        /// Verbose=False.
        /// </summary>
        [DataMember(Order = 42)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Show verbose messages from internal logger",
          Order = 42,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Boolean
          )]
        [VisibilityRule(nameof(UseInternalLogger), PlugInRuleOperator.EqualTo,
          "True")]
        public bool LoggerVerboseLogging { get; set; }
        
        /// <summary>
        /// When this is set, each results file is deleted right after it has been parsed, including
        /// after a parse that succeeded before a later file failed.
        /// </summary>
        [DataMember(Order = 43)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Cleanup internal logger result files",
          Order = 43,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Boolean,
          Default = "True"
          )]
        [VisibilityRule(nameof(UseInternalLogger), PlugInRuleOperator.EqualTo,
          "True")]
        public bool CleanupInternalLoggerResultFiles { get; set; }

        /// <summary>
        /// This path is used only when UseInternalLogger is false. It is anchored to the workspace,
        /// stripped of its trailing delimiter and passed as --test-adapter-path.
        /// </summary>
        [DataMember(Order = 44)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Test Adapter Path",
          Order = 44,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "The path to custom test adapters to use for logging test results. [--test-adapter-path]"
          )]
        [VisibilityRule(nameof(UseInternalLogger), PlugInRuleOperator.EqualTo,
          "False")]
        public string TestAdapterPath { get; set; }

        /// <summary>
        /// This value is used only when UseInternalLogger is false. It is passed trimmed to
        /// --logger, and a blank value adds no logger at all.
        /// </summary>
        [DataMember(Order = 45)]
        [PlugInProperty(
          ActionPropertyGroups.Logging, "Logger",
          Order = 45,
          Group = ActionPropertyGroups.Logging,
          Type = PlugInPropertyType.Text,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "The name or url to a test results logger. [--logger]"
          )]
        [VisibilityRule(nameof(UseInternalLogger), PlugInRuleOperator.EqualTo,
          "False")]
        public string Logger { get; set; }

        /// <summary>
        /// When set, --no-build is appended after the environment-variable arguments.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "No build",
          Order = 31,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          Validation = PluginValidationType.None,
          Description = "Set this flag to skip the building phase of the testing process. " +
            "[--no-build]",
          Default = "False"
        )]
        public bool NoBuild { get; set; }


        /// <summary>
        /// When set, --list-tests is appended just before --no-build.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "List tests",
          Order = 32,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          Validation = PluginValidationType.None,
          Description = "Set this flag to list all the tests in the project to the log. " +
            "[--list-tests]",
          Default = "False"
        )]
        [VisibilityRule(nameof(LogDotNetOutput), PlugInRuleOperator.EqualTo,
          "true")]
        public bool ListTests { get; set; }

        /// <summary>
        /// --blame is added only when PropertyNamespace is non-null and starts with neither
        /// "NetCore.App.1." nor "NetCore.App.2.0.".
        /// </summary>
        [DataMember(Order = 33)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Run the tests in blame mode. [--blame]",
          Order = 33,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          HoverInformation = "This option is helpful in isolating the problematic tests causing " +
            "test host to crash. It creates an output file in the working directory as Sequence.xml " +
            "that captures the order of tests execution before the crash." ,
          Default = "False"
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.(1|2\.0)\.")]
        public bool Blame { get; set; }

        /// <summary>
        /// This flag takes effect only when PropertyNamespace is non-null, does not start with
        /// "NetCore.App.1.", and DotNetMajorVersionIsLeast(5) returns true.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame crash",
          Order = 34,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          Description = "Collect a crash dump when the test host exits unexpectedly. " +
            "[--blame-crash]",
          Default = "False"
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        public bool BlameCrash { get; set; }

        /// <summary>
        /// The enum name is lowercased and passed unquoted, so a value named Full becomes "full".
        /// </summary>
        [DataMember(Order = 35)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame crash dump type",
          Order = 35,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Selection,
          UseSmallInputBox = true,
          Description = "The type of crash dump to collect. " +
            "[--blame-crash-dump-type]",
          Default = "Full",
          ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
          VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        [VisibilityRule(nameof(BlameCrash), PlugInRuleOperator.EqualTo,
          "True")]
        public BlameDumpType BlameCrashDumpType { get; set; }

        /// <summary>
        /// This option is added only together with --blame-crash.
        /// </summary>
        [DataMember(Order = 36)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame crash collect always",
          Order = 36,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          Description = "Collect a crash dump on expected as well as unexpected test host exit. " +
            "[--blame-crash-collect-always]",
          Default = "False" ,
          VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        [VisibilityRule(nameof(BlameCrash), PlugInRuleOperator.EqualTo,
          "True")]
        public bool BlameCrashCollectAlways { get; set; }

        /// <summary>
        /// This flag uses the same namespace and version conditions as BlameCrash. Enabling it
        /// always adds --blame-hang-dump-type, while the timeout is added only when it is
        /// non-blank.
        /// </summary>
        [DataMember(Order = 37)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame hang",
          Order = 37,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Boolean,
          Description = "Collect a hang dump when a test exceeds the given timeout. [--blame-hang]",
          Default = "False"
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        public bool BlameHang { get; set; }

        /// <summary>
        /// The enum name is lowercased and passed unquoted, like the crash dump type.
        /// </summary>
        [DataMember(Order = 38)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame hang dump type",
          Order = 38,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Selection,
          UseSmallInputBox = true,
          Description = "The type of hang dump to collect. When 'None', test host is terminated on timeout but " +
            "no dump is collected. [--blame-hang-dump-type]",
          Default = "Full",
          ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
          VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        [VisibilityRule(nameof(BlameHang), PlugInRuleOperator.EqualTo,
          "True")]
        public BlameHangDumpType BlameHangDumpType { get; set; }

        /// <summary>
        /// The text is expanded, trimmed and passed unquoted, so "1.5h" reaches dotnet exactly as
        /// typed. If it expands to blank, the --blame-hang-timeout argument is left out entirely.
        /// </summary>
        [DataMember(Order = 39)]
        [PlugInProperty(
          ActionPropertyGroups.Flags, "Blame hang timeout",
          Order = 39,
          Group = ActionPropertyGroups.Flags,
          Type = PlugInPropertyType.Text,
          UseSmallInputBox = true,
          Description = "Per-test timeout after which a hang dump is triggered. " +
            "Specify as e.g. 30s, 5m, 1.5h. [--blame-hang-timeout]",
          IsRequired = true,
          Expandable = true,
          PlaceHolderText = "5m",
          DependencyFieldName = nameof(BlameHang),
          DependencyValue = "True",
          VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And
        )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-3]\.")]
        [VisibilityRule(nameof(BlameHang), PlugInRuleOperator.EqualTo,
          "True")]
        public string BlameHangTimeout { get; set; }

        /// <summary>
        /// When this is false, HandleFailOn resets a non-zero exit code to 0 once results have been
        /// parsed, so failing tests do not fail the action.
        /// </summary>
        [DataMember(Order = 61)]
        [PlugInProperty(
          ActionPropertyGroups.Options, "Fail action if any tests fail.",
          Order = 61,
          Group = ActionPropertyGroups.Options,
          Type = PlugInPropertyType.Boolean,
          HoverInformation = "Don't tick this if you want to use a Import Unit Tests action to report on test output.",
          Default ="False"
          )]
        public override bool FailOnErrorOrFailure { get; set; }

        /// <summary>
        /// These arguments are added by AddAdditionalArguments after all of this action's own
        /// options and before the "--" test runner arguments.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty(
          ActionPropertyGroups.Settings, "Additional Arguments",
          Order = 20,
          Group = ActionPropertyGroups.AdditionalArguments,
          MaxLength = 10240,
          Type = PlugInPropertyType.Memo,
          Size = 12,
          Expandable = true,
          Description = "Use this to specify additional command line arguments and properties. Note that these will placed at " +
            "the end of the command line (before any Test Runner Arguments) and will override any other matching settings.",
          PlaceHolderText = "/filelogger\n/p:property_name=property_value"
          )]
        public override string[] AdditionalArguments { get; set; }

        /// <summary>
        /// Each non-blank line is expanded, trimmed and passed as its own "-e" argument. They are
        /// emitted only when DotNetMajorVersionIsLeast(6) returns true. For example, "A=1" and
        /// "B=2" become `-e A=1 -e B=2`.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty(
          ActionPropertyGroups.Test, "Test Environment Variables",
          Order = 25,
          Group = ActionPropertyGroups.Test,
          Type = PlugInPropertyType.Memo,
          Size = 3,
          Validation = PluginValidationType.None,
          IsRequired = false,
          Expandable = true,
          Description = "Environment variables to set for the test process, one per line in KEY=VALUE format. Use of this option forces the tests to be run in an isolated process. [-e|--environment]",
          PlaceHolderText = "DOTNET_ENVIRONMENT=Testing"
          )]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.MatchesRegEx,
          @"^NetCore\.App\.[1-5]\.")]
        public string[] TestEnvironmentVariables { get; set; }

        /// <summary>
        /// Any non-null stored value, true or false alike, sets LoggingVerbosity to Detailed. The
        /// getter returns null so the member is not serialized again.
        /// </summary>
        [DataMember(Order = 92, EmitDefaultValue = false)]
        [Obsolete("Replaced with LoggingVerbosity")]
        public bool? Verbose 
        {
            get => null;
            set
            {
                if (value != null)
                {
                    LoggingVerbosity = MSBuildVerbosity.Detailed;
                }
            }
        }

        /// <summary>
        /// The default rule pairs the verbosities Quiet and Minimal with 0 and 300, and any other
        /// verbosity with 60.
        /// </summary>
        [DataMember(Order = 62)]
        [PlugInProperty(
          ActionPropertyGroups.Options, "No Output Timeout\n(in seconds)", Default = "60",
          Order = 62,
          IsRequired = false,
          Group = ActionPropertyGroups.Options,
          UseSmallInputBox = true,
          Validation = PluginValidationType.PositiveIntegerOr0,
          Description = "How many seconds to wait for command line to " +
            "write output before timing out. Set to zero to wait until the main timeout.")]
        [ConditionalDefaultRule(nameof(LoggingVerbosity), PlugInRuleOperator.EqualTo,
              new[] { "Quiet", "Minimal", "*" },
              new[] { "0", "300", "60" })]
        public override int NoOutputTimeoutInSeconds { get; set; }



        /// <summary>
        /// This registers one output pattern together with a response string for the process runner
        /// to use.
        /// </summary>
        protected override void AddProcessRunnerInputHandlers(List<ProcessRunnerIOHandler> ioHandlers)
        {
            // The pattern matches the missing testhost.dll message in several languages, so the
            // handler applies regardless of the output language.
            var testInputRequired = new ProcessRunnerIOHandler(new Regex(@"(Could not find|Konnte nicht finden|N'a pas pu trouver|Kon niet vinden|No pudo encontrar) testhost\.dll"),
              "\u0003");
            ioHandlers.Add(testInputRequired);
        }

        /// <summary>
        /// The order of the arguments is fixed: "test", the target, the path and filter options,
        /// the logger options, the diagnostics, blame and environment options, the flags,
        /// verbosity, the common arguments, the additional arguments, and finally the test runner
        /// arguments after "--". AddAdditionalArguments comes late so that its values override
        /// earlier settings.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments argument = new ProcessArguments();

            // The subcommand must come first, ahead of the target path and every option.
            argument.Add("test");

            // Project/Solution
            var value = context.ExpandSafeString(Project, "Project/Solution/Assembly Path");
            // A blank project adds no positional argument, leaving dotnet to search the working
            // folder.
            if (!String.IsNullOrWhiteSpace(value))
            {
                var projectPath = context.AnchorPathToWorkspace(value.Trim());
                argument.Add(projectPath.RemoveTrailingPathDelimiter(), QuoteType.Auto);
            }

            // Settings File
            var settingsFile = context.ExpandSafeString(SettingsFile, "Settings File");
            if (!String.IsNullOrWhiteSpace(settingsFile))
            {
                var path = context.AnchorPathToWorkspace(settingsFile.Trim());
                argument.AddWithValue("--settings", path);
            }

            // Output Directory
            var outputDir = context.ExpandSafeString(OutputDirectory, "Output Directory");
            if (!String.IsNullOrWhiteSpace(outputDir))
            {
                var path = context.AnchorPathToWorkspace(outputDir.Trim());
                argument.AddWithValue("--output", path.RemoveTrailingPathDelimiter());
            }

            // Filter
            var filter = context.ExpandSafeString(Filter, "Filter");
            if (!String.IsNullOrWhiteSpace(filter))
            {
                argument.AddWithValue("--filter", filter.Trim());
            }

            // The built-in logger receives the build id, so the results it reports can be tied to
            // this build.
            if (UseInternalLogger)
            {
                // Logger
                argument.AddWithValue("--logger", $"ContinuaCI;BuildId={context.Build.Id};Verbose={LoggerVerboseLogging}");

                // TestAdapterPath
                var root = AppDomain.CurrentDomain.BaseDirectory.RemoveTrailingPathDelimiter();
                // The adapter path is the running host's base directory without its trailing
                // delimiter, so dotnet loads the logger from the host's own folder.
                argument.AddWithValue("--test-adapter-path", root);
            }
            else
            {
                // Logger
                var logger = context.ExpandSafeString(Logger, "Logger");
                // Without a logger value, no --logger argument is emitted, and no results files
                // are captured either, because capture requires UseInternalLogger.
                if (!String.IsNullOrWhiteSpace(logger))
                {
                    argument.AddWithValue("--logger", logger.Trim());
                }

                // Test adapter path
                var testAdapterPath = context.ExpandSafeString(TestAdapterPath, "Test Adapter Path");
                if (!String.IsNullOrWhiteSpace(testAdapterPath))
                {
                    var path = context.AnchorPathToWorkspace(testAdapterPath.Trim());
                    argument.AddWithValue("--test-adapter-path", path.RemoveTrailingPathDelimiter());
                }
            }

            // Test diagnostics
            var testDiagnosticsFile = context.ExpandSafeString(TestDiagnosticsFile, "Test Diagnostics File");
            if (!String.IsNullOrWhiteSpace(testDiagnosticsFile))
            {
                var path = context.AnchorPathToWorkspace(testDiagnosticsFile.Trim());
                argument.AddWithValue("--diag", path);
            }

            // This flag is set only when --blame is emitted for a namespace outside 1.x, 2.0 and
            // 2.1. It is then passed on to AddCommonArguments.
            bool removeBlameOutputBefore2_1 = false;

            // The comparison with false is deliberate, because a null PropertyNamespace makes
            // StartsWith yield null and skips the whole block. For example, "NetCore.App.3.1.x"
            // enters the block, while both "NetCore.App.1.1.x" and null skip it.
            if (PropertyNamespace?.StartsWith(@"NetCore.App.1.") == false)
            {
                // data collectors
                var collector = context.ExpandSafeString(Collector, "Data Collector Adapter Path");
                if (!String.IsNullOrWhiteSpace(collector))
                {
                    argument.AddWithValue("--collect", collector);
                }

                // Results directory
                var resultsDirectory = GetResultsDirectory(context);
                if (!String.IsNullOrWhiteSpace(resultsDirectory))
                {
                    argument.AddWithValue("--results-directory", resultsDirectory.RemoveTrailingPathDelimiter());
                }

                // For example, with Blame set, "NetCore.App.2.1.x" adds --blame but leaves the
                // flag false, "NetCore.App.3.1.x" adds --blame and sets the flag true, and
                // "NetCore.App.2.0.x" adds nothing.
                if (PropertyNamespace?.StartsWith(@"NetCore.App.2.0.") == false)
                {
                    // Blame
                    if (Blame)
                    {
                        argument.Add("--blame");

                        if (PropertyNamespace?.StartsWith(@"NetCore.App.2.1.") == false)
                        {
                            removeBlameOutputBefore2_1 = true;
                        }
                    }
                }

                // The crash and hang options are nested inside the namespace check, so they also
                // need a namespace outside 1.x.
                if (DotNetMajorVersionIsLeast(5))
                {
                    if (BlameCrash)
                    {
                        argument.Add("--blame-crash");
                        // The dump type and collect-always arguments are emitted only together
                        // with --blame-crash, never on their own.
                        argument.AddWithValue("--blame-crash-dump-type", Enum.GetName(typeof(BlameDumpType), BlameCrashDumpType).ToLower(), QuoteType.None);
                        if (BlameCrashCollectAlways) argument.Add("--blame-crash-collect-always");
                    }
                    if(this.BlameHang)
                    {
                        argument.Add("--blame-hang");
                        argument.AddWithValue("--blame-hang-dump-type", Enum.GetName(typeof(BlameHangDumpType), this.BlameHangDumpType).ToLower(), QuoteType.None);
                        // The expansion happens only when BlameHang is set, so a blank timeout is
                        // never read otherwise.
                        var timeout = context.ExpandSafeString(BlameHangTimeout, "Blame Hang Timeout");
                        if (!String.IsNullOrWhiteSpace(timeout))
                        {
                            argument.AddWithValue("--blame-hang-timeout", timeout.Trim(), QuoteType.None);
                        }
                    }
                }
            }

            // This check sits outside the namespace block, so a null PropertyNamespace does not
            // suppress the environment variables.
            if (DotNetMajorVersionIsLeast(6))
            {
                // environment variables
                var environment = context.ExpandSafeStrings(TestEnvironmentVariables, "Test Environment Variables");
                // Blank lines are dropped before trimming, so trailing empty memo lines add no
                // "-e" arguments.
                foreach (string pair in environment.Where(a => !String.IsNullOrWhiteSpace(a)))
                {
                    argument.AddWithValue("-e", pair.Trim());
                }
            }

            // --list-tests comes before --no-build, and both come before --verbosity.
            if (ListTests) argument.Add("--list-tests");

            if (NoBuild) argument.Add("--no-build");

            // With LogDotNetOutput off, verbosity is forced to "quiet" whatever LoggingVerbosity
            // says. Otherwise the enum name is lowercased, so Detailed becomes "detailed".
            string verbosity = LogDotNetOutput ? Enum.GetName(typeof(MSBuildVerbosity), LoggingVerbosity).ToLower() : "quiet"; 
            argument.AddWithValue("--verbosity", verbosity, QuoteType.None);

            // The common and additional arguments must come after the action's own options and
            // before "--", because everything after "--" is handed to the test runner.
            AddCommonArguments(context, argument, removeBlameOutputBefore2_1);
            AddAdditionalArguments(context, argument);

            // Blank entries are removed first, so a list containing only blanks adds no "--"
            // argument at all.
            var testArgs = context.ExpandSafeStrings(TestArguments, "Test Arguments")
              .Where(a => !String.IsNullOrWhiteSpace(a));

            if (testArgs.Any())
            {
                var args = string.Join(" ", testArgs);
                if (!String.IsNullOrWhiteSpace(args))
                {
                    // The runner arguments are joined into one unquoted value, so embedded quotes
                    // and spaces reach the runner exactly as written.
                    argument.AddWithValue("--", args.Trim(), QuoteType.None);
                }
            }

            return argument;
        }


        /// <summary>
        /// This returns the expanded value unchanged when it is blank, which means null or
        /// whitespace, and the caller then skips --results-directory. Otherwise it returns the
        /// trimmed value anchored to the workspace.
        /// </summary>
        private string GetResultsDirectory(IBuildSteppingContext context)
        {
            var value = context.ExpandSafeString(ResultsDirectory, "Results Directory");
            if (!String.IsNullOrWhiteSpace(value))
            {
                return context.AnchorPathToWorkspace(value.Trim());
            }
            
            return value;
        }

        /// <summary>
        /// The raw, unexpanded values are checked before base validation runs, and only for
        /// non-blank fields. TestAdapterPath is checked only when the internal logger is off,
        /// matching when GetCommandLine uses it.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Default Output Dir
            if (!String.IsNullOrWhiteSpace(OutputDirectory))
            {
                // The output directory is the only field validated with wildcards allowed.
                ExpressionUtils.ValidateExpressionPathField(OutputDirectory,
                    "Output Directory", allowWildcards: true, isDirectory: true);
            }

            // Settings File
            if (!String.IsNullOrWhiteSpace(SettingsFile))
            {
                ExpressionUtils.ValidateExpressionPathField(SettingsFile,
                    "Settings File", isDirectory: true);
            }

            // Test Adapter Path
            if (UseInternalLogger == false && !String.IsNullOrWhiteSpace(TestAdapterPath))
            {
                ExpressionUtils.ValidateExpressionPathField(TestAdapterPath,
                    "Test Adapter Path", isDirectory: true);
            }

            // Test Diagnostics
            if (!String.IsNullOrWhiteSpace(TestDiagnosticsFile))
            {
                ExpressionUtils.ValidateExpressionPathField(TestDiagnosticsFile,
                    "Test Diagnostics File", isDirectory: true);
            }

            // The base result decides validity once the field checks here have passed without
            // throwing.
            return base.Validate(context);
        }

        /// <summary>
        /// The flow is: skip when not waiting for completion, stop if the build has already failed,
        /// parse and register the results, apply the fail-on rules, and finally hand the possibly
        /// reset exit code to the base class.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            // only handle test output if we're NOT in async mode
            if (!WaitForCompletion)
            {
                // When the action does not wait for the process to finish, results are not handled
                // here and the action reports success straight away.
                return true;
            }

            // Don't do anything more if the build has already failed
            if (context.BuildFailedMessage != null)
            {
                // A build that has already failed ends here without parsing. In that case the
                // captured paths stay in _loggedResultsFiles until the next GetResultFiles call.
                return false;
            }

            // The list is empty when the internal logger is off or reported no existing files.
            // Both cases skip parsing and HandleFailOn, and the unchanged exit code goes to the
            // base class.
            var resultFiles = GetResultFiles(context);

            if (resultFiles.Count > 0)
            {
                UnitTestParseResult parseResult = new UnitTestParseResult();
                try
                {
                    // One parser helper is reused for all files. Its ConsoleOutput and ReportFile
                    // are reset on each pass, so every file is parsed against the same console
                    // output.
                    UnitTest.IUnitTestParserHelper unitTParserHelper = new UnitTest.DotNetTestParserHelper();

                    foreach (var reportFile in resultFiles)
                    {
                        unitTParserHelper.ConsoleOutput = consoleOutput;
                        unitTParserHelper.ReportFile = reportFile;

                        var result = unitTParserHelper.Parse(context);

                        // Results from all files are combined into one parse result, so the totals
                        // and registered tests cover every results file in the run.
                        parseResult.Accumulate(result);

                        if (CleanupInternalLoggerResultFiles)
                        {
                            // The delete happens inside the loop, so a parse exception on a later
                            // file leaves earlier files already deleted.
                            FileUtilities.DeleteFile(reportFile, 3, 10);
                        }
                    }
                }
                catch (ParsingException ce)
                {
                    // The parser's message is logged as it stands, or as an empty string if it is
                    // null. Returning false fails the action without registering any tests.
                    context.SendLogMessage(new Message(MessageStatusType.Error,
                      ce.Message ?? ""));
                    return false;
                }
                catch (SteppingException ex)
                {
                    // Stepping errors other than parsing errors are logged with full detail and
                    // also fail the action before registration.
                    context.SendLogMessage(new Message(MessageStatusType.Error,
                      $"An error occurred while parsing unit test results output.\n{ex.ToDetailedString()}"));
                    return false;
                }

                var m = new Message(MessageStatusType.Success, "Test results: {0} ", parseResult.ToString());

                context.SendLogMessage(m);

                // A null test list counts as 0 in the log message.
                var testCount = parseResult.UnitTests?.Count ?? 0;

                context.SendLogMessage(new Message(MessageStatusType.Success,
                    $"Registering {testCount} unit tests with server"));
                // Registration happens before the fail-on rules run, so failing tests are still
                // recorded with the server.
                context.RegisterUnitTests(parseResult.UnitTests, parseResult.UnitTestTotals);
                context.AdjustMetricsForShelvedUnitTests(parseResult);
                context.SendLogMessage(new Message(MessageStatusType.Debug,
                    $"Finished registering {testCount} unit tests with server"));

                // A false result means the test outcome fails the action. Otherwise exitCode may
                // have been reset to 0 before it is passed to the base class.
                if (!HandleFailOn(context, parseResult, ref exitCode))
                {
                    return false;
                }
            }

            return base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
        }

        /// <summary>
        /// When FailOnErrorOrFailure is false, or none of its checks fires, the exit code is reset
        /// to 0 and true is returned. For example, with exit code 1 and 2 failures, the action
        /// fails only if the option is set. Without the option, the code becomes 0 and the base
        /// class sees a successful run.
        /// </summary>
        private bool HandleFailOn(IBuildSteppingContext context, UnitTestParseResult parseResult, ref int exitCode)
        {
            if (FailOnErrorOrFailure)
            {
                var hasErrorExitCode = exitCode != 0;
                var hasErrors = parseResult.Errors > 0;
                var hasFailures = parseResult.Failures > 0;

                // A non-zero exit with no test errors or failures counted points to a problem
                // outside the tests. For example, exit code 1 with totals of 0 fails the action
                // with the exit-code message.
                if (hasErrorExitCode && parseResult.TotalErrors + parseResult.TotalFailures == 0)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Success,
                        $"Failing action as there an error exit code '{exitCode}' was returned"));

                    return false;
                }

                // Now check unit test failures and errors.
                if (hasFailures)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Success,
                      "Failing action as there are failures"));

                    return false;
                }

                if (hasErrors)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Success,
                      "Failing action as there are errors"));

                    return false;
                }
            }

            // This reset is reached only when the action is not failed, so the base class does not
            // treat a non-zero `dotnet test` exit as an action failure.
            exitCode = 0;

            return true;
        }

        /// <summary>
        /// This returns only the logged paths that exist on disk, and it empties the captured list
        /// whatever happens.
        /// </summary>
        private List<string> GetResultFiles(IBuildSteppingContext context)
        {
            List<string> files = new List<string>();

            // With the internal logger off, the captured list is neither read nor cleared.
            if (!UseInternalLogger)
            {
                return files;
            }

            try
            {
                // Paths for files that no longer exist are dropped silently. Only the final count
                // triggers an error message.
                foreach (var file in _loggedResultsFiles)
                {
                    if (Alphaleonis.Win32.Filesystem.File.Exists(file))
                    {
                        files.Add(file);
                    }
                }
            }
            finally
            {
                // The clear sits in finally so that a failing existence check still leaves no
                // paths behind for a later run.
                _loggedResultsFiles.Clear();
            }

            // Finding no results files is logged as an error but does not fail the action by
            // itself. The empty list makes OnInterpretResult skip straight to the base class.
            if (files.Count < 1)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error,
                $"No test result files were logged by ContinuaCI DotNet Test Logger"));
            }

            return files;
        }

        /// <summary>
        /// Marker lines are removed before the output reaches the base class, so the results-file
        /// paths never appear in the build log. Output passes through unchanged when the internal
        /// logger is off or the chunk is blank.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            if (UseInternalLogger && !String.IsNullOrWhiteSpace(processOutput))
            {
                /*
                 * Capture result file paths reported by the internal logger
                 * and strip those lines from the output.
                 */
                var lines = processOutput.Split(new[] { '\n', '\r' });
                // The output is split on both '\n' and '\r', so a "\r\n" ending yields an extra
                // empty element between the two characters.
                var sb = new StringBuilder();

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // The line is trimmed before the prefix test, so leading whitespace before the
                    // marker does not prevent a match.
                    if (trimmed.StartsWith("[ContinuaCI DotNet Test Logger] __CI_RESULTS_FILE_PATH:"))
                    {
                        // The path is everything after the prefix in the trimmed line. For
                        // example, "  <prefix>C:\r\a.trx" yields "C:\r\a.trx", with no surrounding
                        // whitespace.
                        var filePath = trimmed.Substring("[ContinuaCI DotNet Test Logger] __CI_RESULTS_FILE_PATH:".Length);

                        // Only the path is stored here. Checking that the file exists waits until
                        // GetResultFiles runs after the process finishes.
                        _loggedResultsFiles.Add(filePath);
                    }
                    else
                    {
                        // The untrimmed line is kept, so indentation in the remaining output is
                        // preserved.
                        sb.AppendLine(line);
                    }
                }

                // The filtered text, rather than the original chunk, goes on to the base handler.
                return base.HandleProcessOutput(context, commandName, sb.ToString(), isErrorStream, isWarning);
            }

            // Output passes through unchanged when the internal logger is off or the chunk is
            // blank.
            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }


    }
}
