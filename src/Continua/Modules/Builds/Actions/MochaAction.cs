/*
 * Runs Mocha unit tests by starting the command interpreter named by ComSpec with a single /c
 * argument that holds the whole Mocha command line. GetCommandLine builds that line from the
 * settings. Test file patterns are expanded, matched and filtered to .js and .coffee files, then
 * written relative to the working directory. The xunit reporter is always chosen, and the results
 * are read back through MochaXUnitParserHelper. When InstallMocha is set, an NPM install action
 * for the mocha package runs before the main action, and the mocha.cmd it installs under the
 * working directory is preferred over the collector's path. The resolved working directory is
 * cached and is cleared by Initialise and by the WorkingDirectory setter.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Enums;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System;
using Continua.Stepping.Common;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.NPMActions;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Action to execute a include build Mocha unit test.
    /// </summary>
    [PlugIn("Testing", "Mocha", DefaultInstanceName = "Mocha [${TestFiles}]", HelpUrlKey = "MochaActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class MochaAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// Only the default property collector uses this name, as the executable its path finder
        /// searches for.
        /// </summary>
        private const string _executableFile = @"mocha.cmd";

        // Ensure full working directory is calculated once during Initialise phase.
        private string _fullWorkingDirectory;
        /// <summary>
        /// Raw, unexpanded value; the expanded and anchored form is cached separately in
        /// _fullWorkingDirectory.
        /// </summary>
        private string _workingDirectory;

        #region Action Properties

        /// <summary>
        /// Written to --ui as the enum member name in lower case, so Bdd becomes "--ui bdd".
        /// </summary>
        [DataMember(Order = 10)]
		[PlugInProperty("Settings", "Interface", Type = PlugInPropertyType.Selection, Default = "Bdd", Description = "Test interface to use. [--ui]", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public MochaUserInterface UserInterface { get; set; }

        /// <summary>
        /// Anchors test files, the options file, the report file and the NPM install target, and is
        /// where an NPM-installed mocha.cmd is looked for.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Working Directory", IsRequired = true, Expandable = true, PlaceHolderText = @"$Workspace$\jsproject")]
        public string WorkingDirectory
        {
            get
            {
                return _workingDirectory;
            }
            set
            {
                _workingDirectory = value;
                // Clearing the cache makes the next GetWorkingDirectory call recompute the full
                // path from the new value, instead of returning the path of the old one.
                _fullWorkingDirectory = null;
            }
        }

        /// <summary>
        /// Each non-blank line is expanded, anchored to the working directory and passed through
        /// the file matcher. Only the .js and .coffee matches reach the command line.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Test Files", Size = 4, IsRequired = false, Expandable = true, Patternable = true, MaxLength = 10240, Type = PlugInPropertyType.Memo, Description = "Paths or ANT patterns matching one or more test files. Paths can be full or relative to working directory e.g. test\\**\\*test.js.")]
        public string[] TestFiles { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Recursive", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Include tests in sub directories. [--recursive]")]
        public bool Recursive { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Report File", Description = "The path to a file to save the test results to. Paths can be full or relative to working directory. Note that test results will be stored in XUnit format.", IsRequired = false, PlaceHolderText = @"output\tests\testResults.xml", Expandable = true)]
        public virtual string ReportFile { get; set; }

        /// <summary>
        /// Blank lines are dropped, and each remaining trimmed line becomes its own --fgrep or
        /// --grep argument.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Filters", "Test Filters", Group = "Filters / Modules", Size = 4, IsRequired = false, MaxLength = 10240, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Only process tests containing a string or strings. Case-sensitive. One filter string per line. [--fgrep]")]
        public string[] TestFilters { get; set; }

        /// <summary>
        /// Chooses --grep instead of --fgrep for every filter at once; the flag is ignored when
        /// there are no non-blank filters.
        /// </summary>
        [DataMember(Order=16)]
        [PlugInProperty("Filters", "Use regular expressions", Group="Filters / Modules", Validation=PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick this if the test filter or filters should be treated as a regular expression. [--grep]")]
        public bool UsePattern { get; set; }

        /// <summary>
        /// Emits --invert only when at least one non-blank filter exists, so it has no effect on
        /// its own.
        /// </summary>
        [DataMember(Order=17)]
        [PlugInProperty("Filters", "Invert filters", Group="Filters / Modules", Validation=PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick this to only process tests NOT matching the test filters. [--invert]")]
        public bool Invert { get; set; }

        /// <summary>
        /// Expanded, anchored to the working directory and then passed as a path relative to it,
        /// always quoted.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Options", "Options File", Group = "Settings", Type = PlugInPropertyType.Text, Default="", Expandable = true, IsRequired = false, PlaceHolderText = @"$Workspace$/project/test/mocha.opts", Description = "Path to the Mocha options file. Leave blank to use no options file or default to test/mocha.opts relative to working directory. [--opts]")]
        public string OptionsFile { get; set; }

        /// <summary>
        /// Each non-blank, trimmed line becomes a separate, always-quoted --require argument.
        /// </summary>
        [DataMember(Order=18)]
        [PlugInProperty("Modules", "Required Modules", Group="Filters / Modules", Size = 4, IsRequired = false, MaxLength = 10240, Type = PlugInPropertyType.Memo, Expandable = true, Description = "Specify any modules required for all test. One module name per line. Note that this only works with modules which you do not need to reference e.g. ones which argument existing prototypes. [--require]")]
        public string[] RequiredModules { get; set; }

        /// <summary>
        /// Passed as one trimmed --compilers value, so the comma-separated list reaches Mocha
        /// unchanged apart from outer whitespace.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Options", "Compilers", Group = "Settings", IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = @"coffee:coffee-script/register", Description = "Comma-delimited list of modules to use to compile files. [--compilers]")]
        public string Compilers { get; set; }

        [DataMember(Order = 19)]
        [PlugInProperty("Settings", "Check for global variable leaks", Group = "Settings", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to check for global variables leaked during tests. [--check-leaks]")]
        public bool CheckLeaks { get; set; }

        /// <summary>
        /// Visibility depends on CheckLeaks, but the command line adds --globals whenever this text
        /// is non-blank, whatever CheckLeaks is set to.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Settings", "Accepted Global Variables", Group = "Settings", IsRequired = false, Type = PlugInPropertyType.Text, Default = "", Description = "Comma-delimited list of accepted global variable names. Accepts * as a wildcard.  Leave empty to check all globals. Use '*' to ignore all globals. [--globals]"), VisibilityRule("CheckLeaks", PlugInRuleOperator.EqualTo, "true")]
        public string Globals { get; set; }

        /// <summary>
        /// Null or 0 produces --no-timeouts, and 2000 adds nothing. Any other value is passed
        /// through, so 5000 gives "--timeout 5000".
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Timeout (ms)", Group = "Settings", IsRequired = false, Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Default = "2000", Description = "Test case timeout in milliseconds. Enter zero for no timeout. [--timeout | --no-timeout]")]
        public int? Timeout { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Settings", "Bail", Group = "Settings", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to bail out on first test failure. [--bail]")]
        public bool Bail { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Options", "Async only", Group = "Settings",
            Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "Force all tests to take a asynchronous callback. [--async-only]")]
        public bool AsyncOnly { get; set; }

        [DataMember(Order = 24)]
        [PlugInProperty("Options", "Show full stack trace", Group = "Settings", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Description = "Tick to show full stack trace in report. [--full-trace]")]
        public bool FullTrace { get; set; }

        [DataMember(Order = 25)]
        [PlugInProperty("Options", "Expose gc extension. [--expose-gc]", Group = "Settings", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool ExposeGcExtension { get; set; }

        /// <summary>
        /// Drives four behaviours: the pre-install NPM action, the lookup of
        /// node_modules\.bin\mocha.cmd, NPM-based agent requirements and the validation of the
        /// custom NPM path.
        /// </summary>
        [DataMember(Order = 26)]
        [PlugInProperty("Behaviour", "Pre-install Mocha to working directory using NPM", Group= "Options",
            Type=PlugInPropertyType.Boolean,Default = "False")]
        public bool InstallMocha { get; set; }

        /// <summary>
        /// Selects the collector that supplies the Mocha path used when no installed copy is found.
        /// The options are filtered by the Mocha tag.
        /// </summary>
        [DataMember(Order = 27)]
		[PlugInProperty("Collector", "Using", UseSmallInputBox = true, Type=PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "Mocha")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// Copied to the NPM install action. The value "Custom" switches both the install action
        /// and the agent requirements over to NPMCustomProperty.
        /// </summary>
        [DataMember(Order = 28)]
        [PlugInProperty("Collector", "Run NPM Using", UseSmallInputBox=true, Group = "Options",
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NPM"), VisibilityRule("InstallMocha", PlugInRuleOperator.EqualTo, "true")]
        public string NPMPropertyNamespace { get; set; }

        /// <summary>
        /// Validate requires this value only when InstallMocha is set and the NPM namespace is
        /// "Custom".
        /// </summary>
        [DataMember(Order = 29)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Group = "Options",
            DependencyFieldName="NPMPropertyNamespace", DependencyValue="Custom", IsRequired = true,
            Description = "Directory and filename of the NPM executable.")]
        [VisibilityRule("NPMPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom"), VisibilityRule("InstallMocha", PlugInRuleOperator.EqualTo, "true")]
        public string NPMCustomProperty { get; set; }


        [DataMember, PlugInProperty("Process Output", "Encoding Name"
                , Order = 1100, Type = PlugInPropertyType.Selection
                , Default = "UTF8", UseSmallInputBox = true
                , Group = "Environment", HoverInformation = "If your output encoding is not listed, select 'Other Code Page' to enter a code page number."
                , ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        #endregion


        #region Action Constructor Methods

        /// <summary>
        /// Creates a new MochaAction;
        /// </summary>
        public MochaAction()
        {
            // Output is logged by default and decoded as UTF-8 unless the user picks another
            // encoding.
            LogOutput = true;
            ProcessOutputEncodingType = ActionProcessEncoding.UTF8;
        }

        #endregion

        #region Action Methods

		/// <summary>
		/// A fresh xunit parser helper is created on every read, matching the reporter that
		/// GetCommandLine always selects.
		/// </summary>
		protected override UnitTest.IUnitTestParserHelper Parser
		{
			get { return new UnitTest.MochaXUnitParserHelper(); }
		}

        /// <summary>
        /// Called right before the Execute method to initialise the Action. Any initial startup work should be done in the action.
        /// </summary>
        public override void Initialise()
        {
            // Dropping the cached path makes each run resolve the working directory against that
            // run's context instead of reusing an earlier expansion.
            _fullWorkingDirectory = null;
        }

        /// <summary>
        /// On the first call it expands WorkingDirectory, replaces a blank result with an empty
        /// string and anchors that to the workspace; later calls return the cached value until it
        /// is cleared. GetCommandPath, test file anchoring, relative path conversion and the NPM
        /// target all depend on this one value.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            if (_fullWorkingDirectory == null)
            {
                string workingDirectory = context.ExpandSafeString(this.WorkingDirectory, "Working Directory");
                if (string.IsNullOrWhiteSpace(workingDirectory))
                    workingDirectory = string.Empty;
                _fullWorkingDirectory = context.AnchorPathToWorkspace(workingDirectory);
            }
            return _fullWorkingDirectory;
        }

        /// <summary>
        /// Gives Mocha short paths for the test files and the options file by removing the working
        /// directory prefix. Any other path is returned as it was given.
        /// </summary>
        public string GetPathRelativeToWorkingDirectory(IBuildSteppingContext context, string path)
        {
            var returnValue = path;
            var workingDirectory = GetWorkingDirectory(context);
            // This is a plain, case-sensitive prefix test, so a path that differs only in letter
            // case from the working directory is returned unchanged as a full path. For example,
            // with working directory C:\ws\proj, C:\ws\proj\test\a.js becomes test\a.js.
            if (path.StartsWith(workingDirectory))
            {
                returnValue = path.Substring(workingDirectory.Length);
                // Removing the prefix leaves a leading separator, as in \test\a.js. Without the
                // trim the result would look rooted rather than relative.
                returnValue = returnValue.TrimStart('\\', '/');
            }
            return returnValue;
        }

        /// <summary>
        /// When InstallMocha is set it first tries the mocha.cmd that the NPM pre-install places
        /// under the working directory. If that file is missing it logs a warning and falls back to
        /// the collector-resolved path from the base class.
        /// </summary>
        private string GetCommandPath(IBuildSteppingContext context)
		{
			string returnValue = null;

            if(InstallMocha)
            {
                // Look in working directory.
                returnValue = PathUtilities.Combine(GetWorkingDirectory(context), @"node_modules\.bin\mocha.cmd");
                // A non-blank path to a file that does not exist is discarded here, so the
                // fallback below takes over.
                if(!string.IsNullOrWhiteSpace(returnValue) && !Alphaleonis.Win32.Filesystem.File.Exists(returnValue))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, string.Concat("Could not find the installed Mocha executable at ", returnValue, ". Attempting to locate executable using property collector."), true));
                    returnValue = null;
                }
            }

            if(string.IsNullOrWhiteSpace(returnValue))
            {
                // Calls the base implementation explicitly, because this class overrides
                // GetExecutablePath to return the command interpreter instead.
                returnValue = base.GetExecutablePath(context);
            }

            return returnValue;
        }

        /// <summary>
        /// The process started is the ComSpec command interpreter, using the latest value of that
        /// environment variable. Mocha itself runs as the /c command built in GetCommandLine.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            return EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Collects the Mocha command and its options. This list is later flattened into the
            // single /c value.
            ProcessArguments args = new ProcessArguments();

            // Get command path using property.
            string commandPath = GetCommandPath(context);
			// Always quoted, so a Mocha path containing spaces stays one token.
			args.Add(commandPath, QuoteType.Always);

            // Test files.
            List<string> testFilePaths = new List<string>();
            // Blank lines are skipped before anchoring, so an empty line never turns into the
            // working directory itself.
            foreach (string testFile in context.ExpandSafeStrings(this.TestFiles, "Test Files"))
            {
                if (!string.IsNullOrWhiteSpace(testFile))
                {
                    // Anchor files relative to working directory.
                    string anchoredTestFile = this.AnchorPathToWorkingDirectory(context, testFile);
                    testFilePaths.Add(anchoredTestFile);
                    
                }
            }

            IEnumerable<string> matchedTestFilePaths = null;
            using (FileMatcher fileMatcher = new FileMatcher(false, 1000))
            {
                matchedTestFilePaths = fileMatcher.GetMatches(testFilePaths);
            }
            // Convert paths to relative to the working directory.
            foreach (var testFilePath in GetTestableFiles(matchedTestFilePaths, context))
            {
                // Convert paths to relative to the working directory.
                string relativeTestFilePath = this.GetPathRelativeToWorkingDirectory(context, testFilePath);
                // Test file paths are quoted when necessary, so a relative path that contains
                // spaces is kept as one argument.
                args.Add(relativeTestFilePath, QuoteType.AutoDouble);
            }

            // Options file.
            if (!string.IsNullOrWhiteSpace(this.OptionsFile))
            {
                string expandedOptionsFile = context.ExpandSafeString(this.OptionsFile, "Options File");
                string anchoredFile = this.AnchorPathToWorkingDirectory(context, expandedOptionsFile);
                // Anchoring first and then removing the prefix gives, for example, test\mocha.opts
                // for both C:\ws\proj\test\mocha.opts and test\mocha.opts when the working
                // directory is C:\ws\proj.
                string relativeOptionsFile = this.GetPathRelativeToWorkingDirectory(context, anchoredFile);
                args.AddWithValue("--opts", relativeOptionsFile, QuoteType.Always);
            }

            // User Interface.
            args.AddWithValue("--ui", this.UserInterface.ToString().ToLower(), QuoteType.None);

            // Test filters.
            var filters = (TestFilters ?? new string[0]).Where(f => !string.IsNullOrWhiteSpace(f));
            if (filters.Any())
            {
                // One flag type is used for all filters, so literal and regular-expression filters
                // cannot be mixed.
                string filterType = UsePattern ? "--grep" : "--fgrep";
                foreach (string filter in filters)
                {
                    args.AddWithValue(filterType, filter.Trim(), QuoteType.AutoDouble);
                }

                if (Invert)
                {
                    args.Add("--invert", QuoteType.None);
                }
            }

            // Required modules.
            foreach (var module in (RequiredModules ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                // Modules are always quoted, even when they contain no spaces.
                args.AddWithValue("--require", module.Trim(), QuoteType.Always);
            }

            // Compilers.
            if (!string.IsNullOrWhiteSpace(Compilers))
            {
                args.AddWithValue("--compilers", this.Compilers.Trim(), QuoteType.Always);
            }

            // Check leaks.
            if (CheckLeaks)
            {
                args.Add("--check-leaks", QuoteType.None);
            }

            // Global variables.
            if (!string.IsNullOrWhiteSpace(Globals))
            {
                args.AddWithValue("--globals", Globals.Trim(), QuoteType.Always);
            }

            // Recursive.
            if(Recursive)
            {
                args.Add("--recursive", QuoteType.None);
            }

            // Bail.
            if(Bail)
            {
                args.Add("--bail", QuoteType.None);
            }

            // Async only.
            if(this.AsyncOnly)
            {
                args.Add("--async-only", QuoteType.None);
            }

            // Full trace.
            if (FullTrace)
            {
                args.Add("--full-trace", QuoteType.None);
            }

            // Expose gc.
            if (this.ExposeGcExtension)
            {
                args.Add("--expose-gc", QuoteType.None);
            }

            // Timeout
            if (this.Timeout == null || this.Timeout.Value == 0)
            {
                // A null value counts as no timeout, the same as zero.
                args.Add("--no-timeouts", QuoteType.None);
            }
            else if (this.Timeout.Value != 2000)
            {
                // Mocha's own default of 2000 ms is not passed explicitly; only a value that
                // differs from it is written.
                args.AddWithValue("--timeout", this.Timeout.ToString(), QuoteType.None);
            }

            // Set no-colors.
            args.Add("--no-colors", QuoteType.None);

            // Set xunit as the output.
            args.AddWithValue("--reporter", "xunit", QuoteType.None);

            // Return a new argument list so the command line itself is printed to the console. By default
            // the command is printed with quotes, which results in all of the test files appearing on a
            // single line.
			var returnValue = new ProcessArguments();
            // The whole Mocha command, with its quoted path and arguments, becomes the single
            // value of /c for the command interpreter.
            returnValue.AddWithValue("/c", args.ToString(), QuoteType.AutoDouble);
			return returnValue;
        }

        protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
        {
            // Logs the parse result's text as a success message.
            Message message = new Message(MessageStatusType.Success, "Mocha results: {0} ", parseResult.ToString());
            context.SendLogMessage(message);
        }

        /// <summary>
        /// This always returns exactly one entry. A blank Report File gives null, so no file is
        /// written and the console output is parsed instead.
        /// </summary>
        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            // The report path is expanded, trimmed and anchored to the working directory; a blank
            // expansion stays null.
            string expandedReportFile     = context.ExpandSafeString(this.ReportFile, "Report File");
            string anchoredReportFile     = string.IsNullOrWhiteSpace(expandedReportFile) ? null : this.AnchorPathToWorkingDirectory(context, expandedReportFile.Trim());
            // The single entry may be null.
            return new List<string>{anchoredReportFile};
        }

		protected override bool GenerateReportFileFromOutput
		{
			get
			{
				// Returns true regardless of whether a Report File was entered.
				return true;
			}
		}

        /// <summary>
        /// Turns matched paths into Mocha inputs with a case-insensitive extension check. For
        /// [a.js, B.COFFEE, c.txt] it warns about c.txt and returns a.js and B.COFFEE. An empty or
        /// null match set, or a set with no .js or .coffee file at all, throws instead.
        /// </summary>
        private IEnumerable<string> GetTestableFiles(IEnumerable<string> files, IBuildSteppingContext context)
        {
            if (files == null || !files.Any())
            {
                throw new SteppingException("No testable files found. Check that you have entered valid paths for the Files field. Also ensure that the Workspace and Repository Rules are set up correctly to copy the files to the agent.");
            }

            List<string> testableFiles = new List<string>();
            IEnumerable<string> nonTestableFiles = files.Where(x => !x.EndsWith(".js", StringComparison.OrdinalIgnoreCase) && !x.EndsWith(".coffee", StringComparison.OrdinalIgnoreCase));
            if (nonTestableFiles.Any())
            {
                // Every match having the wrong extension is treated as a configuration error, not
                // as a run with zero tests.
                if (nonTestableFiles.Count() == files.Count())
                {
                    throw new SteppingException("No .js files were specified.");
                }
                else
                {
                    foreach (var file in nonTestableFiles)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, string.Concat("Skipping file '", file, "'. Only .js and .coffee files can be tested."), true));
                    }
                }
            }

            // Keeps the matcher's order, and with it the order in which the files appear on the
            // command line.
            testableFiles.AddRange(files.Where(x => !nonTestableFiles.Contains(x)));

            return testableFiles;
        }
        #endregion
        #region Implementation of 'IHasAdditionalExecuteActions' interface.

        /// <summary>
        /// Supplies an extra action only before the main action, and only when InstallMocha is set.
        /// It runs an NPM install of the mocha package into the working directory, saved as a dev
        /// dependency. This is what places the node_modules\.bin\mocha.cmd that GetCommandPath
        /// looks for.
        /// </summary>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(Continua.Modules.Builds.API.Actions.IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            if (executionTiming == ActionExecutionTiming.AfterMainAction || !this.InstallMocha)
            {
                return null;
            }
            else
            {
                NPMInstallAction npmAction  = new NPMInstallAction();
                // The install action gets npmrc contents made of a single empty line.
                npmAction.NpmrcFileContents = new string[]{""};
                npmAction.Enabled                     = true;
                npmAction.Name                        = "NPM install for Mocha action: " + this.Name;
                // The expanded action name lets the log tie the generated install step to this
                // Mocha action.
                npmAction.NameEx                      = "NPM install for Mocha action: " + this.SafeExpandedName();
                npmAction.LogStandardOutput           = this.LogOutput;
                // This must be the same directory GetCommandPath searches, or the installed
                // mocha.cmd would not be found and the collector fallback would be used.
                npmAction.TargetDirectory             = this.GetWorkingDirectory(context);
                npmAction.PackageLocationType         = NPMPackageLocationType.Definition;
                npmAction.PackageDefinition           = "mocha";
                npmAction.SaveAsDependency            = true;
                npmAction.SaveAsDependencyLocation    = NPMSaveAsDependencyLocation.SaveInDevDependencies;
                // The namespace and custom path pass straight through, so the install runs with
                // the NPM selection made on this action.
                npmAction.PropertyNamespace           = this.NPMPropertyNamespace;
                npmAction.CustomProperty              = this.NPMCustomProperty;
                return npmAction;
            }
        }

        #endregion

        /// <summary>
        /// With InstallMocha set, a blank NPM namespace yields one requirement string that carries
        /// a quoted error message naming the action. "Custom" yields none, and any other namespace
        /// N yields "N.Path". Without InstallMocha the base requirements apply.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if(this.InstallMocha)
            {
                return
                    string.IsNullOrWhiteSpace(this.NPMPropertyNamespace) ? 
                        new string[1]{"'Using NPM property is empty for action with name " + this.SafeExpandedName() + "'"} : 
                        (!string.Equals("Custom", this.NPMPropertyNamespace) ?
                            new string[1]{this.NPMPropertyNamespace + ".Path"} : 
                            Enumerable.Empty<string>());
            }
            else
            {
                return base.GetAgentRequirements();
            }
        }

        /// <summary>
        /// Defines one agent-side collector, Mocha.Default, which stores the location of mocha.cmd
        /// in a Path property after searching the npm and nodejs folders and then PATH.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new PropertyCollectorDefinition[1]
            {
                new PropertyCollectorDefinition(new Guid("{877E0478-C596-4026-A4FD-21162DD00CF2}"), "Mocha.Default", "Default property collector for Mocha.", new PathFinderPlugIn()
                {
                    Executable     = _executableFile,
                    PropertyName   = "Path",
                    SearchPaths    = new string[]{ @"%APPDATA%\npm", @"%PROGRAMFILES%\nodejs", @"%PROGRAMFILES(x86)%\nodejs", @"%PATH%"}
                }, PropertyCollectorRunOn.Agent)
            };
        }

        /// <summary>
        /// Read as a format string with {0} replaced by a namespace. For Mocha.Default it matches
        /// "Mocha.Default" and "Mocha.Default.Path" but not "Mocha.DefaultX".
        /// </summary>
        public override string PropertyCollectorPattern
        {
            get
            {
                return @"^{0}(?:\.|$)";
            }
        }

        /// <summary>
        /// Problems are reported by throwing ValidationException rather than by returning false.
        /// The base validation runs only after every check here has passed.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if(string.IsNullOrWhiteSpace(this.WorkingDirectory))
                throw new ValidationException("Working Directory is required");
            ExpressionUtils.ValidateExpressionPathField(this.WorkingDirectory, "Working Directory", false, true);
            // Test Files is optional, so the check runs only when TestFiles is non-null and holds
            // at least one non-blank entry; blank entries are skipped.
            if(this.TestFiles != null && this.TestFiles.Any<string>((f =>
                                                                                                  !string.IsNullOrWhiteSpace(f))))
            {
                foreach(string testFile in this.TestFiles)
                {
                    if(!string.IsNullOrWhiteSpace(testFile))
                        ExpressionUtils.ValidateExpressionPathField(testFile, "Test Files", true, false);
                }
            }
            if(!string.IsNullOrWhiteSpace(this.ReportFile))
                ExpressionUtils.ValidateExpressionPathField(this.ReportFile, "Report File", false, false);
            if(!string.IsNullOrWhiteSpace(this.OptionsFile))
                ExpressionUtils.ValidateExpressionPathField(this.OptionsFile, "Options File", false, false);
            // The custom NPM path is checked only when both the install option and the "Custom"
            // namespace are selected, matching the visibility rules on that field.
            if(this.InstallMocha && this.NPMPropertyNamespace == "Custom")
            {
                if(string.IsNullOrWhiteSpace(this.NPMCustomProperty))
                    throw new ValidationException("Path is required");
                ExpressionUtils.ValidateExpressionPathField(this.NPMCustomProperty, "Path", false, false);
            }
            return base.Validate(context);
        }
    }
}
