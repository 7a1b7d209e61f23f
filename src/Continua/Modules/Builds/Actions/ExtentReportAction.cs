/*
 * Runs a command-line HTML report generator over test-runner results as a build action, and can
 * optionally install that tool first and register the generated reports with the server
 * afterwards. GetCommandLine turns the settings into -i or -d (plus --merge), -o and -r arguments,
 * and GetWorkingDirectory picks the folder the process starts in. When InstallExtent is set,
 * GetFirstAdditionalAction queues a NuGet install before the main action, and GetExecutablePath
 * points into that install folder. Both methods take the package version from
 * GetNuGetExtentVersionString, so the installed folder and the executed path agree.
 * OnExecutionComplete registers a single report (file or merge mode) or one report per result XML
 * file (directory mode without merge). Validate throws on the first missing or malformed required
 * field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Collections;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The default instance name embeds ${Path}. When ReportName is blank, OnExecutionComplete
    /// takes the part of the action name before "[", so an unrenamed action yields "Extent Report".
    /// </summary>
    [PlugIn("Testing", "Extent Report", DefaultInstanceName = "Extent Report [${Path}]", HelpUrlKey = "ExtentReportActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    [PlugInGroupOrder("NuGet", 2)]
    [PlugInGroupOrder("Report", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class ExtentReportAction : BuildExecuteAction, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// Selects between a single results file (-i) and a folder of results (-d). It also decides
        /// which field feeds Path, whether Merge is shown, and which report-registration branch
        /// OnExecutionComplete takes.
        /// </summary>
        public enum TestRunnerResultType
        {
            File,
            Directory
        }

        /// <summary>
        /// Mapped in GetCommandLine to the -r values "html" and "v3html". Html also marks
        /// registered reports as multi-file, and in the single-report branch it adds
        /// "dashboard.html" to the file patterns.
        /// </summary>
        public enum ReporterListType
        {
            Html,
            [System.ComponentModel.Description("v3-HTML")]
            V3html
        }
        
        /// <summary>
        /// Only used to choose the NuGet package version and the versioned install folder name.
        /// Latest and VersionCustom both resolve to "0.0.3", and the choice never reaches the
        /// command line.
        /// </summary>
        public enum ExtentVersion
        {
            [Description("Latest")]
            Latest,
            [Description("Version 0.0.3")]
            Version003,
            [Description("Version 0.0.2")]
            Version002,
            [Description("Custom")]
            VersionCustom
        }

        /// <summary>
        /// The stored enum value is compared as the text "File" or "Directory" by the visibility
        /// and conditional-value rules below.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Paths", "Results Type", Default = "File", Order = 1, Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public TestRunnerResultType ResultType { get; set; }

        /// <summary>
        /// Expanded with masking for the -i argument. The raw, unexpanded value is also used for
        /// the working directory and for the default report name.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Paths", "Results File", Order = 2, Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "The path and filename of the results file from the test runner to generate a report from. [-i]", PlaceHolderText = "$Workspace$\\results\\nunit.xml")]
        [VisibilityRule(nameof(ResultType), PlugInRuleOperator.EqualTo, "File")]
        /// <summary>
        /// Gets or sets the folder and file to use as the input file (-i option)
        /// </summary>
        public string ResultsFile { get; set; }

        /// <summary>
        /// Besides feeding -d, this is expanded again in OnExecutionComplete and its top-level
        /// *.xml files are enumerated to find per-file report folders.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Paths", "Results Directory", Order = 2, IsRequired = true, Expandable = true, Description = "The path of the directory containing multiple results files from the test runner to generate a report from. [-d]", PlaceHolderText = "$Workspace$\\results\\")]
        [VisibilityRule(nameof(ResultType), PlugInRuleOperator.EqualTo, "Directory")]
        /// <summary>
        /// Gets or sets the folder to use as the input folder (-d option)
        /// </summary>
        public string ResultsDirectory { get; set; }

        /// <summary>
        /// Never set by the methods here. The ConditionalValueRule copies ResultsFile or
        /// ResultsDirectory into it according to ResultType, giving the ${Path} in the default
        /// instance name a value.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Paths", "Path", Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule(nameof(ResultType), PlugInRuleOperator.EqualTo, "File", FieldIfTrue = nameof(ResultsFile), FieldIfFalse = nameof(ResultsDirectory))]
        public string Path { get; set; }

        /// <summary>
        /// Passed as -o. After the run, index.html is looked for directly in this folder in single
        /// or merge mode, and in a subfolder per result file otherwise.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Output Directory", Order = 4, Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "The path of the directory to output the report to. [-o]", PlaceHolderText = "$Workspace$\\output\\reports\\")]
        public string OutputDirectory { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Settings", "Reporter", Order = 5, Type = PlugInPropertyType.Selection,
            Default = "Html", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public ReporterListType ReporterList { get; set; }
        
        /// <summary>
        /// Defaults to Version003. Merge is hidden when Version002 is chosen.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Settings", "Extent Report Version", Order = 6, Description = "The version of the Extent CLI being used to generate the report.", Default = nameof(ExtentVersion.Version003), Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public ExtentVersion Version { get; set; }

        /// <summary>
        /// Only emitted as --merge in directory mode. It also sends OnExecutionComplete down the
        /// single-report branch, expecting one index.html in OutputDirectory.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Settings", "Merge results files", Order = 7, Type = PlugInPropertyType.Boolean, Description = "Merge multiple results files into a single report. [--merge]")]
        [VisibilityRule(nameof(ResultType), PlugInRuleOperator.EqualTo, "Directory")]
        [VisibilityRule(nameof(Version), PlugInRuleOperator.NotEqualTo, "Version002")]
        public bool Merge { get; set; }

        /// <summary>
        /// When false, OnExecutionComplete returns at once. Report folders are made relative with
        /// GetPathRelativeToWorkspace, which is why the output directory must lie in the workspace.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Settings", "Automatically register report with the server", Order = 8, Type = PlugInPropertyType.Boolean, Default = "True", HoverInformation = "Note that the output directory needs to be in the workspace to register the report with the server.")]
        public bool AutoReport { get; set; }

        /// <summary>
        /// When blank, a name is derived from the action name and non-word characters are replaced
        /// with underscores.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Report", "Name", Group = "Report", Order = 9, Expandable = true, MaxLength = 20, Validation = PluginValidationType.None, Description = "The name of the report shown on the report selection tab. This defaults to a name derived from the name of the action.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        public string ReportName { get; set; }

        /// <summary>
        /// Each line is expanded separately and the lines are joined with "\n" into one description
        /// shared by every registered report.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Report", "Description", Group = "Report", Order = 10, Type = PlugInPropertyType.Memo, Expandable = true, Description = "A description for the report shown as the tooltip title on the report selection tab.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        public string[] ReportDescription { get; set; }

        /// <summary>
        /// Copied unchanged onto every ActionReportInfo created in OnExecutionComplete.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Report", "Run Order", Group = "Report", Order = 11, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Default = "0", Description = "The order in which the reports are displayed. Reports with higher run order numbers appear to the right of those with lower numbers. If run order numbers are equal then reports are ordered by report creation time.")]
        [VisibilityRule(nameof(AutoReport), PlugInRuleOperator.EqualTo, "true")]
        public int RunOrder { get; set; }

        /// <summary>
        /// Switches the executable to the NuGet-installed copy and adds the install pre-action. It
        /// also replaces the agent requirements and hides PropertyNamespace.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Install Extent CLI on agent using NuGet", Order = 12, Type = PlugInPropertyType.Boolean)]
        public bool InstallExtent { get; set; }

        /// <summary>
        /// Lists collectors tagged "ExtentReport". The default collector declared in
        /// GetDefaultCollectors produces the namespace "ExtentReport.Default".
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Using", Order = 13, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "ExtentReport")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Custom Path", Type = PlugInPropertyType.Text, Order = 14, DependencyFieldName = nameof(PropertyNamespace), DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of NuGet executable.")]
        [VisibilityRule(nameof(PropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        #region NuGet install properties

        /// <summary>
        /// Given unexpanded to NuGetInstallAction as its output directory, and expanded by
        /// GetExecutablePath as the root of the executable path.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("NuGet", "Install Extent CLI To", Order = 50, Group = "NuGet", IsRequired = true, Type = PlugInPropertyType.Text, Default = "$Workspace$\\ExtentInstallation")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public string ExtentInstallationFolder { get; set; }

        /// <summary>
        /// Passed as-is to NuGetInstallAction.Sources.
        /// </summary>
        [DataMember(Order = 53)]
        [PlugInProperty("NuGet", "Sources", Order = 53, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, Description = "A list of packages sources to use for the install. Delimiter is semi-colon. Optional.", PlaceHolderText = "source_a;source_b;source_c", Group = "NuGet")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public string NuGetSources { get; set; }

        [DataMember(Order = 54)]
        [PlugInProperty("NuGet", "Install prerelease packages", Order = 54, Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Group = "NuGet")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetPrerelease { get; set; }

        [DataMember(Order = 55)]
        [PlugInProperty("NuGet", "Use cache", Order = 55, Description = "Use the machine cache as the first package source.", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "True", Group = "NuGet")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetUseCache { get; set; }

        /// <summary>
        /// Names the collector that locates NuGet on the agent. GetAgentRequirements turns a
        /// non-Custom value into the requirement "&lt;namespace&gt;.Path".
        /// </summary>
        [DataMember(Order = 56)]
        [PlugInProperty("Collector", "Using NuGet", Order = 56, Group = "NuGet", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter), ValueOptionsGetterTagFilter = "NuGet")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public string NuGetPropertyNamespace { get; set; }

        /// <summary>
        /// Only required and used when NuGetPropertyNamespace is "Custom". It is forwarded to
        /// NuGetInstallAction.CustomProperty.
        /// </summary>
        [DataMember(Order = 56)]
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 56, Group = "NuGet", DependencyFieldName = nameof(NuGetPropertyNamespace), DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule(nameof(NuGetPropertyNamespace), PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule(nameof(InstallExtent), PlugInRuleOperator.EqualTo, "true")]
        public string NuGetCustomProperty { get; set; }

        #endregion

        /// <summary>
        /// Arguments are added in a fixed order: input, then --merge, -o and -r. A blank field, or
        /// a field that expands to blank, leaves out its option entirely. For example, Directory
        /// mode with Merge set and Html gives -d "&lt;dir&gt;" --merge -o "&lt;out&gt;" -r html.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Automatically register report with server: {AutoReport}"), false);

            var processArguments = new ProcessArguments();
            switch (this.ResultType)
            {
                case TestRunnerResultType.File:
                    if (!string.IsNullOrWhiteSpace(this.ResultsFile))
                    {
                        var resultsFile = context.ExpandStringWithMask(this.ResultsFile, "Results File");
                        if (!string.IsNullOrWhiteSpace(resultsFile.Value))
                        {
                            // The masked form from ExpandStringWithMask is passed alongside the
                            // real value, and the path is double-quoted so spaces survive.
                            processArguments.AddWithValue("-i", resultsFile.Value, QuoteType.Double, false, maskedValue: resultsFile.MaskedValue);
                        }
                    }
                    break;
                case TestRunnerResultType.Directory:
                    if (!string.IsNullOrWhiteSpace(this.ResultsDirectory))
                    {
                        var resultsDirectory = context.ExpandStringWithMask(this.ResultsDirectory, "Results Directory");
                        if (!string.IsNullOrWhiteSpace(resultsDirectory.Value))
                        {
                            processArguments.AddWithValue("-d", resultsDirectory.Value, QuoteType.Double, false, maskedValue: resultsDirectory.MaskedValue);
                        }
                    }

                    // Added whenever Merge is set in directory mode, even if -d was left out
                    // because the directory expanded to blank.
                    if (this.Merge)
                    {
                        processArguments.Add("--merge", QuoteType.None);
                    }
                    break;
            }

            if (!string.IsNullOrWhiteSpace(this.OutputDirectory))
            {
                var outputDirectory = context.ExpandStringWithMask(this.OutputDirectory, "Output Directory");
                if (!string.IsNullOrWhiteSpace(outputDirectory.Value))
                {
                    processArguments.AddWithValue("-o", outputDirectory.Value, QuoteType.Double, false, maskedValue: outputDirectory.MaskedValue);
                }
            }

            // Any enum value outside the two known ones falls back to "html".
            string reporterType;
            switch (this.ReporterList)
            {
                case ReporterListType.Html: reporterType = "html"; break;
                case ReporterListType.V3html: reporterType = "v3html"; break;
                default: reporterType = "html"; break;
            }
            // Always added and unquoted, so -r is present even when no input or output option was.
            processArguments.AddWithValue("-r", reporterType, QuoteType.None);

            return processArguments;
        }

        /// <summary>
        /// Chooses by which fields are non-blank, not by ResultType. A non-blank ResultsDirectory
        /// wins first, then the folder holding ResultsFile, and otherwise the workspace path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            if (!string.IsNullOrWhiteSpace(this.ResultsDirectory))
            {
                string directory = context.ExpandSafeString(this.ResultsDirectory, "Results Directory");
                // Expansion uses ExpandSafeString, and the result is then anchored to the
                // workspace before being returned.
                directory = context.AnchorPathToWorkspace(directory);
                return directory;
            }

            if (!string.IsNullOrWhiteSpace(this.ResultsFile))
            {
                string file = context.ExpandSafeString(this.ResultsFile, "Results File");
                string filePath = context.AnchorPathToWorkspace(file);
                string directory = string.Empty;
                try
                {
                    // For example, "C:\ws\results\nunit.xml" gives "C:\ws\results". Any failure is
                    // rethrown as a SteppingException carrying the path and the original message.
                    directory = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(filePath);
                }
                catch (Exception ex)
                {
                    throw new SteppingException($"An error occurred while getting working directory from the results file '{filePath}'. Details: {ex.Message}", ex);
                }
                return directory;
            }

            // Reached only when both result fields are blank.
            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Declares one agent-side collector in namespace "ExtentReport.Default". It searches
        /// %PATH% for extent.exe and stores the location in the property "Path".
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{75E7D115-2251-4F1E-8FCD-ED48CA06C7FF}"),
                    "ExtentReport.Default", // Resulting property namespace
                    "Default property collector for Extent CLI.",
                    new PathFinderPlugIn
                    {
                        Executable = "extent.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PATH%" }
                    }, PropertyCollectorRunOn.Agent)
            };
        }

        /// <summary>
        /// Once {0} is replaced with a namespace, such as "ExtentReport", it matches "ExtentReport"
        /// and "ExtentReport.Path" but not "ExtentReportX".
        /// </summary>
        public override string PropertyCollectorPattern => @"^{0}(?:\.|$)";

        /// <summary>
        /// With NuGet install on, the requirement is the NuGet collector's Path property instead of
        /// the report tool's. A blank namespace returns a parenthesised message naming the action
        /// as the requirement, and "Custom" returns none.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (InstallExtent)
            {
                if (string.IsNullOrWhiteSpace(NuGetPropertyNamespace))
                {
                    return new string[] { "(Using NuGet property is empty for action with name " + SafeExpandedName() + ")" };
                }
                if (!string.Equals("Custom", NuGetPropertyNamespace))
                {
                    return new string[] { NuGetPropertyNamespace + ".Path" };
                }
                return Enumerable.Empty<string>();
            }
            return base.GetAgentRequirements();
        }

        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // The NuGet install runs only before the main action, and only when
            // installation is enabled. In every other case null means no extra action.
            if (executionTiming == ActionExecutionTiming.AfterMainAction || !InstallExtent)
            {
                return null;
            }
            
            // This must match the version used by GetExecutablePath, or the executed path would
            // point at a folder that was never installed.
            var version = GetNuGetExtentVersionString();

            // ExcludeVersion is false, so NuGet installs into a folder named "extent.<version>",
            // which is the layout GetExecutablePath builds on.
            return new NuGetInstallAction
            {
                SolutionDirectory = string.Empty,
                Sources = NuGetSources,
                Prerelease = NuGetPrerelease,
                UseCache = NuGetUseCache,
                RequireConsent = false,
                Enabled = true,
                Name = $"NuGet Install Extent CLI: extent.{version}",
                PackageID = "extent",
                OutputDirectory = ExtentInstallationFolder,
                Version = version,
                PropertyNamespace = NuGetPropertyNamespace,
                ConfigFile = string.Empty,
                CustomProperty = NuGetCustomProperty,
                EnablePackageRestore = false,
                EnvironmentVariables = GetEnvironmentVars(),
                ExcludeVersion = false
            };
        }

        /// <summary>
        /// For example, an install folder expanding to "C:\ws\ExtentInstallation" with Version002
        /// gives "C:\ws\ExtentInstallation\extent.0.0.2\tools\extent.exe". Without install, the
        /// base class resolves the path from the chosen collector.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (InstallExtent) // Is installed using NuGet?
            {
                var expFolder = context.ExpandSafeString(ExtentInstallationFolder, "Extent CLI Installation Folder");
                var version = GetNuGetExtentVersionString();
                return $@"{expFolder}\extent.{version}\tools\extent.exe";
            }
            return base.GetExecutablePath(context);
        }

        /// <summary>
        /// Maps the selection to a NuGet version string: Version002 gives "0.0.2", and every other
        /// value, including Latest and VersionCustom, gives "0.0.3".
        /// </summary>
        private string GetNuGetExtentVersionString()
        {
            switch (Version)
            {
                case ExtentVersion.Latest:
                //Take on latest version as default
                case ExtentVersion.Version003:
                    return "0.0.3";
                case ExtentVersion.Version002:
                    return "0.0.2";
                //Take on latest version as default
                default:
                    return "0.0.3";
            }
        }

        /// <summary>
        /// Mirrors the VisibilityRule on PropertyNamespace: the collector choice is hidden whenever
        /// NuGet installation is used.
        /// </summary>
        public override bool PropertyNamespaceIsVisible()
        {
            return !InstallExtent;
        }

        /// <summary>
        /// Builds the list of reports to register and then registers them. Each early return here
        /// skips base.OnExecutionComplete: AutoReport off, no index.html in single mode, a failed
        /// file enumeration, or any exception. exitCode is never changed in this method.
        /// </summary>
        protected override void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
        {
            if (!AutoReport)
            {
                return;
            }
            try
            {
                var reportName = context.ExpandSafeString(this.ReportName, "Report Name");
                var reportDescriptions = context.ExpandSafeStrings(this.ReportDescription, "Report Description");
                // A null result from expansion becomes an empty description instead of failing the
                // join.
                var reportDescription = reportDescriptions == null ? string.Empty : string.Join("\n", reportDescriptions);
                var outputDirectory = context.ExpandSafeString(this.OutputDirectory, "Output Directory");

                var reports = new List<ActionReportInfo>();
                // File mode always lands here. In directory mode only Merge does, since the tool
                // then writes one report straight into OutputDirectory.
                if (this.ResultType == TestRunnerResultType.File || this.Merge) // File ... or merge?
                {
                    // Skip auto-report when there are no results to register
                    if (!File.Exists(PathUtilities.Combine(outputDirectory, "index.html")))
                    {
                        return;
                    }

                    //The HTML-report.
                    if (string.IsNullOrWhiteSpace(reportName))
                    {
                        // Report name is not defined. Use part of action name before the [.
                        reportName = StringExtensions.SplitOnFirstMatch(this.Name, "[", out var _).Trim();
                        // Worked case: the default name "Extent Report [${Path}]" splits to
                        // "Extent Report". With ResultsFile "$Workspace$\results\nunit.xml" it
                        // becomes "Extent report for nunit.xml", using the raw, unexpanded field
                        // and the file name passed through Snip.
                        if (reportName.Equals("Extent Report", StringComparison.CurrentCultureIgnoreCase)) // Default name?
                        {
                            reportName = string.IsNullOrWhiteSpace(ResultsFile)
                                ? reportName
                                : "Extent report for " + Alphaleonis.Win32.Filesystem.Path.GetFileName(ResultsFile).Snip(15, -1, " … ");
                        }
                        // Characters other than word characters, space, hyphen, dot and the
                        // ellipsis become underscores. For example, "Build/Tests" becomes
                        // "Build_Tests".
                        reportName = System.Text.RegularExpressions.Regex.Replace(reportName, @"[^\w \-\.…]", "_");
                    }

                    // Stored relative to the workspace. The index.html path inside it is relative
                    // too, built by combining an empty root with the file name.
                    var relativeReportFolder = context.GetPathRelativeToWorkspace(outputDirectory);

                    //This is the original merge or single-file version. Expecting to always produce only 1 report per stage.
                    var report = new ActionReportInfo(context.StageId, reportName, reportDescription,
                                relativeReportFolder,
                                PathUtilities.Combine(string.Empty, "index.html"),
                                DateTime.UtcNow)
                    {
                        MultipleFiles = ReporterList == ReporterListType.Html,
                        FilePatterns = ReporterList == ReporterListType.Html ? new string[] { "index.html", "dashboard.html" } : new string[] { "index.html" },
                        RunOrder = RunOrder
                    };

                    // Logged before registration. If RegisterReportFiles later throws, only the
                    // error message from the catch block follows.
                    context.SendLogMessage(new Message(MessageStatusType.Information, $"Registering report '{reportName}' with the server."), false);
                    reports.Add(report);
                }
                else //not merge
                {
                    // Directory mode without merge: the tool is expected to write one subfolder
                    // per result XML file under OutputDirectory.
                    IEnumerable<string> files = Enumerable.Empty<string>();
                    // Expanded with masking, but only the real Value is used for enumeration.
                    var workingFolder = context.ExpandStringWithMask(this.ResultsDirectory, "Working Folder").Value;
                    try
                    {
                        //Need to be separated HTML-results per .xml.
                        files = Directory.EnumerateFiles(workingFolder, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
                    }
                    catch (Exception ex)
                    {
                        // Enumeration failure is logged and nothing is registered, not even
                        // reports from other files.
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while getting list of files in directory '{workingFolder}'. {ex.Message}"), false);
                        return;
                    }

                    // Unlike the single-report branch, the default name is not replaced with a
                    // file-based name here. Each report instead gets its file name appended in
                    // parentheses.
                    if (string.IsNullOrWhiteSpace(reportName))
                    {
                        // Report name is not defined. Use part of action name before the [.
                        reportName = StringExtensions.SplitOnFirstMatch(this.Name, "[", out var _).Trim();
                        reportName = System.Text.RegularExpressions.Regex.Replace(reportName, @"[^\w \-\.…]", "_");
                    }

                    // Only *.xml files directly in the results directory are considered, and
                    // subfolders are ignored.
                    foreach (var f in files)
                    {
                        var fileInfo = new FileInfo(f);
                        var fileName = fileInfo.Name;
                        // Strips the extension to find the report folder. For example,
                        // "suite-a.xml" gives "suite-a", so index.html is expected at
                        // "<output>\suite-a\index.html".
                        var reportPartName = fileName.Substring(0, fileName.Length - fileInfo.Extension.Length);
                        var htmlFolder = PathUtilities.Combine(outputDirectory, reportPartName);

                        //We don't expect to register any more reports than we can produce in OnExecutionComplete, but check the HTML-file exists.
                        if (File.Exists(PathUtilities.Combine(htmlFolder, "index.html")))
                        {
                            var relativeHtmlFolder = context.GetPathRelativeToWorkspace(htmlFolder);
                            var relativeName = System.Text.RegularExpressions.Regex.Replace(reportPartName, @"[^\w -\.]", "_").Snip(15, -1, " … ");

                            // For example, "Extent Report (suite-a)". Each file without a
                            // generated index.html is skipped silently.
                            var subReportName = $"{reportName} ({relativeName})";

                            // The positional arguments set MultipleFiles when Html is chosen, no
                            // file patterns, and the configured RunOrder.
                            var report = new ActionReportInfo(context.StageId, subReportName, reportDescription,
                                relativeHtmlFolder,
                                PathUtilities.Combine(string.Empty, "index.html"),
                                DateTime.UtcNow, ReporterList == ReporterListType.Html, null, RunOrder);

                            context.SendLogMessage(new Message(MessageStatusType.Information, $"Registering report '{subReportName}' with the server."), false);
                            reports.Add(report);
                        }
                    }
                }

                // Register the report files.
                context.RegisterReportFiles(reports);
            }
            catch (Exception ex)
            {
                // Covers expansion, file-check and registration failures alike. Only a log entry
                // results, and the build step itself is not failed here.
                context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while registering report files: {ex.Message}"), false);
                return;
            }

            // Reached only after registration ran, which can include an empty list when no
            // per-file reports were found.
            base.OnExecutionComplete(context, ref exitCode);
        }

        /// <summary>
        /// Reports failures by throwing ValidationException instead of returning false, stopping at
        /// the first problem. It checks the results field for the current ResultType, then the
        /// output directory, then the install settings, and finally the base rules.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            switch (ResultType)
            {
                case TestRunnerResultType.File:
                    if (string.IsNullOrWhiteSpace(this.ResultsFile))
                        throw new ValidationException("Results File is required");
                    ExpressionUtils.ValidateExpressionPathField(this.ResultsFile, "Results File", false, false);
                    break;
                case TestRunnerResultType.Directory:
                    if (string.IsNullOrWhiteSpace(this.ResultsDirectory))
                        throw new ValidationException("Results Directory is required");
                    ExpressionUtils.ValidateExpressionPathField(this.ResultsDirectory, "Results Directory", false, true);
                    break;
                default:
                    // Guards against a stored ResultType value outside the two enum members.
                    throw new ValidationException("Test Runner Results must be either a file or directory.");
            }

            if (string.IsNullOrWhiteSpace(this.OutputDirectory))
                throw new ValidationException("Output Directory is required");
            ExpressionUtils.ValidateExpressionPathField(this.OutputDirectory, "Output Directory", false, true);

            if (this.InstallExtent)
            {
                if (string.IsNullOrWhiteSpace(this.ExtentInstallationFolder))
                {
                    throw new ValidationException("Install Extent CLI To is required");
                }
                ExpressionUtils.ValidateExpressionPathField(ExtentInstallationFolder, "Install Extent CLI To", false, true);

                // A custom NuGet path is only required when "Custom" is chosen. Other namespaces
                // are resolved through agent requirements instead.
                if (this.NuGetPropertyNamespace == "Custom")
                {
                    if (string.IsNullOrWhiteSpace(this.NuGetCustomProperty))
                    {
                        throw new ValidationException("Path is required");
                    }
                    ExpressionUtils.ValidateExpressionPathField(NuGetCustomProperty, "Path", false, false);
                }
            }
            // Only reached when every check above passed, so the base result decides.
            return base.Validate(context);
        }
    }
}
