/*
 * Builds a build action that runs the ReportGenerator command-line tool over code-coverage files,
 * and can first install the tool from NuGet onto the agent. When InstallReportGenerator is set,
 * several members change behaviour together. GetFirstAdditionalAction returns a NuGetInstallAction
 * that runs before the main action. GetAgentRequirements asks for the NuGet collector's path.
 * GetExecutablePath searches the install folder for the ReportGenerator.exe that best fits the
 * chosen version and .NET target. Otherwise the executable comes from the base class, with
 * GetDefaultCollectors supplying the folders where collectors look for it. GetCommandLine turns
 * the settings into tool options, and Validate rejects blank required fields and formats the
 * chosen version lacks. OnExecutionComplete registers the generated report files with the server
 * when AutoReport is on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Collections;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using NuGet.Versioning;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Report Generator action. Capable of both (A) installing ReportGenerator and (b) parsing and/or converting coverage reports.
    /// </summary>
    [DataContract]
    [PlugIn("Code Coverage", "ReportGenerator", DefaultInstanceName = "ReportGenerator [${Reports}]",
        HelpUrlKey = "ReportGeneratorActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("ReportGenerator", 1)]
    [PlugInGroupOrder("Filters", 2)]
    [PlugInGroupOrder("NuGet", 3)]
    [PlugInGroupOrder("Report", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    public class ReportGeneratorAction : BuildExecuteAction, IRequireable, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        #region Nuget Installation Properties and methods
        /// <summary>
        /// Captures the folder text between '\ReportGenerator.' and the next backslash. For
        /// example, '...\ReportGenerator.5.4.1\tools\net8.0\ReportGenerator.exe' yields '5.4.1'.
        /// The file name itself never matches, because no backslash follows 'exe'.
        /// GetExecutablePath hands it to NuGetInstallationHelper to read the installed version from
        /// each found path. This only works because GetFirstAdditionalAction installs with
        /// ExcludeVersion = false, so the package folder keeps its version suffix. The match is
        /// case-sensitive.
        /// </summary>
        private static readonly Regex _extractVersionRegex = new Regex(@"\\ReportGenerator\.(?<Version>[^\\]*)\\", RegexOptions.Compiled);

        /// <summary>
        /// .Net 6 and higher no longer offer .Net 5 as an option. To use the older version you need to download the portable version.
        /// This may be moot at this point as we choose the latest version at install time instead.
        /// Leaving .Net 5 in here in case a user wants to warm off it.
        /// </summary>
        public enum ReportGeneratorFrameworkVersion
        {
            /// <summary>
            /// Latest is 0, so it is the value an unset property takes. GetDotNetToolVersionString
            /// maps each member to the target-framework folder name searched for. Latest maps to
            /// 'net7.0', so it does not pick the newest framework folder present.
            /// </summary>
            [Description("Latest")] Latest = 0,
            [Description(".Net 9")] Net9 = 1,
            [Description(".Net 8")] Net8 = 2,
            [Description(".Net 7")] Net7 = 3,
            [Description(".Net 6")] Net6 = 4,
            [Description(".Net 5")] Net5 = 5,
            [Description(".Net Core 3.1")] Net31 = 6,
            [Description(".Net Framework 4.7")] Net47 = 7,
        }

        /// <summary>
        /// The numeric values grow as the tool version gets older, so they must never be compared
        /// to order versions. Ordering goes through GetReportGeneratorVersion, which maps each
        /// member to the exact package version from GetReportGeneratorVersionString.
        /// </summary>
        public enum ReportGeneratorVersion
        {
            [Description("Latest")] Latest = 0,
            [Description("Version 5.4")] Version54 = 1,
            [Description("Version 5.3")] Version53 = 2,
            [Description("Version 5.2")] Version52 = 3,
            [Description("Version 5.1")] Version51 = 4,
            [Description("Version 5.0")] Version50 = 5,
            [Description("Version 4.8")] Version48 = 6,
            [Description("Version 4.7")] Version47 = 7,
            [Description("Version 4.6")] Version46 = 8,
            [Description("Version 4.5")] Version45 = 9,
            [Description("Version 4.4")] Version44 = 10,
            [Description("Version 4.3")] Version43 = 11,
            [Description("Version 4.2")] Version42 = 12,
            [Description("Version 4.1")] Version41 = 13,
            [Description("Version 4.0")] Version40 = 14,
            [Description("Version 3.1")] Version31 = 15,
            [Description("Version 3.0")] Version30 = 16,
            /// <summary>
            /// VersionCustom maps to an empty version string. GetReportGeneratorVersion then turns
            /// it into the highest possible NuGetVersion, so Validate flags no format as
            /// unsupported for it. GetExecutablePath then prefers the newest installed build.
            /// </summary>
            [Description("Custom")] VersionCustom = int.MaxValue
        }

        /// <summary>
        /// Version of the ReportGenerator to be installed
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "ReportGenerator Version",
            Order = 15,
            Description = "The version of the ReportGenerator being used to generate the report.",
            Default = "Latest", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
        )]
        public ReportGeneratorVersion Version { get; set; }
        

        /// <summary>
        /// Flag whether the ReportGenerator tool should be installed on the agent or used from path on the agent.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "Install ReportGenerator on agent using NuGet",
            Order = 16,
            Type = PlugInPropertyType.Boolean)]
        public bool InstallReportGenerator { get; set; }

        /// <summary>
        /// Property name space. Other actions can use this pattern to collect the needed properties from a PropertyCollector
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Settings", "Using",
            Order = 17,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "ReportGenerator")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "false")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// custom path to NuGet tool on agent.
        /// </summary>
        /// <remarks><database>$reform_ignore</database></remarks>
        [DataMember(Order = 18)]
        [PlugInProperty("Settings", "Custom Path",
            Type = PlugInPropertyType.Text,
            Order = 18,
            DependencyFieldName = "PropertyNamespace", DependencyValue = "Custom",
            IsRequired = true,
            Description = "Directory and filename of NuGet executable.")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "false")]
        public override string CustomProperty { get; set; }

        /// <summary>
        /// The .Net version to install the ReportGenerator for
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", ".Net Version",
            Order = 16,
            Description = "The version of the .Net that the ReportGenerator should run for.",
            Default = "Latest", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
        )]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "false")]
        public ReportGeneratorFrameworkVersion DotNetVersion { get; set; }

        /// <summary>
        /// The folder where the generator is installed.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("NuGet", "Install ReportGenerator To",
            Order = 50,
            Group = "NuGet",
            IsRequired = true,
            Type = PlugInPropertyType.Text,
            Default = @"$Workspace$\ReportGeneratorInstallation")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public string ReportGeneratorInstallationFolder { get; set; }

        /// <summary>
        /// A list of packages sources to use for the install. Delimiter is semi-colon? Optional, default = all sources in nuget.config
        /// </summary>
        [DataMember(Order = 53)]
        [PlugInProperty("NuGet", "Sources",
            Order = 53,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "A list of packages sources to use for the install. Delimiter is semi-colon. Optional.",
            PlaceHolderText = "source_a;source_b;source_c",
            Group = "NuGet")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetSources { get; set; }

        /// <summary>
        /// Consider prerelease packages when installing or updating packages.
        /// </summary>
        [DataMember(Order = 54)]
        [PlugInProperty("NuGet", "Install prerelease packages",
            Order = 54,
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Group = "NuGet")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetPrerelease { get; set; }

        /// <summary>
        /// Use the machine cache as the first package source. This argument is only valid if the packages.config or solution item is specified.
        /// </summary>
        [DataMember(Order = 55)]
        [PlugInProperty("NuGet", "Use cache",
            Order = 55,
            Description = "Use the machine cache as the first package source.",
            Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Boolean,
            Default = "True",
            Group = "NuGet")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public bool NuGetUseCache { get; set; }

        /// <summary>
        /// Property name space. Other actions can use this pattern to collect the needed properties from a PropertyCollector
        /// </summary>
        [DataMember(Order = 56)]
        [PlugInProperty("Collector", "Using NuGet",
            Order = 56,
            Group = "NuGet",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "NuGet")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetPropertyNamespace { get; set; }

        /// <summary>
        /// custom path to NuGet tool on agent.
        /// </summary>
        /// <remarks><database>$reform_ignore</database></remarks>
        [DataMember(Order = 56)]
        [PlugInProperty("Runtime", "Path",
            Type = PlugInPropertyType.Text,
            Order = 56,
            Group = "NuGet",
            DependencyFieldName = "NuGetPropertyNamespace", DependencyValue = "Custom",
            IsRequired = true,
            Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule("NuGetPropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [VisibilityRule("InstallReportGenerator", PlugInRuleOperator.EqualTo, "true")]
        public string NuGetCustomProperty { get; set; }

        #endregion

        /// <summary>
        /// Specifies the coverage reports that should be parsed (separated by ;). Supports wildcards.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("ReportGenerator", "Reports",
            Order = 1,
            Type = PlugInPropertyType.Memo,
            MaxLength = 10240,
            Description = "The coverage reports that should be parsed. Wildcards are allowed. [-reports]",
            Group = "ReportGenerator",
            IsRequired = true,
            Expandable = true,
            Patternable = true,
            PlaceHolderText = @"$Workspace$\output\codeCoverage.xml")]
        public string[] Reports { get; set; }

        /// <summary>
        /// Specifies the directory where the generated report should be saved.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("ReportGenerator", "Target Directory",
            Order = 2,
            Group = "ReportGenerator",
            Type = PlugInPropertyType.Text,
            IsRequired = true,
            Expandable = true,
            Description = "The directory where the generated report should be saved. [-targetdir]",
            PlaceHolderText = @"$Workspace$\output\")]
        public string TargetDirectory { get; set; }

        /// <summary>
        /// Specifies the output formats and scope (separated by ;). Values: {Html,HtmlSummary,HtmlChart,TextSummary}
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("ReportGenerator", "Report Types",
            Order = 3,
            Group = "ReportGenerator",
            Type = PlugInPropertyType.MultipleSelection,
            IsRequired = true,
            Description = "The output formats and scope. [-reporttypes]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public ReportGeneratorReportType[] ReportTypes { get; set; }

        /// <summary>
        /// Used when HTML chosen for Report Type
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("ReportGenerator", "HTML Report Type",
            Order = 4,
            Group = "ReportGenerator",
            Type = PlugInPropertyType.Selection,
            IsRequired = true,
            Description = "The HTML output format and scope.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("ReportTypes", PlugInRuleOperator.Contains, "Html")]
        public ReportGeneratorHtmlReportTypes HtmlReportType { get; set; }

        /// <summary>
        /// Specifies optional source directories because coverage reports can contain classes without path information. (separated by ;)
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Source Directories",
            Order = 5,
            Type = PlugInPropertyType.Memo,
            MaxLength = 10240,
            Description = "Directories which contain the corresponding source code.",
            HoverInformation = "These are used if the coverage report contains classes without path information. [-sourcedirs]",
            Group = "Options",
            Expandable = true,
            PlaceHolderText = @"$Workspace$\output\source")]
        public string[] SourceDirectories { get; set; }

        /// <summary>
        /// Specifies optional assembly filters that should be included or excluded in the report. (separated by ;)
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Filters", "Assembly Filters",
            Order = 6,
            Type = PlugInPropertyType.Memo,
            MaxLength = 10240,
            Description = "List of assemblies that should be included (+) or excluded (-) in the report. [-assemblyfilters]",
            HoverInformation = "Exclusion filters take precedence over inclusion filters. Wildcards are allowed.",
            PlaceHolderText = @"+*",
            Group = "Filters",
            Expandable = true)]
        public string[] Filters { get; set; }

        /// <summary>
        /// Specifies optional class filters that should be included or excluded in the report. (separated by ;)
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Filters", "Class Filters",
            Order = 7,
            Type = PlugInPropertyType.Memo,
            MaxLength = 10240,
            Description = "List of classes that should be included (+) or excluded (-) in the report. [-classfilters]",
            HoverInformation = "Exclusion filters take precedence over inclusion filters. Wildcards are allowed.",
            PlaceHolderText = @"+*",
            Group = "Filters",
            Expandable = true)]
        public string[] ClassFilters { get; set; }

        /// <summary>
        /// Specifies an optional directory for storing persistent coverage information. Can be used in future reports to show coverage evolution.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Options", "History Directory",
            Order = 8,
            Group = "Options",
            Type = PlugInPropertyType.Text,
            IsRequired = false,
            Expandable = true,
            HoverInformation = "Note that this directory should be outside of the workspace directory to avoid being cleaned up. You should also make use of shared resources to deal with concurrency issues if multiple builds are running at the same time.",
            Description = "Optional directory for storing persistent coverage information. Can be used in future reports to show coverage evolution. [-historydir]")]
        public string HistoryDirectory { get; set; }

        /// <summary>
        /// Optional Tag or Build version
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Tag",
            Order = 9,
            Group = "Options",
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "Optional tag or build version. [-tag]",
            PlaceHolderText = "$Build.Version$")]
        public string Tag { get; set; }

        /// <summary>
        /// Level of details to write to standard output
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Verbosity",
            Order = 10,
            Default = "Verbose",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Group = "Options")]
        public ReportGeneratorVerbosity Verbosity { get; set; }

        /// <summary>
        /// Specifies whether to register HTML and text reports with server.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Automatically register HTML and text reports with server",
            Order = 11,
            Default = "False",
            Description = "The target directory needs to be in the workspace to register the report with the server.",
            VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.Or,
            Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("ReportTypes", PlugInRuleOperator.Contains, "Html")]
        [VisibilityRule("ReportTypes", PlugInRuleOperator.Contains, "HtmlSummary")]
        [VisibilityRule("ReportTypes", PlugInRuleOperator.Contains, "HtmlChart")]
        [VisibilityRule("ReportTypes", PlugInRuleOperator.Contains, "TextSummary")]
        public bool AutoReport { get; set; }

        /// <summary>
        /// Report name
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Report", "Name", Group = "Report", Order = 12, Expandable = true,
            MaxLength = 20,
            Validation = PluginValidationType.None,
            Description = "The name of the report - shown on the report selection tab. This defaults to a name derived from the name of the action")]
        [VisibilityRule("AutoReport", PlugInRuleOperator.EqualTo, "true")]
        public string ReportName { get; set; }

        /// <summary>
        /// The report description
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Report", "Description", Group = "Report", Order = 13,
            Type = PlugInPropertyType.Memo,
            Expandable = true,
            Description = "A description for the report  - shown as the tooltip title on the report selection tab.")]
        [VisibilityRule("AutoReport", PlugInRuleOperator.EqualTo, "true")]
        public string[] ReportDescription { get; set; }

        /// <summary>
        /// Type of build report
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Report", "Run Order",
            Group = "Report",
            Order = 14,
            Type = PlugInPropertyType.Numeric,
            UseSmallInputBox = true,
            Default = "0",
            Description = "The order in which the reports are displayed. Reports with higher run order numbers appear to the right of those with lower numbers. If run order numbers are equal then reports are ordered by report creation time.")]
        [VisibilityRule("AutoReport", PlugInRuleOperator.EqualTo, "true")]
        public int RunOrder { get; set; }

        #region Constructor - Command Line creation

        /// <summary>
        /// Create the arguments for the command line instruction. This is done as a string value so the user could be made to write the whole command line if wished.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // ReportGenerator reads its options as '-name:value', which is why ':' is given here
            // as the separator rather than a space. Every option below is added only when it has a
            // non-blank value, except -verbosity, which is always added.
            var arguments = new ProcessArguments(":");

            // All Reports entries are expanded and joined with ';' into the single value the tool
            // expects. A masked copy is produced alongside so it can travel with the real value.
            // Reports is not null-checked here, unlike the later arrays.
            string reportsValue = ArrayToString(context, Reports, ";", out string maskedReportsValue, true, "Reports");
            // If every entry expands to blank, -reports is left out entirely rather than passed
            // empty.
            if (!String.IsNullOrWhiteSpace(reportsValue))
            {
                // Always quoted because the joined paths can contain spaces, and the ';' list must
                // reach the tool as one argument.
                arguments.AddWithValue("-reports", reportsValue, QuoteType.Always, false, maskedValue: maskedReportsValue);
            }


            if (!String.IsNullOrWhiteSpace(TargetDirectory))
            {
                // Required so this is one area that does not allow empty values. 
                MaskedString expanded = context.ExpandStringWithMask(TargetDirectory, "Target Directory");
                // The expanded value goes on the command line; the masked form is kept with it
                // through maskedValue.
                string targetDirectoryValue = expanded.Value;
                string maskedTargetDirectoryValue = expanded.MaskedValue;
                // Checked again after expansion, because non-blank text can still expand to
                // nothing. In that case -targetdir is left off.
                if (!String.IsNullOrWhiteSpace(targetDirectoryValue))
                {
                    arguments.AddWithValue("-targetdir", targetDirectoryValue, QuoteType.Always, false,
                        maskedValue: maskedTargetDirectoryValue);
                }
            }

            // Builds one ';'-separated list of report type names. The Html entry is swapped for
            // the name of the chosen HtmlReportType member. For example, ReportTypes {Html,
            // TextSummary} with HtmlReportType X gives 'X;TextSummary'.
            if ((ReportTypes != null) && (ReportTypes.Any()))
            {
                string reportTypeValue = string.Empty;
                foreach (ReportGeneratorReportType rt in ReportTypes)
                {
                    // Enum.GetName returns null for a value with no named member. Appending null
                    // adds nothing, so such a value simply drops out of the list.
                    string name = Enum.GetName(typeof(ReportGeneratorReportType), rt);

                    if (rt == ReportGeneratorReportType.Html)
                        name = Enum.GetName(typeof(ReportGeneratorHtmlReportTypes), HtmlReportType);

                    // The separator goes in only once something is already in the list, so no
                    // leading ';' appears.
                    if (!String.IsNullOrWhiteSpace(reportTypeValue))
                    {
                        reportTypeValue += ";";
                    }

                    reportTypeValue += name;
                }

                // Not quoted and not masked: the value is made only of enum member names, which
                // cannot contain spaces or user text.
                arguments.AddWithValue("-reporttypes", reportTypeValue, QuoteType.None, false);
            }


            // The null-or-empty check skips the expansion call when no source directories are set.
            // The blank check after it covers entries that all expand to nothing.
            if ((SourceDirectories != null) && (SourceDirectories.Any()))
            {
                // Joined with ';' the same way as Reports, with its own display label for
                // expansion.
                string sourceDirectoriesValue = ArrayToString(context, SourceDirectories, ";", out string maskedSourceDirectoriesValue, true,
                    "Source Directories");
                if (!String.IsNullOrWhiteSpace(sourceDirectoriesValue))
                {
                    arguments.AddWithValue("-sourcedirs", sourceDirectoriesValue, QuoteType.Always, false,
                        maskedValue: maskedSourceDirectoriesValue);
                }
            }


            // Optional, unlike the target directory. A blank setting, or one that expands to
            // blank, means -historydir is not passed.
            if (!String.IsNullOrWhiteSpace(HistoryDirectory))
            {
                // Required so this is one area that does not allow empty values. 
                MaskedString expanded = context.ExpandStringWithMask(HistoryDirectory, "History Directory");
                string historyDirectoryValue = expanded.Value;
                string maskedHistoryDirectoryValue = expanded.MaskedValue;
                if (!String.IsNullOrWhiteSpace(historyDirectoryValue))
                {
                    arguments.AddWithValue("-historydir", historyDirectoryValue, QuoteType.Always, false,
                        maskedValue: maskedHistoryDirectoryValue);
                }
            }

            // Filter entries such as '+*' or '-Tests*' are expanded and joined unchanged. The tool
            // reads the leading '+' or '-' itself.
            if ((Filters != null) && (Filters.Any()))
            {
                string assemblyFiltersValue = ArrayToString(context, Filters, ";", out string maskedAssemblyFiltersValue, true, "Filters");
                if (!String.IsNullOrWhiteSpace(assemblyFiltersValue))
                {
                    arguments.AddWithValue("-assemblyfilters", assemblyFiltersValue, QuoteType.Always, false,
                        maskedValue: maskedAssemblyFiltersValue);
                }
            }

            // Class filters follow the same path as assembly filters and are passed as
            // -classfilters. The label given to ArrayToString is 'Filters'.
            if ((ClassFilters != null) && (ClassFilters.Any()))
            {
                string classFiltersValue = ArrayToString(context, ClassFilters, ";", out string maskedClassFiltersValue, true, "Filters");
                if (!String.IsNullOrWhiteSpace(classFiltersValue))
                {
                    arguments.AddWithValue("-classfilters", classFiltersValue, QuoteType.Always, false,
                        maskedValue: maskedClassFiltersValue);
                }
            }

            // The tag, often an expression such as '$Build.Version$', is expanded before use. It
            // is dropped when the result is blank.
            if (!String.IsNullOrWhiteSpace(Tag))
            {
                MaskedString expanded = context.ExpandStringWithMask(Tag, "Tag");
                string tagValue = expanded.Value;
                string maskedTagValue = expanded.MaskedValue;
                if (!String.IsNullOrWhiteSpace(tagValue))
                {
                    arguments.AddWithValue("-tag", tagValue, QuoteType.Always, false,
                        maskedValue: maskedTagValue);
                }
            }

            // Always passed, even at the default, so the tool's output level matches the setting.
            // An enum name needs no quoting.
            arguments.AddWithValue("-verbosity", Enum.GetName(typeof(ReportGeneratorVerbosity), Verbosity), QuoteType.None, false);

            return arguments;
        }

        /// <summary>
        /// Supplies the property collectors offered for this action. Each definition has a fixed
        /// Guid, a name, a description and a PathFinderPlugIn that looks for reportgenerator.exe
        /// and stores the hit in the 'Path' property. Each runs on the agent. The names start with
        /// 'ReportGenerator', which is what PropertyCollectorPattern and the 'ReportGenerator' tag
        /// filter on PropertyNamespace match against.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // Search paths are tried in the listed order, so framework-specific folders come
            // before plain ones. Only some collectors end with '%PATH%'. The .Net Framework 4.7,
            // .Net Core 3.1, .Net 5, .Net 6 and .Net 7 collectors find the tool only in their
            // listed folders. Environment.UserName is read when this array is built, so it names
            // the account running this method.
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{4e421b28-3b92-440f-b73a-58e49adffc5c}"),
                    "ReportGenerator.Default",
                    "Default property collector for ReportGenerator.",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            // First probable loc new dot net runner
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net47",
                            @"%PROGRAMFILES%\ReportGenerator\net47",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net47",
                            // Second probable loc new dot net runner
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net47",
                            @"%PROGRAMFILES%\ReportGenerator\net47",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net47",
                            // Other loc
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator",
                            @"%PROGRAMFILES%\ReportGenerator",
                            @"%PROGRAMFILES(x86)%\ReportGenerator",
                            @"%PATH%",
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{91f49177-623d-40bb-b163-b129ab149965}"),
                    "ReportGenerator.3",
                    "Property collector for ReportGenerator version 3.",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths =new[]
                        {
                            // First probable loc new dot net runner
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator",
                            @"%PROGRAMFILES%\ReportGenerator",
                            @"%PROGRAMFILES(x86)%\ReportGenerator",
                            @"%PATH%",
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{ba3bd4cd-3feb-49db-b414-05250f01f3f6}"),
                    "ReportGenerator.4",
                    "Property collector for ReportGenerator version 4.",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            // First probable loc new dot net runner
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net47",
                            @"%PROGRAMFILES%\ReportGenerator\net47",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net47",
                            @"%PATH%",
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{b420b8fd-1008-4d7d-b142-fd9126762ff4}"),
                    "ReportGenerator.Net.Framework.4.7",
                    "Property collector for ReportGenerator version 4 or above for use with .Net Framework 4.7",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            // First probable loc new dot net runner
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net47",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net47",
                            @"%PROGRAMFILES%\ReportGenerator\net47",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net47",
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{7a0567ae-927c-4103-935a-1d3102de9337}"),
                    "ReportGenerator.Net.Core.3.1",
                    "Property collector for ReportGenerator version 5 or above for use with .Net Core 3.1",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\netcoreapp3.1",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\netcoreapp3.1",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\netcoreapp3.1",
                            @"%PROGRAMFILES%\ReportGenerator\netcoreapp3.1",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\netcoreapp3.1"
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{5f8f7b4f-c6c6-47e0-89c4-79eaf3189673}"),
                    "ReportGenerator.Net.5",
                    "Property collector for ReportGenerator version 4.8 or above for use with .Net 5",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net5.0",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net5.0",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net5.0",
                            @"%PROGRAMFILES%\ReportGenerator\net5.0",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net5.0"
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{1f8b26f0-9150-4c0c-85a1-9ceaf56db914}"),
                    "ReportGenerator.Net.6",
                    "Property collector for ReportGenerator version 5 or above for use with .Net 6",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net6.0",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net6.0",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net6.0",
                            @"%PROGRAMFILES%\ReportGenerator\net6.0",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net6.0"
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
                new PropertyCollectorDefinition(
                    new Guid("{637c6be5-2089-4d49-8e44-41a4c796fc37}"),
                    "ReportGenerator.Net.7",
                    "Property collector for ReportGenerator version 5.1.11 or above for use with .Net 7",
                    new PathFinderPlugIn
                    {
                        Executable = "reportgenerator.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            @"C:\Users\administrator\AppData\Local\Apps\ReportGenerator\net7.0",
                            @"C:\Users\admin\AppData\Local\Apps\ReportGenerator\net7.0",
                            @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\ReportGenerator\net7.0",
                            @"%PROGRAMFILES%\ReportGenerator\net7.0",
                            @"%PROGRAMFILES(x86)%\ReportGenerator\net7.0"
                        },
                    },
                    PropertyCollectorRunOn.Agent
                ),
            };
        }

        /// <summary>
        /// With {0} filled by a name such as 'ReportGenerator', the pattern matches that name alone
        /// or followed by a dot. So 'ReportGenerator.Net.7' matches, but a name like
        /// 'ReportGeneratorX' does not.
        /// </summary>
        public override string PropertyCollectorPattern
        {
            // The dot is escaped, and the group is non-capturing; it only has to end the prefix at
            // a dot or at the end of the name.
            get { return @"^{0}(?:\.|$)"; }
        }

        /// <summary>
        /// The working directory is taken from the target directory's path text, not from the
        /// executable's location.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string safeTragetDirectory = context.ExpandSafeString(TargetDirectory, "Target Directory");
            try
            {
                // With a trailing backslash, as in the placeholder '$Workspace$\output\', the
                // directory name is the target folder itself. Without one, it is the parent
                // folder. A root path gives null.
                return Path.GetDirectoryName(safeTragetDirectory);
            }
            catch (Exception e)
            {
                // Any failure from the path call is rethrown as a SteppingException. The message
                // quotes the expanded value and keeps the original exception as the inner
                // exception.
                throw new SteppingException($"An error occurred while getting working directory from the target directory " +
                                            $"file '{safeTragetDirectory}'. Details: " + e.Message, e);
            }
        }

        #endregion

        #region Execute
        /// <summary>
        /// When the tool is installed through NuGet, the agent must offer the NuGet tool, not
        /// ReportGenerator, so the requirement is built from NuGetPropertyNamespace.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (InstallReportGenerator)
            {
                if (string.IsNullOrWhiteSpace(NuGetPropertyNamespace))
                {
                    // A blank namespace returns a single entry that is a message naming this
                    // action, not a property name.
                    return new[] {$"'Using NuGet property is empty for action with name {SafeExpandedName()}'"};
                }
                // This is an ordinal, case-sensitive comparison. Any namespace other than exactly
                // 'Custom', say 'X', requires the agent property 'X.Path'.
                if (!string.Equals("Custom", NuGetPropertyNamespace))
                {
                    return new[] {NuGetPropertyNamespace + ".Path"};
                }

                // 'Custom' needs no agent property, because NuGetCustomProperty supplies the NuGet
                // path directly.
                return Enumerable.Empty<string>();
            }
            // Without installation, the base class decides the requirements.
            return base.GetAgentRequirements();
        }
        /// <summary>
        /// Returns the extra action to run around this one. Only a NuGet install before the main
        /// action is ever produced; every other case returns null.
        /// </summary>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            // Nothing runs after the main action, and nothing at all when the tool is found on the
            // agent instead of installed.
            if (executionTiming == ActionExecutionTiming.AfterMainAction || !InstallReportGenerator)
                return null;

            // Latest resolves to the same pinned version as Version54, '5.4.1'. VersionCustom
            // gives an empty string, so the step name then ends in 'ReportGenerator.'.
            string version = GetReportGeneratorVersionString(Version);
            // ExcludeVersion = false keeps the version in the package folder name, such as
            // 'ReportGenerator.5.4.1', which GetExecutablePath later parses. OutputDirectory is
            // passed unexpanded, the same text GetExecutablePath expands and searches.
            return new NuGetInstallAction
            {
                SolutionDirectory = string.Empty,
                Sources = NuGetSources,
                Prerelease = NuGetPrerelease,
                UseCache = NuGetUseCache,
                RequireConsent = false,
                Enabled = true,
                Name = "NuGet Install ReportGenerator CLI: ReportGenerator." + version,
                PackageID = "ReportGenerator",
                OutputDirectory = ReportGeneratorInstallationFolder,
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
        /// Maps each menu choice to a pinned package version. The same strings serve as the NuGet
        /// install version and, through GetReportGeneratorVersion, as the thresholds in
        /// GetUnSupportedFormats.
        /// </summary>
        private string GetReportGeneratorVersionString(ReportGeneratorVersion version)
        {
            switch (version)
            {
                case ReportGeneratorVersion.Version54: return "5.4.1";
                case ReportGeneratorVersion.Version53: return "5.3.11";
                case ReportGeneratorVersion.Version52: return "5.2.4";
                case ReportGeneratorVersion.Version51: return "5.1.26";
                case ReportGeneratorVersion.Version50: return "5.0.4";
                case ReportGeneratorVersion.Version48: return "4.8.13";
                case ReportGeneratorVersion.Version47: return "4.7.1";
                case ReportGeneratorVersion.Version46: return "4.6.7";
                case ReportGeneratorVersion.Version45: return "4.5.8";
                case ReportGeneratorVersion.Version44: return "4.4.7";
                case ReportGeneratorVersion.Version43: return "4.3.9";
                case ReportGeneratorVersion.Version42: return "4.2.20";
                case ReportGeneratorVersion.Version41: return "4.1.10";
                case ReportGeneratorVersion.Version40: return "4.0.15";
                case ReportGeneratorVersion.Version31: return "3.1.2";
                case ReportGeneratorVersion.Version30: return "3.0.2";
                case ReportGeneratorVersion.VersionCustom: return string.Empty;  // No override given so default to latest release
                // Reached by Latest and by any value without a case, pinning them to the newest
                // listed version.
                default: return "5.4.1";
            }
        }
        /// <summary>
        /// Turns the pinned string into a comparable NuGetVersion. An empty or unparsable string
        /// becomes version 2147483647.0.0, which compares above every real version. For example,
        /// VersionCustom gives '' and so the maximum, while Version51 gives 5.1.26.
        /// </summary>
        private NuGetVersion GetReportGeneratorVersion(ReportGeneratorVersion version)
        {
            string reportGeneratorVersion = GetReportGeneratorVersionString(version);
            bool parsed = NuGetVersion.TryParse(reportGeneratorVersion, out NuGetVersion nugetVersion);
            var maxVersion = string.IsNullOrEmpty(reportGeneratorVersion) || !parsed
                ? new NuGetVersion(Int32.MaxValue, 0, 0)
                : nugetVersion;
            return maxVersion;
        }
        /// <summary>
        /// Gives the target-framework folder name used to filter found executables, such as
        /// 'net8.0'. An empty result, for any value without a case, turns the filter off in
        /// GetExecutablePath.
        /// </summary>
        private string GetDotNetToolVersionString(ReportGeneratorFrameworkVersion version)
        {
            switch (version)
            {
                case ReportGeneratorFrameworkVersion.Net9:
                    return "net9.0";
                case ReportGeneratorFrameworkVersion.Net8:
                    return "net8.0";
                case ReportGeneratorFrameworkVersion.Net7:
                    return "net7.0";
                case ReportGeneratorFrameworkVersion.Net6:
                    return "net6.0";
                case ReportGeneratorFrameworkVersion.Net5:
                    return "net5.0";
                case ReportGeneratorFrameworkVersion.Net31:
                    return "netcoreapp3.1";
                case ReportGeneratorFrameworkVersion.Net47:
                    return "net47";
                case ReportGeneratorFrameworkVersion.Latest:
                    return "net7.0";
                default:
                    return string.Empty;
            }
        }

        /// <inheritdoc />
        protected override void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
        {
            // Just check the settings
            if (!AutoReport)
            {
                // Returning here also skips the base OnExecutionComplete call at the end of the
                // method.
                return;
            }

            try
            {
                // A user-given report name is used as expanded. Only a derived name goes through
                // the default-name logic and the character clean-up below.
                string reportName = context.ExpandSafeString(ReportName, "Report Name");
                if (string.IsNullOrWhiteSpace(reportName))
                {
                    // The action name is cut at its first '[' and trimmed. The default instance
                    // name 'ReportGenerator [${Reports}]' therefore becomes 'ReportGenerator'.
                    reportName = Name.SplitOnFirstMatch("[", out _).Trim();

                    // Only the first Reports entry is used for naming. If it is blank, nothing is
                    // registered and the method returns early.
                    string reportFile = Reports.Length > 0 ? Reports[0] : null;
                    if (string.IsNullOrWhiteSpace(reportFile))
                    {
                        return;
                    }

                    // A name still equal to the tool's own name, in any case, is replaced with one
                    // built from the first report's file name. For example,
                    // '$Workspace$\output\codeCoverage.xml' gives 'Report for ' followed by
                    // 'codeCoverage.xml' shortened by Snip(15).
                    if (reportName.Equals("ReportGenerator", StringComparison.CurrentCultureIgnoreCase))
                    {
                        reportName = string.IsNullOrWhiteSpace(reportFile)
                            ? reportName
                            : "Report for " + Path.GetFileName(reportFile).Snip(15);
                    }

                    // Each character that is not a word character, space, hyphen, dot or '…'
                    // becomes '_'. For example, 'Cov:Report' becomes 'Cov_Report'.
                    reportName = Regex.Replace(reportName, @"[^\w \-\.…]", "_");
                }

                // Added title
                string[] reportDescriptionStrings = context.ExpandSafeStrings(ReportDescription, "Report Description");
                // Each description line becomes one line of the tooltip text. A null result gives
                // an empty description.
                string reportDescription = reportDescriptionStrings == null ? string.Empty : string.Join("\n", reportDescriptionStrings);

                // The report is registered by its path relative to the workspace, so the target
                // directory has to sit inside the workspace, as the AutoReport setting says.
                string targetDirectory = context.ExpandSafeString(TargetDirectory, "Target Directory");
                // GetPathRelativeToWorkspace is given the expanded absolute path.
                string relativeTargetDirectory = context.GetPathRelativeToWorkspace(targetDirectory);

                // Create reports to register, 3 possible types index.htm, summary.htm, CoverageHistory.htm
                var reportsToRegister = new List<ActionReportInfo>();
                // A null ReportTypes throws here. That exception is caught below and logged as an
                // error instead of ending the step.
                for (int i = 0; i < ReportTypes.Length; i++)
                {
                    bool hasAdditionalFiles = false;
                    string[] additionalFiles = null;
                    string reportMainFile;
                    ReportGeneratorReportType type = ReportTypes[i];
                    switch (type)
                    {
                        // The HTML report is the only one registered with extra files: its page,
                        // script, stylesheet and the icon_*.svg pattern, which matches many icons.
                        // The main file index.htm is also listed among them.
                        case ReportGeneratorReportType.Html:
                            reportMainFile = "index.htm";
                            hasAdditionalFiles = true;
                            additionalFiles = new[] {"index.htm", "main.js", "icon_*.svg", "report.css"};
                            break;
                        case ReportGeneratorReportType.HtmlSummary:
                            reportMainFile = "summary.htm";
                            break;
                        case ReportGeneratorReportType.TextSummary:
                            reportMainFile = "summary.txt";
                            break;
                        case ReportGeneratorReportType.MarkdownSummary:
                            reportMainFile = "summary.md";
                            break;
                        case ReportGeneratorReportType.MarkdownDeltaSummary:
                            reportMainFile = "summary_diff.md";
                            break;
                        case ReportGeneratorReportType.MarkdownSummaryGithub:
                            reportMainFile = "summary_github.md";
                            break;
                        case ReportGeneratorReportType.MarkdownDeltaSummaryGithub:
                            reportMainFile = "summary_github_diff.md";
                            break;                        
                        case ReportGeneratorReportType.MarkdownAssembliesSummary:
                            reportMainFile = "Assemblies.md";
                            break;
                        case ReportGeneratorReportType.HtmlChart:
                            reportMainFile = "CoverageHistory.htm";
                            break;
                        // Other types, such as Cobertura, SonarQube, Lcov and Clover, have no
                        // viewable main file listed here. They are skipped, so nothing is
                        // registered for them.
                        default:
                            continue;
                    }

                    // Only create a report for the output file requested via the tick boxes in the action.
                    if (Alphaleonis.Win32.Filesystem.File.Exists(PathUtilities.Combine(targetDirectory, reportMainFile)))
                    {
                        // The type name is added only when several types are selected, so the
                        // server shows distinct names. For example, 'Coverage' becomes 'Coverage
                        // (HtmlSummary)'. The count includes types that are skipped above.
                        string reportSubName = reportName;
                        if (ReportTypes.Length > 1)
                            reportSubName += $" ({type})";

                        // The registration records the stage, the display name, the
                        // workspace-relative folder, the main file and a UTC timestamp. It also
                        // carries the additional-file list and the run order that sets tab
                        // position.
                        var ari = new ActionReportInfo(context.StageId, reportSubName, reportDescription,
                            relativeTargetDirectory, reportMainFile, DateTime.UtcNow,
                            hasAdditionalFiles, additionalFiles, RunOrder);

                        // The debug message shows the base report name, not the name with the type
                        // suffix.
                        context.SendLogMessage(
                            new Message(MessageStatusType.Debug,
                                $"Registering report '{reportName}' of type '{type}' with the server. Main filename is '{reportMainFile}'.",
                                true));
                        // Now add to our (potential) list
                        reportsToRegister.Add(ari);
                    }
                }

                // Use overload to register multiple action-generated reports in one call.
                context.RegisterReportFiles(reportsToRegister);
            }
            catch (Exception e)
            {
                // A registration failure is only logged as an error. exitCode is not changed here,
                // so the step's result stays as the tool left it.
                context.SendLogMessage(
                    new Message(MessageStatusType.Error, "An error occurred while registering report files: " + e.Message, true));
            }

            // Reached after registration, whether or not it succeeded.
            base.OnExecutionComplete(context, ref exitCode);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Checks run in a fixed order and throw a ValidationException at the first failure.
        /// Required fields come first, then path syntax, then format support for the chosen
        /// version. Only the format check gathers all problems into one message.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Needs at least one non-blank entry. For example, {"", " "} fails just as null does.
            if (Reports == null || !Reports.Any(f => !string.IsNullOrWhiteSpace(f)))
                throw new ValidationException("Reports is required");

            if (string.IsNullOrWhiteSpace(TargetDirectory))
                throw new ValidationException("Target Directory is required");

            // Blank report entries are allowed and skipped. Only non-blank patterns are checked as
            // path expressions.
            foreach (string reportPattern in Reports)
            {
                if (!string.IsNullOrWhiteSpace(reportPattern))
                    reportPattern.ValidateExpressionPathField("Reports", true);
            }
            // The target directory is known to be non-blank here, because of the check above.
            TargetDirectory.ValidateExpressionPathField("Target Directory", isDirectory: true);

            // Source directories are optional. A null array or blank entries pass without a check.
            if (SourceDirectories != null)
            {
                foreach (string sourceDir in SourceDirectories)
                {
                    if (!string.IsNullOrWhiteSpace(sourceDir))
                        sourceDir.ValidateExpressionPathField("Source Directories", isDirectory: true);
                }
            }

            if (!string.IsNullOrWhiteSpace(HistoryDirectory))
            {
                HistoryDirectory.ValidateExpressionPathField("History Directory", isDirectory: true);
            }
            // Keys are the first supporting version, such as '4.8'. Values are the display names
            // of selected formats that need it.
            Dictionary<string, List<string>> unSupportedFormats = GetUnSupportedFormats();
            if (unSupportedFormats.Count > 0)
            {
                // With Version50 and both Markdown Assemblies Summary and Markdown Summary GitHub
                // selected, the message gets one line per key, in insertion order. The lines read
                // '... - supported as of version (5.3)' and then '... - supported as of version
                // (5.1)'.
                string errorMessage = "The following report formats are not supported is the currently selected " +
                                      "version of ReportGenerator:";
                foreach (KeyValuePair<string, List<string>> formatInfo in unSupportedFormats)
                {
                    // Each list is joined into a comma-separated English phrase before the version
                    // is appended.
                    errorMessage += "\n" + formatInfo.Value.ToCommaDelimitedEnglishSentance() + " - supported as of version (" + formatInfo.Key + ")";
                }

                throw new ValidationException(errorMessage);
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Not all currently selected stuff in UI is supported in the version of ReportGenerator selected
        /// Marks versions at either end as max and min marker so currently set at min marker version
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, List<string>> GetUnSupportedFormats()
        {
            // Walks down a staircase of feature thresholds, from newest to oldest. At each step, a
            // chosen version at or above the threshold stops the walk. Otherwise the formats that
            // arrived at that threshold are added, and the walk continues to the next older one.
            // For example, Version52 is 5.2.4, which is below 5.3.11 but at least 5.1.26. So only
            // the 5.3 check applies. Latest (5.4.1) and VersionCustom (the maximum) return an
            // empty result at once.
            NuGetVersion reportGeneratorVersion = GetReportGeneratorVersion(Version);
            var result = new Dictionary<string, List<string>>();
            // Thresholds are the pinned patch versions, so 'at least 5.3' here means at least
            // 5.3.11.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version53)) // First version to support it
                return result;

            List<string> unSupportedLines = new List<string>();
            // ReportTypes must be non-null once the chosen version is below the first threshold,
            // because Enumerable.Contains throws on a null source.
            if (ReportTypes.Contains(ReportGeneratorReportType.MarkdownAssembliesSummary)) unSupportedLines.Add("Markdown Assemblies Summary");
            // A key is added only when something is listed under it, so an empty result means
            // every selected format is supported.
            if (unSupportedLines.Count > 0)
                result.Add("5.3", unSupportedLines);

            // Versions from 5.1.26 up stop here. Older ones also check the formats that need 5.1.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version51)) // First version to support it
                return result;

            unSupportedLines = new List<string>();
            if (ReportTypes.Contains(ReportGeneratorReportType.MarkdownSummaryGithub)) unSupportedLines.Add("Markdown Summary GitHub");
            if (ReportTypes.Contains(ReportGeneratorReportType.MarkdownDeltaSummary)) unSupportedLines.Add("Markdown Delta Summary");
            if (ReportTypes.Contains(ReportGeneratorReportType.MarkdownDeltaSummary)) unSupportedLines.Add("Markdown Delta Summary");
            // The HTML sub-types are checked only when Html itself is among the report types.
            if (ReportTypes.Contains(ReportGeneratorReportType.Html))
            {
                if (HtmlReportType == ReportGeneratorHtmlReportTypes.HtmlInline_AzurePipelines_Light) unSupportedLines.Add("HTML - Inline - Azure Pipelines Light");
                if (HtmlReportType == ReportGeneratorHtmlReportTypes.Html_Light) unSupportedLines.Add("HTML - Light");
                if (HtmlReportType == ReportGeneratorHtmlReportTypes.Html_BlueRed) unSupportedLines.Add("HTML - Blue/Red");
            }
            if (unSupportedLines.Count > 0)
                result.Add("5.1", unSupportedLines);

            // Versions from 4.8.13 up stop here.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version48)) // First version to support it
                return result;

            unSupportedLines = new List<string>();
            // The 4.8 key is added only when Markdown Summary is selected.
            if (ReportTypes.Contains(ReportGeneratorReportType.MarkdownSummary))
            {
                unSupportedLines.Add("Markdown Summary");
                result.Add("4.8", unSupportedLines);
            }

            // Versions from 4.5.8 up stop here.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version45)) // First version to support it
                return result;

            unSupportedLines = new List<string>();    
            if (ReportTypes.Contains(ReportGeneratorReportType.Clover))
            {
                unSupportedLines.Add("Clover");
                result.Add("4.5", unSupportedLines);

            }
            // Versions from 4.3.9 up stop here.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version43)) // First version to support it
                return result;

            unSupportedLines = new List<string>();              
            if (ReportTypes.Contains(ReportGeneratorReportType.Lcov))
            {
                unSupportedLines.Add("Lcov");
                result.Add("4.3", unSupportedLines);
            }

            // Only versions below 4.0.15, which here means 3.1.2 and 3.0.2, go past this point.
            if (reportGeneratorVersion >= GetReportGeneratorVersion(ReportGeneratorVersion.Version40)) // First version to support it
                return result;

            // This is the first version to support these now so these are the überbase of any changes
            unSupportedLines = new List<string>();
            // These formats and the two HTML sub-types below are reported as needing version 4.0.
            if (ReportTypes.Contains(ReportGeneratorReportType.Cobertura)) unSupportedLines.Add("Cobertura");
            if (ReportTypes.Contains(ReportGeneratorReportType.SonarQube)) unSupportedLines.Add("SonarQube");
            if (ReportTypes.Contains(ReportGeneratorReportType.Html))
            {
                if (HtmlReportType == ReportGeneratorHtmlReportTypes.HtmlInline_AzurePipelines)
                    unSupportedLines.Add("Inline - Azure Pipelines");
                if (HtmlReportType == ReportGeneratorHtmlReportTypes.HtmlInline_AzurePipelines_Dark)
                    unSupportedLines.Add("Inline - Azure Pipelines Dark");
            }
            if (unSupportedLines.Count > 0)
                result.Add("4.0", unSupportedLines);

            // Each threshold key appears at most once, because each step uses its own literal key.
            return result;
        }
        #endregion
        /// <summary>
        /// For an installed tool, picks the ReportGenerator.exe under the install folder. An exact
        /// version match wins at once. Otherwise the newest build below the required version is
        /// chosen, and failing that the newest build found. Only paths containing the chosen
        /// framework folder are considered.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // Without installation, the base class supplies the path, from the property collector
            // chosen in PropertyNamespace.
            if(!InstallReportGenerator) // i.e. someone else handles this
                return base.GetExecutablePath(context);

            // The folder is expanded the same way at each call, so it has to match the
            // OutputDirectory given to the NuGet install.
            string reportGeneratorInstallDir = context.ExpandSafeString(ReportGeneratorInstallationFolder, "ReportGenerator Installation Folder");

            // Latest yields 'net7.0' here, so only net7.0 builds are considered for it.
            string dotNetVersion = GetDotNetToolVersionString(DotNetVersion);
            if (Directory.Exists(reportGeneratorInstallDir))
            {
                var reportGeneratorFiles = PathUtilities.EnumerateFilesSafe(reportGeneratorInstallDir, "ReportGenerator.exe");
                if (reportGeneratorFiles.Any())
                {
                    NuGetVersion requiredVersion = GetReportGeneratorVersion(Version);
                    // The two trackers start at 0.0.0, so any parsed version beats them.
                    NuGetVersion lastVersion = new NuGetVersion(0, 0, 0);
                    NuGetVersion bestVersion = new NuGetVersion(0, 0, 0);
                    string bestLocation = null;
                    string latestLocation = null;
                    foreach (string location in reportGeneratorFiles)
                    {
                        // The match is on path text, case-sensitive, with backslashes on both
                        // sides. So Net8 accepts '...\tools\net8.0\ReportGenerator.exe' but not a
                        // 'net8.0-windows' folder. An empty framework string accepts every path.
                        if (String.IsNullOrEmpty(dotNetVersion) || location.Contains(@"\" + dotNetVersion + @"\"))
                        {
                            // The version comes from the package folder name through
                            // _extractVersionRegex, for example 5.4.1 from
                            // 'ReportGenerator.5.4.1'.
                            NuGetVersion foundVersion = NuGetInstallationHelper.GetVersionFromInstallationPath(location, _extractVersionRegex);
                            // An exact match ends the search immediately, without looking at the
                            // remaining files.
                            if (foundVersion == requiredVersion) return location;

                            // Tracks the newest version strictly below the required one. For
                            // example, with 5.3.11 required and 5.2.4 and 5.4.1 installed, this
                            // ends at 5.2.4.
                            if ((foundVersion > lastVersion) && (foundVersion < requiredVersion))
                            {
                                lastVersion = foundVersion;
                                bestLocation = location;
                            }

                            // Separately tracks the newest version of all, which is used only when
                            // nothing below the required version was found.
                            if (foundVersion > bestVersion)
                            {
                                bestVersion = foundVersion;
                                latestLocation = location;
                            }
                        }
                    }

                    // Continuing the example, 5.2.4 is returned. If only 5.4.1 were installed, it
                    // would be returned instead. If no path passed the framework filter, both are
                    // null and the method returns null.
                    return bestLocation ?? latestLocation; // Default to first one found
                }
            }

            // Reached when the folder does not exist or holds no ReportGenerator.exe. The result
            // has a literal '*' in place of the package folder, for example
            // '...\ReportGeneratorInstallation\*\net7.0\ReportGenerator.exe'.
            string returnedLocation = reportGeneratorInstallDir + @"\*";
            // The framework segment is added only when a framework name is known. Without one, the
            // path is '<folder>\*\ReportGenerator.exe'.
            if (!String.IsNullOrEmpty(dotNetVersion))
            {
                returnedLocation = returnedLocation + @"\" + dotNetVersion;
            }
            returnedLocation = returnedLocation + @"\ReportGenerator.exe"; // Expected location

            return returnedLocation;
        }
    }
}
