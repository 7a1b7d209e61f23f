/*
 * Runs the NUnit console runner on matched test assemblies or on one project, and then hands the
 * XML result file to the unit-test parser. When InstallNUnit is set, GetFirstAdditionalAction
 * inserts a NuGet install step before the main action, and GetExecutablePath looks for the runner
 * in that install folder instead of taking the collector path. GetCommandLine expands the file
 * patterns, filters them through GetTestableFiles and builds switches whose syntax depends on the
 * major version parsed from PropertyNamespace. After the run, OnInterpretResult turns the negative
 * exit codes into errors. GetUnitTestReportFiles recomputes the same report path so the base class
 * can parse it. Validate applies the same file and install rules when the action is configured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{

    /// <summary>
    /// Registers the action under Testing with a default name built from the FilePatterns value;
    /// the group-order attributes put the NuGet, Options and Environment property groups at
    /// positions 2, 3 and 4.
    /// </summary>
    [PlugIn("Testing", "NUnit", DefaultInstanceName = "NUnit [${FilePatterns}]", HelpUrlKey = "NUnitActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("NuGet", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    [DataContract]
    public class NUnitAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// Captures the folder text between 'NUnit.Console.' or 'NUnit.Runners.' and the next
        /// backslash, and only matches when '\tools\' follows; for
        /// ...\NUnit.Console.3.0.1\tools\nunit3-console.exe the Version group is '3.0.1'.
        /// GetExecutablePath uses it to order candidates when several runners are installed.
        /// </summary>
        private static readonly Regex _extractVersionRegex = new Regex(@"\\NUnit\.(?:Console|Runners)\.(?<Version>[^\\]*)\\tools\\", RegexOptions.Compiled);
        /// <summary>
        /// Created on the first read of FilePatterns; it also receives any non-empty FileName value
        /// each time the getter runs.
        /// </summary>
        private List<string> _filePatterns;
        /// <summary>
        /// When this is null or empty, the ReportFilename getter replaces it with the first file
        /// pattern and keeps that value.
        /// </summary>
        private string _reportFilename;

        /// <summary>
        /// These are the runtime choices shown in the UI through their Description text.
        /// FrameworkVersionString maps every value except Default to a runner framework name, and
        /// Default leads to no framework switch at all.
        /// </summary>
        public enum Framework
        {
            [Description("Default")]
            Default = 0,
            [Description("4.5")]
            Version45,
            [Description("Mono 4.5")]
            Version45Mono,
            [Description("4.0")]
            Version40,
            [Description("Mono 4.0")]
            Version40Mono,
            [Description("3.5")]
            Version35,
            [Description("Mono 3.5")]
            Version35Mono,
            [Description("2.0")]
            Version20,
            [Description("Mono 2.0")]
            Version20Mono,
            [Description("1.1")]
            Version11,
            [Description("Mono 1.1")]
            Version11Mono
        }

        #region NUnit console exit codes

        /// <summary>
        /// IsFailedExitCode treats only ERR_TESTFAILURE as a failed run; OnInterpretResult handles
        /// the negative codes before the base interpretation sees them.
        /// </summary>
        const int ERR_TESTFAILURE = 1;
        const int INVALID_ARG = -1;
        const int INVALID_ASSEMBLY = -2;
        const int FIXTURE_NOT_FOUND = -3;
        const int UNEXPECTED_ERROR = -100;

        #endregion

        #region Properties

        /// <summary>
        /// Each access builds a new helper, with schema validation of the result XML switched on.
        /// </summary>
        protected override IUnitTestParserHelper Parser => new NUnitParserHelper
        {
            ValidateTestResultsAgainstSchema = true
        };

        /// <summary>
        /// This single-file value is serialized first; the FilePatterns getter moves it into the
        /// pattern list and sets it to null, so after any read of FilePatterns it is empty.
        /// </summary>
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        /// <summary>
        /// This is a multi-line list of DLL patterns or one project or solution; GetCommandLine
        /// expands each line and matches it against the workspace.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Project", "Files",
            Type = PlugInPropertyType.Memo,
            MaxLength = 10 * 1024,
            IsRequired = true,
            Expandable = true,
            Patternable = true,
            Description = "Testable files or a project/solution. You can specify multiple DLLs or a single Visual Studio/NUnit project.",
            PlaceHolderText = @"$Workspace\Output\**Tests.dll",
            Default = @"$Workspace$\Output\**Tests.dll")]
        public string[] FilePatterns
        {
            // The getter returns a new array, so changes to the result never reach the stored
            // list. Reading has a side effect: with FileName 'a.dll' and no patterns, the first
            // read returns ['a.dll'] and clears FileName, and later reads return the same array.
            get
            {
                if (_filePatterns == null)
                {
                    _filePatterns = new List<string>();
                }

                if (!String.IsNullOrEmpty(FileName))
                {
                    _filePatterns.Add(FileName);
                    FileName = null;
                }

                return _filePatterns.ToArray();
            }
            set
            {
                // Replaces the whole list; a null array throws here, because ToList is called on
                // it.
                _filePatterns = value.ToList();
            }
        }

        /// <summary>
        /// GetReportFileName expands this path, forces the .xml extension, anchors it to the
        /// workspace and creates its folder.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Project", "Output File", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, 
            Description = "The path and filename of the test output. This path is relative to the workspace and the file must end in .xml (it will be appended if not). [--result]",
            PlaceHolderText = @"Output\Tests\MyApp.Tests.xml",
            Default = @"$Workspace$\Output\testresults.xml")]
        public string ReportFilename
        {
            get
            {
                // If nothing was set, the first file pattern becomes the report name, and First
                // throws when there are no patterns. For example, '$Workspace$\Output\**Tests.dll'
                // is stored here, and GetReportFileName later changes its extension to .xml.
                if (string.IsNullOrEmpty(_reportFilename))
                {
                    _reportFilename = FilePatterns.First();
                }
                return _reportFilename;
            }
            set
            {
                _reportFilename = value;
            }
        }

        /// <summary>
        /// This option only appears when the collector namespace contains 'NUnit.2.'.
        /// GetCommandLine adds /thread only when the parsed major is not 3.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Options", "Run tests in separate thread. [/thread]", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.Contains, "NUnit.2.")]
        public bool UseThread { get; set; }

        /// <summary>
        /// When set, GetTestableFiles keeps one non-.dll file and drops the rest, and Validate
        /// requires at least one non-.dll pattern.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Project Configuration", Type = PlugInPropertyType.Text, Expandable = true,
            Description = "When testing a Visual Studio/NUnit project, specify which config to use. When this has a value, the Files property must point to a project or solution. [--config]", PlaceHolderText = "Debug")]
        public string Configuration { get; set; }

        /// <summary>
        /// It is passed as /fixture for NUnit 2 and as --test for later majors, expanded with
        /// masking.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Options", "Test Fixture", Type = PlugInPropertyType.Text, Expandable = true,
            Description = "Only the specified test fixture will be executed. Leave blank to execute everything. [--test]", PlaceHolderText = "MyTests")]
        public string TestFixture { get; set; }

        /// <summary>
        /// FrameworkVersionString converts this value; it reaches the command line only for
        /// versions 2.5 and later.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Options", ".NET Framework", Default = "Default", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public Framework FrameworkVersion { get; set; }

        /// <summary>
        /// The expanded text is appended last and without quotes, so it may hold several switches.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Options", "Additional Command Line Options", Type = PlugInPropertyType.Text, Expandable = true, Group = "Options",
            Description = "Specify any additional NUnit command line options here. e.g. /nodots")]
        public string AdditionalCommandLineOptions { get; set; }



        /// <summary>
        /// Names the collector that supplies the runner path, and NUnitVersion parses the same text
        /// to choose the switch style. The property is hidden when NuGet installation is on.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Collector", "Using", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NUnit", UseSmallInputBox = true)]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// Runner path used when PropertyNamespace is 'Custom' and NuGet installation is off.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, DependencyFieldName = "PropertyNamespace", DependencyValue = "Custom", IsRequired = true, Description="Directory and filename of executable used to run this action.")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        /// <summary>
        /// Turns on the NuGet install step and changes how GetExecutablePath and
        /// GetAgentRequirements work.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Assembly", "Install NUnit on agent using NuGet", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool InstallNUnit { get; set; }

        /// <summary>
        /// When false, the INVALID_ASSEMBLY exit code fails the action. When true, it is logged as
        /// a warning and the base interpretation still runs.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Assembly", "Continue with warning if any of the test assemblies are missing or invalid.", Type = PlugInPropertyType.Boolean)]
        public bool ContinueOnInvalidAssembly { get; set; }

        /// <summary>
        /// This is both the NuGet output directory and the root that GetExecutablePath searches;
        /// Validate requires it when InstallNUnit is set.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("NuGet", "Install NUnit To", IsRequired = true, Type = PlugInPropertyType.Text, Group = "NuGet", Default = "$Workspace$\\NUnitInstallation")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NUnitInstallationFolder { get; set; }

        /// <summary>
        /// A value starting with '2' selects the NUnit.Runners package and the NUnit 2 executable
        /// names. A blank value installs the latest NUnit.Console package and leaves the runner to
        /// be found on disk.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("NuGet", "NUnit Version To Install", Description = "Leave blank to install the latest version.", Type = PlugInPropertyType.Text, PlaceHolderText = "3.0.1", Group = "NuGet")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public string InstallNUnitVersion { get; set; }

        /// <summary>   
        /// This property is only used to specify if we need to install 32 bits or 64
        /// bits version of NUnit. This only needed for NUnit 2.x. NUnit 3.x package is neutral.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("NuGet", "Platform", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "NuGet")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("InstallNUnitVersion", PlugInRuleOperator.StartsWith, "2.")]
        public InstallationPlatform Platform { get; set; }

        /// <summary>
        /// Copied unchanged into the install action's Sources.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("NuGet", "Sources", Type = PlugInPropertyType.Text, Expandable = true, Description = "A list of packages sources to use for the install. Delimiter is semi-colon. Optional.",
            PlaceHolderText = "source_a;source_b;source_c", Validation = PluginValidationType.None, Group = "NuGet")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetSources { get; set; }

        /// <summary>
        /// Copied into the install action's Prerelease flag.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("NuGet", "Install prerelease packages", Type = PlugInPropertyType.Boolean, Validation = PluginValidationType.None, Group = "NuGet")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetPrerelease { get; set; }

        /// <summary>
        /// Copied into the install action's UseCache flag; the UI default is True.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("NuGet", "Use cache", Description = "Use the machine cache as the first package source.", Type = PlugInPropertyType.Boolean, Validation = PluginValidationType.None, Default = "True", Group = "NuGet")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetUseCache { get; set; }

        /// <summary>
        /// Selects the NuGet collector. GetAgentRequirements turns it into a
        /// '&lt;namespace&gt;.Path' requirement unless it is empty or 'Custom'.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("Collector", "Using NuGet", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NuGet", Group = "NuGet", UseSmallInputBox = true)]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetPropertyNamespace { get; set; }

        /// <summary>
        /// NuGet executable path used when NuGetPropertyNamespace is 'Custom'; Validate requires it
        /// in that case.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text,  Group = "NuGet", DependencyFieldName = "NuGetPropertyNamespace", DependencyValue = "Custom", IsRequired = true, Description="Directory and filename of the NuGet executable.")]
        [VisibilityRule("NuGetPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallNUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetCustomProperty { get; set; }

        #endregion

        #region ProductNUnitStepExecutable implementation

        /// <summary>
        /// Builds the arguments in a fixed order: test files, optional framework, result path,
        /// no-header switch, colour or thread switch, config, fixture, and then free text. File
        /// matching and creation of the report folder happen here, so calling it touches the file
        /// system and can throw when no usable files match.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var localFilePatterns = new List<string>();
            // Blank lines after expansion are dropped, and the rest are anchored to the workspace
            // so the matcher searches the agent's copy.
            foreach (var filePattern in context.ExpandSafeStrings(FilePatterns, "Files"))
            {
                if (!String.IsNullOrWhiteSpace(filePattern))
                {
                    var localPathFilePattern = context.AnchorPathToWorkspace(filePattern);
                    localFilePatterns.Add(localPathFilePattern);
                }
            }

            IEnumerable<string> discoveredFiles;
            // The matcher only lives for the search itself; discoveredFiles is checked and
            // filtered afterwards in GetTestableFiles.
            using (var fileMatcher = new FileMatcher())
            {
                discoveredFiles = fileMatcher.GetMatches(localFilePatterns);
            }

            // Throws when nothing matched, or when the mix of project and .dll files does not fit
            // the Configuration setting.
            var applicableTestFiles = GetTestableFiles(discoveredFiles, context);

            // Resolving the report path here creates its folder before the runner starts.
            var reportFilename = GetReportFileName(context);

            var args = new ProcessArguments("=");

            // Each kept file becomes a double-quoted positional argument and is logged.
            foreach (var testableFile in applicableTestFiles)
            {
                args.Add(testableFile, QuoteType.Double);
                context.SendLogMessage(new Message(MessageStatusType.Information, "Testing file {0}.", testableFile));
            }

            // Empty for Framework.Default.
            var framework = FrameworkVersionString(FrameworkVersion);

            // Major and Minor come from the collector name in PropertyNamespace.
            var version = new NUnitVersion(PropertyNamespace);

            // The defaults are the slash-style NUnit 2 switches.
            var frameworkSwitch = "/framework";
            var xmlSwitch = "/xml";
            var nologoSwitch = "/nologo";
            var configSwitch = "/config";
            var fixtureSwitch = "/fixture";

            // Majors above 2 switch to double-dash syntax, where --result replaces /xml, --test
            // replaces /fixture and --noheader replaces /nologo.
            if (version.Major > 2)
            {
                frameworkSwitch = "--framework";
                xmlSwitch = "--result";
                nologoSwitch = "--noheader";
                configSwitch = "--config";
                fixtureSwitch = "--test";
            }

            // The framework switch is sent only to 2.5 and later. For example, Major 2 with Minor
            // 4 fails both tests, so a chosen framework is not sent to a 2.4.8 console.
            if (version.Major > 2 || (version.Major == 2 && version.Minor > 4))
            {
                if (!String.IsNullOrEmpty(framework))
                {
                    args.AddWithValue(frameworkSwitch, framework, QuoteType.Double);
                }
            }

            // The result path is always passed; GetUnitTestReportFiles later rebuilds the same
            // path for parsing.
            args.AddWithValue(xmlSwitch, reportFilename, QuoteType.Double);
            args.Add(nologoSwitch);

            // --nocolor is added only for major 3. For every other major, the thread switch
            // depends on UseThread alone.
            if (version.Major == 3)
            {
                args.Add("--nocolor");
            }
            else if (UseThread)
            {
                args.Add("/thread");
            }

            // Optional text values are expanded with masking, so logs show the masked form while
            // the process gets the real value.
            if (!String.IsNullOrEmpty(this.Configuration))
            {
                var maskedConfiguration = context.ExpandStringWithMask(this.Configuration, "Project Configuration");
                args.AddWithValue(configSwitch, maskedConfiguration.Value, QuoteType.Double, maskedValue: maskedConfiguration.MaskedValue);
            }

            if (!String.IsNullOrEmpty(this.TestFixture))
            {
                var maskedTestFixture = context.ExpandStringWithMask(this.TestFixture, "Test Fixture");
                args.AddWithValue(fixtureSwitch, maskedTestFixture.Value, QuoteType.Double, maskedValue: maskedTestFixture.MaskedValue);
            }

            // With no quoting, one field can carry several switches, such as '/nodots /labels'.
            if (!String.IsNullOrEmpty(AdditionalCommandLineOptions))
            {
                var maskedAdditionalCommandLineOptions = context.ExpandStringWithMask(AdditionalCommandLineOptions, "Additional Command Line Options");
                args.Add(maskedAdditionalCommandLineOptions.Value, QuoteType.None, maskedValue: maskedAdditionalCommandLineOptions.MaskedValue);
            }

            return args;
        }

        /// <summary>
        /// Maps each listed enum value to a runner framework name such as 'net-4.5' or 'mono-2.0'.
        /// Default and any unlisted value leave String.Empty, which GetCommandLine treats as no
        /// switch.
        /// </summary>
        private static string FrameworkVersionString(Framework framework)
        {
            var str = String.Empty;

            switch (framework)
            {
                case Framework.Version45:
                    str = "net-4.5";
                    break;
                case Framework.Version45Mono:
                    str = "mono-4.5";
                    break;
                case Framework.Version40:
                    str = "net-4.0";
                    break;
                case Framework.Version40Mono:
                    str = "mono-4.0";
                    break;
                case Framework.Version35:
                    str = "net-3.5";
                    break;
                case Framework.Version35Mono:
                    str = "mono-3.5";
                    break;
                case Framework.Version20:
                    str = "net-2.0";
                    break;
                case Framework.Version20Mono:
                    str = "mono-2.0";
                    break;
                case Framework.Version11:
                    str = "net-1.1";
                    break;
                case Framework.Version11Mono:
                    str = "mono-1.1";
                    break;
            }
            return str;
        }

        /// <summary>
        /// Expands ReportFilename, gives it the .xml extension, anchors it to the workspace and
        /// makes sure its folder exists. GetCommandLine calls it with logging on, and
        /// GetUnitTestReportFiles calls it with logError false, so the rename warning appears once
        /// per run.
        /// </summary>
        private string GetReportFileName(IBuildSteppingContext context, bool logError = true)
        {
            var maskedString = context.ExpandStringWithMask(ReportFilename, "Output File");

            var reportFilename = maskedString.Value;
            // The check ignores case, so 'Results.XML' passes unchanged.
            if (!reportFilename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var newName = reportFilename;
                var extension = Path.GetExtension(newName);
                // 'Output\results.txt' becomes 'Output\results.xml', while a name with no
                // extension, such as 'Output\results', keeps its text.
                if (!String.IsNullOrEmpty(extension))
                {
                    newName = Path.ChangeExtension(newName, "xml");
                }

                if (logError)
                {
                    // The original name is logged in masked form.
                    context.SendLogMessage(new Message(MessageStatusType.Warning, "ReportFileName " + maskedString.MaskedValue + " was not given the xml extension. Renaming to " + newName, true));
                }
                reportFilename = newName;
            }

            // Relative names resolve against the workspace, and the parent folder is created so
            // the runner can write the file.
            var localReportFileName = context.AnchorPathToWorkspace(reportFilename);
            var dirPath = localReportFileName.GetDirectoryName();

            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            return localReportFileName;
        }

        /// <summary>
        /// Filters the matched files by the Configuration rule. With a Configuration set, it
        /// returns exactly one non-.dll file, the first one found. Without it, it returns only the
        /// .dll files and warns about each skipped file. It throws SteppingException when nothing
        /// matched or no file fits.
        /// </summary>
        private IEnumerable<string> GetTestableFiles(IEnumerable<string> files, IBuildSteppingContext context)
        {
            if (files == null || !files.Any())
            {
                throw new SteppingException("No testable files found. Check that you have entered valid paths for the Files field. Also ensure that the Workspace and Repository Rules are set up correctly to copy the files to the agent.");
            }

            var result = new List<string>();

            if (!String.IsNullOrEmpty(this.Configuration))
            {
                // For matches [a.dll, App.sln, b.dll], this picks App.sln and logs a warning that
                // only App.sln is tested.
                var proj = files.FirstOrDefault(x => !x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (proj == null)
                {
                    throw new SteppingException("When you specify a Project Configuration, NUnit's testable files must point to a project or solution, not a .dll. Either remove the Project Configuration value or point NUnit to a project or solution.");
                }

                result.Add(proj);

                if (files.Count() > 1)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, "The Configuration value '" + this.Configuration + "' has been specified. When specifying a Configuration option, you cannot test multiple files. The best matched file '" + proj + "' is being used to test.", true));
                }
            }
            else
            {
                // The comparison ignores case, so 'Tests.DLL' counts as a .dll.
                var nonDllFiles = files.Where(x => !x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (nonDllFiles.Any())
                {
                    // The call fails only when every match is a non-.dll file; a mix keeps its
                    // .dll files.
                    if (nonDllFiles.Count() == files.Count())
                    {
                        throw new SteppingException("When the 'Project Configuration' NUnit property does not have a value, only .dll files can be tested. No .dll files were specified.");
                    }
                    else
                    {
                        foreach (var x in nonDllFiles)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Warning, "Skipping file '" + x + "'. When the 'Project Configuration' NUnit property does not have a value, only .dll files can be tested.", true));
                        }
                    }
                }

                // For example, [a.dll, App.csproj] gives [a.dll], after a skip warning for
                // App.csproj.
                result.AddRange(files.Where(x => !nonDllFiles.Contains(x)));
            }

            return result;
        }

        #endregion // ProductNUnitStepExecutable implementation

        #region ConsoleTestExecutableStep<ProductUnitTestParser> implementation

        /// <summary>
        /// Only exit code 1 counts as a failed run in this check.
        /// </summary>
        protected override bool IsFailedExitCode(int exitCode)
        {
            return exitCode == ERR_TESTFAILURE;
        }

        /// <summary>
        /// Logs the parse summary text; the exit code is not used.
        /// </summary>
        protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
        {
            var message = new Message(MessageStatusType.Information, "NUnit results: {0} ", parseResult.ToString());
            context.SendLogMessage(message);
        }

        /// <summary>
        /// Converts the console's negative exit codes into SteppingException before the base class
        /// interprets the run. INVALID_ASSEMBLY is the only code that ContinueOnInvalidAssembly can
        /// turn into a warning. Any other code, including 0 and 1, goes straight to the base
        /// implementation.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
        {
            switch (exitCode)
            {
                case INVALID_ARG:
                    throw new SteppingException("Incorrect argument(s) given to the NUnit executable");
                case INVALID_ASSEMBLY:
                    // The wording depends on the parsed major, because consoles after version 2
                    // accept several assemblies and solutions.
                    var version = new NUnitVersion(PropertyNamespace);
                    var message = version.Major > 2 
                        ? "One of the target test files was not found or is invalid. Ensure that nunit.framework.dll is referenced and in the same directory as your test file. Also check that each specified assembly file and all files in a specified solution contain test fixtures." 
                        : "The target test file was not found or could not load one of its dependencies. Ensure that nunit.framework.dll is referenced and in the same directory as your test file.";

                    if (!this.ContinueOnInvalidAssembly)
                    {
                        throw new SteppingException(message);
                    }
                    else
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, message, true));
                        // Breaking out of the switch sends the original exit code on to the base
                        // interpretation.
                        break;
                    }
                case FIXTURE_NOT_FOUND:
                    throw new SteppingException("The target Test Fixture was not found");
                case UNEXPECTED_ERROR:
                    throw new SteppingException("NUnit executable terminated unexpectedly");
            }

            return base.OnInterpretResult(context, commandName, exitCode, output);
        }

        /// <summary>
        /// Rebuilds the report path without the rename warning; it matches the path given to the
        /// runner while ReportFilename and its expansion stay the same.
        /// </summary>
        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            return new List<string> { GetReportFileName(context, logError: false) };
        }

        #endregion // ConsoleTestExecutableStep<ProductUnitTestParser> implementation

        #region Base IProductExecutableStep<List<UnitTestCaseResult>> implementation


        /// <summary>
        /// The console runs from the workspace root.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Without NuGet installation, the collector-based base path is used. With it, a pinned
        /// version gives a fixed package path; otherwise the install folder is searched for a
        /// runner, and if none is found a '**' pattern is returned.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (!this.InstallNUnit)
            {
                return base.GetExecutablePath(context);
            }

            // Platform chooses between the NUnit 2 x64 and x86 console names; the NUnit 3 branches
            // below replace this choice.
            var nunitExecutable = this.Platform == InstallationPlatform.x64 ? "nunit-console.exe" : "nunit-console-x86.exe";

            var folder = context.ExpandSafeString(this.NUnitInstallationFolder, "NUnit Installation Folder");

            if (!string.IsNullOrWhiteSpace(this.InstallNUnitVersion))
            {
                string nunitPackageId = "NUnit.Console";

                if (this.InstallNUnitVersion.StartsWith("2")) // If the NUnit version is 2, we need to get the NUnit.Runners package, since it contains nunit-console tools
                {
                    nunitPackageId = "NUnit.Runners";
                }
                else
                {
                    nunitPackageId = "NUnit.Console";
                    nunitExecutable = "nunit3-console.exe";
                }

                // For a pinned version the package folder is predictable, e.g.
                // "C:\WS\NUnitInstallation\NUnit.Console.3.0.1\tools\nunit3-console.exe". The path is
                // returned without checking that the file exists, because installation runs as a
                // separate action.
                return string.Format("{0}\\{1}.{2}\\tools\\{3}", folder, nunitPackageId, this.InstallNUnitVersion.Trim(), nunitExecutable);
            }

            // For an unpinned install, nunit3-console.exe anywhere under the folder is preferred;
            // the NUnit 2 name based on Platform is the fallback.
            if (Directory.Exists(folder))
            {
                var applicableFiles = folder.EnumerateFilesSafe("nunit3-console.exe");
                if (!applicableFiles.Any())
                {
                    applicableFiles = folder.EnumerateFilesSafe(nunitExecutable);
                }
                if (applicableFiles.Any())
                {
                    // A single match is returned directly. With several, the paths are ordered by
                    // the version that NuGetInstallationHelper reads through _extractVersionRegex,
                    // and the last one is taken.
                    if (applicableFiles.Count()<2)
                    {
                        return applicableFiles.FirstOrDefault();
                    }
                    return applicableFiles.OrderBy(f => NuGetInstallationHelper.GetVersionFromInstallationPath(f, _extractVersionRegex)).LastOrDefault();
                }
            }

            // Used when the folder is missing or holds no runner; for example, it gives
            // 'C:\WS\NUnitInstallation\**\nunit-console-x86.exe'.
            return String.Format("{0}\\**\\{1}", folder, nunitExecutable);
        }

        /// <summary>
        /// Supplies fifteen path-finder collectors: one for NUnit 3.0 and the rest for NUnit 2.4.8
        /// to 2.6.4 in plain and x86 pairs. Each searches the two Program Files folders and then
        /// PATH, and registers the found folder as 'Bin' as well as 'Path'. The array size must
        /// match the highest index plus one when entries are added.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            var collectors = new PropertyCollectorDefinition[15];
            // This is the only NUnit 3 entry, and it searches the NUnit.org install layout.
            collectors[0] = new PropertyCollectorDefinition(new Guid("{203CB3F7-E482-451C-BC2F-46A5DDE4A6BC}"), "NUnit.3.0", "Default property collector for NUnit 3.0",
                new PathFinderPlugIn
                {
                    Executable = "nunit3-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit.org\nunit-console\",
                        @"%PROGRAMFILES(x86)%\NUnit.org\nunit-console\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[1] = new PropertyCollectorDefinition(new Guid("{98508de0-d7dc-4166-ba47-517e6eaf6845}"), "NUnit.2.6.4-x86", "Default property collector for NUnit 2.6.4 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.4\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.4\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[2] = new PropertyCollectorDefinition(new Guid("{849e77ee-53f0-4f37-bcaf-cdb27800d495}"), "NUnit.2.6.4", "Default property collector for NUnit 2.6.4.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.4\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.4\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[3] = new PropertyCollectorDefinition(new Guid("{cdc519bd-875b-4661-a808-9f7af17b2a2b}"), "NUnit.2.6.3-x86", "Default property collector for NUnit 2.6.3 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.3\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.3\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[4] = new PropertyCollectorDefinition(new Guid("{d2dc303f-c024-46c2-a2fb-5f5f02b89c41}"), "NUnit.2.6.3", "Default property collector for NUnit 2.6.3.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.3\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.3\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[5] = new PropertyCollectorDefinition(new Guid("{fb128245-8cff-41de-82f4-c5ff677bfc99}"), "NUnit.2.6.2-x86", "Default property collector for NUnit 2.6.2 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.2\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.2\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[6] = new PropertyCollectorDefinition(new Guid("{f2910db7-6aa0-43f4-a40f-f1260d7ff0f2}"), "NUnit.2.6.2", "Default property collector for NUnit 2.6.2.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.2\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.2\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[7] = new PropertyCollectorDefinition(new Guid("{1c5f43eb-4d9e-4b3b-81c1-f2e59597bcfa}"), "NUnit.2.6.1-x86", "Default property collector for NUnit 2.6.1 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.1\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.1\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[8] = new PropertyCollectorDefinition(new Guid("{a4c375fd-ea16-4c1f-aa18-fe6d805879f1}"), "NUnit.2.6.1", "Default property collector for NUnit 2.6.1.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6.1\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6.1\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[9] = new PropertyCollectorDefinition(new Guid("{1E861C08-AADE-47BC-8FD2-1569876F2C75}"), "NUnit.2.6", "Default property collector for NUnit 2.6.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[10] = new PropertyCollectorDefinition(new Guid("{9C67CE34-7395-4CB6-AB6A-06C5A37FD517}"), "NUnit.2.6-x86", "Default property collector for NUnit 2.6 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.6\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.6\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            // The 2.5.10 entries look in a bin\net-2.0 subfolder, unlike the other 2.x entries.
            collectors[11] = new PropertyCollectorDefinition(new Guid("{7112AEF4-2F7D-4616-A567-44B814BC30D6}"), "NUnit.2.5.10", "Default property collector for NUnit 2.5.10.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.5.10\bin\net-2.0\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.5.10\bin\net-2.0\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[12] = new PropertyCollectorDefinition(new Guid("{E88D4709-7274-4933-BBEE-323E19F86D72}"), "NUnit.2.5.10-x86", "Default property collector for NUnit 2.5.10 x86",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.5.10\bin\net-2.0\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.5.10\bin\net-2.0\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[13] = new PropertyCollectorDefinition(new Guid("{6ED9DDDF-70DD-4219-A46E-E65B01C48153}"), "NUnit.2.4.8", "Default property collector for NUnit 2.4.8.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.4.8\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.4.8\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            collectors[14] = new PropertyCollectorDefinition(new Guid("{AF7B4884-514F-4FE6-B016-499F44F957B0}"), "NUnit.2.4.8-x86", "Default property collector for NUnit 2.4.8 x86.",
                new PathFinderPlugIn
                {
                    Executable = "nunit-console-x86.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] {
                        @"%PROGRAMFILES%\NUnit 2.4.8\bin\",
                        @"%PROGRAMFILES(x86)%\NUnit 2.4.8\bin\",
                        "%PATH%"
                    },
                    RegisterFolder = true,
                    FolderPropertyName = "Bin"
                });
            return collectors;
        }

        /// <summary>
        /// {0} is a placeholder; once it is filled with 'NUnit', the pattern matches 'NUnit' or
        /// 'NUnit.2.6' but not 'NUnitLite'.
        /// </summary>
        public override string PropertyCollectorPattern
        {
            get
            {
                return @"^{0}(?:\.|$)";
            }
        }

        /// <summary>
        /// With NuGet installation on, the agent needs the NuGet collector's Path rather than the
        /// runner's. An empty namespace gives a requirement string that describes the problem, and
        /// 'Custom' gives none. Otherwise the base requirements apply.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (this.InstallNUnit)
            {
                if (string.IsNullOrWhiteSpace(this.NuGetPropertyNamespace))
                {
                    // The text includes the expanded action name, so the unmet requirement can be
                    // traced to this action.
                    return new string[] { "'Using NuGet property is empty for action with name " + this.SafeExpandedName() + "'" };
                }

                if (!this.NuGetPropertyNamespace.Equals("Custom"))
                {
                    return new string[] { this.NuGetPropertyNamespace + ".Path" };
                }

                return new string[0]; // if the NuGet version is Custom, then the Requires property does not need to be set
            }

            return base.GetAgentRequirements();
        }

        #endregion // Base IProductExecutableStep<List<UnitTestCaseResult>> implementation

        #region IHasAdditionalActions

        /// <summary>
        /// Returns a NuGet install action to run before the main action, or null when installation
        /// is off or the timing is after the main action. The package choice matches
        /// GetExecutablePath, with NUnit.Runners for versions starting with '2' and NUnit.Console
        /// otherwise, so both places must change together.
        /// </summary>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // We only want to add an additional action if the build is executing, and if the user wants us to install NUnit
            if (executionTiming == ActionExecutionTiming.AfterMainAction || !this.InstallNUnit)
            {
                return null;
            }

            string actionName = "NuGet Install NUnit"; // name which will be visible in the log
            string nunitPackageId = "NUnit.Console";
            // A blank version installs the latest package and keeps the plain action name.
            if (!string.IsNullOrEmpty(InstallNUnitVersion))
            {
                actionName = actionName + string.Format(" version {0}", this.InstallNUnitVersion);

                if (this.InstallNUnitVersion.StartsWith("2")) // If the NUnit version is 2, we need to get the NUnit.Runners package, since it contains nunit-console tools
                {
                    nunitPackageId = "NUnit.Runners";
                }
            }

            // Settings are copied from this action's NuGet fields. ExcludeVersion false keeps the
            // version in the package folder name, which the pinned path in GetExecutablePath and
            // _extractVersionRegex depend on.
            var installAction = new NuGetInstallAction
            {
                SolutionDirectory = string.Empty,
                Sources = this.NuGetSources,
                Prerelease = this.NuGetPrerelease,
                UseCache = this.NuGetUseCache,
                RequireConsent = false,
                Enabled = true,
                Name = actionName,
                PackageID = nunitPackageId,
                OutputDirectory = this.NUnitInstallationFolder,
                Version = this.InstallNUnitVersion,
                PropertyNamespace = this.NuGetPropertyNamespace,
                ConfigFile = string.Empty,
                CustomProperty = this.NuGetCustomProperty,
                EnablePackageRestore = false,
                EnvironmentVariables = this.GetEnvironmentVars(),
                ExcludeVersion = false
            };

            return installAction;
        }

        #endregion

        #region UI Related

        /// <summary>
        /// We do not want to show Tool Namespace drop down option in UI.
        /// We show PropertyNamespace dropdown instead when InstallNUnit = true
        /// </summary>
        public override bool PropertyNamespaceIsVisible()
        {
            return !this.InstallNUnit;
        }

        /// <inheritdoc/>
        public override bool Validate(IExpansionContext context)
        {
            // Checks run when the action is configured, and each failure throws
            // ValidationException naming the field. Reading FilePatterns here also moves any
            // FileName value into the list.
            if (this.FilePatterns == null || !this.FilePatterns.Any(f => !String.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("Files is required");
            }

            foreach(var file in this.FilePatterns)
            {
                // Blank lines among the patterns are allowed and skipped.
                if (!String.IsNullOrWhiteSpace(file))
                {
                    file.ValidateExpressionPathField("Files", true, false);

                }
            }

            // Since ReportFilename falls back to the first pattern, this fails when nothing is set
            // and that first pattern is blank, as in ['', 'a.dll'].
            if (String.IsNullOrWhiteSpace(this.ReportFilename))
            {
                throw new ValidationException("The Output File is required");
            }

            this.ReportFilename.ValidateExpressionPathField("Output File", false, false);

            if (!String.IsNullOrWhiteSpace(this.Configuration))
            {
                // Mirrors GetTestableFiles by requiring at least one non-blank, non-.dll pattern.
                // A wildcard such as '**\*.sln' passes here, because matching only happens at run
                // time.
                if (String.IsNullOrWhiteSpace(this.FilePatterns.FirstOrDefault(x => !String.IsNullOrWhiteSpace(x) && !x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))))
                {
                    throw new ValidationException("If the Project Configuration has a value then this NUnit action must point to a solution or project rather then a .dll file. Make sure the 'Files' property includes at least one solution or project file.");
                }
            }

            // The install folder, and a custom NuGet path where one is chosen, are required only
            // when installation is on.
            if(this.InstallNUnit)
            {
                if (string.IsNullOrWhiteSpace(this.NUnitInstallationFolder))
                {
                    throw new ValidationException("Install NUnit To is required");
                }

                this.NUnitInstallationFolder.ValidateExpressionPathField("Install NUnit To", false, true);

                // The case-sensitive comparison with 'Custom' matches the Equals check in
                // GetAgentRequirements.
                if (this.NuGetPropertyNamespace == "Custom")
                {
                    if (string.IsNullOrWhiteSpace(this.NuGetCustomProperty))
                    {
                        throw new ValidationException("Path is required");
                    }

                    this.NuGetCustomProperty.ValidateExpressionPathField("Path", false, false);
                }
            }



            // The base validation runs only after every check in this method has passed.
            return base.Validate(context);
        }

        #endregion
    }
}
