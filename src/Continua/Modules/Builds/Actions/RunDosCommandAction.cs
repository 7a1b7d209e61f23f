/*
 * Runs a user-supplied command line through the Windows command interpreter as a build action. The
 * base execute action drives the process and calls back into the overrides here. GetExecutablePath
 * picks cmd.exe from ComSpec or from a property collector. GetCommandLine turns the expanded
 * Command into a single "/c" argument, and GetWorkingDirectory anchors the directory to the
 * workspace. OnBeforeExecute copies the wait and logging options onto the base and loads the
 * output regexes; HandleProcessOutput then matches each output chunk, and OnInterpretResult
 * applies the captured variables, stores the exit code and compares it with the expected value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Executes a DOS command or a DOS batch file.
    /// </summary>
    [PlugIn("Execution", "Run DOS Command / Batch File", DefaultInstanceName = "Run DOS Command / Batch File [${Command}]",
        HelpUrlKey = @"RunDosCommandActionHelp", HelpUrlResource = @"Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Variables", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    [DataContract]
    public class RunDosCommandAction : BuildExecuteAction
    {
        #region --- Fields ---

        /// <summary>
        /// Extensions that mark the command as a likely executable in GetCommandLine. A match needs
        /// the trimmed raw command to end with a dot, the extension and a closing double quote,
        /// compared case-insensitively, so text ending in .EXE" matches but text ending in .exe
        /// without the trailing quote does not.
        /// </summary>
        private readonly string[] executableExtensions = { "bat", "bin", "cmd", "com", "cpl", "exe", "gadget", "inf1", "ins", "job", "jse", "lnk", "msc", "msi", "msp", "mst", "paf", "pif", "ps1", "reg", "rgs", "sct", "shb", "shs", "u3p", "vb", "vbe", "vbs", "vbscript", "ws", "wsf" };

        #endregion

        #region --- Properties ---
        #region --- Group Command ---

        /// <summary>
        /// Trimmed, then expanded with masking in GetCommandLine; the whole expanded text,
        /// parameters included, becomes the single value after /c.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Command", "Command or Batch File", IsRequired = true, Expandable = true, Description = "The DOS command or the full path of the batch file. Append any command or batch file parameters.", PlaceHolderText = @"C:\bin\mybatch.bat param1 param3")]
        public string Command { get; set; }

        /// <summary>
        /// An empty value expands to an empty string and is then anchored to the workspace. A null
        /// value is treated as empty.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("WorkingDirectory", "Working Directory", Expandable = true, Description = "The directory to execute the command in. Defaults to $Workspace$.", PlaceHolderText = @"$Workspace$\Output")]
        public string WorkingDirectory { get; set; }

        #endregion

        #region --- Group Behaviour ---

        /// <summary>
        /// Copied onto the base WaitForCompletion in OnBeforeExecute. When false, no output regexes
        /// are loaded or matched, and OnInterpretResult skips the output variables, the exit-code
        /// variable and the exit-code check, then reports success.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Behaviour", "Wait for completion", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        public bool WaitForCommandCompletion { get; set; }

        /// <summary>
        /// Copied onto the base LogOutput in OnBeforeExecute before the process runs.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Behaviour", "Log output", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        [VisibilityRule("WaitForCommandCompletion", PlugInRuleOperator.EqualTo, "true")]
        public bool LogCommandOutput { get; set; }

        /// <summary>
        /// Only read in OnInterpretResult while waiting for completion; when false, any exit code
        /// is reported as success.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Behaviour", "Check command exit code", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        [VisibilityRule("WaitForCommandCompletion", PlugInRuleOperator.EqualTo, "true")]
        public bool CheckExitCode { get; set; }

        /// <summary>
        /// Selects the comparison in OnInterpretResult, with the exit code on the left and
        /// ExpectedExitCode on the right. A value outside the six handled members throws
        /// NotSupportedException.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Behaviour", "Exit Code Must Be", Type = PlugInPropertyType.Selection, UseSmallInputBox = true, Group = "Options", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Equal")]
        [VisibilityRule("WaitForCommandCompletion", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("CheckExitCode", PlugInRuleOperator.EqualTo, "true")]
        public ExitCodeEqualityOperator ExitCodeOperator { get; set; }

        /// <summary>
        /// Right-hand operand of the comparison chosen by ExitCodeOperator.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Behaviour", "Exit Code", UseSmallInputBox = true, Type = PlugInPropertyType.Numeric, Default = "0", Group = "Options")]
        [VisibilityRule("WaitForCommandCompletion", PlugInRuleOperator.EqualTo, "true")]
        [VisibilityRule("CheckExitCode", PlugInRuleOperator.EqualTo, "true")]
        public int ExpectedExitCode { get; set; }

        [DataMember(Order = 8)]
        [PlugInProperty("Options", "Generate a context XML file", Type = PlugInPropertyType.Boolean, Group = "Options")]
        public override bool GenerateContextXml { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Options", "Context XML file path", Type = PlugInPropertyType.Text, DependencyFieldName = "GenerateContextXml", DependencyValue = "True", Default = @"$Workspace$\ContinuaContext.xml", IsRequired = true, Group = "Options", Description = "Directory and filename of the content XML file.")]
        [VisibilityRule("GenerateContextXml", PlugInRuleOperator.EqualTo, "True")]
        public override string PathToContextXmlFile { get; set; }

        [DataMember(Order = 10)]
        [PlugInProperty("Options", "Remove context XML file on completion", DependencyFieldName = "GenerateContextXml", DependencyValue = "True", Default="True", Group = "Options", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("GenerateContextXml", PlugInRuleOperator.EqualTo, "True")]
        [VisibilityRule("WaitForCommandCompletion", PlugInRuleOperator.EqualTo, "true")]
        public override bool RemoveContextXmlOnCompletion { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Options", "Save sensitive variable values to context XML file", Group = "Options", Type = PlugInPropertyType.Boolean, HoverInformation = "All build variables are written to the context file. By default, the values for variables marked as sensitive are masked with asterisks. If this option is ticked then all variable values are stored in the XML file as plain text.", Default = "False")]
        [VisibilityRule("GenerateContextXml", PlugInRuleOperator.EqualTo, "True")]
        public override bool? UnmaskSecureContinuaContextVariables { get; set; }

        [DataMember(Order = 15)]
        [PlugInProperty("Options", "Timeout (in seconds)", Default = "0", IsRequired = false, Group = "Options", UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Description = "How long to wait for the command or batch file to finish running before timing out. Leaving this blank (or zero) will default to 86400 seconds (24 hours).")]
        public override int TimeoutInSeconds { get; set; }

        [DataMember(Order = 16)]
        [PlugInProperty("Options", "Treat failure as warning", Type = PlugInPropertyType.Boolean, Default="False", Group="Options", Description="Tick to continue build on failure marking the action with a warning status.")]
        public override bool TreatFailureAsWarning { get; set; }

        #endregion

        #region --- Group Variables ---

        /// <summary>
        /// A blank value means the exit code is not stored; a failed store only logs a warning and
        /// does not fail the action.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Variables", "Exit Code Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Order = 20, Group = "Variables", Description = "Select the name of the build variable to set with the exit code from this command. Expression variables which cannot be modified are not listed.")]
        public string ExitCodeVariable { get; set; }

        /// <summary>
        /// The regexes are loaded in OnBeforeExecute, matched against output in HandleProcessOutput
        /// and written to variables in OnInterpretResult, all only while waiting for completion.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Variables", "Output Variables", Group = "Variables", Order = 21, Description = "Select a variable and enter a regular expression. If the regular expression matches the output text from command, the variable with be set to the matched value.", HoverInformation = "The regular expression will be matched against each line of the program output. If any match is found, then the variable will be set to the value of the first match found. If capturing groups are used in the regular expression, then this will affect the value as follows:<br /><br />\r\n<ul><li>If the regular expression defines a named group called 'ci', then the value of the 'ci' named group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\\d+); Warn: (?&lt;ci&gt;\\d+)', the variable with be set to value '14'.<br /></li>\r\n<li>Otherwise if any groups are captured other than the full match group, then the value of first group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\\d+); Warn: (\\d+)', the variable with be set to value '6'.<br /></li>\r\n<li>Finally if no groups are captured other than the full match group, then the full match will be stored to the variable.<br />\r\ne.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (?:\\d+); Warn: (?:\\d+)', the variable with be set to value 'Err: 6; Warn: 14'.</li></ul>", Type = PlugInPropertyType.NameValuePairSelection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "Select a variable", PlaceHolderText = "Enter a regular expression to match command output", Size = 3, IsRequired = false)]
        public override string OutputVariables { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Variables", "Use case-sensitive regular expressions on output text", Group = "Variables", Order = 22, Type = PlugInPropertyType.Boolean, Default = "false")]
        public override bool CaseSensitiveOutputMatch { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Variables", "Don't overwrite variable value set from a match on a previous output line", Group = "Variables", Order = 23, HoverInformation = "If a match is found in multiple lines, set variable to value from first line. Leave unchecked to set variable to value from last line.", Type = PlugInPropertyType.Boolean, Default = "false")]
        public override bool TakeFirstOutputMatchLine { get; set; }

        #endregion

        #region --- Environment Variables ---

        /// <summary>
        /// Returned unchanged by GetEnvironmentVars for the base action to apply to the process.
        /// </summary>
        [DataMember(Order = 1000)]
        [PlugInProperty("Environment", "Environment Variables", Description = "Specify one name & value pair per line.", PlaceHolderText = @"variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 12, Type = PlugInPropertyType.Memo, Group = "Environment")]
        public override string[] EnvironmentVariables { get; set; }

        [DataMember(Order = 1001)]
        [PlugInProperty("Environment", "Log environment variables", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Environment")]
        public override bool LogEnvironmentVariables { get; set; }

        [DataMember(Order = 1002)]
        [PlugInProperty("Environment", "Generate system environment variables", Type = PlugInPropertyType.Boolean, Default = "False", Group = "Environment", Description = "Tick this to set new environment variables prefixed with 'ContinuaCI.' for system objects and variables.")]
        public override bool SendSystemEnvironmentVariables { get; set; }

        [DataMember(Order = 1003)]
        [PlugInProperty("Environment", "Mask sensitive variable values in system environment variables", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Environment")]
        [VisibilityRule("SendSystemEnvironmentVariables", PlugInRuleOperator.EqualTo, "True")]
        public override bool MaskSensitiveValuesInSystemEnvironmentVariables { get; set; }

        #endregion
        #endregion

        #region --- Methods ---

        protected override string[] GetEnvironmentVars()
        {
            return this.EnvironmentVariables;
        }

        /// <summary>
        /// Builds the argument list passed to cmd.exe as one "/c" switch followed by the expanded
        /// command, and chooses whether that value is wrapped in double quotes.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments = new ProcessArguments();

            var commandStr = Command.Trim();
            // Returns both the real value and a masked form; the masked form goes into the
            // argument list so logged command lines hide sensitive variable values.
            var command = context.ExpandStringWithMask(commandStr, "Command or Batch File");

            // avoid wrapping in quotes if command is a known executable
            var seemsExecutable = executableExtensions.Any(ext =>
                commandStr.EndsWith($".{ext}\"", StringComparison.OrdinalIgnoreCase));

            // avoid wrapping in quotes if there are no invalid path chars
            var pathChars = PathUtilities.GetInvalidPathChars();
            // Combines the extension match, the absence of invalid path characters and an existing
            // file. All three are tested on the raw trimmed text before expansion, so a command
            // holding unexpanded variables is tested literally.
            var useCommandStr = seemsExecutable && commandStr.IndexOfAny(pathChars) < 0 && Alphaleonis.Win32.Filesystem.File.Exists(commandStr);

            var value = command.Value;
            // The | operator binds tighter than the conditional, so quotes are requested when the
            // expanded value is not enclosed in quotes at both ends or when useCommandStr is true,
            // and none are requested otherwise. Example: C:\bin\my.bat p1 gets Double;
            // "C:\bin\my.bat" with useCommandStr false gets None.
            var ttype = (!value.StartsWith("\"") || !value.EndsWith("\"")) | useCommandStr ? QuoteType.Double : QuoteType.None;
            // Contrary to other build actions, don't add the path here, as we need to pad with space _after_ the /c
            // argument and _before_ the path.
            arguments.AddWithValue("/c", value, " ", ttype, maskedValue: command.MaskedValue);

            return arguments;
        }

        /// <summary>
        /// Without a property namespace, the interpreter comes from the latest ComSpec environment
        /// value. With a namespace, the base resolution is used, which GetDefaultCollectors feeds
        /// with a cmd.exe path collector.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (string.IsNullOrWhiteSpace(this.PropertyNamespace))
            {
                // Use the ComSpec to run cmd.exe under
                return EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("ComSpec");
            }

            return base.GetExecutablePath(context);
        }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // A null setting becomes an empty string before trimming and expansion, so null is
            // never passed on.
            var wdValue = context.ExpandSafeString((WorkingDirectory ?? string.Empty).Trim(), "Working Directory");
            return context.AnchorPathToWorkspace(wdValue);
        }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            // HandleProcessOutput and OnInterpretResult test WaitForCompletion, so this copy of
            // the plugin option governs both output matching and result interpretation.
            WaitForCompletion = this.WaitForCommandCompletion;
            LogOutput = this.LogCommandOutput;

            // Regexes are only needed when output will be matched, and HandleProcessOutput matches
            // only on waiting runs.
            if (this.WaitForCompletion)
            {
                LoadOutputVariableRegexes(context);
            }

            return true;
        }

        /// <summary>
        /// Turns the finished process into a pass or fail result; returning false fails the action.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string output)
        {
            context.Log.Debug("Run Dos Cmd Action", "Interpreting Run DOS Command action result. Wait for command completion = {0}, Exit code = {1}, Build failed message = {2}, Check exit code = {3}",
                this.WaitForCommandCompletion, exitCode, context.BuildFailedMessage, this.CheckExitCode);

            // A recorded build failure message ends interpretation at once with failure, before
            // any variable is set or the exit code is checked.
            if (context.BuildFailedMessage != null)
            {
                return false;
            }

            // Output variables and the exit code are used only when waiting, because output is
            // matched only on waiting runs.
            if(WaitForCompletion)
            {
                // set output variable values
                SetOutputVariables(context);

                // store exit code to variable
                if (!String.IsNullOrWhiteSpace(ExitCodeVariable))
                {
                    // Stores the exit code as its decimal text; the returned messages are logged
                    // with errors downgraded to warnings.
                    var (ok, messages) = context.SetBuildVariable(ExitCodeVariable, exitCode.ToString());
                    context.LogMessagesWithErrorsAsWarnings(messages);

                    if (!ok)
                        context.SendLogMessage(new Message(MessageStatusType.Warning,
                            $"Failed to store the exit code to variable '{ExitCodeVariable}'.", true));
                }

                if (this.CheckExitCode)
                {
                    context.Log.Debug("Run Dos Cmd Action", "Interpreting result - checking exit code. Exit code operator = {0}, Expected exit code = {1}, Exit code = {2}",
                        this.ExitCodeOperator, this.ExpectedExitCode, exitCode);
                    bool isSuccess;
                    // Example: LessThan with ExpectedExitCode 1 and exit code 0 passes;
                    // GreaterThanOrEqual with 0 and exit code -1 fails.
                    switch (this.ExitCodeOperator)
                    {
                        case ExitCodeEqualityOperator.Equal:
                            isSuccess = exitCode == this.ExpectedExitCode;
                            break;

                        case ExitCodeEqualityOperator.NotEqual:
                            isSuccess = exitCode != this.ExpectedExitCode;
                            break;

                        case ExitCodeEqualityOperator.LessThan:
                            isSuccess = exitCode < this.ExpectedExitCode;
                            break;

                        case ExitCodeEqualityOperator.LessThanOrEqual:
                            isSuccess = exitCode <= this.ExpectedExitCode;
                            break;

                        case ExitCodeEqualityOperator.GreaterThan:
                            isSuccess = exitCode > this.ExpectedExitCode;
                            break;

                        case ExitCodeEqualityOperator.GreaterThanOrEqual:
                            isSuccess = exitCode >= this.ExpectedExitCode;
                            break;

                        default:
                            throw new NotSupportedException(string.Format(
                                "Exit code equality operator '{0}' is not supported.", this.ExitCodeOperator));
                    }

                    if (isSuccess)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Success,
                            string.Format("Run DOS Command / Batch File action completed successfully. Exit code: {0}",
                                exitCode), true));
                    }
                    else
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error,
                            string.Format("Run DOS Command / Batch File action failed. Exit code: {0}", exitCode), true));
                    }

                    // The exit-code comparison alone decides the result here; the generic success
                    // message below is reached only when no comparison was made.
                    return isSuccess;
                }
            }

            // Reached when not waiting or not checking the exit code, so any exit code counts as
            // success.
            context.SendLogMessage(new Message(MessageStatusType.Success,
                "Run DOS Command / Batch File action completed successfully.", true));
            return true;
        }

        /// <summary>
        /// Called with each piece of process output, including error-stream output. Matching runs
        /// before the base handling.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            if(this.WaitForCompletion)
            {
                // match output variables using regular expressions
                this.MatchOutputVariables(processOutput);
            }

            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }

        public override void Loaded(bool deserialized)
        {
            base.Loaded(deserialized);

            // Instances loaded without a stored value for this option get true, so their context
            // XML keeps sensitive values in plain text, even though the property's UI default is
            // False.
            if (!this.UnmaskSecureContinuaContextVariables.HasValue)
            {
                this.UnmaskSecureContinuaContextVariables = true;
            }
        }

        /// <summary>
        /// A missing context XML path throws ValidationException; the return value comes from the
        /// base validation.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // The working directory is checked only when set, since a blank value falls back to
            // the workspace in GetWorkingDirectory.
            if (!string.IsNullOrWhiteSpace(this.WorkingDirectory))
            {
                ExpressionUtils.ValidateExpressionPathField(this.WorkingDirectory, "Working Directory");
            }

            if(this.GenerateContextXml)
            {
                if (string.IsNullOrWhiteSpace(this.PathToContextXmlFile))
                {
                    throw new ValidationException("The Context XML File Path is required");
                }
                // The path must also pass the expression path check, with ".xml" given as the
                // extension argument.
                ExpressionUtils.ValidateExpressionPathField(this.PathToContextXmlFile, "Context XML File Path", ".xml");
            }

            this.ValidateOutputVariableRegexes();

            return base.Validate(context);
        }

        /// <summary>
        /// Supplies one collector, named DOS.Command.Default, that searches %COMSPEC% and the
        /// System32 folder for cmd.exe and stores the found path under the property name Path.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[] {
                new PropertyCollectorDefinition(new Guid(@"{F00DD123-2E8B-4760-A65D-AB0F12378E1C}"), @"DOS.Command.Default",
                    "Default property collector for Run DOS Command Action.",
                    new PathFinderPlugIn
                    {
                        Executable = "cmd.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { @"%COMSPEC%", @"%SystemRoot%\System32"}
                    }) };
        }

        /// <summary>
        /// Matches collector names that are exactly DOS.Command or that continue with a dot, so
        /// DOS.Command.Default matches but DOS.CommandLine does not.
        /// </summary>
        public override string PropertyCollectorPattern => @"^DOS\.Command(?:\.|$)";

        #endregion
    }
}
