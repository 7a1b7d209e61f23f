/*
 * Configures and runs the xUnit console runner as a build step, then hands its XML results file to
 * the shared unit-test result parsing. When InstallXUnit is set, GetFirstAdditionalAction first
 * schedules a NuGet install of the runner package, and GetExecutablePath builds the runner's path
 * inside that package's folder; otherwise the base class finds the executable through the selected
 * property collector. GetCommandLine collects the matched test assemblies and then adds switches,
 * each gated by a numeric form of the chosen xUnit version. The matched assembly list and the
 * results file path are cached per run in _testFiles and _outputFilePath, shared by the
 * working-directory, command-line and report-file methods. Initialise clears both caches so each
 * run matches and names them afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using NuGet.Versioning;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Registers the action under the Testing category; the default instance name embeds the
    /// FilePatterns value, and the group order attributes fix how the NuGet, Include, Exclude,
    /// Options and Environment property groups are laid out.
    /// </summary>
    [PlugIn("Testing", "XUnit", DefaultInstanceName = "XUnit [${FilePatterns}]", HelpUrlKey = "XUnitActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    [PlugInGroupOrder("NuGet", 1)]
    [PlugInGroupOrder("Include", 2)]
    [PlugInGroupOrder("Exclude", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class XUnitAction : UnitTestAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        private static Regex unescapedQuoteRegex = new Regex("(?<!\\\\)\"");
        /// <summary>
        /// Backing list for FilePatterns; it stays null until the getter first runs, and that
        /// getter creates it then.
        /// </summary>
        private List<string> _filePatterns;
        /// <summary>
        /// Holds the chosen 2.4 target framework once it has been set or derived; null means the
        /// getter must still derive it from the older TargetFrameworkV24 value.
        /// </summary>
        private XUnitTargetFrameworkV2_4_Options? _targetFrameworkV24Option;
        /// <summary>
        /// Cached results file path for the current run, filled by GetReportFileName and cleared by
        /// Initialise; it may hold an empty string when no name could be derived.
        /// </summary>
        private string _outputFilePath;
        /// <summary>
        /// Cached list of matched .dll and .exe test files for the current run, filled by
        /// GetTestAssemblyFiles and cleared by Initialise.
        /// </summary>
        private List<string> _testFiles;

        public bool FailIfTestIsInconclusive { get; set; }

        /// <summary>
        /// Single-file setting that the FilePatterns getter moves into the pattern list and then
        /// clears, so it is only read once per non-empty value.
        /// </summary>
        [DataMember(Order = 1)]
        public string FileName { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "Assembly File Patterns", Order = 2, Type = PlugInPropertyType.Memo, Expandable = true, Patternable = true, IsRequired = true, Default = "$Workspace$\\Output\\**Tests.dll", Description = "File names or patterns to match assembly files to test.", PlaceHolderText = "$Workspace\\Output\\**Tests.dll", MaxLength = 10240, Size = 3)]
        public string[] FilePatterns
        {
            // Each read moves a non-empty FileName into the list and nulls it, so a configuration
            // that only has FileName ends up with one pattern, and later reads do not add it
            // again. The caller receives a copy as an array, so changing that array does not
            // change the stored list.
            get
            {
                if (_filePatterns == null)
                {
                    _filePatterns = new List<string>();
                }

                if (!string.IsNullOrEmpty(FileName))
                {
                    _filePatterns.Add(FileName);
                    FileName = null;
                }

                return _filePatterns.ToArray();
            }
            set
            {
                // Replaces the whole list; a null value here would throw from ToList.
                _filePatterns = value.ToList();
            }
        }

        /// <summary>
        /// Left blank, GetReportFileName falls back to the first matched assembly path and gives it
        /// an .xml extension.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Results File", Type = PlugInPropertyType.Text, Expandable = true, IsRequired = false, Description = "The path and file name of the test output. This path is relative to the workspace and the file must end in .xml. Leave blank to use the name of the first assembly. [-xml]", PlaceHolderText = "Output\\Tests\\testresults.xml")]
        public string ReportFilename { get; set; }

        /// <summary>
        /// Drives the NuGet package id and version, the tools subfolder, and through
        /// GetVersionNumber every version-gated switch in GetCommandLine.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "XUnit Version", Order = 4, Default = "Version242", Type = PlugInPropertyType.Selection, Description = "The version of XUnit being used to run the tests.", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public XUnitVersion Version { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Settings", "Install XUnit on agent using NuGet", Order = 7, Type = PlugInPropertyType.Boolean)]
        public bool InstallXUnit { get; set; }

        /// <summary>
        /// Read only when Version is VersionCustom; GetNuGetXUnitVersionString returns it as-is, so
        /// it becomes both the NuGet version and part of the install folder name.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Settings", "XUnit Runner Version", Order = 8, Expandable = true, Type = PlugInPropertyType.Text)
        , VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")
        , VisibilityRule("Version", PlugInRuleOperator.EqualTo, "VersionCustom")]
        public string CustomVersion { get; set; }

        /// <summary>
        /// Selects the property collector (filtered by the XUnit tag) that the base class uses to
        /// locate the runner when the runner is not installed through NuGet.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Using", UseSmallInputBox = true, Order = 10, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "XUnit"),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Custom Path", Order = 11, Type = PlugInPropertyType.Text, DependencyFieldName = "PropertyNamespace", DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")
        , VisibilityRule("PropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")
        , VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        #region Filters
        [DataMember(Order = 20)]
        [PlugInProperty("Filters", "Include Traits", Order = 20, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, Description = "Only run tests with any of the matching name/value traits. One per line. [-trait]", Group = "Include")]
        public string[] Traits { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty("Filters", "Include Methods", Order = 21, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MyClass.MyTestMethod", Description = "Only run any of the given test methods. One per line. Each method can be fully specified or use a wildcard. i.e. 'MyNamespace.MyClass.MyTestMethod' or '*.MyTestMethod'. [-method]", Group = "Include"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19")]
        public string[] Methods { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Filters", "Include Classes", Order = 22, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MyClass", Description = "Only run any of the given test classes. One class per line. Each class should be fully specified. i.e. 'MyNamespace.MyClass. [-class]", Group = "Include"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19")]
        public string[] Classes { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Filters", "Include Namespaces", Order = 23, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MySubNamespace", Description = "Only run any of the given test namespaces. One per line. i.e. 'MyNamespace.MySubNamespace. [-namespace]", Group = "Include"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20")]
        public string[] Namespaces { get; set; }

        [DataMember(Order = 30)]
        [PlugInProperty("Filters", "Exclude Traits", Order = 30, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, Description = "Do not run tests with any of the matching name/value traits. One per line. [-notrait]", Group = "Exclude")]
        public string[] ExcludeTraits { get; set; }

        [DataMember(Order = 31)]
        [PlugInProperty("Filters", "Exclude Methods", Order = 31, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MyClass.MyTestMethod", Description = "Do not run any of the given test method. One per line. Each method can be fully specified or use a wildcard. i.e. 'MyNamespace.MyClass.MyTestMethod' or '*.MyTestMethod'. [-nomethod]", Group = "Exclude"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20,Version21,Version22,Version23,Version231")]
        public string[] ExcludeMethods { get; set; }

        [DataMember(Order = 32)]
        [PlugInProperty("Filters", "Exclude Classes", Order = 32, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MyClass", Description = "Do not run any of the given test classes. One class per line. Each class should be fully specified i.e. 'MyNamespace.MyClass'. [-noclass]", Group = "Exclude"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20,Version21,Version22,Version23,Version231")]
        public string[] ExcludeClasses { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("Filters", "Exclude Namespaces", Order = 33, Expandable = true, Size = 3, Type = PlugInPropertyType.Memo, PlaceHolderText = "MyNamespace.MySubNamespace", Description = "Do not run any of the given test namespaces. One per line. 'MyNamespace.MySubNamespace'. [-nonamespace]", Group = "Exclude"),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20,Version21,Version22,Version23,Version231")]
        public string[] ExcludeNamespaces { get; set; }
        #endregion

        #region Options
        [DataMember(Order = 40)]
        [PlugInProperty("Options", "Convert skipped tests into failures. [-failskips]", Order = 40, Group = "Options", Type = PlugInPropertyType.Boolean),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20")]
        public bool FailSkips { get; set; }

        [DataMember(Order = 41)]
        [PlugInProperty("Options", "Stop on first test failure. [-stoponfail]", Order = 41, Group = "Options", Type = PlugInPropertyType.Boolean),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20,Version21,Version22")]
        public bool StopOnFail { get; set; }

        [DataMember(Order = 42)]
        [PlugInProperty("Options", "Level of Parallelism", Order = 42, Default = "Default", Group = "Options", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))
        , VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19")]
        public XUnitParallelismOption LevelOfParallelism { get; set; }

        [DataMember(Order = 43)]
        [PlugInProperty("Options", "Logging Level", Order = 43, Default = "Normal", Group = "Options", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))
        , VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20")]
        public XUnitLoggingLevel LoggingLevel { get; set; }

        [DataMember(Order = 44)]
        [PlugInProperty("Options", "Enable diagnostic messages for all test assemblies. [-diagnostics]", Order = 44, Group = "Options", Type = PlugInPropertyType.Boolean),
         VisibilityRule("Version", PlugInRuleOperator.NotIn, "Version19,Version20")
       , VisibilityRule("LoggingLevel", PlugInRuleOperator.NotEqualTo, "Quiet")]
        public bool Diagnostics { get; set; }

        [DataMember(Order = 45)]
        [PlugInProperty("Options", "Additional Command Line Arguments", Expandable = true, Order = 45, Group = "Options", Type = PlugInPropertyType.Text)]
        public string AdditionalCommandLineArgs { get; set; }
        #endregion

        #region NuGet
        [DataMember(Order = 50)]
        [PlugInProperty("NuGet", "Install XUnit To", Order = 50, Default = "$Workspace$\\XUnitInstallation", Group = "NuGet", Type = PlugInPropertyType.Text, IsRequired = true),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public string XUnitInstallationFolder { get; set; }

        /// <summary>
        /// Picks the runner executable name in GetXUnitConsoleExeString; Default maps to
        /// xunit.console.exe and X86 to xunit.console.x86.exe, and any other value throws there.
        /// </summary>
        [DataMember(Order = 51)]
        [PlugInProperty("Settings", "Platform", Order = 51, Group = "NuGet", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))
        , VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public InstallationPlatform PlatformVersion { get; set; }

        /// <summary>
        /// Nullable stored target framework for 2.3; it is cleared whenever
        /// TargetFrameworkV24Option is set and is not read anywhere else in this class.
        /// </summary>
        [DataMember]
        public XUnitTargetFrameworkV2_3? TargetFrameworkV23 { get; set; }

        /// <summary>
        /// Nullable stored target framework for 2.4, read only to derive TargetFrameworkV24Option
        /// when that option has not been set yet.
        /// </summary>
        [DataMember]
        public XUnitTargetFrameworkV2_4? TargetFrameworkV24 { get; set; }

        [DataMember(Order = 52)]
        [PlugInProperty("Settings", "Target Framework", Order = 52, Default = "net472", Group = "NuGet", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Used to select a targeted XUnit executable to run the tests.")
        , VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")
        , VisibilityRule("Version", PlugInRuleOperator.StartsWith, "Version24")]
        public XUnitTargetFrameworkV2_4_Options TargetFrameworkV24Option
        {
            get
            {
                // Derivation runs once: the first read maps the stored TargetFrameworkV24 value to
                // the same-named option and stores it in the backing field, and later reads return
                // that field.
                if (_targetFrameworkV24Option == null)
                {
                    switch (TargetFrameworkV24)
                    {
                        case XUnitTargetFrameworkV2_4.net452:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net452;
                            break;
                        case XUnitTargetFrameworkV2_4.net46:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net46;
                            break;
                        case XUnitTargetFrameworkV2_4.net461:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net461;
                            break;
                        case XUnitTargetFrameworkV2_4.net462:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net462;
                            break;
                        case XUnitTargetFrameworkV2_4.net47:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net47;
                            break;
                        case XUnitTargetFrameworkV2_4.net471:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net471;
                            break;
                        case XUnitTargetFrameworkV2_4.net472:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net472;
                            break;
                        // A null TargetFrameworkV24 also lands here, so an action with neither
                        // value set reports net472.
                        default:
                            _targetFrameworkV24Option = XUnitTargetFrameworkV2_4_Options.net472;
                            break;
                    }
                }
                return _targetFrameworkV24Option.Value;
            }
            set
            {
                // Setting an explicit option clears both older nullable values so they no longer
                // travel with the action alongside the new choice.
                _targetFrameworkV24Option = value;
                TargetFrameworkV24 = null;
                TargetFrameworkV23 = null;
            }
        }


        [DataMember(Order = 53)]
        [PlugInProperty("NuGet", "Sources", Order = 53, Expandable = true, Type = PlugInPropertyType.Text, Validation = PluginValidationType.None, Description = "A list of packages sources to use for the install. Delimiter is semi-colon. Optional.", PlaceHolderText = "source_a;source_b;source_c", Group = "NuGet"),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetSources { get; set; }

        [DataMember(Order = 54)]
        [PlugInProperty("NuGet", "Install pre-release packages", Order = 54, Type = PlugInPropertyType.Boolean, Validation = PluginValidationType.None, Group = "NuGet"),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetPrerelease { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty("NuGet", "Use cache", Order = 55, Default = "True", Type = PlugInPropertyType.Boolean, Description = "Use the machine cache as the first package source.", Validation = PluginValidationType.None, Group = "NuGet"),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetUseCache { get; set; }

        [DataMember(Order = 56)]
        [PlugInProperty("Collector", "Using NuGet", Order = 56, UseSmallInputBox = true, Group = "NuGet", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NuGet"),
         VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetPropertyNamespace { get; set; }

        [DataMember(Order = 56)]
        [PlugInProperty("Runtime", "Path", Order = 56, Type = PlugInPropertyType.Text, Description = "Directory and filename of executable used to run this action.", DependencyFieldName = "NuGetPropertyNamespace", DependencyValue = "Custom", IsRequired = true, Group = "NuGet")
        , VisibilityRule("NuGetPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")
        , VisibilityRule("InstallXUnit", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetCustomProperty { get; set; }
        #endregion

        /// <summary>
        /// Derives the path passed to -xml and later read back by the parser, and caches it so both
        /// calls see the same file even after the runner has created it. For example, a blank
        /// Results File with first assembly Output\MyTests.dll becomes Output\MyTests.xml anchored
        /// to the workspace; if that file already exists, a timestamp suffix is appended. Pass
        /// logWarning false to skip the rename warning.
        /// </summary>
        private string GetReportFileName(IBuildSteppingContext context, bool logWarning = true)
        {
            // Without this cache, the call after the test run would find the results file the
            // runner just wrote and build a different timestamped name, so the parser would look
            // for a file that was never written.
            if (_outputFilePath != null)
            {
                return _outputFilePath;
            }
            var reportFilenameMask = context.ExpandStringWithMask(ReportFilename, "Results File");
            var reportFilename = reportFilenameMask.Value;
            if (string.IsNullOrWhiteSpace(reportFilename))
            {
                // The first matched assembly path becomes the base name; if nothing matched, this
                // is null and the method ends with an empty path.
                reportFilename = GetTestAssemblyFiles(context).FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(reportFilename) && !reportFilename.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                var newFilename = reportFilename;
                // Only a name that already has some extension has it replaced, e.g. results.txt
                // becomes results.xml; a name with no extension keeps its name unchanged, although
                // the warning is still logged.
                if (!string.IsNullOrEmpty(Path.GetExtension(newFilename)))
                {
                    newFilename = Path.ChangeExtension(newFilename, "xml");
                }

                if (logWarning)
                {
                    // Logs the masked form of the configured value so that secrets expanded into
                    // the name are not written to the log.
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"Results file name {reportFilenameMask.MaskedValue} was not given the xml extension. Renaming to {newFilename}"));
                }

                reportFilename = newFilename;
            }

            string outFile = string.Empty;
            if (!string.IsNullOrWhiteSpace(reportFilename))
            {
                outFile = context.AnchorPathToWorkspace(reportFilename);

                try
                {
                    string outputDirectory = PathUtilities.GetDirectoryName(outFile);

                    // A missing directory is created so the runner can write into it; in that case
                    // no check for an existing file is needed.
                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }
                    else
                    {
                        var outputFileInfo = new FileInfo(outFile);

                        if (outputFileInfo.Exists)
                        {
                            var directory = outputFileInfo.DirectoryName;
                            var filename = outputFileInfo.Name;
                            // Strips four characters, the length of ".xml", to keep the base name;
                            // the timestamp is DateTime.UtcNow.ToBinary(), so results.xml becomes
                            // results_<number>.xml and an earlier results file is left untouched.
                            var filenameWithoutExtension = filename.SafeSubstring(0, filename.Length - ".xml".Length);
                            var newFilename = $"{filenameWithoutExtension}_{DateTime.UtcNow.ToBinary()}.xml";
                            outFile = Path.Combine(directory, newFilename);
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while checking the Results File name '{outFile}'. Message: {ex.Message}"));
                }
            }

            _outputFilePath = outFile;

            return outFile;
        }

        /// <summary>
        /// Expands the Assembly File Patterns, anchors each to the workspace, matches them on disk
        /// and keeps only .dll and .exe files, caching the list for the rest of the run. Blank
        /// patterns are skipped before matching.
        /// </summary>
        private IList<string> GetTestAssemblyFiles(IBuildSteppingContext context)
        {
            if (_testFiles != null)
            {
                return _testFiles;
            }
            List<string> filesToMatch = new List<string>();

            string[] patterns = context.ExpandSafeStrings(FilePatterns, "Assembly File Patterns");
            foreach (string pattern in patterns)
            {
                if (!string.IsNullOrWhiteSpace(pattern))
                {
                    string absolutePath = context.AnchorPathToWorkspace(pattern);
                    filesToMatch.Add(absolutePath);
                }

            }

            // Match files. Case insensitive
            IEnumerable<String> files;
            using (var fileMatcher = new FileMatcher())
            {
                // The null and empty-string arguments pass no exclusions or extra criteria to the
                // matcher; the results are read after the matcher is disposed, so GetMatches must
                // return a finished collection.
                files = fileMatcher.GetMatches(filesToMatch, null, string.Empty);
            }

            // The extension filter is case-insensitive, so Tests.DLL is kept while Tests.pdb or
            // Tests.xml matched by a broad pattern are dropped.
            _testFiles = files.Where(x => x.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();

            // An empty match is only logged here; GetCommandLine is where the step fails on no
            // files.
            if (_testFiles.Count < 1)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "No testable files were found matching the Assembly File Patterns: " + patterns.ToCommaDelimitedEnglishSentance()));
            }

            return _testFiles;
        }

        protected override List<string> GetUnitTestReportFiles(IBuildSteppingContext context, string consoleOutput)
        {
            // Reuses the cached path from GetCommandLine without repeating the rename warning; the
            // list always has exactly one entry, which can be empty.
            return new List<string>() { GetReportFileName(context, logWarning: false) };
        }

        protected override IUnitTestParserHelper Parser
        {
            // A new parser helper is created on each access.
            get { return new XUnitParserHelper(); }
        }

        /// <summary>
        /// With installation enabled the path follows the NuGet package layout, for example
        /// InstallFolder\xunit.runner.console.2.4.2\tools\net472\xunit.console.exe for Version242,
        /// net472 and Default platform. Version19 has no framework folder, giving
        /// InstallFolder\xunit.runners.1.9.2\tools\xunit.console.exe.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (!InstallXUnit)
            {
                return base.GetExecutablePath(context);
            }
            string folder = context.ExpandSafeString(XUnitInstallationFolder, "XUnit Installation Folder");
            string packageId = GetNuGetXUnitPackageString();
            string version = GetNuGetXUnitVersionString();
            string executable = GetXUnitConsoleExeString();
            string tfmFolder = GetNuGetXUnitTargetFrameworkFolder();
            // The packageId.version folder name relies on the NuGet install action below setting
            // ExcludeVersion to false.
            folder = $"{folder}\\{packageId}.{version}\\tools{tfmFolder}\\{executable}";
            return folder;
        }

        private string GetXUnitConsoleExeString()
        {
            switch (PlatformVersion)
            {
                case InstallationPlatform.Default:
                    return "xunit.console.exe";
                case InstallationPlatform.X86:
                    return "xunit.console.x86.exe";
                default:
                    throw new ArgumentOutOfRangeException(nameof(PlatformVersion), PlatformVersion, null);
            }
        }

        /// <summary>
        /// Runs the tests from the folder of the first matched assembly. With no match the
        /// workspace root itself is checked as a directory, and a missing path stops the step with
        /// a SteppingException.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string file = GetTestAssemblyFiles(context).FirstOrDefault();
            var path = context.AnchorPathToWorkspace(file ?? string.Empty);

            if (!(string.IsNullOrEmpty(file) ? Directory.Exists(path) : File.Exists(path)))
            {
                throw new SteppingException($"Path {path} does not exist.");
            }

            try
            {
                return Path.GetDirectoryName(path);
            }
            catch (Exception ex)
            {
                throw new SteppingException($"An error occurred while getting working directory from the source file '{path}'. Details: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Maps the version choice to a number used only for ordering in GetCommandLine; patch
        /// releases become 2.31 and 2.41 so they sort between their neighbours, e.g. 2.3 &lt; 2.31
        /// &lt; 2.4 &lt; 2.41 &lt; 2.42.
        /// </summary>
        private double GetVersionNumber()
        {

            switch (Version)
            {
                case XUnitVersion.Version19:
                    return 1.9;
                case XUnitVersion.Version20:
                    return 2.0;
                case XUnitVersion.Version21:
                    return 2.1;
                case XUnitVersion.Version22:
                    return 2.2;
                case XUnitVersion.Version23:
                    return 2.3;
                case XUnitVersion.Version231:
                    return 2.31;
                case XUnitVersion.Version24:
                    return 2.4;
                case XUnitVersion.Version241:
                    return 2.41;
                case XUnitVersion.Version242:
                // A custom runner version is treated like the newest listed version, so every
                // switch is offered.
                case XUnitVersion.VersionCustom:
                default:
                    return 2.42;
            }
        }

        /// <summary>
        /// Builds the argument list: the quoted assembly paths first, then switches, filters and
        /// finally the free-form extra arguments. Each switch is gated by the version number; for
        /// example, at 2.31 -stoponfail is sent because 2.31 &gt; 2.2, and -nomethod is sent
        /// because 2.31 &gt; 2.3, while at 2.0 neither -nocolor nor -namespace is sent.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            double version = GetVersionNumber();

            ProcessArguments processArguments = new ProcessArguments();
            int count = 0;

            // Iterating also triggers the cached file match, so this call fixes the assembly list
            // for the rest of the run.
            foreach (var assemblyFile in GetTestAssemblyFiles(context))
            {
                if (!string.IsNullOrWhiteSpace(assemblyFile))
                {
                    processArguments.Add(assemblyFile, QuoteType.DoubleQuote);
                    context.SendLogMessage(new Message(MessageStatusType.Success, "Testing file {0}.", assemblyFile));
                    count++;
                }
            }

            // Fails the step before launching the runner when no assembly was found.
            if (count < 1)
            {
                throw new SteppingException("No files to test.");
            }

            if (version > 2.0)
            {
                processArguments.Add("-nocolor", QuoteType.None);

                if (FailSkips)
                {
                    processArguments.Add("-failskips", QuoteType.None);
                }
            }

            if (version > 2.2 && StopOnFail)
            {
                processArguments.Add("-stoponfail", QuoteType.None);
            }

            // Sent from 2.0 upward and only for a non-default choice; the value is the enum
            // member's name lowercased.
            if (version > 1.9 && LevelOfParallelism != XUnitParallelismOption.Default)
            {
                processArguments.AddWithValue("-parallel", Enum.GetName(typeof(XUnitParallelismOption), LevelOfParallelism).ToLower(), QuoteType.None);
            }

            // Quiet replaces both -verbose and -diagnostics, matching the Diagnostics property
            // being hidden when Logging Level is Quiet.
            if (version > 2.0)
            {
                if (LoggingLevel == XUnitLoggingLevel.Quiet)
                {
                    processArguments.Add("-quiet", QuoteType.None);
                }
                else
                {
                    if (LoggingLevel == XUnitLoggingLevel.Verbose)
                    {
                        processArguments.Add("-verbose", QuoteType.None);
                    }
                    if (Diagnostics)
                    {
                        processArguments.Add("-diagnostics", QuoteType.None);
                    }
                }
            }

            // This call logs the rename warning if needed and fixes the cached path that
            // GetUnitTestReportFiles later returns.
            var reportFilename = GetReportFileName(context);
            if (!string.IsNullOrWhiteSpace(reportFilename))
            {
                context.SendLogMessage(new Message(MessageStatusType.Success, "Results file {0}.", reportFilename));
                // Version 1.9 uses slash-style switches and later versions use dashes; the same
                // rule applies to the trait switches below.
                processArguments.AddWithValue(version < 2.0 ? "/xml" : "-xml", reportFilename);
            }

            string[] testTraits = context.ExpandSafeStrings(Traits, "list of Include Traits");
            if (testTraits != null)
            {
                string command = version < 2.0 ? "/trait" : "-trait";
                foreach (var testTrait in testTraits)
                {
                    if (!string.IsNullOrWhiteSpace(testTrait))
                    {
                        // Each non-blank line becomes its own switch; it is trimmed and stripped
                        // of double quotes before it is added.
                        processArguments.AddWithValue(command, testTrait.Trim().Replace("\"", string.Empty));
                    }
                }
            }

            string[] excludeTraits = context.ExpandSafeStrings(ExcludeTraits, "list of Exclude Traits");
            if (excludeTraits != null)
            {
                string command = version < 2.0 ? "/notrait" : "-notrait";
                foreach (var excludeTrait in excludeTraits)
                {
                    if (!string.IsNullOrWhiteSpace(excludeTrait))
                    {
                        processArguments.AddWithValue(command, excludeTrait.Trim().Replace("\"", string.Empty));
                    }
                }
            }

            // Method, class and namespace filters are only sent from 2.0 upward; include
            // namespaces need more than 2.0 and every exclude filter needs more than 2.3.
            if (version >= 2.0)
            {

                string[] testMethods = context.ExpandSafeStrings(Methods, "list of Include Methods");
                if (testMethods != null)
                {
                    foreach (var method in testMethods)
                    {
                        if (!string.IsNullOrWhiteSpace(method))
                        {
                            processArguments.AddWithValue("-method", method.Trim().Replace("\"", string.Empty));
                        }
                    }
                }

                if (version > 2.3)
                {
                    string[] methods = context.ExpandSafeStrings(ExcludeMethods, "list of Exclude Methods");
                    if (methods != null)
                    {
                        foreach (var excludeMethod in methods)
                        {
                            if (!string.IsNullOrWhiteSpace(excludeMethod))
                            {
                                processArguments.AddWithValue("-nomethod", excludeMethod.Trim().Replace("\"", string.Empty));
                            }
                        }
                    }
                }


                string[] classes = context.ExpandSafeStrings(Classes, "list of Include Classes");
                if (classes != null)
                {
                    foreach (var testClass in classes)
                    {
                        if (!string.IsNullOrWhiteSpace(testClass))
                        {
                            processArguments.AddWithValue("-class", testClass.Trim().Replace("\"", string.Empty));
                        }
                    }
                }

                if (version > 2.3)
                {

                    string[] excludeClasses = context.ExpandSafeStrings(ExcludeClasses, "list of Exclude Classes");
                    if (excludeClasses != null)
                    {
                        foreach (var excludeClass in excludeClasses)
                        {
                            if (!string.IsNullOrWhiteSpace(excludeClass))
                            {
                                processArguments.AddWithValue("-noclass", excludeClass.Trim().Replace("\"", string.Empty));
                            }
                        }
                    }
                }

                if (version > 2.0)
                {
                    string[] namespaces = context.ExpandSafeStrings(Namespaces, "list of Include Namespaces");
                    if (namespaces != null)
                    {
                        foreach (var testNamespace in namespaces)
                        {
                            if (!string.IsNullOrWhiteSpace(testNamespace))
                            {
                                processArguments.AddWithValue("-namespace", testNamespace.Trim().Replace("\"", string.Empty));
                            }
                        }
                    }

                    if (version > 2.3)
                    {
                        string[] excludeNamespaces = context.ExpandSafeStrings(ExcludeNamespaces, "list of Exclude Namespaces");
                        if (excludeNamespaces != null)
                        {
                            foreach (var excludeNamespace in excludeNamespaces)
                            {
                                if (!string.IsNullOrWhiteSpace(excludeNamespace))
                                {
                                    processArguments.AddWithValue("-nonamespace", excludeNamespace.Trim().Replace("\"", string.Empty));
                                }
                            }
                        }
                    }

                }
            }

            var extraArgs = context.ExpandSafeString(AdditionalCommandLineArgs, "Additional Command Line Arguments");

            if (!string.IsNullOrWhiteSpace(extraArgs))
            {
                // Appended last and unquoted, so the expanded text is passed as typed and may hold
                // several switches.
                processArguments.Add(extraArgs, QuoteType.None);
            }

            return processArguments;
        }

        /// <summary>
        /// Logs the parsed summary at success status regardless of exitCode.
        /// </summary>
        protected override void OnInterpretResultMessage(IBuildSteppingContext context, UnitTestParseResult parseResult, int exitCode)
        {
            var logMessage = new Message(MessageStatusType.Success, "XUnit results: {0} ", parseResult);

            context.SendLogMessage(logMessage);

        }

        /// <summary>
        /// Supplies four default collectors, each searching %PATH% for one runner executable
        /// variant and storing the location in a Path property.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{EA3718D3-10D4-4E30-B6DF-CE3914984792}"), "XUnit", "Default property collector for XUnit.", new PathFinderPlugIn { Executable = "xunit.console.exe", PropertyName = "Path", SearchPaths = new[] { "%PATH%" } } ),
                new PropertyCollectorDefinition(new Guid("{F97386FB-DE91-4154-98AE-CB58035D8734}"), "XUnit.x86", "Default property collector for XUnit.", new PathFinderPlugIn { Executable = "xunit.console.x86.exe", PropertyName = "Path", SearchPaths = new[] { "%PATH%" } } ),
                new PropertyCollectorDefinition(new Guid("{BAAFA6EA-0ABE-4B14-A017-C3D8F470778C}"), "XUnit.clr4", "Default property collector for XUnit.", new PathFinderPlugIn { Executable = "xunit.console.clr4.exe", PropertyName = "Path", SearchPaths = new[] { "%PATH%" } } ),
                new PropertyCollectorDefinition(new Guid("{731D25FD-C82A-471C-AF74-C8F8FD422346}"), "XUnit.clr4.x86", "Default property collector for XUnit.", new PathFinderPlugIn { Executable = "xunit.console.clr4.x86.exe", PropertyName = "Path", SearchPaths = new[] { "%PATH%" } } ),
            };
        }
        /// <summary>
        /// With a collector name put in place of {0}, the pattern matches that name alone or
        /// followed by a dot, so XUnit covers XUnit and XUnit.x86 but not XUnitRunner.
        /// </summary>
        public override string PropertyCollectorPattern => "^{0}(?:\\.|$)";

        /// <summary>
        /// When installing, the agent needs the chosen NuGet collector's Path property rather than
        /// an XUnit collector. An empty selection returns an explanatory string as the requirement,
        /// and Custom needs no collector property.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (InstallXUnit)
            {
                if (string.IsNullOrWhiteSpace(NuGetPropertyNamespace))
                {
                    return new[] { "'Using NuGet property is empty for action with name " + SafeExpandedName() + "'" };
                }

                if (!string.Equals("Custom", NuGetPropertyNamespace))
                {
                    return new[] { NuGetPropertyNamespace + ".Path" };
                }

                return new string[0];
            }


            return base.GetAgentRequirements();
        }

        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // The install runs as a separate NuGet action before the main action, and only
            // when installation is enabled.
            if (executionTiming != ActionExecutionTiming.AfterMainAction && InstallXUnit)
            {
                var xUnitVersion = GetNuGetXUnitVersionString();
                var packageId = GetNuGetXUnitPackageString();

                // ExcludeVersion false keeps the version in the package folder name, which
                // GetExecutablePath depends on; PackageID and Version come from the same helpers
                // that build that path, so the two stay in step.
                return new NuGetInstallAction
                {
                    SolutionDirectory = string.Empty,
                    Sources = NuGetSources,
                    Prerelease = NuGetPrerelease,
                    UseCache = NuGetUseCache,
                    RequireConsent = false,
                    Enabled = true,
                    Name = $"NuGet Install XUnit: {packageId}.{xUnitVersion}",
                    PackageID = packageId,
                    OutputDirectory = XUnitInstallationFolder,
                    Version = xUnitVersion,
                    PropertyNamespace = NuGetPropertyNamespace,
                    ConfigFile = string.Empty,
                    CustomProperty = NuGetCustomProperty,
                    EnablePackageRestore = false,
                    EnvironmentVariables = GetEnvironmentVars(),
                    ExcludeVersion = false,
                };
            }

            return null;
        }

        private string GetNuGetXUnitPackageString()
        {
            // Version 1.9 ships as a different package id than later versions.
            return Version == XUnitVersion.Version19 ? "xunit.runners" : "xunit.runner.console";
        }

        /// <summary>
        /// Fixed versions map to exact package versions; VersionCustom returns CustomVersion as
        /// given, and an enum value not listed throws.
        /// </summary>
        private string GetNuGetXUnitVersionString()
        {
            switch (Version)
            {
                case XUnitVersion.Version19:
                    return "1.9.2";
                case XUnitVersion.Version20:
                    return "2.0.0";
                case XUnitVersion.Version21:
                    return "2.1.0";
                case XUnitVersion.Version22:
                    return "2.2.0";
                case XUnitVersion.Version23:
                    return "2.3.0";
                case XUnitVersion.Version231:
                    return "2.3.1";
                case XUnitVersion.Version24:
                    return "2.4.0";
                case XUnitVersion.Version241:
                    return "2.4.1";
                case XUnitVersion.Version242:
                    return "2.4.2";
                case XUnitVersion.VersionCustom:
                    return CustomVersion;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns the tools subfolder with its leading backslash, or an empty string for 2.2 and
        /// earlier, whose runners sit directly in tools. Version 2.3 always uses net452, while 2.4
        /// and later use the selected target framework, e.g. \net472.
        /// </summary>
        private string GetNuGetXUnitTargetFrameworkFolder()
        {
            switch (Version)
            {
                case XUnitVersion.Version19:
                case XUnitVersion.Version20:
                case XUnitVersion.Version21:
                case XUnitVersion.Version22:
                    return string.Empty;
                case XUnitVersion.Version23:
                case XUnitVersion.Version231:
                {
                    var net452 = Enum.GetName(typeof(XUnitTargetFrameworkV2_3), XUnitTargetFrameworkV2_3.net452).ToLower();
                    return $"\\{net452}";
                }
                case XUnitVersion.Version24:
                case XUnitVersion.Version241:
                case XUnitVersion.Version242:
                case XUnitVersion.VersionCustom:
                {
                    var tfm = Enum.GetName(typeof(XUnitTargetFrameworkV2_4_Options), TargetFrameworkV24Option).ToLower();
                    return $"\\{tfm}";
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Hides the Using selection when the runner is installed, since GetExecutablePath then
        /// ignores it.
        /// </summary>
        public override bool PropertyNamespaceIsVisible() => !InstallXUnit;

        /// <summary>
        /// Checks unexpanded settings: an optional results path must be an .xml path, at least one
        /// non-blank assembly pattern must exist and each may use wildcards, and installation needs
        /// a folder plus a path when the NuGet collector is Custom. Each failure throws
        /// ValidationException before base validation runs.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (!string.IsNullOrWhiteSpace(ReportFilename))
            {
                ExpressionUtils.ValidateExpressionPathField(ReportFilename, "Results File", extension: ".xml");
            }

            // Reading FilePatterns here also moves a legacy FileName into the list, so an action
            // with only FileName set passes.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("Assembly File Patterns are required");
            }

            foreach (var filename in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(filename))
                {
                    ExpressionUtils.ValidateExpressionPathField(filename, "Assembly File Patterns", allowWildcards: true);
                }
            }

            if (InstallXUnit)
            {
                if (string.IsNullOrWhiteSpace(XUnitInstallationFolder))
                {
                    throw new ValidationException("Install XUnit To is required");
                }

                ExpressionUtils.ValidateExpressionPathField(XUnitInstallationFolder, "Install XUnit To");

                if (NuGetPropertyNamespace == "Custom")
                {
                    if (string.IsNullOrWhiteSpace(NuGetCustomProperty))
                    {
                        throw new ValidationException("Path is required");
                    }

                    ExpressionUtils.ValidateExpressionPathField(NuGetCustomProperty, "Path");
                }
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Clears the per-run caches so the next run matches assemblies and derives the results
        /// file name again instead of reusing the previous run's values.
        /// </summary>
        public override void Initialise()
        {
            _testFiles = null;
            _outputFilePath = null;
        }
    }
}
