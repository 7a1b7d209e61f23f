/*
 * Builds the command line, working directory and validation for a coverage reporting step that
 * turns one or more coverage files into a report. GetCommandLine lists the coverage files as
 * positional arguments. It then adds the output path, the report type and format joined as
 * "Type:Format", and further "//" switches, some always present and some only when set, expanding
 * and anchoring path fields to the workspace. GetWorkingDirectory and Validate both treat
 * OutputPath as a directory for FullCoverageReport and as a file for every other report type, so
 * the two must change together. The collectors from GetDefaultCollectors look for
 * ncover.reporting.exe under names that PropertyCollectorPattern matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{    
    [DataContract]    
    [PlugIn("Code Coverage", "NCover Reporting", DefaultInstanceName = "NCover Reporting [${ProjectName}]", HelpUrlKey = "NCoverReportingActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]    
    public class NCoverReportingAction : BuildExecuteAction, IRequireable
    {
        #region Settings
        /// <summary>
        /// Each non-blank entry becomes its own positional argument ahead of all switches. Blank
        /// entries are accepted as long as at least one entry is non-blank.
        /// </summary>
        [PlugInProperty("Reporting", "Coverage Files", MaxLength = 10240, Type = PlugInPropertyType.Memo, IsRequired = true, Expandable = true, Description = "A list of coverage files to use as a basis for your reports. Wildcards are allowed.", PlaceHolderText = @"$Workspace$\Output\ncoverreport.xml")]
        [DataMember(Order = 1)]
        public string[] CoverageFiles { get; set; }

        /// <summary>
        /// Expanded without a mask and sent as "//p" only when non-blank. Validate does not check
        /// it.
        /// </summary>
        [PlugInProperty("Reporting", "Project Name", Type = PlugInPropertyType.Text, Expandable = true, Description = "Specifies the name of the project for HTML output. [//project]", PlaceHolderText = "Project Name")]
        [DataMember(Order = 2)]
        public string ProjectName { get; set; }

        /// <summary>
        /// Expanded with a mask and emitted as "//bi" with both the real and masked values, only
        /// when non-blank.
        /// </summary>
        [PlugInProperty("Reporting", "Build ID", Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Specify the build ID for the MergedCoverageDataFileName. Defaults to the build ID of the first coverage data file loaded. [//build-id]", PlaceHolderText = "1234")]
        [DataMember(Order = 3)]
        public string BuildId { get; set; }

        /// <summary>
        /// When non-blank, it is path-checked in Validate and passed anchored as "//at".
        /// </summary>
        [PlugInProperty("Trends", "Append Trend To File", Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Creates or appends trend data to a file. [//append-trend]", PlaceHolderText = @"$Workspace$\Output\myproject.trend")]
        [DataMember(Order = 4)]
        public string AppendTrend { get; set; }

        /// <summary>
        /// When non-blank, it is path-checked in Validate and passed anchored as "//lt".
        /// </summary>
        [PlugInProperty("Trends", "Load Trend From File", Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Loads saved trend data to use in a trend report. [//loadtrend]", PlaceHolderText = @"$Workspace$\Output\myproject.trend")]
        [DataMember(Order = 5)]
        public string LoadTrend { get; set; }

        /// <summary>
        /// A switch with no value: true adds "//ifb" and false adds nothing.
        /// </summary>
        [PlugInProperty("Options", "Ignore failed builds. [//ignorefailedbuilds]", Group = "Options", Type = PlugInPropertyType.Boolean)]
        [DataMember(Order = 6)]
        public bool IgnoreFailedBuilds { get; set; }

        /// <summary>
        /// Always emitted as "//tu" with its decimal text, so the default of 10 yields "//tu 10".
        /// GetCommandLine does not check the sign itself.
        /// </summary>
        [PlugInProperty("Options", "Top Uncovered To Show", Group = "Settings", Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger, Default = "10", IsRequired = true, Description = "By default, only reports the top 10 most uncovered items in the \"Top Uncovered\" reports. Set this value to control how many are shown. [//topuncovered]")]
        [DataMember(Order = 7)]
        public int TopToReport { get; set; }

        /// <summary>
        /// None suppresses the "//so" switch entirely. Any other member is passed by name, for
        /// example "//so CoveragePercentageAscending".
        /// </summary>
        [PlugInProperty("Options", "Sort Report Elements By", Group = "Settings", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 8)]
        public SortElementsBy SortBy { get; set; }
        
        /// <summary>
        /// Always emitted as "//hi" with the member name, so the default None is sent as "//hi
        /// None".
        /// </summary>
        [PlugInProperty("Options", "Hide Report Elements", Group = "Settings", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 9)]
        public HideElements Hide { get; set; }

        /// <summary>
        /// Validate passes ".xslt" to its path check; this is the only field given an extension
        /// there.
        /// </summary>
        [PlugInProperty("Options", "XSLT Override File", Group = "Settings", Type = PlugInPropertyType.Text, Expandable = true, Description = "Provide an override XSLT file for the reports. [//xslt]", PlaceHolderText = @"$Workspace$\Output\mycustomfile.xslt")]
        [DataMember(Order = 10)]
        public string XsltFile { get; set; }

        
        /// <summary>
        /// Validated as a directory when ReportType is FullCoverageReport and as a file otherwise.
        /// GetWorkingDirectory follows the same split.
        /// </summary>
        [PlugInProperty("Output", "Output Path", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, Description = "The output path for all generated reports. This should be the path to a directory for a Full Coverage Report and a file for every other report type. [//outputpath]")]
        [DataMember(Order = 11)]
        public string OutputPath { get; set; }

        /// <summary>
        /// Combined with ReportFormat into the single "//or" value, for example "Summary:Xml".
        /// </summary>
        [PlugInProperty("Output", "Report Type", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
        [DataMember(Order = 12)]
        public ReportTypes ReportType { get; set; }

        [PlugInProperty("Output", "Report Format", Default = "Html", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), IsRequired = true)]
        [DataMember(Order = 13)]
        public ReportFormats ReportFormat { get; set; }

        /// <summary>
        /// Member names are formatted into "//or" after the colon, so renaming a member changes the
        /// switch text.
        /// </summary>
        public enum ReportFormats {Html, Xml}
        /// <summary>
        /// Each member except None is passed by name through ToString as the "//so" value, so
        /// renaming a member changes the command line.
        /// </summary>
        public enum SortElementsBy
        {
            None,
            Name,
            ClassLine,
            CoveragePercentageAscending,
            CoveragePercentageDescending,
            UnvisitedSequencePointsAscending,
            UnvisitedSequencePointsDescending,
            VisitCountAscending,
            VisitCountDescending,
            FunctionCoverageAscending,
            FunctionCoverageDescending
        }

        /// <summary>
        /// Member names go onto the command line unchanged through ToString, as the part of "//or"
        /// before the colon. Renaming a member changes the switch text, and FullCoverageReport also
        /// controls how OutputPath is validated and how the working directory is derived.
        /// </summary>
        public enum ReportTypes
        {
            FullCoverageReport,
            Trends,
            Diff,
            SymbolCcByGroup,
            Summary,
            UncoveredCodeSections,
            SymbolSourceCode,
            SymbolSourceCodeClass,
            SymbolSourceCodeClassMethod,
            MethodSourceCode,
            MethodSourceCodeClass,
            MethodSourceCodeClassMethod,
            SymbolModule,
            SymbolModuleNamespace,
            SymbolModuleNamespaceClass,
            SymbolModuleNamespaceClassMethod,
            SymbolCcModuleClassFailedCoverageTop,
            SymbolCcModuleClassCoverageTop,
            MethodModule,
            MethodModuleNamespace,
            MethodModuleNamespaceClass,
            MethodModuleNamespaceClassMethod,
            MethodCcModuleClassFailedCoverageTop,
            MethodCcModuleClassCoverageTop
        }

        /// <summary>
        /// Every member, None included, is passed by name as the "//hi" value.
        /// </summary>
        public enum HideElements
        {
            None,
            HideUnvisited,
            HideFullyCovered,
            HideThresholdCovered
        }
        #endregion

        /// <summary>
        /// Assumes CoverageFiles is non-null, which Validate enforces. For files "a.xml" and
        /// "b.xml" with Output Path "out" and defaults elsewhere, the result is the two anchored
        /// files, then "//op" with the anchored out, "//or FullCoverageReport:Html", "//tu 10" and
        /// "//hi None".
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments();

            foreach (var coverageFile in CoverageFiles)
            {
                // Blank entries are skipped; every other entry is expanded and anchored. Validate only
                // guarantees that at least one entry is non-blank.
                if (String.IsNullOrWhiteSpace(coverageFile))
                    continue;
                args.Add(context.AnchorPathToWorkspace(context.ExpandSafeString(coverageFile, "line of Coverage Files")), QuoteType.QuoteIfContainsSpaces);
            }

            // The output path and the report selector are always added, in this order, directly
            // after the coverage files.
            args.AddWithValue("//op", context.AnchorPathToWorkspace(context.ExpandSafeString(OutputPath, "Output Path")), QuoteType.QuoteIfContainsSpaces, false);
            // Joins the two enum names with a colon, for example ReportType Diff with ReportFormat
            // Xml gives "Diff:Xml".
            args.AddWithValue("//or", String.Format("{0}:{1}", ReportType, ReportFormat), QuoteType.QuoteIfContainsSpaces, false);
            
            if (!String.IsNullOrWhiteSpace(ProjectName))
                args.AddWithValue("//p", context.ExpandSafeString(ProjectName, "Project Name"), QuoteType.QuoteIfContainsSpaces);

            if (!String.IsNullOrWhiteSpace(BuildId))
            {
                var id = context.ExpandStringWithMask(BuildId, "Build ID");
                args.AddWithValue("//bi", id.Value, QuoteType.QuoteIfContainsSpaces, false, SecretType.None, id.MaskedValue, false);
            }
            if (!String.IsNullOrWhiteSpace(AppendTrend))
                args.AddWithValue("//at", context.AnchorPathToWorkspace(context.ExpandSafeString(AppendTrend, "Append Trend to File")), QuoteType.QuoteIfContainsSpaces, false);

            if (!String.IsNullOrWhiteSpace(LoadTrend))
                args.AddWithValue("//lt", context.AnchorPathToWorkspace(context.ExpandSafeString(LoadTrend, "Load Trend from File")), QuoteType.QuoteIfContainsSpaces, false);

            if (IgnoreFailedBuilds)
                args.Add("//ifb", QuoteType.NeverQuote);

            // Added even though nothing else on the command line depends on it, so a deserialized
            // 0 would be sent as "//tu 0".
            args.AddWithValue("//tu", TopToReport.ToString(), QuoteType.QuoteIfContainsSpaces);

            if (!String.IsNullOrWhiteSpace(XsltFile))
                args.AddWithValue("//xslt", context.AnchorPathToWorkspace(context.ExpandSafeString(XsltFile, "XSLT Override File")), QuoteType.QuoteIfContainsSpaces, false);

            // Sent regardless of value, unlike "//so" below, which is skipped for None.
            args.AddWithValue("//hi", Hide.ToString(), QuoteType.QuoteIfContainsSpaces);

            if (SortBy != SortElementsBy.None)
                args.AddWithValue("//so", SortBy.ToString(), QuoteType.QuoteIfContainsSpaces);

            return args;
        }
        
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
                {
                    new PropertyCollectorDefinition(new Guid("{4021BC39-579B-47EB-8440-7D3B93EAB401}"),
                        "NCover.Reporting.Default",
                        "Default property collector for NCover Reporting.",
                        new PathFinderPlugIn()
                        {
                                Executable = @"ncover.reporting.exe",
                                PropertyName = "Path",
                                SearchPaths = new[]
                                {
                                            @"%PATH%"
                                    }
                        }),
                    new PropertyCollectorDefinition(new Guid("{5BA73FBD-FE91-4E16-997E-9A4CDF23250D}"),
                        "NCover.Reporting.x86",
                        "Default property collector for NCover Reporting.",
                        new PathFinderPlugIn()
                        {
                                Executable = @"ncover.reporting.exe",
                                PropertyName = "Path",
                                SearchPaths = new[]
                                {
                                            @"%PROGRAMFILES(x86)%\NCover"
                                    }
                        })
                };
        }

        public override string PropertyCollectorPattern
        {
            get { return @"^NCover\.Reporting(?:\.|$)"; }
        }

        /// <summary>
        /// Returns the anchored Output Path for a full coverage report, or its containing directory otherwise.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Expands and anchors the Output Path first. For a Summary report,
            // "$Workspace$\Output\summary.html" is reduced to the Output folder, while a
            // FullCoverageReport path is kept as is.
            var workingDirectory = context.AnchorPathToWorkspace(context.ExpandSafeString(OutputPath, "Output Path"));
            if (ReportType != ReportTypes.FullCoverageReport)
                workingDirectory = Path.GetDirectoryName(workingDirectory);
            return workingDirectory;
        }

        public override bool Validate(IExpansionContext context)
        {
            // Rejects both a null array and one holding only blank entries such as { "", " " }.
            // GetCommandLine loops over CoverageFiles without a null check and relies on this.
            if (CoverageFiles == null || !CoverageFiles.Any(f => !String.IsNullOrWhiteSpace(f)))
                throw new Continua.Shared.Exceptions.ValidationException("At least one Coverage File is required");
            foreach (var f in CoverageFiles)
            {
                if (!String.IsNullOrWhiteSpace(f))
                    ExpressionUtils.ValidateExpressionPathField(f, "Coverage Files");
            }
            if (String.IsNullOrWhiteSpace(OutputPath))
                throw new Continua.Shared.Exceptions.ValidationException("Output Path is required");
            // The directory-or-file choice here must stay in step with GetWorkingDirectory, which
            // takes the parent folder for every non-full report.
            if (ReportType == ReportTypes.FullCoverageReport)
                ExpressionUtils.ValidateExpressionPathField(OutputPath, "Output Path", isDirectory: true);
            else
                ExpressionUtils.ValidateExpressionPathField(OutputPath, "Output Path");

            if (!String.IsNullOrWhiteSpace(AppendTrend))
                ExpressionUtils.ValidateExpressionPathField(AppendTrend, "Append Trend to File");

            if (!String.IsNullOrWhiteSpace(LoadTrend))
                ExpressionUtils.ValidateExpressionPathField(LoadTrend, "Load Trend from File");

            // Only this check is given an extension argument; the trend files and coverage files
            // are checked without one.
            if (!String.IsNullOrWhiteSpace(XsltFile))
                ExpressionUtils.ValidateExpressionPathField(XsltFile, "XSLT Override File", ".xslt");

            return base.Validate(context);
        }
    }
}
