/*
 * Runs a SelneLio project as a build step and picks one of two command-line dialects from SelneLio
 * version properties reported by the agent. GetCommandLine first calls GatherContextAndVerInfo,
 * which sets the instance fields that choose the dialect, the side file and the escaping. It then
 * adds the switches and writes a trigger or context XML file into the workspace. OnBeforeExecute
 * creates the export-log folder. After the process ends, OnExecutionComplete deletes the side file
 * chosen by that same field and can register the exported log as a report. The export-log path is
 * expanded once per run and cached. The feature flags are cached in _newerFeatures after the first
 * lookup.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors.PlugIns;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The default instance name ends in "[${ProjectFile}]". OnExecutionComplete depends on this
    /// when it derives a report name, because it keeps only the text before the first "[".
    /// </summary>
    [DataContract]
    [PlugIn("Build Runners", "SelneLio", DefaultInstanceName = "SelneLio [${ProjectFile}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources",
        HelpUrlKey = "SelneLioActionHelp")]
    [PlugInGroupOrder("Variables", 1)]
    [PlugInGroupOrder("Export Log", 2)]
    [PlugInGroupOrder("Report", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class SelneLioAction : BuildExecuteAction
    {
        /// <summary>
        /// Ver7 uses slash switches such as /B, /v and /p. Ver8 uses dash switches, and
        /// GetCommandLine sets the argument separator to ":" for them.
        /// </summary>
        private enum SelneLioParmsVer
        {
            Ver7,
            Ver8
        }

        /// <summary>
        /// Chooses which side file is written into the workspace before the run and deleted after
        /// it. None writes and deletes nothing.
        /// </summary>
        private enum SelneLioContextFile
        {
            None,
            TriggerFile,
            ContextFile,
            ContextFileV2
        }

        /// <summary>
        /// Bits are combined with |, so a value of 3 means both backslash escaping and HTML log
        /// styles are available.
        /// </summary>
        [Flags]
        private enum SelneLioNewerFeatures
        {
            None = 0,
            EscapesBackSlashes = 1 << 0,
            HtmlExportLogStyles = 1 << 1
        }

        /// <summary>
        /// Matches two or more double-quoted items separated by commas. The first group repeats and
        /// captures every item except the last, and the second group captures the last item. For
        /// "a", "b", "c", group 1 holds a and b and group 2 holds c.
        /// </summary>
        private static readonly Regex _commaDelimitedListRegex = new Regex(@"(?:""([^""]+)""\s*,\s*)+(?:""([^""]+)"")", RegexOptions.Compiled);

        /// <summary>
        /// Sets the enum defaults used by a newly built instance before any stored settings are
        /// applied.
        /// </summary>
        public SelneLioAction()
        {
            LogFilelocation = SelneLioLogFileLocation.Default;
            ExportLogStyle = SelneLioExportLogStyle.Flat;
        }

        /// <summary>
        /// Tells the base class not to wrap the process output in a message group, because
        /// HandleProcessOutput forwards the output to the log itself.
        /// </summary>
        public override bool WrapProcessOutputWithMessageGroup => false;

        /// <summary>
        /// Null means not yet computed for this run. An empty string means no export log is
        /// configured. Any other value is the expanded path anchored to the workspace. Initialise
        /// resets it to null.
        /// </summary>
        private string _expandedLogFile;

        /// <summary>
        /// Set by GatherContextAndVerInfo. When true, ContextFileV2 variable values are passed
        /// through EscapeVariableValue before the context file is written.
        /// </summary>
        private bool _escapeContextVariables;

        /// <summary>
        /// Set by GatherContextAndVerInfo for major version 8 at build 3046 or later and for any
        /// major version above 8. When set, GetCommandLine adds the -cievent argument.
        /// </summary>
        private bool _sendGlobalShutdownKey;

        /// <summary>
        /// Written by GatherContextAndVerInfo. GetContextXMLFile reads it to create the file and
        /// OnExecutionComplete reads it to delete the file, so both act on the same file type.
        /// </summary>
        private SelneLioContextFile _contextFileType;

        /// <summary>
        /// Null until GetNewerFeatures first runs. After that it holds the cached flags, and
        /// Initialise does not clear it.
        /// </summary>
        private SelneLioNewerFeatures? _newerFeatures;

        /// <summary>
        /// Expanded and anchored to the workspace in GetCommandLine. Its folder also becomes the
        /// process working directory through GetWorkingDirectory.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Project", "Project File", Order = 1, IsRequired = true, Expandable = true,
            Description =
                "The path and file name of the SelneLio project file. It's highly recommended that your SelneLio project file is stored in a repository that is connected to this configuration.",
            PlaceHolderText = @"$Source.MyRepository$\build\fb_script.fbz8", UseFileSpecs = true,
            FileSpecs = "fbp7|fbz7|fbp8|fbz8|fbx8")]
        public string ProjectFile { get; set; }

        /// <summary>
        /// Becomes /C in the Ver7 dialect and -vp in the Ver8 dialect.
        /// </summary>
        [DataMember]
        [PlugInProperty("Project",
            "Validate SelneLio project before running. [-validate]", Order = 2, Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool ValidateProject { get; set; }

        /// <summary>
        /// Only the Ver8 branch of GetCommandLine reads this, as -t. The Ver7 branch never passes
        /// targets.
        /// </summary>
        [DataMember]
        [PlugInProperty("Project",
            "Targets", Order = 3, Expandable = true, PlaceHolderText = "compile;resources;deploy",
            Description = "A list of targets to run from the SelneLio project. Leaving this blank will cause the default target to be used. Separate targets by a semicolon. [-targets]")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        public string Targets { get; set; }

        /// <summary>
        /// Passed to ContextXmlFileWriterV2 for ContextFileV2. For the older ContextFile type it
        /// only causes a debug entry and a warning, and the file is still written.
        /// </summary>
        [DataMember]
        [PlugInProperty("Variables",
            "Automatically apply Continua CI variable values to matching SelneLio variables.", Group = "Variables", Order = 1, Type = PlugInPropertyType.Boolean,
            Description = "Note that any variables specified below will override values that are set automatically.",
            Default = "False")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        public bool AutoApplyContinuaVariables { get; set; }

        /// <summary>
        /// A null value counts as false in GenerateContinuaContextFile. Loaded turns null into
        /// true.
        /// </summary>
        [DataMember]
        [PlugInProperty("Variables",
            "Save sensitive variable values to context XML file for use by SelneLio.", Group = "Variables", Order = 2, Type = PlugInPropertyType.Boolean,
            HoverInformation =
                "This action writes all variables to an XML file which is read by SelneLio and then deleted. By default the values for variables marked as sensitive are masked with asterisks. If this option is ticked then all variable values are stored as plain text.",
            Default = "False")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        public override bool? UnmaskSecureContinuaContextVariables { get; set; }

        /// <summary>
        /// Each non-blank line must have the form name=value. GetVariables joins all such lines
        /// into the single value passed with /v or -v.
        /// </summary>
        [DataMember]
        [PlugInProperty("Variables", "Variables", Type = PlugInPropertyType.Memo, MaxLength = 10240, Group = "Variables", Order = 3,
            Expandable = true, Size = 8,
            Description =
            "A list of variable values to pass to the SelneLio command line. [-variables]", PlaceHolderText = @"variable_name=variable_value")]
        public string[] Variables { get; set; }

        /// <summary>
        /// The extension is matched case-insensitively against .html and .htm. Only those two
        /// extensions enable the style, stylesheet and theme options.
        /// </summary>
        [DataMember]
        [PlugInProperty("Project", "Log Export File", Group = "Export Log", Order = 1, IsRequired = false, Expandable = true,
            PlaceHolderText = @"$Workspace$\Logs\log.html",
            Description =
                "Path to a file for exporting the SelneLio log to at the end of the build. The format of the log file will be determined by the file extension. Valid file extensions are .xml, .html or .txt. [-exportlog]")]
        public string ExportLogFile { get; set; }

        /// <summary>
        /// Passed by its enum name, for example "Tree", with -htmlstyle. This happens only in the
        /// Ver8 dialect when the installed build supports HTML log styles.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Project",
            "HTML Style", Type = PlugInPropertyType.Selection, Group = "Export Log", Order = 2,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Tree",
            UseSmallInputBox = true, IsRequired = false, Description =
                "The style of the exported HTML log file. [-htmlstyle]",
            HoverInformation =
                "Note that styles only apply if the log file has an .html (or .htm) extension.")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        public SelneLioExportLogStyle ExportLogStyle { get; set; }

        /// <summary>
        /// Read only when the style is Custom. GetCommandLine rejects it if it expands to a blank
        /// string, even though Validate has already checked that the unexpanded text is non-blank.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Project",
            "HTML Custom Stylesheet", Group = "Export Log", Order = 3, UseFileSpecs = true, FileSpecs = "xslt|xsl",
            IsRequired = true, Expandable = true, Description =
                "The path to an XSLT stylesheet to use to build the exported HTML log file. [-stylesheet]", HoverInformation = "Note that custom stylesheets are only used if the log file has an .html (or .htm) extension.",
            PlaceHolderText = @"$Workspace$\LogStylesheet.xsl")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        [VisibilityRule("ExportLogStyle", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomExportLogPath { get; set; }

        /// <summary>
        /// Added as -htmltheme only when the style is not Flat.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Project",
            "HTML Theme", Type = PlugInPropertyType.Selection, Group = "Export Log", Order = 4,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Light",
            UseSmallInputBox = true, Description =
                "The theme to use for the exported HTML log file. [-htmltheme]", HoverInformation = "Note that theme only apply if the log file has an .html (or .htm) extension, but they do not apply to the flat HTML style.")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.NotEqualTo, "SelneLio.7")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        [VisibilityRule("ExportLogStyle", PlugInRuleOperator.NotEqualTo, "Flat")]
        public SelneLioExportLogTheme ExportLogTheme { get; set; }

        /// <summary>
        /// When false, OnExecutionComplete skips report registration completely.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Settings",
            "Automatically register exported log file as a report with the server", Group = "Export Log", Order = 5, Default = "True", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        public bool AutoReport { get; set; }

        /// <summary>
        /// If this expands to a blank string, OnExecutionComplete derives the report name from the
        /// action name or from the log file name.
        /// </summary>
        [DataMember]
        [PlugInProperty("Report", "Name", Group = "Report", Order = 6, Expandable = true, MaxLength = 20,
            Validation = PluginValidationType.None, Description =
            "The name of the report shown on the report selection tab. This defaults to a name derived from the name of the action")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        public string ReportName { get; set; }

        [DataMember]
        [PlugInProperty(
            "Report",
            "Description", Group = "Report", Order = 7, Expandable = true, Type = PlugInPropertyType.Memo,
            Description = "A description for the report shown as the tooltip title on the report selection tab.")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        public string[] ReportDescription { get; set; }

        /// <summary>
        /// Passed unchanged as the last argument of the ActionReportInfo created in
        /// OnExecutionComplete.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty(
            "Report",
            "Run Order", Group = "Report", Order = 8, Type = PlugInPropertyType.Numeric, UseSmallInputBox = true,
            Default = "0",
            Description =
                "The order in which the reports are displayed. Reports with higher run order numbers appear to the right of those with lower numbers. If run order numbers are equal then reports are ordered by report creation time.")]
        [VisibilityRule("ExportLogFile", PlugInRuleOperator.NotEqualTo, "")]
        public int RunOrder { get; set; }

        [DataMember]
        [PlugInProperty("Options", "Timeout (in seconds)", Group = "Options", Order = 1, IsRequired = false, UseSmallInputBox = true,
            Validation = PluginValidationType.PositiveIntegerOr0, Default = "0", Description =
                "How long to wait for the SelneLio project to finish running before timing out. Leaving this blank (or zero) will default to 86400 seconds (24 hours).")]
        public override int TimeoutInSeconds { get; set; }

        /// <summary>
        /// Affects only the Ver8 dialect, where it decides whether -tl is added. The Ver7 branch
        /// never reads it.
        /// </summary>
        [DataMember]
        [PlugInProperty(
                "Options",
                "Log File Location", Group = "Options", Order = 2, UseSmallInputBox = true,
                Type = PlugInPropertyType.Selection, Default = nameof(SelneLioLogFileLocation.Default),
                ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "By default, the log file is stored in a temporary folder unless the agent property 'SelneLio.Options.UseTempLog' is set to 'False'. Set to 'Working folder' if you want to keep a copy of the log file.",
                HoverInformation = "Note: The log file is a single user database. It is recommended that you only set the log file location to the working folder, if the project file is within the build workspace. Otherwise, if a project file in a shared location is open by another user or process, the log file will be locked and the action will fail.")]
        public SelneLioLogFileLocation LogFilelocation { get; set; }

        /// <summary>
        /// Clearing the cached path makes the next run expand ExportLogFile again with that run's
        /// variables.
        /// </summary>
        public override void Initialise()
        {
            _expandedLogFile = null;
        }

        /// <summary>
        /// Expands ProjectFile, anchors it to the workspace and returns its folder. Any failure
        /// from GetDirectoryName is rethrown as a SteppingException that names the anchored path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var expandedProjFile = context.ExpandSafeString(ProjectFile, "Project File");
            var anchoredProjFile = context.AnchorPathToWorkspace(expandedProjFile);
            try
            {
                return Path.GetDirectoryName(anchoredProjFile);
            }
            catch (Exception ex)
            {
                throw new SteppingException(
                $"An error occurred while getting working directory from the project file '{anchoredProjFile}'. Details: {ex.Message}", ex);
            }

        }

        protected static void GenerateTriggerFiles(IBuildSteppingContext context, ProcessArguments args)
        {
            var xTriggerOutput = new XDocument(new XDeclaration("1.0", "utf-8", "true"));
            var xModifications = new XElement("ArrayOfModifications");
            xTriggerOutput.Add(new XElement("TriggerOutput", xModifications));
            var addedFiles = false;
            // The check runs before the loop reads Changesets. The document built so far exists
            // only in memory, so nothing is left on disk when this throws.
            if (context.Build == null) throw new SteppingException("Build details are missing while running a selnelio action");
            foreach (var changeSet in context.Build.Changesets)
                foreach (var file in changeSet.Files)
                {
                    // Blank values get fallbacks: Action becomes "Modified", User becomes
                    // "Unknown" and Comment becomes a single space. For example, a file in a
                    // changeset with no user name is written with User set to "Unknown".
                    var xFile = new XElement("FileModificationItem",
                        new XAttribute("name", file.RelativePathAndFile),
                        new XElement("values",
                            new XElement("value", new XAttribute("type", "Version"), changeSet.RepositoryChangeId),
                            new XElement("value",
                                new XAttribute("type", "Action"),
                                !string.IsNullOrEmpty(file.ActionName) ? file.ActionName : "Modified"),
                            new XElement("value",
                                new XAttribute("type", "User"),
                                !string.IsNullOrEmpty(changeSet.UserName) ? changeSet.UserName : "Unknown"),
                            new XElement("value",
                                new XAttribute("type", "Comment"),
                                !string.IsNullOrEmpty(changeSet.Comment) ? changeSet.Comment : " ")
                        )
                    );
                    xModifications.Add(xFile);
                    addedFiles = true;
                }

            if (!addedFiles) return;
            // This must be the same expression that DeleteTriggerFile expands, or the file would
            // be left in the workspace after the run.
            var xmlFilePath = context.ExpandSafeString(@"$Workspace$\triggerfiles.xml");
            xTriggerOutput.Save(xmlFilePath);
            args.AddWithValue("-@C", xmlFilePath, string.Empty, QuoteType.DoubleQuote);
        }

        /// <summary>
        /// Expands the same workspace path that GenerateTriggerFiles saves to.
        /// </summary>
        private void DeleteTriggerFile(IBuildSteppingContext context)
        {
            var fileToDelete = context.ExpandSafeString(@"$Workspace$\triggerfiles.xml");
            var fileType = "trigger file";
            DeleteGeneratedFile(context, fileToDelete, fileType);
        }

        /// <summary>
        /// Expands the same workspace path that GenerateContinuaContextFile writes to.
        /// </summary>
        private void DeleteContinuaContextFile(IBuildSteppingContext context)
        {
            var filePath = context.ExpandSafeString(@"$Workspace$\ContinuaContext.xml");
            var fileType = "context XML file";
            DeleteGeneratedFile(context, filePath, fileType);
        }

        /// <summary>
        /// Tries to delete the file twice, 100 ms apart. A second failure becomes a warning in the
        /// agent log and in the build log, and the step is marked as having warnings. The error is
        /// not thrown, so cleanup never fails the action. A missing file returns at once.
        /// </summary>
        private void DeleteGeneratedFile(IBuildSteppingContext context, string filePath, string fileType)
        {
            if (!File.Exists(filePath)) return;
            var exceptionList = new List<(string Path, Exception e, List<string> stackOverflowGuids)>();

            // Attempt the delete. Errors are gathered in the exceptionList, but ignored

            FileUtilities.DeleteFile(filePath, exceptionList);
            if (exceptionList.Count < 1) return;

            // A error occurred, so wait a bit and retry

            Thread.Sleep(100);
            // Clearing the list means the check below sees only errors from the second attempt.
            exceptionList.Clear();
            FileUtilities.DeleteFile(filePath, exceptionList);
            if (exceptionList.Count < 1) return;

            // An error has occurred twice, so report it

            var message = $"Could not delete {fileType} {filePath}, the following exceptions occurred: \r\n";
            // Appends the collected exceptions for the failed delete to the message header built
            // above.
            message = DirectoryHelper.GetExceptionsMessage(exceptionList, message);
            context.Log.Warning("SelneLio Action",
                "An error occurred while cleaning up files for action '{0}': {1}", SafeExpandedName(), message);
            context.SendLogMessage(
                new Message(MessageStatusType.Warning,
                    "An error occurred while cleaning up files for action '{0}': {1}", SafeExpandedName(), message));
            context.HasWarnings = true;
        }

        /// <summary>
        /// Writes ContinuaContext.xml in the format chosen by _contextFileType, then adds the file
        /// path with the switch for the current dialect. For TriggerFile or None it returns before
        /// adding any argument. Any error while writing is rethrown as a SteppingException.
        /// </summary>
        private void GenerateContinuaContextFile(IBuildSteppingContext context, ProcessArguments args,
            SelneLioParmsVer paramVer)
        {
            var contextFilePath = context.ExpandSafeString(@"$Workspace$\ContinuaContext.xml");

            try
            {
                switch (_contextFileType)
                {
                    // The older format does not support automatic variable matching. A user who
                    // asks for it gets a warning, and the file is still written by
                    // ContextXmlFileWriter.
                    case SelneLioContextFile.ContextFile:
                        if (AutoApplyContinuaVariables)
                        {
                            context.Log.Debug("SelneLio Action",
                                "The option 'Automatically apply Continua CI variable values to matching SelneLio variables' is not supported by this version/build of SelneLio.");
                            context.SendLogMessage(new Message(MessageStatusType.Warning,
                                "The option 'Automatically apply Continua CI variable values to matching SelneLio variables' is not supported by this version/build of SelneLio."));
                        }

                        ContextXmlFileWriter.GenerateContextFile(context, contextFilePath);

                        break;
                    case SelneLioContextFile.ContextFileV2:
                        // ToList materialises the variables. The loop then sets each entry's Value
                        // in that list to the text that ends up in the file.
                        var variableCopy = context.Variables.ToList();

                        foreach (var variable in variableCopy)
                        {
                            string varValue;
                            try
                            {
                                // Unset is treated as false, so masked values are written unless
                                // the option is explicitly enabled.
                                var revealPropValue = UnmaskSecureContinuaContextVariables ?? false;

                                // Expression variables are expanded with a mask. If the variable
                                // itself is marked as masked, the masked form is forced to ten
                                // asterisks, whatever the expansion produced, and the reveal
                                // option then picks the real or the masked text.
                                if (variable.IsExpression)
                                {
                                    var expandedValue = context.ExpandStringWithMask(variable.Value);
                                    if (variable.MaskValue) expandedValue.MaskedValue = "**********";
                                    varValue = revealPropValue ? expandedValue.Value : expandedValue.MaskedValue;
                                }
                                else if (revealPropValue || !variable.MaskValue)
                                    varValue = variable.Value;
                                else
                                    varValue = "**********";
                            }
                            catch (SteppingException ex)
                            {
                                // An expansion failure does not stop the file from being written.
                                // That variable is written as an empty string, and a warning names
                                // it.
                                context.SendLogMessage(new Message(MessageStatusType.Warning,
                                    $"Could not expand variable '{variable.Name}' when creating context XML file. Value will be blank. Reason: {ex.Message}"));
                                varValue = string.Empty;
                            }

                            // We need to escape variable values so SelneLio doesn't barf
                            variable.Value = _escapeContextVariables ? EscapeVariableValue(varValue) : varValue;
                        }

                        // The writer receives the AutoApply choice and the list with its rewritten
                        // values.
                        new ContextXmlFileWriterV2(context).GenerateContextFile(contextFilePath, AutoApplyContinuaVariables,
                            variableCopy);
                        break;
                    // TriggerFile and None need no context file, so the method exits without
                    // adding a switch.
                    default:
                        return;
                }
            }
            catch (Exception ex)
            {
                throw new SteppingException("An error occurred while generating the context XML file: " + ex.Message, ex);
            }

            // Ver7 has already had "/!" added by GetContextXMLFile and now adds "/!C" with the
            // path. Ver8 adds only "-!" with the path.
            switch (paramVer)
            {
                case SelneLioParmsVer.Ver7:
                    args.AddWithValue("/!C", contextFilePath, string.Empty, QuoteType.DoubleQuote);
                    break;
                case SelneLioParmsVer.Ver8:
                    args.AddWithValue("-!", contextFilePath, QuoteType.DoubleQuote);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(paramVer), "Unhandled ParamVer passed to command line generation.");
            }
        }

        /// <summary>
        /// Builds the whole command line. Version detection must run first because it sets the
        /// fields read later, and the trigger or context file switch is appended last. In Ver8 the
        /// order is -nb, -vp, -v, -t, -ex, the HTML options, -tl, the project path, -cievent, and
        /// then the context file switch.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Automatically register exported log file as a report with the server: {AutoReport}"));

            var args = new ProcessArguments(string.Empty);
            // This call sets _contextFileType, _escapeContextVariables and _sendGlobalShutdownKey.
            // GetContextXMLFile at the end of this method reads them.
            var paramVer = GatherContextAndVerInfo(context);

            var expandedVariables = GetVariables(context);
            var expandedProjFile = context.AnchorPathToWorkspace(context.ExpandSafeString(ProjectFile, "Project File"));
            var expandedTargets = context.ExpandSafeString(Targets, "Targets");
            // Whichever of this method or OnBeforeExecute runs first computes the path, and the
            // other reuses it. A blank setting becomes an empty string, which makes every export
            // check below skip.
            if (_expandedLogFile == null)
                _expandedLogFile = string.IsNullOrWhiteSpace(ExportLogFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ExportLogFile, "Export Log"));

            switch (paramVer)
            {
                // The Ver7 dialect takes no targets and no HTML styling. A non-Flat style on an
                // .html or .htm export only produces a warning, and the log is exported flat.
                case SelneLioParmsVer.Ver7:
                    args.Add("/B");
                    if (ValidateProject) args.Add("/C");
                    // The masked form of the variables is passed alongside the real value.
                    if (!string.IsNullOrWhiteSpace(expandedVariables.Value))
                        args.AddWithValue("/v", expandedVariables.Value.Trim(), maskedValue: expandedVariables.MaskedValue);
                    if (!string.IsNullOrWhiteSpace(_expandedLogFile))
                    {
                        args.AddWithValue("/ex", _expandedLogFile, QuoteType.DoubleQuote);
                        if (_expandedLogFile.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || _expandedLogFile.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ExportLogStyle != SelneLioExportLogStyle.Flat)
                                context.SendLogMessage(new Message(MessageStatusType.Warning,
                                    "The HTML Style option is not available in SelneLio 7. The log export file will be flat. The HTML Theme will also be ignored."));
                        }
                    }

                    // In Ver7 the project is passed with /p after the other switches.
                    args.AddWithValue("/p", expandedProjFile, QuoteType.DoubleQuote);
                    break;

                case SelneLioParmsVer.Ver8:
                    // Sets ":" as the separator for every Ver8 argument added below.
                    args.Separator = ":";
                    args.Add("-nb");
                    if (ValidateProject) args.Add("-vp");
                    if (!string.IsNullOrWhiteSpace(expandedVariables.Value))
                        args.AddWithValue("-v", expandedVariables.Value.Trim(), maskedValue: expandedVariables.MaskedValue);
                    if (!string.IsNullOrWhiteSpace(expandedTargets))
                        args.AddWithValue("-t", expandedTargets.Trim(), QuoteType.DoubleQuote);
                    if (!string.IsNullOrWhiteSpace(_expandedLogFile))
                    {
                        args.AddWithValue("-ex", _expandedLogFile, QuoteType.DoubleQuote);
                        if (_expandedLogFile.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
                            _expandedLogFile.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                        {
                            // The feature flags are looked up only when the export log is HTML.
                            // For example, major 8 build 2589 or later supports the style options,
                            // and earlier 8 builds fall to the warning below.
                            var newFeatures = GetNewerFeatures(context);
                            if (newFeatures.HasFlag(SelneLioNewerFeatures.HtmlExportLogStyles))
                            {
                                // Enum.GetName passes the style by its member name rather than its
                                // number.
                                args.AddWithValue("-htmlstyle", Enum.GetName(typeof(SelneLioExportLogStyle), ExportLogStyle));
                                if (ExportLogStyle != SelneLioExportLogStyle.Flat)
                                {
                                    // This is checked again after expansion because a non-blank
                                    // expression can still expand to a blank string. The
                                    // ValidationException then stops the command line from being
                                    // built.
                                    if (ExportLogStyle == SelneLioExportLogStyle.Custom)
                                    {
                                        var expandedCustomExportLogPath = string.IsNullOrWhiteSpace(CustomExportLogPath)
                                            ? string.Empty
                                            : context.AnchorPathToWorkspace(context.ExpandSafeString(CustomExportLogPath,
                                                "HTML Custom Stylesheet"));
                                        if (string.IsNullOrWhiteSpace(expandedCustomExportLogPath))
                                            throw new ValidationException("The HTML Custom Stylesheet path evaluates to a blank string. This is required when the HTML Style is set to Custom.");
                                        args.AddWithValue("-stylesheet", expandedCustomExportLogPath, QuoteType.DoubleQuote);
                                    }

                                    // A theme applies only to non-Flat styles, so a Flat export
                                    // never gets -htmltheme.
                                    args.AddWithValue("-htmltheme", Enum.GetName(typeof(SelneLioExportLogTheme), ExportLogTheme));
                                }
                            }
                            else if (ExportLogStyle != SelneLioExportLogStyle.Flat)
                            {
                                // Older 8 builds cannot style the log, so the export stays flat
                                // and only a warning is raised.
                                context.SendLogMessage(new Message(MessageStatusType.Warning, "The HTML Style option is not available for the installed version of SelneLio 8. The log export file will be flat. The HTML Theme will also be ignored."));
                            }
                        }
                    }

                    bool useTempLog;
                    switch (LogFilelocation)
                    {
                        case SelneLioLogFileLocation.TemporaryFolder:
                            useTempLog = true;
                            break;
                        case SelneLioLogFileLocation.WorkingFolder:
                            useTempLog = false;
                            break;
                        // TemporaryFolder and WorkingFolder ignore the agent property, and only
                        // Default consults it. bool.TryParse ignores case, so "False" or "false"
                        // turns -tl off. A value such as "0" does not parse, so -tl is kept.
                        case SelneLioLogFileLocation.Default:
                        default:
                            // Only an agent property SelneLio.Options.UseTempLog that parses
                            // as false turns the temporary log off; a missing or unparseable value
                            // keeps -tl.
                            useTempLog = !context.AgentProperties.Any(x => x.Namespace.Equals("SelneLio.Options", StringComparison.OrdinalIgnoreCase) && x.PropertyName.Equals("UseTempLog", StringComparison.OrdinalIgnoreCase) && bool.TryParse(x.Value, out var useTemp) && !useTemp);
                            break;
                    }

                    if (useTempLog)
                        args.Add("-tl");

                    // In Ver8 the project path is passed as a positional argument without a
                    // switch.
                    args.Add(expandedProjFile, QuoteType.DoubleQuote);
                    // Creates a unique event name from a new Guid and stores it on the arguments
                    // as the global shutdown key. It also passes the name to the process with the
                    // Global\ prefix, which places a named Windows kernel object in the global
                    // namespace.
                    if (_sendGlobalShutdownKey)
                    {
                        var globalShutdownKey = $"ShutdownFB{Guid.NewGuid().ToShortString()}";
                        args.GlobalShutdownEventKey = globalShutdownKey;
                        args.AddWithValue("-cievent", $"Global\\{globalShutdownKey}", QuoteType.DoubleQuote);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Adds the trigger or context file switch last. For the trigger file this also writes
            // the XML file.
            GetContextXMLFile(context, args, paramVer);

            return args;
        }

        /// <summary>
        /// Computes the export-log path if GetCommandLine has not done so, then creates any missing
        /// parent folder. A failure to create the folder is only a warning, so the run continues.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {

            if (_expandedLogFile == null)
                _expandedLogFile = string.IsNullOrWhiteSpace(ExportLogFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ExportLogFile, "Export Log"));

            // ensure directory exists for log export
            if (!string.IsNullOrWhiteSpace(_expandedLogFile))
            {
                // Path here is the Alphaleonis filesystem type, so GetDirectoryName follows that
                // library's rules.
                var dirPath = Path.GetDirectoryName(_expandedLogFile);
                try
                {
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                        context.SendLogMessage(new Message(MessageStatusType.Information, $"New directory created at path '{dirPath}'."));
                    }
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"Failed to create directory at path '{dirPath}'. " + ex.Message));
                }
            }

            return base.OnBeforeExecute(context);
        }

        /// <summary>
        /// Forwards each piece of process output to the build log under the plug-in name. It tells
        /// the log whether this SelneLio build escapes backslashes, taken from the cached feature
        /// flags.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName,
            string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            var newerFeatures = GetNewerFeatures(context);
            context.Log.Debug("SelneLio Action", @"Handling process output: {0}", processOutput);
            context.SendLogMessage(processOutput, isErrorStream, isWarning, GetPlugInName(), newerFeatures.HasFlag(SelneLioNewerFeatures.EscapesBackSlashes));
            return null;
        }

        /// <summary>
        /// int.MinValue means no exit code is known, so the message leaves the code out. For
        /// example, exit code 3 gives "SelneLio action failed with exit code 3."
        /// </summary>
        protected override void OnFailure(IBuildSteppingContext context, int exitCode)
        {
            var exitCodeMessage = exitCode == int.MinValue ? string.Empty : $" with exit code {exitCode}";
            context.SendLogMessage(new Message(MessageStatusType.Error,
                "SelneLio action failed" + exitCodeMessage + "."));
            base.OnFailure(context, exitCode);
        }

        /// <summary>
        /// Maps the agent's version properties to a dialect and a side-file format, and sets the
        /// escaping and shutdown-key fields as side effects. The "Custom" namespace skips the
        /// lookup and is treated as the newest dialect. For example, major 8 build 2000 gives
        /// ContextFileV2, Ver8 and escaping. Major 7 build 3000 gives ContextFile with Ver7.
        /// </summary>
        private SelneLioParmsVer GatherContextAndVerInfo(IBuildSteppingContext context)
        {
            var paramVer = SelneLioParmsVer.Ver7;
            _escapeContextVariables = false;
            if (PropertyNamespace == "Custom")
            {
                _contextFileType = SelneLioContextFile.ContextFileV2;
                paramVer = SelneLioParmsVer.Ver8;
                _escapeContextVariables = true;
                return paramVer;
            }

            // The version comes from agent properties named after the chosen property namespace.
            // Both the major version and the build version must parse as integers, or the action
            // throws.
            var expandedMajorVerExpr = context.ExpandSafeString("$Agent." + PropertyNamespace + ".majorversion$");
            var expandedMinorVerExpr = context.ExpandSafeString("$Agent." + PropertyNamespace + ".buildversion$");


            if (!int.TryParse(expandedMajorVerExpr, out var majorVer) || !int.TryParse(expandedMinorVerExpr, out var minorVer))
                throw new Exception("Unable to gather SelneLio version information.");

            if (majorVer == 7)
            {
                // For 7.x, builds 1761 to 2716 get a trigger file and builds 2717 and later get a
                // context file, both with Ver7 switches.
                if (minorVer >= 1761 && minorVer < 2717)
                {
                    _contextFileType = SelneLioContextFile.TriggerFile;
                    paramVer = SelneLioParmsVer.Ver7;
                }
                else if (minorVer >= 2717)
                {
                    _contextFileType = SelneLioContextFile.ContextFile;
                    paramVer = SelneLioParmsVer.Ver7;
                }
            }
            else if (majorVer == 8)
            {
                // The lower bound here is exclusive. Builds 526 to 1816 use the older context file
                // with Ver8 switches.
                if (minorVer > 525 && minorVer < 1817)
                {
                    _contextFileType = SelneLioContextFile.ContextFile;
                    paramVer = SelneLioParmsVer.Ver8;
                }
                else if (minorVer >= 1817)
                {
                    _contextFileType = SelneLioContextFile.ContextFileV2;
                    paramVer = SelneLioParmsVer.Ver8;
                    // From build 1817 the V2 context file is used. Build 1820 and later also
                    // escape values, and build 3046 and later also receive the shutdown event.
                    if (minorVer >= 1820)
                    {
                        _escapeContextVariables = true;
                        if (minorVer >= 3046)
                        {
                            _sendGlobalShutdownKey = true;
                        }
                    }
                }
            }
            else if (majorVer > 8)
            {
                _contextFileType = SelneLioContextFile.ContextFileV2;
                paramVer = SelneLioParmsVer.Ver8;
                _escapeContextVariables = true;
                _sendGlobalShutdownKey = true;
            }

            return paramVer;
        }

        /// <summary>
        /// Derives the feature flags once per instance and returns the cached value on later calls.
        /// For example, major 8 build 2589 or later gets both flags, major 8 builds 1221 to 2588
        /// get only backslash escaping, and major 7 build 3457 or later also gets only backslash
        /// escaping.
        /// </summary>
        private SelneLioNewerFeatures GetNewerFeatures(IBuildSteppingContext context)
        {
            if (_newerFeatures.HasValue)
                return _newerFeatures.Value;

            _newerFeatures = SelneLioNewerFeatures.None;

            if (PropertyNamespace == "Custom")
            {
                _newerFeatures =
                    SelneLioNewerFeatures.EscapesBackSlashes | SelneLioNewerFeatures.HtmlExportLogStyles;
                return _newerFeatures.Value;
            }

            var expandedMajorVerExpr = context.ExpandSafeString("$Agent." + PropertyNamespace + ".majorversion$");
            var expandedMinorVerExpr = context.ExpandSafeString("$Agent." + PropertyNamespace + ".buildversion$");

            if (!int.TryParse(expandedMajorVerExpr, out var majorVer) || !int.TryParse(expandedMinorVerExpr, out var minorVer))
                throw new Exception("Unable to gather SelneLio version information.");

            // SelneLio 8 build 1221+ or SelneLio 7 build 3457+ escape backslashes in log messages
            if ((majorVer == 8 && minorVer >= 1221) || (majorVer == 7 && minorVer >= 3457))
                _newerFeatures = SelneLioNewerFeatures.EscapesBackSlashes;
            // The |= keeps the escaping flag set just above. Every 8 build at or after 2589 is
            // also at or after 1221, so it ends up with both flags.
            if (majorVer == 8 && minorVer >= 2589)
                _newerFeatures |= SelneLioNewerFeatures.HtmlExportLogStyles;
            return _newerFeatures.Value;
        }

        /// <summary>
        /// Adds the switch that introduces the side file, then writes the file. A trigger file adds
        /// "-@" before GenerateTriggerFiles runs. A Ver7 context file adds "/!" before
        /// GenerateContinuaContextFile adds its "/!C" pair.
        /// </summary>
        private void GetContextXMLFile(IBuildSteppingContext context, ProcessArguments args,
            SelneLioParmsVer paramVer)
        {
            switch (_contextFileType)
            {
                case SelneLioContextFile.TriggerFile:
                    args.Add("-@");
                    GenerateTriggerFiles(context, args);
                    break;
                case SelneLioContextFile.ContextFile:
                case SelneLioContextFile.ContextFileV2:
                    if (paramVer == SelneLioParmsVer.Ver7)
                        args.Add("/!");
                    GenerateContinuaContextFile(context, args, paramVer);
                    break;
                case SelneLioContextFile.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Deletes the side file chosen by the same _contextFileType used to create it. Then, if
        /// AutoReport is set, it registers the export log as a report, and finally it calls the
        /// base with the exit code passed by reference.
        /// </summary>
        protected override void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
        {
            switch (_contextFileType)
            {
                case SelneLioContextFile.TriggerFile:
                    DeleteTriggerFile(context);
                    break;
                case SelneLioContextFile.ContextFile:
                case SelneLioContextFile.ContextFileV2:
                    DeleteContinuaContextFile(context);
                    break;
                case SelneLioContextFile.None:
                    break;
            }

            // Register log export as a report
            if (AutoReport)
            {
                // Both the raw setting and the expanded path must be non-blank. If the log file
                // was not produced, the code registers nothing and logs no message.
                if (!string.IsNullOrWhiteSpace(ExportLogFile) && !string.IsNullOrWhiteSpace(_expandedLogFile))
                try
                {
                    var fi = new FileInfo(_expandedLogFile);

                    if (fi.Exists)
                    {
                        var areaName = context.ExpandSafeString(ReportName, "Report Name");
                        if (string.IsNullOrWhiteSpace(areaName))
                        {
                            // The part of the action name before "[" is used, so the default
                            // instance name "SelneLio [project]" reduces to "SelneLio" and
                            // is replaced by a name based on the log file.
                            var actionName = Name.SplitOnFirstMatch("[", out _).Trim();
                            // The comparison ignores case. A custom action name such as "Deploy
                            // [x]" is kept as "Deploy"; only the default name is swapped for one
                            // built from the log file name.
                            if (actionName.Equals("SelneLio", StringComparison.CurrentCultureIgnoreCase))
                                actionName = string.IsNullOrWhiteSpace(_expandedLogFile) ? actionName : $"SelneLio report for {Path.GetFileName(_expandedLogFile).Snip(15)}";

                            // Characters other than word characters, space, hyphen, dot and
                            // ellipsis become underscores, so "SelneLio report for log/x"
                            // would read "SelneLio report for log_x".
                            areaName = Regex.Replace(actionName, @"[^\w \-\.…]", "_");
                        }

                        // Description lines are expanded and joined with "\n". A null result
                        // becomes an empty description.
                        var expandedDescriptions = context.ExpandSafeStrings(ReportDescription, "Report Description");
                        var description = expandedDescriptions == null ? string.Empty : string.Join("\n", expandedDescriptions);

                        var mainFilename = fi.Name;
                        var fileLocation = fi.DirectoryName;
                        // The report folder is stored relative to the workspace, and the file name
                        // is stored separately.
                        var relativeDir = context.GetPathRelativeToWorkspace(fileLocation);
                        var report = new ActionReportInfo(context.StageId, areaName, description, relativeDir, mainFilename, DateTime.UtcNow, false, null, RunOrder);
                        context.SendLogMessage(new Message(MessageStatusType.Information, $"Registering report '{areaName}' with the server. Main filename is '{mainFilename}'."));
                        var reports = new List<ActionReportInfo> { report };
                        context.RegisterReportFiles(reports);
                    }
                }
                catch (Exception ex)
                {
                    // Registration errors are logged as errors but not rethrown, so
                    // base.OnExecutionComplete still runs.
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while registering report files: {ex.Message}"));
                }
            }

            base.OnExecutionComplete(context, ref exitCode);
        }

        // Gets all variables (raw value and masked value)
        private MaskedString GetVariables(IBuildSteppingContext context)
        {
            // Builds two parallel strings of the form name="value"; from the real and masked
            // expansions. For example, the lines `A = x` and `B=y` give A="x";B="y";. Lines
            // without '=' are skipped with a warning that quotes the masked text.
            var rawValue = string.Empty;
            var maskedValue = string.Empty;

            foreach (var varString in Variables)
                if (!string.IsNullOrWhiteSpace(varString))
                {
                    var varStringPack = context.ExpandStringWithMask(varString, "line of " + nameof(Variables));
                    var expandedVar = varStringPack.Value;
                    var expandedMaskedVar = varStringPack.MaskedValue;
                    // The '=' test uses the real expansion. The masked text is split the same way
                    // so that both strings keep the same name and value layout.
                    if (expandedVar.Contains("="))
                    {
                        var varName = expandedVar.SplitOnFirstMatch("=", out var varValue).Trim();
                        // Quotes and semicolons frame each name="value"; entry, so they are
                        // removed from the name.
                        varName = varName.Replace("\"", string.Empty);
                        varName = varName.Replace(";", string.Empty);
                        varValue = varValue.Trim();

                        var maskedVarName = expandedMaskedVar.SplitOnFirstMatch("=", out var maskedVarValue).Trim();
                        maskedVarValue = maskedVarValue.Trim();

                        rawValue += varName + "=\"" + EscapeVariableValue(varValue) + "\";";
                        maskedValue += maskedVarName + "=\"" + EscapeVariableValue(maskedVarValue) + "\";";
                    }
                    else
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning,
                            "Unable to add variable '" + expandedMaskedVar + "'. Invalid format."));
                    }
                }

            return new MaskedString { Value = rawValue, MaskedValue = maskedValue };
        }

        // This will try to assist with getting a variable value into SelneLio
        private string EscapeVariableValue(string value)
        {
            // Null and empty strings are returned unchanged, so the replacements below never run
            // on them.
            if (string.IsNullOrEmpty(value)) return value;

            //FB variable arrays use comma delimited lists. The items are taken out of the list and passed to FB
            //joined by the FB line break marker

            //see if it is a comma delimited list
            var commaMatch = _commaDelimitedListRegex.Match(value);
            // For "a", "b", "c", the captures of both groups are joined in order, giving
            // a!!@FB@CRLF@!!b!!@FB@CRLF@!!c.
            if (commaMatch.Groups.Count > 1)
            {
                IEnumerable<Capture> captures = commaMatch.Groups.Cast<Group>().Skip(1).SelectMany(g => g.Captures.Cast<Capture>());
                value = string.Join("!!@FB@CRLF@!!", captures.Select(c => c.Value));
            }
            else if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                // A single quoted value such as "abc" loses its outer quotes and becomes abc.
                value = value.Substring(1, value.Length - 2);
            }

            //Now escape special values
            value = value.Replace(";", "@@SEMICOLON@@");
            // CRLF is replaced before a lone LF so that a Windows line break becomes one marker
            // rather than a marker plus a stray CR. Quotes are replaced last, so any quotes left
            // inside the value become @@DQ@@.
            value = value.Replace("\r\n", "!!@FB@CRLF@!!");
            value = value.Replace("\n", "!!@FB@CRLF@!!");
            value = value.Replace("\"", "@@DQ@@");
            return value;
        }

        #region Get Default Property Collectors

        // Dynamically use PropertyCollector folder - It is important that the namespace specified
        // below is distinct. Failing to do so may result in the wrong property collector running.
        public override string PropertyCollectorPattern => @"^SelneLio(?:\.|$)";

        /// <summary>
        /// Provides two agent-side collectors with the namespaces "SelneLio.7" and "SelneLio.8".
        /// Both match PropertyCollectorPattern. The "SelneLio.7" namespace is also the value the
        /// visibility rules use to hide options that only Ver8 supports.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{8F3DEF25-A2BC-4A34-BBDD-BD6C17375594}"),
                    "SelneLio.7",
                    "Default property collector for SelneLio 7.",
                    new SelneLioPlugIn { Version = 7 },
                    PropertyCollectorRunOn.Agent,
                    null),
                new PropertyCollectorDefinition(new Guid("{CC2DA1C7-5C7D-43A1-904D-379AA82839EE}"),
                    "SelneLio.8",
                    "Default property collector for SelneLio 8.",
                    new SelneLioPlugIn { Version = 8 },
                    PropertyCollectorRunOn.Agent,
                    null)
            };
        }

        #endregion

        public override void Loaded(bool deserialized)
        {
            // Any instance that reaches this point without a value ends up with true. That means
            // full values are written to the context file, while GenerateContinuaContextFile on
            // its own would treat null as false.
            base.Loaded(deserialized);
            // Support some legacy behavior
            if (!UnmaskSecureContinuaContextVariables.HasValue) UnmaskSecureContinuaContextVariables = true;
        }

        /// <summary>
        /// Checks the unexpanded settings: the project file must be present with an allowed
        /// extension, the export log extension must be allowed, and Custom style needs a stylesheet
        /// path. Values that only become blank after expansion are caught later in GetCommandLine.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(ProjectFile)) throw new ValidationException("Project File is required");
            ExpressionUtils.ValidateExpressionPathField(ProjectFile, "Project File", new[] { ".fbp7", ".fbz7", ".fbp8", ".fbz8" }, false);
            if (!string.IsNullOrWhiteSpace(ExportLogFile))
            {
                ExpressionUtils.ValidateExpressionPathField(ExportLogFile, "Log Export File", new[] { ".xml", ".html", ".htm", ".txt" }, false);
                if (ExportLogStyle == SelneLioExportLogStyle.Custom)
                {
                    if (string.IsNullOrWhiteSpace(CustomExportLogPath))
                        throw new ValidationException("HTML Custom Stylesheet is required if HTML Style is set to Custom.");
                    ExpressionUtils.ValidateExpressionPathField(CustomExportLogPath, "HTML Custom Stylesheet", new []{".xslt", ".xsl"}, false);
                }
            }
            return base.Validate(context);
        }
    }
}
