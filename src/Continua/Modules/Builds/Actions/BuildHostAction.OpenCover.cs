/*
 * Configures and runs OpenCover's console as a build action, then reads its coverage XML back into
 * build metrics. GetCommandLine turns the configured properties into OpenCover options, expanding
 * variables and carrying a masked twin of each expanded user value. GetWorkingDirectory picks the
 * folder the action works from. OnInterpretResult calls ParseReport, which loads the output file
 * and hands it to ParseReportXmlDocument to register twelve totals from its Summary element. When
 * report generation is ticked, GetFirstAdditionalAction queues a ReportGenerator action over the
 * same output file, and Validate checks the path fields of the configuration.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using FileAccess = System.IO.FileAccess;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;
using FileStream = System.IO.FileStream;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// An action to allow code coverage of .NET code using OpenCover.
    /// </summary>
    [PlugIn("Code Coverage", "OpenCover", DefaultInstanceName = "OpenCover [${TargetApplication}]", HelpUrlKey = "OpenCoverActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Filtering", 1)]
    [PlugInGroupOrder("Exclusions", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    [DataContract]
    public class OpenCoverAction : BuildExecuteAction, IRequireable, IHasAdditionalExecuteActions<IBuildSteppingContext>
    {
        /// <summary>
        /// Gets or sets the name or path of the target application or service to execute.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("OpenCover", "Target", Order = 1, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "$Workspace$\\myApplication.exe or $Agent.NUnit.2.6.1.Path$", Description = "The name or path of the target application or service to execute. [-target]")]
        public string TargetApplication { get; set; }

        /// <summary>
        /// Gets or sets whether target application is service.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("OpenCover", "Target is a service. [-service]", Order = 2, Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool IsService { get; set; }

        /// <summary>
        /// Gets or sets the directory in which to execute the Target.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("OpenCover", "Target Directory", Order = 3, Type = PlugInPropertyType.Text, Expandable = true, PlaceHolderText = "$Workspace$\\executeDirectory", Description = "The directory in which to execute the Target. If the Target argument already contains a path then this argument can be used to provide an alternate path where PDB files may be found. [-targetdir]")]
        public string ExecuteTargetDirectory { get; set; }

        /// <summary>
        /// Gets or sets the arguments to be passed to the target process.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("OpenCover", "Target Arguments", Order = 4, Type = PlugInPropertyType.Text, Expandable = true, Description = "Arguments to be passed to the target process. Note that this should generally include the test files to run the code coverage on [-targetargs]")]
        public string TargetArgs { get; set; }

        /// <summary>
        /// Gets or sets the path to the output xml document.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("OpenCover", "Output XML", Order = 5, IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Default = "$Workspace$\\Output\\codeCoverage.xml", PlaceHolderText = "$Workspace$\\Output\\codeCoverage.xml", Description = "The path of a file to store the output XML. [-output]")]
        public string OutputXml { get; set; }

        /// <summary>
        /// Gets or sets filters to filter on property or type information.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Filtering", "Cover By Test", Order = 6, Type = PlugInPropertyType.Memo, Size = 12,
            MaxLength = 10240, Group = "Filtering",
            Expandable = true, Description = "Gather coverage by test by analysing the assemblies that match these filters for Test methods. [-coverbytest]")]

        public string[] CoverByTest { get; set; }

        /// <summary>
        /// Gets or sets filters to filter the output from the cover report.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Filtering", "Coverage Filter", Order = 7, Type = PlugInPropertyType.Memo,
            MaxLength = 10240, Description = "Filters the included classes and assemblies. Uses PartCover syntax (+|-)[Assembly-Filter]Type-Filter. [-filter]",
            Group = "Filtering", Expandable = true, Default = "+[*]*", PlaceHolderText = "+[*]*")]
        public string[] Filter { get; set; }

        /// <summary>
        /// Gets or sets whether default filter should be applied.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Filtering", "Apply default filter. [-nodefaultfilters]", Order = 8, Type = PlugInPropertyType.Boolean, Default = "True", Group = "Filtering", Description = "Applies the following default filters: <br />-[System]*, -[System.*]*, -[mscorlib]* and -[Microsoft.VisualBasic]*.")]
        public bool ApplyDefaultFilter { get; set; }

        /// <summary>
        /// Gets or sets filters to determine which classes to exclude from being instrumented.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Exclusions", "Exclude By Attribute", Order = 9, Type = PlugInPropertyType.Memo,
            MaxLength = 10240, Expandable = true, Description = "Exclude a class or method by filters that match attributes that have been applied. [-excludebyattribute]", Group = "Exclusions")]
        public string[] ExcludeByAttribute { get; set; }

        /// <summary>
        /// Gets or sets filters to determine which file will be excluded from being instrumented.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Exclusions", "Exclude By File", Order = 10, Type = PlugInPropertyType.Memo,
            MaxLength = 10240, Expandable = true, Description = "Exclude a class (or methods) by filters that match the filenames. [-excludebyfile]", Group = "Exclusions")]
        public string[] ExcludeByFile { get; set; }

        /// <summary>
        /// Gets or sets skip assemblies which were loaded from these directories.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Exclusions", "Exclude By Directory", Order = 11, Type = PlugInPropertyType.Memo,
            MaxLength = 10240, Expandable = true, Description = "Exclude assemblies loaded from these locations. [-excludedirs]", Group = "Exclusions")]
        public string[] ExcludeByDirectory { get; set; }

        /// <summary>
        /// Gets or sets whether to return the target process return code instead of the OpenCover console return code.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Return target code", Order = 12, Type = PlugInPropertyType.Boolean, Group = "Settings", Description = "Return the target process return code instead of the OpenCover console return code. [-returntargetcode]")]
        public bool ReturnTargetCode { get; set; }

        /// <summary>
        /// Gets or sets an offset to apply to OpenCover return code to a value outside the range returned by the target process.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Return Code Offset", Default = "0", Order = 13, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Group = "Settings", Description = "Offset the OpenCover return code to a value outside the range returned by the target process.")]
        [VisibilityRule("ReturnTargetCode", PlugInRuleOperator.EqualTo, "true")]
        public int ReturnCodeOffset { get; set; }

        /// <summary>
        /// Gets or sets what element types to remove information from the output for.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Hide Skipped", Order = 14, Group = "Settings", Type = PlugInPropertyType.MultipleSelection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Removes information from the output for these types that have been filtered out. [-hideskipped]")]
        public OpenCoverSkippedType[] HideSkipped { get; set; }

        /// <summary>
        /// Gets or sets whether to show a list of unvisited methods and classes after the coverage run is finished.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "Show unvisited", Order = 15, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings", Description = "Show a list of unvisited methods and classes after the coverage run is finished. [-showunvisited]")]
        public bool ShowUnvisited { get; set; }

        /// <summary>
        /// Gets or sets whether to skip auto-implemented properties.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "Skip auto-implemented properties. [-skipautoprops]", Order = 16, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings")]
        public bool SkipAutoProps { get; set; }

        /// <summary>
        /// Gets or sets whether to merge assembly results by their file hash.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Settings", "Merge by hash", Order = 17, Type = PlugInPropertyType.Boolean, Group = "Settings", Description = "Merge assembly results by their file hash. This is mainly for MSTest users. [-mergebyhash]")]
        public bool MergeByHash { get; set; }
        
        /// <summary>
        /// Gets or sets whether to use profiling API version 1 and not version 2.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Settings", "Old style", Order = 18, Type = PlugInPropertyType.Boolean, Group = "Settings", Description = "Only use this option if you are encountering MissingMethodExceptionException like errors when the code is run under OpenCover. [-oldstyle]")]
        public bool OldStyle { get; set; }

        /// <summary>
        /// Gets or sets paths to look for PDB files.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("Settings", "PDB Search Directories", Order = 19, Type = PlugInPropertyType.Memo, Size = 3,
            MaxLength = 10240, Expandable = true, Description = "Alternative paths to look for PDB files. [-searchdirs]", Group = "Settings")]
        public string[] PDBSearchDirectories { get; set; }

        /// <summary>
        /// Gets or sets the process logging level.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Options", "Log Verbosity", Default = "Info", Type = PlugInPropertyType.Selection, Order = 20, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Group = "Options")]
        public OpenCoverVerbosity LogLevel { get; set; }

        /// <summary>
        /// Gets or sets whether to run ReportGenerator after the test run finishes.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Generate ReportGenerator report", Order = 21, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings", Description = "Generate a report using ReportGenerator which lists all unvisited methods and classes. The report will be generated once the OpenCover action has completed. See 'Help' for more information.")]
        public bool GenerateReports { get; set; }

        /// <summary>
        /// Builds the OpenCover console arguments from the properties. Options whose values come
        /// from user text are expanded with masking, while fixed switches, the log level and the
        /// hide-skipped selection are added as plain text.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // The ":" given here matches the "-name:value" form OpenCover's console uses. The list
            // options further down also pass ":" explicitly to AddWithValue.
            ProcessArguments arguments = new ProcessArguments(":");
            // Registers the profiler for the current user, or machine-wide (a bare "-register") when
            // the target is a service, which may run under another account.
            arguments.AddWithValue("-register", IsService ? null : @"user", QuoteType.Never);

            // Each text option is expanded with a mask. A null result, or a value that is blank
            // after expansion, leaves the option out entirely, so an unset Target Directory adds
            // no -targetdir. The MaskedValue is passed next to the real value, so any shown form
            // of the command line can use it in place of the real one.
            MaskedString expandedTargetApplication = context.ExpandStringWithMask(this.TargetApplication, "Target");
            if (!string.IsNullOrWhiteSpace(expandedTargetApplication?.Value))
            {
                arguments.AddWithValue("-target", expandedTargetApplication.Value, QuoteType.Auto, false, SecretType.None, expandedTargetApplication.MaskedValue);
            }

            MaskedString expandedExecuteTargetDirectory = context.ExpandStringWithMask(this.ExecuteTargetDirectory, "Target Directory");
            if (!string.IsNullOrWhiteSpace(expandedExecuteTargetDirectory?.Value))
            {
                arguments.AddWithValue("-targetdir", expandedExecuteTargetDirectory.Value, QuoteType.Auto, false, SecretType.None, expandedExecuteTargetDirectory.MaskedValue);
            }

            MaskedString expandedTargetArguments = context.ExpandStringWithMask(this.TargetArgs, "Target Arguments");
            if (!string.IsNullOrWhiteSpace(expandedTargetArguments?.Value))
            {
                arguments.AddWithValue("-targetargs", expandedTargetArguments.Value, QuoteType.Auto, false, SecretType.None, expandedTargetArguments.MaskedValue);
            }

            // Only the expanded output path is sent to OpenCover here. ParseReport later reads the
            // same OutputXml setting back after passing it through AnchorPathToWorkingDirectory,
            // so both must name the same file for the results to be found.
            MaskedString expandedOutputXml = context.ExpandStringWithMask(this.OutputXml, "Output Xml");
            if (!string.IsNullOrWhiteSpace(expandedOutputXml?.Value))
            {
                arguments.AddWithValue("-output", expandedOutputXml.Value, QuoteType.Auto, false, SecretType.None, expandedOutputXml.MaskedValue);
            }

            const string coverageFilter = "Coverage Filter";
            string maskedCoverageFilter;
            // The coverage filters are joined with a space, unlike the list options below, which
            // use a semicolon. ArrayToString also returns the masked twin through its out
            // parameter. With only the default entry "+[*]*", that entry is the whole value.
            string coverageFilterValue = this.ArrayToString(context, this.Filter, " ", out maskedCoverageFilter, true, coverageFilter);
            if (!string.IsNullOrWhiteSpace(coverageFilterValue))
            {
                arguments.AddWithValue("-filter", coverageFilterValue, QuoteType.Auto, false, SecretType.None, maskedCoverageFilter);
            }

            // The checkbox is phrased positively, so the flag is inverted. Leaving Apply default
            // filter ticked, which is its default, sends nothing, and unticking it sends
            // -nodefaultfilters.
            if (!ApplyDefaultFilter)
            {
                arguments.Add("-nodefaultfilters", QuoteType.Never);
            }

            // Boolean switches are added with no value and are never quoted. An unticked box adds
            // nothing to the command line.
            if (MergeByHash)
            {
                arguments.Add("-mergebyhash", QuoteType.Never);
            }

            if (ShowUnvisited)
            {
                arguments.Add("-showunvisited", QuoteType.Never);
            }

            if (SkipAutoProps)
            {
                arguments.Add("-skipautoprops ", QuoteType.Never);
            }

            // The offset travels as the option's value. For example, ticking Return target code
            // with an offset of 1000 adds -returntargetcode with the value "1000".
            if (ReturnTargetCode && ReturnCodeOffset != 0)
            {
                arguments.AddWithValue("-returntargetcode", this.ReturnCodeOffset.ToString(), QuoteType.Never);
            }

            // The three exclusion lists, the PDB search directories and Cover By Test all follow
            // one pattern. The entries are expanded and joined with semicolons, the masked twin
            // comes back through the out parameter, ":" is the name/value separator, and the
            // option is skipped when the joined value is blank.
            const string excludeByAttribute = "Exclude by Attribute";
            string maskedExcludeByAttribute;
            string excludeByAttributeValue = this.ArrayToString(context, this.ExcludeByAttribute, ";", out maskedExcludeByAttribute, true, excludeByAttribute);
            if (!string.IsNullOrWhiteSpace(excludeByAttributeValue))
            {
                arguments.AddWithValue("-excludebyattribute", excludeByAttributeValue, ":", QuoteType.Auto, false, SecretType.None, maskedExcludeByAttribute);
            }

            const string excludeByFile = "Exclude by File";
            string maskedExcludeByFile;
            string excludeByFileValue = this.ArrayToString(context, this.ExcludeByFile, ";", out maskedExcludeByFile, true, excludeByFile);
            if (!string.IsNullOrWhiteSpace(excludeByFileValue))
            {
                arguments.AddWithValue("-excludebyfile", excludeByFileValue, ":", QuoteType.Auto, false, SecretType.None, maskedExcludeByFile);
            }

            const string excludeByDirectory = "Exclude by Directory";
            string maskedExcludeByDirectory;
            string excludeByDirectoryValue = this.ArrayToString(context, this.ExcludeByDirectory, ";", out maskedExcludeByDirectory, true, excludeByDirectory);
            if (!string.IsNullOrWhiteSpace(excludeByDirectoryValue))
            {
                arguments.AddWithValue("-excludedirs", excludeByDirectoryValue, ":", QuoteType.Auto, false, SecretType.None, maskedExcludeByDirectory);
            }

            const string searchDirectories = "PDB Search Directories";
            string maskedSearchDirectories;
            string searchDirectoriesValue = this.ArrayToString(context, this.PDBSearchDirectories, ";", out maskedSearchDirectories, true, searchDirectories);
            if (!string.IsNullOrWhiteSpace(searchDirectoriesValue))
            {
                arguments.AddWithValue("-searchdirs", searchDirectoriesValue, ":", QuoteType.Auto, false, SecretType.None, maskedSearchDirectories);
            }

            // HideSkipped holds enum values, so it is neither expanded nor masked. string.Join
            // writes each value's name, so two selections A and B give "A;B". A null or empty
            // selection adds nothing.
            if (this.HideSkipped != null && this.HideSkipped.Count() > 0)
            {
                string hideSkippedValue = string.Join(";", this.HideSkipped);
                arguments.AddWithValue("-hideskipped", hideSkippedValue, ":", QuoteType.Auto);
            }

            // Cover By Test is handled like the exclusion lists: its filters are joined with
            // semicolons and carry a masked twin.
            const string coverByTest = "Cover By Test";
            string maskedCoverByTest;
            string coverByTestValue = this.ArrayToString(context, this.CoverByTest, ";", out maskedCoverByTest, true, coverByTest);
            if (!string.IsNullOrWhiteSpace(coverByTestValue))
            {
                arguments.AddWithValue("-coverbytest", coverByTestValue, ":", QuoteType.Auto, false, SecretType.None, maskedCoverByTest);
            }

            // -log is always sent, using the enum name of LogLevel, so the Info default gives the
            // value "Info".
            arguments.AddWithValue("-log", this.LogLevel.ToString(), QuoteType.Never);

            // -service uses the same IsService flag that chose the bare -register at the top, so a
            // service target gets both.
            if (IsService)
            {
                arguments.Add("-service", QuoteType.Never);
            }

            if (OldStyle)
            {
                arguments.Add("-oldstyle", QuoteType.Never);
            }

            return arguments;
        }

        /// <summary>
        /// Supplies one default property collector that looks on the agent for
        /// opencover.console.exe and publishes what it finds under the property name Path, in the
        /// OpenCover.Console.Default namespace.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // The search list mixes literal profile folders, the profile folder of
            // Environment.UserName as it stands when this method runs, environment-variable tokens
            // such as %PROGRAMFILES%, and %PATH%.
            return new[]
                   {
                       new PropertyCollectorDefinition(new Guid("{3bc1d241-9465-4f27-92fd-290e600d6482}"), "OpenCover.Console.Default", "Default property collector for OpenCover.", new PathFinderPlugIn
                       {
                           Executable = "opencover.console.exe",
                           PropertyName = "Path",
                           SearchPaths = new[]
                           {
                               @"C:\Users\administrator\AppData\Local\Apps\OpenCover",
                               @"C:\Users\admin\AppData\Local\Apps\OpenCover",
                               @"C:\Users\" + Environment.UserName + @"\AppData\Local\Apps\OpenCover",
                               @"%PROGRAMFILES%\OpenCover",
                               @"%PROGRAMFILES(x86)%\OpenCover",
                               "%PATH%"
                           }
                       }, PropertyCollectorRunOn.Agent),
                   };
        }

        /// <summary>
        /// Matches a property namespace that is exactly OpenCover.Console or continues with a dot.
        /// For example, "OpenCover.Console.Default" matches, while "OpenCover.ConsoleX" does not.
        /// </summary>
        public override string PropertyCollectorPattern => @"^OpenCover\.Console(?:\.|$)";

        /// <summary>
        /// Starts from the folder of the expanded Target and falls back to the Target Directory
        /// passed through AnchorPathToWorkspace. For example, C:\Tools\NUnit\nunit-console.exe
        /// yields C:\Tools\NUnit, while a bare nunit-console.exe has no folder part, so the
        /// fallback is used.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string expandedTargetApplication = context.ExpandSafeString(this.TargetApplication, "Target");
            string workingDirectory = string.Empty;
            try
            {
                // Path here resolves to the Alphaleonis filesystem type imported at the top, not
                // System.IO. Any exception it throws is rewrapped as a SteppingException whose
                // message names the expanded target text.
                workingDirectory = Path.GetDirectoryName(expandedTargetApplication);
            }
            catch (Exception exception)
            {
                throw new SteppingException(string.Format("An error occurred while getting working directory from the target application file '{0}'. Details: {1}", expandedTargetApplication, exception.Message), exception);
            }
            // string.IsNullOrEmpty covers both a null result and an empty folder part, so either
            // case triggers the fallback.
            if (string.IsNullOrEmpty(workingDirectory))
            {
                string absoluteTargetDirectory = context.ExpandSafeString(this.ExecuteTargetDirectory, "Target Directory");
                workingDirectory = context.AnchorPathToWorkspace(absoluteTargetDirectory);
            }
            return workingDirectory;
        }

        /// <summary>
        /// Adds a ReportGenerator action only after the main action and only when Generate
        /// ReportGenerator report is ticked. Any other case returns null, so no extra action runs.
        /// </summary>
        public Continua.Stepping.Common.Action GetFirstAdditionalAction(IBuildSteppingContext context, ActionExecutionTiming executionTiming)
        {
            if (executionTiming != ActionExecutionTiming.AfterMainAction || !this.GenerateReports)
            {
                return null;
            }

            // The output path is expanded again here rather than taken from GetCommandLine. Its
            // folder gets a CoverageReport subfolder: for example, C:\ws\Output\codeCoverage.xml
            // gives C:\ws\Output\CoverageReport.
            string expandedOutputXml = context.ExpandSafeString(this.OutputXml, "Output Xml");
            string targetDirectory = Path.GetDirectoryName(expandedOutputXml) + @"\CoverageReport";
            // The report folder is created while the action is being built, so the ReportGenerator
            // action is handed a folder that already exists.
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }

            // The queued action reads only this action's output file and writes an HTML report. It
            // uses the ReportGenerator.Default property namespace and Info verbosity, whatever
            // this action's own LogLevel is.
            return new ReportGeneratorAction
                   {
                       Reports = new[] { expandedOutputXml },
                       TargetDirectory = targetDirectory,
                       ReportTypes = new[] { ReportGeneratorReportType.Html },
                       PropertyNamespace = "ReportGenerator.Default",
                       Verbosity = ReportGeneratorVerbosity.Info
                   };
        }

        /// <summary>
        /// Reads one integer attribute from the Summary element using invariant culture, so the
        /// agent's locale does not change parsing. A missing or unreadable attribute logs a warning
        /// that names both the metric and the attribute. The build then continues with the value
        /// TryReadAttribute leaves, for which a default of 0 is given.
        /// </summary>
        private static int GetIntegerMetricAttributeValue(IBuildSteppingContext context, XElement summaryElement, string metricName, string attributeName)
        {
            int value;
            if (!summaryElement.TryReadAttribute(attributeName, out value, out string error, defaultValue: 0, formatProvider: CultureInfo.InvariantCulture))
            {
                string errorMessage = "Could not get " + metricName + " metric from Summary element as the " + attributeName + " attribute is " + error + ". Defaulting to 0.";
                context.SendLogMessage(new Message(MessageStatusType.Warning, errorMessage, true));
            }
            return value;
        }

        /// <summary>
        /// The decimal counterpart, used for the two coverage percentages. Because of invariant
        /// culture, "85.71" reads as 85.71 on every agent, even where a comma is the local decimal
        /// mark.
        /// </summary>
        private static decimal GetDecimalMetricAttributeValue(IBuildSteppingContext context, XElement summaryElement, string metricName, string attributeName)
        {
            decimal value;
            if (!summaryElement.TryReadAttribute(attributeName, out value, out string error, defaultValue: 0.0M, formatProvider: CultureInfo.InvariantCulture))
            {
                string errorMessage = "Could not get " + metricName + " metric from Summary element as the " + attributeName + " attribute is " + error + ". Defaulting to 0.";
                context.SendLogMessage(new Message(MessageStatusType.Warning, errorMessage, true));
            }
            return value;
        }

        /// <summary>
        /// Takes the first Summary element in document order anywhere in the document and reads
        /// twelve values from it. It registers them as OpenCover code coverage totals and returns
        /// readable text for the log. Only a missing Summary stops parsing; a bad individual
        /// attribute falls back to 0 with a warning.
        /// </summary>
        private static string ParseReportXmlDocument(IBuildSteppingContext context, string outputXmlFilename, XDocument doc)
        {
            var summaryElement = doc.Descendants("Summary").FirstOrDefault();
            if (summaryElement == null)
            {
                // outputXmlFilename is used only to word the exception, and null gives the message
                // without a file name.
                if (outputXmlFilename == null)
                {
                    throw new Exception("output does not contain a Summary element");
                }
                throw new Exception("report " + outputXmlFilename + " does not contain a Summary element");
            }

            // Each call names the metric as it will be registered and the attribute it is read
            // from. For example, NumberOfSequencePoints comes from numSequencePoints.
            int numSequencePointsValue = GetIntegerMetricAttributeValue(context, summaryElement, "NumberOfSequencePoints", "numSequencePoints");
            int visitedSequencePointsValue = GetIntegerMetricAttributeValue(context, summaryElement, "VisitedSequencePoints", "visitedSequencePoints");
            int numBranchPointsValue = GetIntegerMetricAttributeValue(context, summaryElement, "NumberOfBranchPoints", "numBranchPoints");
            int visitedBranchPointsValue = GetIntegerMetricAttributeValue(context, summaryElement, "VisitedBranchPoints", "visitedBranchPoints");
            decimal sequenceCoverageValue = GetDecimalMetricAttributeValue(context, summaryElement, "SequenceCoverage", "sequenceCoverage");
            decimal branchCoverageValue = GetDecimalMetricAttributeValue(context, summaryElement, "BranchCoverage", "branchCoverage");
            int maxCyclomaticComplexityValue = GetIntegerMetricAttributeValue(context, summaryElement, "MaxCyclomaticComplexity", "maxCyclomaticComplexity");
            int minCyclomaticComplexityValue = GetIntegerMetricAttributeValue(context, summaryElement, "MinCyclomaticComplexity", "minCyclomaticComplexity");
            int visitedClassesValue = GetIntegerMetricAttributeValue(context, summaryElement, "VisitedClasses", "visitedClasses");
            int numClassesValue = GetIntegerMetricAttributeValue(context, summaryElement, "NumberOfClasses", "numClasses");
            int visitedMethodsValue = GetIntegerMetricAttributeValue(context, summaryElement, "VisitedMethods", "visitedMethods");
            int numMethodsValue = GetIntegerMetricAttributeValue(context, summaryElement, "NumberOfMethods", "numMethods");

            // The two coverage ratios are registered as Percentage and the other ten as Integer,
            // all under the OpenCover group. No ratio is recomputed: a file with
            // numSequencePoints="200" and visitedSequencePoints="150" registers 200 and 150,
            // alongside whatever sequenceCoverage the file itself states.
            var codeCoverageMetrics = new List<IMetricTotalInfo>
                                      {
                                          context.CreateMetricTotal("OpenCover", "NumberOfSequencePoints", numSequencePointsValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "VisitedSequencePoints", visitedSequencePointsValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "NumberOfBranchPoints", numBranchPointsValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "VisitedBranchPoints", visitedBranchPointsValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "SequenceCoverage", sequenceCoverageValue, MetricType.Percentage),
                                          context.CreateMetricTotal("OpenCover", "BranchCoverage", branchCoverageValue, MetricType.Percentage),
                                          context.CreateMetricTotal("OpenCover", "MaxCyclomaticComplexity", maxCyclomaticComplexityValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "MinCyclomaticComplexity", minCyclomaticComplexityValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "VisitedClasses", visitedClassesValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "NumberOfClasses", numClassesValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "VisitedMethods", visitedMethodsValue, MetricType.Integer),
                                          context.CreateMetricTotal("OpenCover", "NumberOfMethods", numMethodsValue, MetricType.Integer)
                                      };

            // Registration is a side effect of parsing and happens before the summary text is
            // built and returned.
            context.RegisterCodeCoverageMetrics(codeCoverageMetrics);

            // The embedded line breaks and tabs spread the twelve values over six indented lines
            // in the log message.
            return String.Format("Number of Sequence Points: {0}, Visited Sequence Points: {1}, \r\n\t\t\t\t\t\t\tNumber of Branch Points: {2}, Visited Branch Points: {3}, \r\n\t\t\t\t\t\t\tSequence Coverage: {4}, Branch Coverage: {5}, \r\n\t\t\t\t\t\t\tMaximum Cyclomatic Complexity: {6}, Minimum Cyclomatic Complexity: {7}, \r\n\t\t\t\t\t\t\tVisited Classes: {8}, Number of Classes: {9}, \r\n\t\t\t\t\t\t\tVisited Methods: {10}, Number of Methods: {11}",
                numSequencePointsValue,
                visitedSequencePointsValue,
                numBranchPointsValue,
                visitedBranchPointsValue,
                sequenceCoverageValue,
                branchCoverageValue,
                maxCyclomaticComplexityValue,
                minCyclomaticComplexityValue,
                visitedClassesValue,
                numClassesValue,
                visitedMethodsValue,
                numMethodsValue);
        }

        /// <summary>
        /// Checks the raw OutputXml setting first, then expands it and passes it through
        /// AnchorPathToWorkingDirectory before opening it. The resulting full path is also the name
        /// shown in a missing-Summary error.
        /// </summary>
        private string ParseReport(IBuildSteppingContext context)
        {
            if(String.IsNullOrWhiteSpace(OutputXml))
            {
                throw new Exception("Output XML not provided");
            }

            string expandedOutputXmlName = context.ExpandSafeString(OutputXml, "Output XML");
            string fullExpandedOutputXmlName = AnchorPathToWorkingDirectory(context, expandedOutputXmlName);

            XDocument doc;
            // FileShare.ReadWrite lets the file open even while another process still holds it
            // open for writing; this code only reads it.
            using(FileStream file = File.Open(fullExpandedOutputXmlName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                XmlTextReader reader = new XmlTextReader(file);
                // With DTD processing prohibited, a report that contains a DTD fails to load with
                // an XmlException and is not processed.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                doc = XDocument.Load(reader);
                // The reader is closed explicitly inside the block, and the using statement then
                // disposes the underlying stream.
                reader.Close();
            }

            return ParseReportXmlDocument(context, fullExpandedOutputXmlName, doc);
        }

        /// <summary>
        /// Parses the coverage report before the exit code is handed to the base class. A
        /// ParsingException or SteppingException raised during parsing is logged as an error and
        /// returns false without calling the base, so in that case the exit code is never looked
        /// at.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
        {
            string summary = string.Empty;
            try
            {
                summary = ParseReport(context);
            }
            catch(ParsingException parsingException)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, parsingException.Message ?? "", true));
                return false;
            }
            catch(SteppingException exception)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "An error occurred while parsing unit test results output.\n" + exception.ToDetailedString(), true));
                return false;
            }

            // On success, the multi-line summary is logged with Success status, then the base
            // implementation gives the final result from commandName, exitCode and output.
            Message myMessage = new Message(MessageStatusType.Success, "OverCover Results: {0} ", summary);
            context.SendLogMessage(myMessage);

            return base.OnInterpretResult(context, commandName, exitCode, output);
        }

        /// <summary>
        /// A missing Output XML is reported by throwing a ValidationException, not by returning
        /// false. The path fields are checked in their unexpanded expression form, and the base
        /// class decides the rest.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if(string.IsNullOrWhiteSpace(OutputXml))
            {
                throw new ValidationException("Output XML is required");
            }
            
            ExpressionUtils.ValidateExpressionPathField(OutputXml, "Output XML");

            // Target Directory is optional, so only a non-blank value is checked.
            if(!string.IsNullOrWhiteSpace(ExecuteTargetDirectory))
            {
                ExpressionUtils.ValidateExpressionPathField(ExecuteTargetDirectory, "Target Directory");
            }

            // A null list is allowed and blank entries in it are skipped, so an empty memo line
            // does not fail validation.
            if (PDBSearchDirectories != null)
            {
                foreach (string searchDirectory in PDBSearchDirectories)
                {
                    if (!string.IsNullOrWhiteSpace(searchDirectory))
                    {
                        ExpressionUtils.ValidateExpressionPathField(searchDirectory, "PDB Search Directories");
                    }
                }
            }

            return base.Validate(context);
        }
    }
}
