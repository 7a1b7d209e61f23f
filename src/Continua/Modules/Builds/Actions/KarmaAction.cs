/*
 * Runs Karma JavaScript tests as a build action and imports the JUnit report files it writes as
 * unit test results. When the action runs, GetCommandLine builds a `karma start <config>
 * --single-run` command and wraps it in the command processor, so the process actually launched is
 * cmd.exe. After the run, OnInterpretResult checks the console output for an unregistered junit
 * reporter, and GetUnitTestReportFiles matches the configured patterns to find the reports. When
 * InstallKarma is set, GetFirstAdditionalAction adds an NPM install step that runs before the
 * action, GetCommandPath looks first for the copy that step installs, and GetAgentRequirements
 * switches to the NPM collector's Path property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Actions.NPMActions;
using Continua.Modules.Builds.Actions.UnitTest;

namespace Continua.Modules.Builds.Actions {
    /// <summary>
    /// Karma action is used to test a web application using a configuration file. Karma is a jasmine web development tool. It runs from the command line
    /// </summary>
    [PlugIn("Testing", "Karma", DefaultInstanceName = "Karma [${ConfigurationFile}]", HelpUrlKey = "KarmaActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public sealed class KarmaAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext> {
        
        /// <summary>
        /// Executable name that the default property collector in GetDefaultCollectors searches
        /// for; it is also the name looked up under node_modules\.bin in GetCommandPath.
        /// </summary>
        private const string _executableFile = "karma.cmd";
        
        /// <summary>
        /// Output is logged and required, and decoded with the OEM code page. DataContract
        /// deserialization does not run constructors, so these values only apply to newly created
        /// actions; loaded actions take whatever was serialized.
        /// </summary>
        public KarmaAction() {
            LogOutput = true;
            ProcessOutputEncodingType = ActionProcessEncoding.OEMCodePage;
            RequireOutput = true;
        }

        #region Properties

        /// <summary>
        /// Path to the configuration file. Path can be full or relative to working directory e.g. test\karma.conf.js
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Configuration File", IsRequired = true, Expandable = true, MaxLength = 10240,
            Type = PlugInPropertyType.Text,
            Description = "Path to the Karma configuration file. Path can be full or relative to working directory e.g. test\\karma.conf.js.")]
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// Path to the working directory. Defaults to workspace folder.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Root Directory", Expandable = true, MaxLength = 10240, Type = PlugInPropertyType.Text,
            Description = "Path to the root directory for running the karma action. Defaults to workspace folder.")]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Path or pattern to the test results to process. Use newlines to separate multiple options
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Report File(s)",
            Description = "Paths or ANT patterns matching one or more JUnit report files to import.",
            HoverInformation = "Note that the karma-junit-reporter must be used to generate results. By default, the result files for this reporter are added to the Root Directory with a name based on the OS and browser. A specific path can be defined using the outputDir and outputFile parameters in the junitReporter section of the configuration file.",
            Size = 3, Patternable = true, PlaceHolderText = @"output\tests\testResults.xml", MaxLength = 10240,
            Type = PlugInPropertyType.Memo, Expandable = true)]
        public string[] ReportFilesToImport { get; set; }

        /// <summary>
        /// List of browsers to run tests in. Separate multiple entries by newlines
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Browser(s)", Group = "Settings", Size = 3, IsRequired = false, MaxLength = 10240,
            Type = PlugInPropertyType.Memo, Expandable = true, Default = "PhantomJS",
            HoverInformation = "Note that the browser must be headless (i.e. without a UI) to run under the agent service. PhantomJS is the preferred browser.",
            Description = "List of browsers to run the Karma configuration against. One name per line. Clear the field to use those specified in the configuration. [--browsers]")]
        public string[] Browsers { get; set; }

        /// <summary>
        /// List of reporters to handle the results. Separate multiple entries by newlines
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Reporter(s)", Group = "Settings", Size = 3, IsRequired = false, MaxLength = 10240,
            Type = PlugInPropertyType.Memo, Expandable = true, Default = "junit",
            HoverInformation = "Note that only reports in JUnit format will be parsed. So leave 'junit' here if you want to test result values and see results presented on the Unit Tests page.",
            Description = "List of reporters to handle the Karma results. One name per line. Clear the field to use those specified in the configuration. [--reporters]")]
        public string[] Reporters { get; set; }

        /// <summary>
        /// Port - Port for server to run on.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "Port", Group = "Settings", Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Default = "0", UseSmallInputBox = true,
            Description = "Port for server to run on. Enter zero to use the default from the configuration file. [--port]")]
        public int Port { get; set; }

        /// <summary>
        /// Timeout - Maximum boot-up time allowed for a browser to start and connect to Karma in milliseconds. 
        /// Note: If any browser does not get captured within the timeout, Karma will kill it and try to launch it again and, after three attempts to capture it, Karma will give up.   
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Settings", "Capture Timeout (ms)", Group = "Settings", Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Default = "0", HoverInformation = "If any browser does not get captured within the timeout, Karma will kill it and try to launch it again and, after three attempts to capture it, Karma will give up.", UseSmallInputBox = true,
            Description = "Maximum boot-up time allowed for a browser to start and connect to Karma in milliseconds. Enter zero to use the default from the configuration file. [--capture-timeout]")]
        public int? Timeout { get; set; }

        /// <summary>
        /// Slow Test Threshold - Test is slower than the given time in milliseconds.
        /// </summary>
        [DataMember(Order = 25)]
        [PlugInProperty("Settings", "Slow Test Threshold (ms)", Group = "Settings", Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Default = "0", UseSmallInputBox = true,
            Description = "Report tests that are slower than the given time in milliseconds. Enter zero to use the default from the configuration file. [--report-slower-than]")]
        public int SlowTestThreshold { get; set; }

        /// <summary>
        /// Flag - install NPM packages as part of the task
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Behaviour", "Pre-install Karma and related packages to working directory using NPM", Group = "Options",
            Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool InstallKarma { get; set; }

        /// <summary>
        /// Selects the property collector, filtered to those tagged Karma, whose Path property the
        /// base executable lookup uses when no locally installed Karma is found.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Collector", "Using", UseSmallInputBox = true, Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "Karma")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// NPM Packages - NPM packages to install to the working directory using NPM
        /// </summary>
        [DataMember(Order = 45)]
        [PlugInProperty("Behaviour", "NPM Packages",
            Description = "Packages to install to the working directory using NPM.",
            HoverInformation = " Note that the karma-junit-reporter is required to produce test results in a format which Continua CI can read. A headless browser such as karma-phantomjs-launcher needs to be installed run tests without requiring a UI.",
            Group = "Options", Type = PlugInPropertyType.Text, Default = "karma karma-junit-reporter karma-phantomjs-launcher jasmine karma-jasmine ")]
        [VisibilityRule("InstallKarma", PlugInRuleOperator.EqualTo, "true")]
        public string NPMPackages { get; set; }

        /// <summary>
        /// Passed straight to the generated NPM install action and used by GetAgentRequirements;
        /// the value "Custom" means NPMCustomProperty supplies the NPM path instead of a collector
        /// property.
        /// </summary>
        [DataMember(Order = 46)]
        [PlugInProperty("Collector", "Run NPM Using", Group = "Options", UseSmallInputBox = true, Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NPM")]
        [VisibilityRule("InstallKarma", PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule("NPMPackages", PlugInRuleOperator.MatchesRegEx, @"\S")]
        public string NPMPropertyNamespace { get; set; }
        
        /// <summary>
        /// Path - Directory containing the NPM executable
        /// </summary>
        [DataMember(Order = 29)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Group = "Options", DependencyFieldName = "NPMPropertyNamespace", IsRequired = true,
            DependencyValue = "Custom", Description = "Directory and filename of the NPM executable.")]
        [VisibilityRule("NPMPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallKarma", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("NPMPackages", PlugInRuleOperator.MatchesRegEx, @"\S")]
        public string NPMCustomProperty { get; set; }
        
        /// <summary>
        /// Name of the encoding to use.
        /// </summary>
        [DataMember]
        [PlugInProperty("Process Output", "Encoding Name", Order = 1100, Type = PlugInPropertyType.Selection, Default = "UTF8", UseSmallInputBox = true,
            Group = "Environment", 
            HoverInformation = "If your output encoding is not listed, select 'Other Code Page' to enter a code page number.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override ActionProcessEncoding ProcessOutputEncodingType { get; set; }

        #endregion

        #region Helpers

        /// <summary>
        /// A new JUnit parser is returned on every access, because only JUnit-format reports from
        /// karma-junit-reporter are parsed.
        /// </summary>
        protected override IUnitTestParserHelper Parser
        {
            get { return new JUnitParserHelper(); }
        }

        /// <summary>
        /// Resolves the root directory that every other path in this class is anchored to: report
        /// files, the config file, the local node_modules lookup and the NPM install target.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Expands any expressions in the user's Root Directory value before the result is
            // anchored.
            string workingDirectory = context.ExpandSafeString(WorkingDirectory, "WorkingDirectory");
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                // A null or blank value becomes empty, so anchoring yields the workspace folder
                // itself, which matches the documented default.
                workingDirectory = string.Empty;
            }
            workingDirectory = context.AnchorPathToWorkspace(workingDirectory);
            return workingDirectory;
        }

        /// <summary>
        /// Given a full pathRoot, return the path relative to the working directory
        /// </summary>
        /// <param name="context"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public string GetPathRelativeToWorkingDirectory(IBuildSteppingContext context, string path)
        {
            // Example: with working directory C:\ws\app, the path C:\ws\app\test\a.xml becomes
            // \test\a.xml. A path outside that directory is returned as given.
            string pathRel = path;
            string workingDirectory = GetWorkingDirectory(context);
            // StartsWith here is case-sensitive, so a path that differs from the working directory
            // only in letter case is treated as outside it and returned unchanged.
            if (!path.StartsWith(workingDirectory))
            {
                return pathRel;
            }

            pathRel = path.Substring(workingDirectory.Length);
            // Makes sure the relative result starts with a backslash, even when the working
            // directory already ended with a delimiter and the substring therefore lacks one.
            pathRel = pathRel.AddLeadingPathDelimiter("\\");
            return pathRel;
        }

        /// <summary>
        /// Gets command path from installation is specified or current action.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private string GetCommandPath(IBuildSteppingContext context)
        {
            // Decides which karma.cmd to invoke. The NPM-installed local copy is preferred when
            // InstallKarma is set; otherwise, or if that copy is missing, the collector-based
            // lookup is used.
            string path = null;
            if (InstallKarma)
            {
                // first look for locally installed copy
                string pathLookup = PathUtilities.Combine(GetWorkingDirectory(context), @"node_modules\.bin\karma.cmd");
                // The local file is expected at node_modules\.bin\karma.cmd under the working
                // directory, where the pre-install NPM step places it. If it is absent, a warning
                // is logged and the lookup result is cleared so the fallback runs.
                if (!string.IsNullOrWhiteSpace(pathLookup) && !File.Exists(pathLookup))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning,
                        @"Could not find the installed Karma executable at " + pathLookup + ". Attempting to locate executable using property collector."));
                    pathLookup = null;
                }
                path = pathLookup;
            }
            // Reached both when InstallKarma is off and when the local copy was not found.
            if (string.IsNullOrWhiteSpace(path))
            {
                // if we haven't found a local copy, then search for the property
                path = base.GetExecutablePath(context);
            }
            return path;
        }

        /// <summary>
        /// Runs the action through the command processor
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // karma.cmd is a batch file, so the process launched is the command processor named by
            // the ComSpec environment variable. GetCommandLine supplies the real Karma command
            // after /c.
            return EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The inner arguments form the full Karma command line; they are later collapsed into
            // the single value passed to cmd /c.
            ProcessArguments arguments = new ProcessArguments();
            
            // append the karma executable
            string path = GetCommandPath(context);
            // The executable path is always quoted because install and workspace paths may contain
            // spaces.
            arguments.Add(path, QuoteType.Always);
            arguments.Add("start");

            // path to karma configuration file
            string configurationFilePath = context.ExpandSafeString(ConfigurationFile, "Configuration File");
            // A relative configuration path such as test\karma.conf.js is resolved against the
            // root directory, not against the process's current directory.
            configurationFilePath = AnchorPathToWorkingDirectory(context, configurationFilePath);
            arguments.Add(configurationFilePath, QuoteType.Always);

            // --browsers BROWSERS
            if (Browsers != null && Browsers.Length > 0)
            {
                // Blank entries are dropped and the rest trimmed, then joined with spaces. For
                // example, "PhantomJS", " ", " Chrome " becomes "PhantomJS Chrome". If nothing is
                // left, --browsers is omitted and the configuration file's browsers apply.
                var browsers = context.ExpandSafeStrings(Browsers, "Browsers");
                var browsersConcat = string.Join(" ", browsers.Where(x=> !String.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()));
                if (!string.IsNullOrWhiteSpace(browsersConcat))
                {
                    arguments.AddWithValue("--browsers", browsersConcat, QuoteType.Automatic);
                }
            }

            // --reporters REPORTERS
            if (Reporters != null && Reporters.Length > 0)
            {
                // Same filtering as browsers, but joined with commas: "junit" and "progress" give
                // "junit,progress". Omitting junit means no JUnit report is written for
                // GetUnitTestReportFiles to find.
                var reporters = context.ExpandSafeStrings(Reporters, "Reporters");
                var reportersConcat = string.Join(",", reporters.Where(x=> !String.IsNullOrWhiteSpace(x)).Select(x=>x.Trim()));
                if (!string.IsNullOrWhiteSpace(reportersConcat))
                {
                    arguments.AddWithValue("--reporters", reportersConcat, QuoteType.Automatic);
                }
            }

            // Slow test threshold
            if (SlowTestThreshold > 0)
            {
                // A zero threshold adds no flag, so Karma uses the value from the configuration
                // file; the same applies to Port below.
                arguments.AddWithValue("--report-slower-than", SlowTestThreshold.ToString(), QuoteType.Automatic);
            }

            // Port
            if (Port > 0)
            {
                arguments.AddWithValue("--port", Port.ToString(), QuoteType.Automatic);
            }

            // Timeout
            if (Timeout > 0)
            {
                // Timeout is nullable. A null value compares false with > 0, so both null and zero
                // leave the flag out, and Value is only read when it is positive.
                arguments.AddWithValue("--capture-timeout", Timeout.Value.ToString(), QuoteType.Automatic);
            }

            //  --no-colors
            arguments.Add("--no-auto-watch");
            // Karma runs once and exits instead of watching files, which lets the build step
            // finish; disabling colours keeps ANSI escape codes out of the logged output.
            arguments.Add("--no-colors");
            arguments.Add("--single-run");

            // The whole Karma command, as a single string, becomes the value of /c, so cmd.exe
            // receives it as one command to run.
            var returnArguments = new ProcessArguments();
            
            returnArguments.AddWithValue("/c", arguments.ToString(), QuoteType.AutoDouble);
            
            return returnArguments;
        }

        protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
        {
            // Logs the parse summary as an information message, whatever the exit code.
            Message results = new Message(MessageStatusType.Information, "Karma results: {0} ", parseResult);
            context.SendLogMessage(results);
        }

        /// <summary>
        /// Handle case of JUnit not registered
        /// </summary>
        /// <param name="context"></param>
        /// <param name="commandName"></param>
        /// <param name="exitCode"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output) {
            // if JUnit reporter was not found, output a specific message
            if (output.Contains(@"""junit""")) {
                // The cheap Contains check above means the output is split into lines only when
                // "junit" appears at all.
                string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                // An error is reported only when a single line contains both the quoted "junit"
                // and "not registered". Returning false then marks the result as failed and skips
                // the base interpretation.
                if (lines.Any(line => line.Contains(@"""junit""") && line.Contains(@"not registered"))) {
                    Message message = new Message(MessageStatusType.Error,
                        "JUnit has not been registered. Note, if the junit reporter is specified, then it must be registered in the Karma configuration file. The junit reporter is the default and is required to get Unit Test results.");
                    context.SendLogMessage(message);
                    return false;
                } 
            }
            // All other output, including output that mentions junit in other contexts, is
            // interpreted by the base class.
            return base.OnInterpretResult(context, commandName, exitCode, output);
        }

        /// <summary>
        /// Builds the list of JUnit report files to import from the Report File(s) patterns after
        /// expansion. Both "nothing configured" and "nothing matched" return an empty list; the
        /// first is logged as a warning, the second as an error.
        /// </summary>
        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            // Expand the names
            string[] fileNames = null;
            // Expansion is skipped for a null or empty array, so fileNames stays null and is
            // treated the same as all-blank entries below.
            if (ReportFilesToImport != null && ReportFilesToImport.Length > 0)
            {
                fileNames = context.ExpandSafeStrings(ReportFilesToImport, "Report Files");
            }

            // Get matching files
            List<string> reportFiles = new List<string>();
            if (fileNames == null || fileNames.All(x => string.IsNullOrWhiteSpace(x)))
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning,
                    "No report files were specified. Unit Test results will not be evaluated or presented from this action."));
                return reportFiles;
            }

            List<string> matchingReportFiles;
            // The matcher is disposed when this block ends, on both the no-match return and the
            // normal path.
            using (FileMatcher matcher = new FileMatcher())
            {
                // Look for the reports in the working directory

                matchingReportFiles = matcher.GetMatches(fileNames, null).ToList();
                // An empty match list is reported as an error naming every pattern,
                // comma-separated, so the cause is visible in the build log.
                if (matchingReportFiles.Count == 0)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "No reports were found matching: " + string.Join(", ", fileNames)));
                    return new List<string>();
                }
            }

            // Each match is trimmed and anchored to the root directory, so relative matches become
            // full paths for the parser.
            foreach (string matchingFile in matchingReportFiles)
            {
                // Anchor to working directory
                string anchoredPath = AnchorPathToWorkingDirectory(context, matchingFile.Trim());
                reportFiles.Add(anchoredPath);
            }
            return reportFiles;
        }

        /// <summary>
        /// Always false. Results come from the files returned by GetUnitTestReportFiles, not from a
        /// report generated from console output.
        /// </summary>
        protected override bool GenerateReportFileFromOutput
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Get an additional action. Normally, just have one
        /// </summary>
        /// <param name="context"></param>
        /// <param name="executionTiming"></param>
        /// <returns></returns>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming) {
            // Only a pre-execution step is produced, and only when InstallKarma is set; every
            // other case returns null, so no extra action runs.
            if (executionTiming == ActionExecutionTiming.After || !InstallKarma) {
                return null;
            }
            // The generated install step targets the same root directory that GetCommandPath
            // searches, which is what makes node_modules\.bin\karma.cmd available there.
            NPMInstallAction action = new NPMInstallAction();
            // No authentication should work by default
            action.NpmrcFileContents = new[] { string.Empty };
            action.Enabled = true;
            action.Name = "NPM install for Karma action: " + Name;
            // NameEx uses the expanded action name, while Name keeps the raw one with any
            // unexpanded expressions.
            action.NameEx = "NPM install for Karma action: " + SafeExpandedName();
            action.LogStandardOutput = LogOutput;
            action.TargetDirectory = GetWorkingDirectory(context);
            action.PackageLocationType = NPMPackageLocationType.Definition;
            // The space-separated package list is installed from its definition and saved under
            // devDependencies.
            action.PackageDefinition = NPMPackages;
            action.SaveAsDependency = true;
            action.SaveAsDependencyLocation = NPMSaveAsDependencyLocation.SaveInDevDependencies;
            // The NPM collector choice and custom path are copied through, so the install step
            // resolves NPM exactly as configured here.
            action.PropertyNamespace = NPMPropertyNamespace;
            action.CustomProperty = NPMCustomProperty;
            return action;
        }

        /// <summary>
        /// Get the agent requirements, if installation is required, use that path
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<string> GetAgentRequirements()
        {
            // With InstallKarma set, the agent needs NPM, not a Karma executable, so the base
            // requirements are replaced.
            if (InstallKarma)
            {
                if (string.IsNullOrWhiteSpace(NPMPropertyNamespace))
                {
                    // An empty NPM collector choice yields a requirement consisting of a quoted
                    // message naming the action. That string is returned as the requirement
                    // itself.
                    return new[] { @"'Using NPM property is empty for action with name " + Name + @"'" };
                }
                // "Custom" adds no requirement because the path is entered by the user. Any other
                // namespace, for example "NPMTools", requires the property "NPMTools.Path".
                return string.Equals("Custom", NPMPropertyNamespace)
                    ? Enumerable.Empty<string>()
                    : new[] { NPMPropertyNamespace + @".Path" };
            }
            return base.GetAgentRequirements();
        }
        
        #region IConfiguresPropertyCollectors Members

        /// <summary>
        /// Supplies one default collector. It searches for karma.cmd in the npm global folder under
        /// APPDATA, both Program Files nodejs folders and every PATH entry, and stores the location
        /// found as the Path property.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{877E0478-C596-4026-A4FD-21162DD00CF4}"), "Karma.Default",
                    "Default property collector for Karma.",
                    new PathFinderPlugIn
                    {
                        Executable = _executableFile,
                        PropertyName = "Path",
                        SearchPaths =  new []{ "%APPDATA%\\npm",
                        "%PROGRAMFILES%\\nodejs",
                        "%PROGRAMFILES(x86)%\\nodejs","%PATH%" }
                    })
            };
        }

        /// <summary>
        /// Log lines containing [{0}] in the tag will be collected based on current collector
        /// when output is parsed
        /// </summary>
        public override string PropertyCollectorPattern
        {
            // After {0} is replaced by a collector name such as Karma, the pattern matches "Karma"
            // itself and names that continue with a dot, like "Karma.Path", but not "KarmaX".
            get { return @"^{0}(?:\.|$)"; }
        }

        #endregion

        #region Validation
        
        /// <summary>
        /// Checks the settings before saving or running; each failure throws ValidationException
        /// rather than returning false, and the final result comes from the base validation.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // An empty or whitespace Configuration File is rejected before its syntax is checked.
            if (string.IsNullOrWhiteSpace(ConfigurationFile))
            {
                throw new ValidationException("Configuration File is required");
            }
            ExpressionUtils.ValidateExpressionPathField(ConfigurationFile, "Configuration File", false, false);
            
            // Working Directory is valid
            if (!string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                // Root Directory is optional, so its format is checked only when a value is given.
                ExpressionUtils.ValidateExpressionPathField(WorkingDirectory, "Root Directory", false, true);
            }
            // At least one non-blank report pattern is required, even though
            // GetUnitTestReportFiles can cope with none.
            if (ReportFilesToImport == null || !ReportFilesToImport.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("Report File(s) is required");
            }
            
            foreach (string reportFileToImport in ReportFilesToImport)
            {
                if (!string.IsNullOrWhiteSpace(reportFileToImport))
                {
                    // Blank lines are skipped, and only report entries are validated with the
                    // first flag set true, the setting that differs from the other path checks
                    // here.
                    ExpressionUtils.ValidateExpressionPathField(reportFileToImport, "Report File(s)", true, false);
                }
            }
            
            // The NPM path is validated only when Karma is pre-installed, packages are listed and
            // the collector choice is "Custom", the same conditions under which the Path field is
            // shown.
            if (InstallKarma)
            {
                
                // Make sure that either system or agent custom for NPM
                if (!string.IsNullOrEmpty(NPMPackages) 
                    && NPMPropertyNamespace ==  "Custom")
                {
                    if (string.IsNullOrWhiteSpace(NPMCustomProperty))
                    {
                        throw new ValidationException(@"Path is required");
                    }
                    ExpressionUtils.ValidateExpressionPathField(NPMCustomProperty, "Path", false, false);
                }
            }
            return base.Validate(context);
        }

        #endregion
    }
}
