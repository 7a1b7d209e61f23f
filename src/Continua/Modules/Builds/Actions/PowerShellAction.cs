/*
 * Runs a PowerShell script file as a build action, using either Windows PowerShell or PowerShell
 * Core depending on Version. Attributes expose the settings to the plug-in UI, and data-contract
 * members store them. At run time the base action makes the calls. OnBeforeExecute copies the wait
 * and log options and loads the output regexes. GetExecutablePath, GetWorkingDirectory and
 * GetCommandLine then choose the program, the folder and one -Command string that wraps the script
 * call in try/catch. Output goes through HandleProcessOutput, which strips ANSI colour codes and
 * flags lines by colour, and OnInterpretResult stores the output and exit-code variables.
 */
namespace Continua.Modules.Builds.Actions
{
    using Alphaleonis.Win32.Filesystem;
    using Continua.API.PlugIns;
    using Continua.Modules.Builds.API.Actions;
    using Continua.Shared.Exceptions;
    using Continua.Shared.PropertyCollectors;
    using Continua.Shared.PropertyCollectors.PlugIns;
    using Continua.Shared.Utils;
    using Continua.Stepping;
    using Continua.Stepping.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Text.RegularExpressions;

    [DataContract]
    [PlugIn("Scripting", "PowerShell", DefaultInstanceName = "Run PowerShell Script [${ScriptFile}]", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", HelpUrlKey = "PowerShellActionHelp")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Variables", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class PowerShellAction : BuildExecuteAction
    {
        #region Constructors

        /// <summary>
        /// Sets the defaults a new action starts with, matching the Default values in the property
        /// attributes: no execution policy switch, the PowerShell Core default collector, and
        /// waiting for the script while logging its output.
        /// </summary>
        public PowerShellAction()
        {
            ExecutionPolicy = PowershellExecutionPolicy.Undefined;
            Version = PowerShellVersion.CoreDefault;
            WaitForScriptCompletion = true;
            LogScriptOutput = true;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Splits the expanded argument text into tokens. Each token is one of: a run of characters
        /// that holds no whitespace, quote or '(' and does not begin with "@{"; an @{...} literal
        /// up to the first '}'; a (...) group up to the first ')'; a double-quoted string; or a
        /// single-quoted string. For example, -name 'a b' (1,2) @{x=1} gives the four tokens -name,
        /// 'a b', (1,2) and @{x=1}.
        /// </summary>
        private static readonly Regex _argumentSplitRegEx = new Regex(@"(?:(?!@\{)[^\s""'\(]+)|\@\{[^\}]*\}|\([^\)]*\)|""[^""]*""|'[^']*'", RegexOptions.Compiled);
        /// <summary>
        /// Matches ANSI colour escape sequences of the form ESC [ digits m, for example ESC[91m.
        /// HandleProcessOutput uses it to remove these sequences from the output and to detect
        /// error and warning colours.
        /// </summary>
        private static readonly Regex matchViCodes = new Regex(@"\x1b\[\d+m", RegexOptions.Compiled);

        /// <summary>
        /// Backing list for ScriptArguments. The getter creates it on first read and adds the
        /// ScriptArgs text to it.
        /// </summary>
        private List<string> _scriptArguments;

        #endregion

        #region Properties

        [DataMember]
        [PlugInProperty(
            "File",
            "Script File (.ps1 file)",
            Order = 1,
            Description = "The path and file name of PowerShell script file.",
            Type = PlugInPropertyType.Text,
            UseFileSpecs = true,
            FileSpecs = "ps1",
            IsRequired = true,
            Expandable = true,
            PlaceHolderText = @"\\server\scripts\runner.ps1")]
        public string ScriptFile { get; set; }

        /// <summary>
        /// Has no PlugInProperty, so it is never shown in the UI. A non-empty value is moved into
        /// the ScriptArguments list the next time that property is read, and this property is then
        /// cleared.
        /// </summary>
        [DataMember]
        public string ScriptArgs { get; set; }

        [DataMember]
        [PlugInProperty(
            "File",
            "Script Arguments",
            Order = 2,
            Description = "The arguments to pass to your script. e.g. -param1 'value 1' -param2 'value 2' 'unnamed argument'",
            Type = PlugInPropertyType.Memo,
            Size = 4,
            Expandable = true,
            PlaceHolderText = @"-username foo -execute all")]
        public string[] ScriptArguments
        {
            // Each read creates the list if needed and appends any pending ScriptArgs text as one
            // more entry. Because ScriptArgs is set to null afterwards, the same text is added
            // only once. The getter returns a copy as an array, so changing the returned array
            // does not change the stored list.
            get
            {
                if (_scriptArguments == null)
                {
                    _scriptArguments = new List<string>();
                }

                if (!string.IsNullOrEmpty(ScriptArgs))
                {
                    _scriptArguments.Add(ScriptArgs);
                    ScriptArgs = null;
                }

                return _scriptArguments.ToArray();
            }
            set
            {
                _scriptArguments = value.ToList();
            }
        }

        [DataMember]
        [PlugInProperty(
            "Version",
            "PowerShell Version",
            Order = 3,
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Default = "CoreDefault",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public PowerShellVersion Version { get; set; }

        /// <summary>
        /// Used only for Windows PowerShell versions. GetCommandLine passes it as -PSConsoleFile,
        /// and Validate checks it for a .psc1 extension.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "File",
            "Console File (.psc1 file)",
            Order = 1,
            Group = "Settings",
            Description = "The path and file name of the console script to use when executing your script. [-PSConsoleFile]",
            Type = PlugInPropertyType.Text,
            UseFileSpecs = true,
            FileSpecs = "psc1",
            Expandable = true,
            PlaceHolderText = @"\\server\scripts\env.psc1")]
        [VisibilityRule("Version", PlugInRuleOperator.NotIn, "Six,Seven,CoreDefault")]
        public string ConsoleFile { get; set; }

        /// <summary>
        /// Used only for PowerShell Core versions. GetCommandLine passes it as -SettingsFile, and
        /// Validate checks it for a .json extension.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "File",
            "Settings File",
            Order = 1,
            Group = "Settings",
            Description = "The path and file name of a settings file overriding the system-wide settings for the session. [-SettingsFile]",
            Type = PlugInPropertyType.Text,
            UseFileSpecs = true,
            FileSpecs = "json",
            Expandable = true,
            PlaceHolderText = @"powershell.config.json")]
        [VisibilityRule("Version", PlugInRuleOperator.In, "Six,Seven,CoreDefault")]
        public string SettingsFile { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "PowerShell\nExecution Policy",
            Order = 3,
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public PowershellExecutionPolicy ExecutionPolicy { get; set; }

        /// <summary>
        /// The visibility rule hides this only for version Six. GetCommandLine follows the same
        /// rule and adds no -STA/-MTA switch for Six.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Options",
            "Apartment Type",
            Order = 4,
            Group = "Settings",
            Description = "Starts PowerShell using a multi-threaded apartment. PS3.0 and above. [-Sta | -Mta]",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Version", PlugInRuleOperator.NotEqualTo, "Six")]
        public ApartmentType ApartmentType { get; set; }

        /// <summary>
        /// Used in two places. BuildPowershellCommand assigns it to
        /// $host.PrivateData.ErrorForegroundColor, and HandleProcessOutput treats output carrying
        /// the matching ANSI code as an error. Undefined turns off both uses.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Options",
            "Error Colour",
            Order = 5,
            Group = "Settings",
            HoverInformation = "Lines output with this foreground colour will be treated as errors. Only change from the default of Red, if there are any ErrorForegroundColor settings in your script.",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Default = "Red",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Version", PlugInRuleOperator.In, "Seven,CoreDefault")]
        public PowerShellForegroundColour ErrorColour { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Warning Colour",
            Order = 6,
            Group = "Settings",
            HoverInformation = "Lines output with this foreground colour will be treated as warnings. Only change from the default of Yellow, if there are any WarningForegroundColor settings in your script.",
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Default = "Yellow",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Version", PlugInRuleOperator.In, "Seven,CoreDefault")]
        public PowerShellForegroundColour WarningColour { get; set; }

        [DataMember(Order = 20)]
        [PlugInProperty(
            "Variables",
            "Exit Code Variable",
            Group = "Variables",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Order = 20,
            Description = "Select the name of the build variable to set with the exit code from this command. Expression variables which cannot be modified are not listed.")]
        public string ExitCodeVariable { get; set; }

        [DataMember(Order = 21)]
        [PlugInProperty(
            "Variables",
            "Output Variables",
            Group = "Variables",
            Order = 21,
            Description = "Select a variable and enter a regular expression. If the regular expression matches the output text from script, the variable with be set to the matched value.",
            HoverInformation = @"The regular expression will be matched against each line of the program output. If any match is found, then the variable will be set to the value of the first match found. If capturing groups are used in the regular expression, then this will affect the value as follows:<br /><br />
<ul><li>If the regular expression defines a named group called 'ci', then the value of the 'ci' named group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\d+); Warn: (?&lt;ci&gt;\d+)', the variable with be set to value '14'.<br /></li>
<li>Otherwise if any groups are captured other than the full match group, then the value of first group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\d+); Warn: (\d+)', the variable with be set to value '6'.<br /></li>
<li>Finally if no groups are captured other than the full match group, then the full match will be stored to the variable.<br />
e.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (?:\d+); Warn: (?:\d+)', the variable with be set to value 'Err: 6; Warn: 14'.</li></ul>",
            Type = PlugInPropertyType.NameValuePairSelection,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "Select a variable",
            PlaceHolderText = "Enter a regular expression to match script output",
            Size = 3,
            IsRequired = false)]
        public override string OutputVariables { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty(
            "Variables",
            "Use case-sensitive regular expressions on output text",
            Type = PlugInPropertyType.Boolean,
            Group = "Variables",
            Order = 22,
            Default = "false")]
        public override bool CaseSensitiveOutputMatch { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty(
            "Variables",
            "Don't overwrite variable value set from a match on a previous output line",
            Type = PlugInPropertyType.Boolean,
            Group = "Variables",
            Order = 23,
            HoverInformation = "If a match is found in multiple lines, set variable to value from first line. Leave unchecked to set variable to value from last line.",
            Default = "false")]
        public override bool TakeFirstOutputMatchLine { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Generate a context XML file",
            Order = 1,
            Group = "Options",
            Type = PlugInPropertyType.Boolean)]
        public override bool GenerateContextXml { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Context XML File Path",
            Order = 2,
            Group = "Options",
            Type = PlugInPropertyType.Text,
            Default = "$Workspace$\\ContinuaContext.xml",
            IsRequired = true,
            DependencyFieldName = nameof(GenerateContextXml),
            DependencyValue = "True",
            Description = "Directory and filename of the content XML file.")]
        [VisibilityRule(nameof(GenerateContextXml), PlugInRuleOperator.EqualTo, "True")]
        public override string PathToContextXmlFile { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Remove context XML file on completion",
            Order = 3,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            DependencyFieldName = nameof(GenerateContextXml),
            DependencyValue = "True",
            Default = "True")]
        [VisibilityRule(nameof(GenerateContextXml), PlugInRuleOperator.EqualTo, "True")]
        public override bool RemoveContextXmlOnCompletion { get; set; }

        /// <summary>
        /// Nullable so that Loaded can tell when no value was stored and then set it to true.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Options",
            "Save sensitive variable values to context XML file.",
            Order = 4,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            HoverInformation = "All build variables are written to the context file. By default, the values for variables marked as sensitive are masked with asterisks. If this option is ticked then all variable values are stored in the XML file as plain text.",
            Default = "False")]
        [VisibilityRule(nameof(GenerateContextXml), PlugInRuleOperator.EqualTo, "True")]
        public override bool? UnmaskSecureContinuaContextVariables { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Automatically set PowerShell console output encoding to match process output encoding",
            Order = 5,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "False")]
        [VisibilityRule("Version", PlugInRuleOperator.In, "Six,Seven,CoreDefault")]
        public bool SetConsoleOutputEncoding { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Wait for completion",
            Type = PlugInPropertyType.Boolean,
            Group = "Options",
            Order = 6,
            Default = "True")]
        public bool WaitForScriptCompletion { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Log output",
            Order = 7,
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "True")]
        [VisibilityRule(nameof(WaitForScriptCompletion), PlugInRuleOperator.EqualTo, "true")]
        public bool LogScriptOutput { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Timeout (in seconds)",
            Group = "Options",
            Validation = PluginValidationType.PositiveIntegerOr0,
            UseSmallInputBox = true,
            Default = "0",
            Order = 101,
            IsRequired = false,
            Description = "How long to wait for the action to finish running before timing out. Leaving this blank (or zero) will default to 86400 seconds (24 hours).")]
        [VisibilityRule(nameof(WaitForScriptCompletion), PlugInRuleOperator.EqualTo, "True")]
        public override int TimeoutInSeconds { get; set; }

        [DataMember]
        [PlugInProperty(
            "Options",
            "Treat failure as warning",
            Group = "Options",
            Description = "Tick to continue build on failure marking the action with a warning status.",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Order = 102)]
        [VisibilityRule(nameof(WaitForScriptCompletion), PlugInRuleOperator.EqualTo, "True")]
        public override bool TreatFailureAsWarning { get; set; }

        [PlugInProperty(
            "Options",
            "Ignore warnings",
            Group = "Options",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Order = 999)]
        [VisibilityRule(nameof(WaitForScriptCompletion), PlugInRuleOperator.EqualTo, "True")]
        [DataMember]
        public override bool IgnoreWarnings { get; set; }

        /// <summary>
        /// Collector namespace for Windows PowerShell versions. The tag filter limits the choices
        /// to collectors whose names contain ".Default".
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Collector",
            "Using",
            Order = 99,
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = @"\.Default",
            Type = PlugInPropertyType.Selection)]
        [VisibilityRule("Version", PlugInRuleOperator.NotIn, "Six,Seven,CoreDefault")]
        public override string PropertyNamespace { get; set; }

        /// <summary>
        /// Collector namespace for PowerShell Core versions. The conditional default follows
        /// Version: Six gives PowerShell.Core.6, Seven gives PowerShell.Core.7, CoreDefault gives
        /// PowerShell.Core.Default, and any other value gives PowerShell.Default.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Collector",
            "Using",
            Order = 99,
            Default = "PowerShell.Core.Default",
            UseSmallInputBox = true,
            ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = @"\.Core",
            Type = PlugInPropertyType.Selection)]
        [VisibilityRule("Version", PlugInRuleOperator.In, "Six,Seven,CoreDefault")]
        [ConditionalDefaultRule("Version", PlugInRuleOperator.EqualTo, new[] { "Six", "Seven", "CoreDefault", "*" }, new[] { "PowerShell.Core.6", "PowerShell.Core.7", "PowerShell.Core.Default", "PowerShell.Default" })]
        public string CorePropertyNamespace { get; set; }

        /// <summary>
        /// Executable path used when the selected namespace is "Custom". The Core branch of
        /// GetExecutablePath also passes it to the base lookup.
        /// </summary>
        [DataMember]
        [PlugInProperty(
            "Runtime",
            "Path",
            Description = "Directory and filename of executable used to run this action.",
            Type = PlugInPropertyType.Text,
            Order = 100,
            Expandable = true,
            IsRequired = true,
            DependencyFieldName = "PropertyNamespace",
            DependencyValue = "Custom")]
        [VisibilityRule("Version", PlugInRuleOperator.NotIn, "Six,Seven,CoreDefault")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        public override string CustomProperty { get; set; }

        #endregion

        #region IBuildExecuteAction

        /// <summary>
        /// Only the Core versions are handled here; Windows PowerShell versions use the base
        /// requirements.
        /// </summary>
        public override IEnumerable<string> GetAgentRequirements()
        {
            if (Version == PowerShellVersion.Six
                || Version == PowerShellVersion.Seven
                || Version == PowerShellVersion.CoreDefault)
            {
                // With no namespace selected, the single requirement returned is a quoted message
                // that names the action.
                if (string.IsNullOrWhiteSpace(CorePropertyNamespace))
                {
                    return new[] { "'Using property is empty for action with name " + this.SafeExpandedName() + "'" };
                }

                // The comparison is ordinal and case-sensitive. Any namespace other than exactly
                // "Custom" requires its Path property on the agent, for example
                // "PowerShell.Core.7" requires "PowerShell.Core.7.Path". "Custom" needs no agent
                // property because CustomProperty gives the path.
                if (!string.Equals("Custom", CorePropertyNamespace))
                {
                    return new[]
                    {
                        CorePropertyNamespace + ".Path"
                    };
                }

                return new string[] { };
            }

            return base.GetAgentRequirements();
        }

        #endregion

        #region BuildActionBase

        /// <summary>
        /// Core versions resolve the executable from CorePropertyNamespace and its ".Path"
        /// property, with CustomProperty as the custom path. All other versions use the base
        /// lookup, which works from PropertyNamespace.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            if (Version == PowerShellVersion.Six
                || Version == PowerShellVersion.Seven
                || Version == PowerShellVersion.CoreDefault)
            {
                var propertyCollectorPathReference = CorePropertyNamespace + ".Path";
                return GetExecutablePath(context, CorePropertyNamespace, propertyCollectorPathReference, CustomProperty);
            }

            return base.GetExecutablePath(context);
        }

        /// <summary>
        /// The script runs from its own folder. ScriptFile is expanded, anchored to the workspace,
        /// and its directory is returned. Any error from the path call is rethrown as a
        /// SteppingException that names the anchored path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var scriptFilePath = context.ExpandSafeString(ScriptFile, "Script File");
            var scriptFilePathWithAnchorPath = context.AnchorPathToWorkspace(scriptFilePath);

            try
            {
                return Path.GetDirectoryName(scriptFilePathWithAnchorPath);
            }
            catch (Exception e)
            {
                throw new SteppingException($"An error occurred while getting working directory from the script file '{scriptFilePathWithAnchorPath}'. Details: {e.Message}", e);
            }
        }

        /// <summary>
        /// Copies the action's own wait and log options onto the base properties that control
        /// process handling. Output regexes are loaded only when waiting, because
        /// HandleProcessOutput and OnInterpretResult match and store output only in that case.
        /// Returning true lets execution go ahead.
        /// </summary>
        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            WaitForCompletion = WaitForScriptCompletion;
            LogOutput = LogScriptOutput;

            if (WaitForCompletion)
            {
                LoadOutputVariableRegexes(context);
            }

            return true;
        }

        /// <summary>
        /// Arguments are added in a fixed order: the -Version switch, -NonInteractive, the
        /// apartment switch, -ExecutionPolicy, the settings or console file, and finally -Command.
        /// PowerShell takes whatever follows -Command as the command text, so -Command must stay
        /// last.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var scriptFile = context.AnchorPathToWorkspace(context.ExpandSafeString(ScriptFile, "Script File"));
            var argumentsUnexpanded = string.Join(Environment.NewLine, ScriptArguments);
            // The expansion gives two strings: Value, with the real variable values, and
            // MaskedValue, with sensitive values hidden. Both are used further down to build the
            // real command and the command shown in logs.
            var arguments = context.ExpandStringWithMask(argumentsUnexpanded, "Script Arguments");
            var processArguments = new ProcessArguments();

            var usingPowerShellCore = Version == PowerShellVersion.Six || Version == PowerShellVersion.Seven || Version == PowerShellVersion.CoreDefault;

            // Only the Windows PowerShell versions get a -Version switch. The Core versions match
            // no case here and get none.
            switch (Version)
            {
                case PowerShellVersion.One:
                    processArguments.AddWithValue("-Version", "1.0");
                    break;
                case PowerShellVersion.Two:
                    processArguments.AddWithValue("-Version", "2.0");
                    break;
                case PowerShellVersion.Three:
                    processArguments.AddWithValue("-Version", "3.0");
                    break;
                case PowerShellVersion.Four:
                    processArguments.AddWithValue("-Version", "4.0");
                    break;
                case PowerShellVersion.Five:
                    processArguments.AddWithValue("-Version", "5.0");
                    break;
                case PowerShellVersion.FivePointOne:
                    processArguments.AddWithValue("-Version", "5.1");
                    break;
            }

            processArguments.Add("-NonInteractive");

            // The apartment switch is added for every Windows PowerShell version and for Core
            // Seven and CoreDefault, but not for Six. Core uses the upper-case spelling
            // (-STA/-MTA); Windows PowerShell uses -Sta/-Mta.
            if (!usingPowerShellCore || Version == PowerShellVersion.Seven || Version == PowerShellVersion.CoreDefault)
            {
                switch (ApartmentType)
                {
                    case ApartmentType.Sta:
                        processArguments.Add(usingPowerShellCore ? "-STA" : "-Sta");
                        break;
                    case ApartmentType.Mta:
                        processArguments.Add(usingPowerShellCore ? "-MTA" : "-Mta");
                        break;
                }
            }
            // The policy is passed by its enum name. Undefined adds no switch, so PowerShell's own
            // policy applies.
            if (ExecutionPolicy != PowershellExecutionPolicy.Undefined)
            {
                processArguments.AddWithValue("-ExecutionPolicy", ExecutionPolicy.ToString());
            }

            // Core versions get only the settings file and Windows PowerShell versions get only
            // the console file, whichever of the two properties is filled in. An empty property
            // adds no switch. Paths are expanded, anchored to the workspace and single-quoted.
            if (usingPowerShellCore)
            {
                string settingsFile = null;

                if (!string.IsNullOrEmpty(SettingsFile))
                {
                    var settingsFilePath = context.ExpandSafeString(SettingsFile, "Settings File");
                    settingsFile = context.AnchorPathToWorkspace(settingsFilePath);
                }

                if (!string.IsNullOrEmpty(settingsFile))
                {
                    processArguments.AddWithValue("-SettingsFile", settingsFile, QuoteType.Single);
                }
            }
            else
            {
                string consoleFile = null;

                if (!string.IsNullOrEmpty(ConsoleFile))
                {
                    var consoleFilePath = context.ExpandSafeString(ConsoleFile, "Console File");
                    consoleFile = context.AnchorPathToWorkspace(consoleFilePath);
                }

                if (!string.IsNullOrEmpty(consoleFile))
                {
                    processArguments.AddWithValue("-PSConsoleFile", consoleFile, QuoteType.Single);
                }
            }

            // With the option off, the encoding is null and BuildPowershellCommand adds no
            // encoding statements.
            var encodingForInvoke = SetConsoleOutputEncoding ? GetProcessOutputEncoding(context) : null;

            // The command is built twice from the same script path, once with the real argument
            // values and once with the masked values. This lets the process get the real values
            // while logs show only the masked command.
            var powershellCommand = BuildPowershellCommand(scriptFile, arguments.Value, encodingForInvoke, usingPowerShellCore);
            var powershellCommandMasked = BuildPowershellCommand(scriptFile, arguments.MaskedValue, encodingForInvoke, usingPowerShellCore);

            // The real command is double-quoted on the command line, and the masked command is
            // given as its display form. This is why BuildPowershellCommand doubles any double
            // quotes inside arguments.
            processArguments.AddWithValue(
                "-Command",
                powershellCommand,
                QuoteType.Double,
                false,
                SecretType.None,
                powershellCommandMasked);

            return processArguments;
        }

        /// <summary>
        /// Doubles each double quote so it survives inside the double-quoted -Command value. When
        /// doubleEndQuotes is set, every even-numbered quote (2nd, 4th and so on) is written as
        /// four quotes instead of two. Example: "a" becomes ""a"""" with the flag set and ""a""
        /// without it.
        /// </summary>
        private string EscapeDoubleQuotes(string text, bool doubleEndQuotes)
        {
            var escaped = new StringBuilder();
            int count = 0;

            // Text with no double quote is returned as it is, without copying.
            if (!text.Contains("\""))
            {
                return text;
            }

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '"')
                {
                    count++;

                    if (doubleEndQuotes && (count % 2 == 0))
                    {
                        escaped.Append("\"\"");
                    }

                    escaped.Append("\"\"");
                }
                else
                {
                    escaped.Append(c);
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Produces one PowerShell statement block. Inside try it optionally sets the encoding and
        /// host colours, puts the script path in $pathToScript, assigns quoted arguments to $argN
        /// variables, runs invoke-expression on '&amp; $pathToScript args' and exits with
        /// $lastexitcode. The catch block writes $Error[0] and exits with 1.
        /// </summary>
        private string BuildPowershellCommand(string scriptFile, string arguments, Encoding processOutputEncoding, bool usingPowerShellCore)
        {
            // When an encoding is given, the snippet registers the code-pages provider and sets
            // [Console]::OutputEncoding, ignoring failures in either step. It then sets
            // $OutputEncoding, all from the code page number.
            var encoding = processOutputEncoding == null ? string.Empty : $"$Encoding = {processOutputEncoding.CodePage}; try {{[System.Text.Encoding]::RegisterProvider([System.Text.CodePagesEncodingProvider]::Instance); }}  catch {{ }} try {{ [Console]::OutputEncoding = [System.Text.Encoding]::GetEncoding($Encoding); }}  catch {{ }} $OutputEncoding = [System.Text.Encoding]::GetEncoding($Encoding); ";
            // The colours are written by their enum names into $host.PrivateData. Undefined leaves
            // the host's setting as it is.
            var errorColour = ErrorColour == PowerShellForegroundColour.Undefined ? string.Empty : $"$host.PrivateData.ErrorForegroundColor='{Enum.GetName(typeof(PowerShellForegroundColour), ErrorColour)}'; ";
            var warningColour = WarningColour == PowerShellForegroundColour.Undefined ? string.Empty : $"$host.PrivateData.WarningForegroundColor='{Enum.GetName(typeof(PowerShellForegroundColour), WarningColour)}'; ";
            var psCommand = string.Empty;
            var invokeExpressionArgs = string.Empty;
            // Single quotes are doubled because the path is placed inside a single-quoted
            // PowerShell string literal.
            scriptFile = scriptFile.Replace("'", "''");

            // If no arguments, return script invocation only.
            if (string.IsNullOrEmpty(arguments))
            {
                // Here psCommand and invokeExpressionArgs are still empty, so the result only
                // assigns the script path and invokes it with no arguments.
                return $"try {{ {encoding}{errorColour}{warningColour}[string]$pathToScript = '{scriptFile}'; {psCommand}invoke-expression -Command '& $pathToScript{invokeExpressionArgs}'; exit $lastexitcode }} catch {{ $Error[0]; exit 1}}";
            }

            // Build from individual arguments, so that facility for specifying multiple strings is preserved.
            var arrArguments = _argumentSplitRegEx.Matches(arguments);
            // Counts the arguments stored in variables, so each one gets a unique name: $arg1,
            // $arg2 and so on.
            var argCount = 0;
            foreach (Match matchArg in arrArguments)
            {
                var expandedArg = matchArg.Value;

                // Parameter names, (...) groups and @{...} literals are passed straight into the
                // invoke-expression text.
                var isKnownPowerShellType = expandedArg.StartsWith("-")
                    || expandedArg.StartsWith("(") && expandedArg.EndsWith(")")
                    || expandedArg.StartsWith("@{") && expandedArg.EndsWith("}");

                if (isKnownPowerShellType)
                {
                    // Deal with an empty array.
                    if (expandedArg == "()")
                    {
                        // An empty group () is turned into the empty-array literal @().
                        expandedArg = "@()";
                    }

                    // This text ends up inside the single-quoted invoke-expression string, so
                    // single quotes are doubled first. Double quotes are then doubled for the
                    // outer command-line quoting, with the end-quote doubling used only for
                    // Windows PowerShell.
                    var escaped = EscapeDoubleQuotes(expandedArg.Replace("'", "''"), !usingPowerShellCore);
                    invokeExpressionArgs += " " + escaped;

                    continue;
                }

                // Unknown type - guess based on available information
                // If already single quoted, pass as is.
                if (expandedArg.StartsWith("'") && expandedArg.EndsWith("'"))
                {
                    // A single-quoted token is already a valid PowerShell literal, so only its
                    // double quotes are escaped before it is assigned to a variable.
                    expandedArg = EscapeDoubleQuotes(expandedArg, !usingPowerShellCore);
                }
                // Otherwise strip off double quotes if present.
                else if (expandedArg.StartsWith("\"") && expandedArg.EndsWith("\""))
                {
                    // A double-quoted token such as "a b" becomes the single-quoted literal 'a b'.
                    // Its quotes are removed and any single quotes inside are doubled. The regex
                    // excludes double quotes inside the token, so none need escaping.
                    expandedArg = expandedArg.Substring(1, expandedArg.Length - 2).Replace("'", "''");
                    expandedArg = $"'{expandedArg}'";
                }
                else
                {
                    // Any other token, such as x, is escaped like a known type and wrapped in
                    // parentheses, giving " (x)". PowerShell then evaluates it as an expression.
                    var escaped = EscapeDoubleQuotes(expandedArg.Replace("'", "''"), !usingPowerShellCore);
                    invokeExpressionArgs += " (" + escaped + ")";

                    continue;
                }

                // Set up argument in a variable to avoid extra layers of parsing/escaping.
                psCommand += $"[string]$arg{++argCount} = {expandedArg}; ";
                // Only the variable name goes into the invoke-expression text. For example, -p1 "a
                // b" x gives the psCommand "[string]$arg1 = 'a b'; " and the arguments " -p1 $arg1
                // (x)".
                invokeExpressionArgs += $" $arg{argCount}";
            }

            // Same shape as the no-argument form, now with the variable assignments and the
            // collected argument text filled in.
            return $"try {{ {encoding}{errorColour}{warningColour}[string]$pathToScript = '{scriptFile}'; {psCommand}invoke-expression -Command '& $pathToScript{invokeExpressionArgs}'; exit $lastexitcode }} catch {{ $Error[0]; exit 1}}";
        }

        #endregion

        #region PlugIn Collectors

        /// <summary>
        /// Declares four path-finding collectors: one for powershell.exe under the name
        /// PowerShell.Default, and three for pwsh.exe under PowerShell.Core.Default,
        /// PowerShell.Core.6 and PowerShell.Core.7. The namespaces chosen in PropertyNamespace and
        /// CorePropertyNamespace refer to these names. Each collector publishes the found location
        /// as "Path", which GetAgentRequirements and GetExecutablePath read as
        /// "&lt;namespace&gt;.Path". The Core default collector lists the folders for version 6,
        /// then version 7, then PATH.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(
                    new Guid("{9431592B-036E-4749-BC18-FF8B91A076FD}"),
                    "PowerShell.Default",
                    "Default property collector for PowerShell.",
                    new PathFinderPlugIn
                    {
                        Executable = "powershell.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            "%PATH%",
                            "%WINDIR%\\System32\\WindowsPowerShell\\v1.0",
                        },
                    }),
                new PropertyCollectorDefinition(
                    new Guid("{5406B24D-97AF-4DD0-B68D-F7296F0B358E}"),
                    "PowerShell.Core.Default",
                    "Default property collector for PowerShell Core.",
                    new PathFinderPlugIn
                    {
                        Executable = "pwsh.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            "%PROGRAMFILES%\\PowerShell\\6\\",
                            "%PROGRAMFILES(x86)%\\PowerShell\\6\\",
                            "%PROGRAMFILES%\\PowerShell\\7\\",
                            "%PROGRAMFILES(x86)%\\PowerShell\\7\\",
                            "%PATH%",
                        },
                    }),
                new PropertyCollectorDefinition(
                    new Guid("{CF967AFE-E988-4896-A556-5763A8748331}"),
                    "PowerShell.Core.6",
                    "Property collector for PowerShell Core 6.",
                    new PathFinderPlugIn
                    {
                        Executable = "pwsh.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            "%PROGRAMFILES%\\PowerShell\\6\\",
                            "%PROGRAMFILES(x86)%\\PowerShell\\6\\",
                        },
                    }),
                new PropertyCollectorDefinition(
                    new Guid("{34542F37-A974-41FB-B178-B6B3AB84E424}"),
                    "PowerShell.Core.7",
                    "Property collector for PowerShell Core 7.",
                    new PathFinderPlugIn
                    {
                        Executable = "pwsh.exe",
                        PropertyName = "Path",
                        SearchPaths = new[]
                        {
                            "%PROGRAMFILES%\\PowerShell\\7\\",
                            "%PROGRAMFILES(x86)%\\PowerShell\\7\\",
                        },
                    }),
            };
        }

        /// <summary>
        /// After the {0} placeholder is filled in, this matches collector names that start with
        /// "PowerShell" plus that text and are followed by a dot or the end of the name.
        /// </summary>
        public override string PropertyCollectorPattern => "^PowerShell{0}(?:\\.|$)";

        #endregion

        #region IBuildConfigurable

        /// <summary>
        /// After the base loading step, a null UnmaskSecureContinuaContextVariables, such as one
        /// deserialized without this member, is set to true. New instances in the UI start from the
        /// attribute default of False instead.
        /// </summary>
        public override void Loaded(bool deserialized)
        {
            base.Loaded(deserialized);

            if (!UnmaskSecureContinuaContextVariables.HasValue)
            {
                UnmaskSecureContinuaContextVariables = true;
            }
        }

        /// <summary>
        /// Checks run in this order, and the first failure throws a ValidationException. The script
        /// file must be present and end in .ps1. The version's settings or console file is checked
        /// when filled in. The context XML path is required and must end in .xml when generation is
        /// on. Then the output regexes are checked, and the base validation runs last.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(ScriptFile))
            {
                throw new ValidationException("Script File (.ps1 file) is required");
            }

            ExpressionUtils.ValidateExpressionPathField(ScriptFile, "Script File (.ps1 file)", ".ps1", false);

            // Only the file that matches the selected version family is checked. A filled-in
            // console file is ignored for Core versions, and a settings file is ignored for
            // Windows PowerShell versions.
            if (Version == PowerShellVersion.Six
                || Version == PowerShellVersion.Seven
                || Version == PowerShellVersion.CoreDefault)
            {
                if (!string.IsNullOrWhiteSpace(SettingsFile))
                {
                    ExpressionUtils.ValidateExpressionPathField(SettingsFile, "Settings File", ".json", false);
                }
            }
            else if (!string.IsNullOrWhiteSpace(ConsoleFile))
            {
                ExpressionUtils.ValidateExpressionPathField(ConsoleFile, "Console File (.ps1 file)", ".psc1", false);
            }

            if (GenerateContextXml)
            {
                if (string.IsNullOrWhiteSpace(PathToContextXmlFile))
                {
                    throw new ValidationException("Context XML File Path is required");
                }

                ExpressionUtils.ValidateExpressionPathField(PathToContextXmlFile, "Context XML File Path", ".xml", false);
            }

            ValidateOutputVariableRegexes();

            return base.Validate(context);
        }

        #endregion

        #region Output Processing

        /// <summary>
        /// Colour sequences are removed before the output reaches variable matching and the base
        /// handler, so regexes and logs see plain text. If any removed sequence equals the error or
        /// warning colour code, the output is flagged. Example: with ErrorColour Red,
        /// "ESC[91mFailedESC[0m" becomes "Failed" with isErrorStream set to true.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            var errorColourCode = GetForegroundColourCode(ErrorColour);
            var warningColourCode = GetForegroundColourCode(WarningColour);
            // The lambda changes the isErrorStream and isWarning parameters it captures, so these
            // flags are set before being passed to the base handler. A flag already passed in as
            // true stays true.
            processOutput = matchViCodes.Replace(processOutput, m =>
                {
                    if (!string.IsNullOrEmpty(errorColourCode) && m.Value == errorColourCode)
                    {
                        isErrorStream = true;
                    }
                    if (!string.IsNullOrEmpty(warningColourCode) && m.Value == warningColourCode)
                    {
                        isWarning = true;
                    }
                    return string.Empty;
                });

            // Output variables are matched only when waiting, in line with OnBeforeExecute loading
            // the regexes only in that case.
            if (WaitForCompletion)
            {
                MatchOutputVariables(processOutput);
            }

            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }

        /// <summary>
        /// Maps each colour to its ANSI foreground code. The Dark colours use codes 30–37 and the
        /// bright colours use 90–97, with Gray at 37 and DarkGray at 90.
        /// </summary>
        private static string GetForegroundColourCode(PowerShellForegroundColour foregroundColour)
        {
            switch (foregroundColour)
            {
                case PowerShellForegroundColour.Black: return "\x1b[30m";
                case PowerShellForegroundColour.Gray: return "\x1b[37m";
                case PowerShellForegroundColour.Red: return "\x1b[91m";
                case PowerShellForegroundColour.Green: return "\x1b[92m";
                case PowerShellForegroundColour.Yellow: return "\x1b[93m";
                case PowerShellForegroundColour.Blue: return "\x1b[94m";
                case PowerShellForegroundColour.Magenta: return "\x1b[95m";
                case PowerShellForegroundColour.Cyan: return "\x1b[96m";
                case PowerShellForegroundColour.White: return "\x1b[97m";
                case PowerShellForegroundColour.DarkRed: return "\x1b[31m";
                case PowerShellForegroundColour.DarkGreen: return "\x1b[32m";
                case PowerShellForegroundColour.DarkYellow: return "\x1b[33m";
                case PowerShellForegroundColour.DarkBlue: return "\x1b[34m";
                case PowerShellForegroundColour.DarkMagenta: return "\x1b[35m";
                case PowerShellForegroundColour.DarkCyan: return "\x1b[36m";
                case PowerShellForegroundColour.DarkGray: return "\x1b[90m";
            }

            // Undefined and any unlisted value give an empty string, which HandleProcessOutput
            // treats as "no colour to detect".
            return string.Empty;
        }

        /// <summary>
        /// When the action waited for the script, the matched output values and the exit code are
        /// stored as build variables before the base class interprets the result.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode,
                                                  string consoleOutput)
        {
            if (WaitForCompletion)
            {
                SetOutputVariables(context);

                //Handle storing exit code if required
                if (!string.IsNullOrWhiteSpace(ExitCodeVariable))
                {
                    // Messages from setting the variable are logged with errors lowered to
                    // warnings. A failed save adds one more warning and does not fail the action.
                    var (saved, messages) = context.SetBuildVariable(ExitCodeVariable, exitCode.ToString());
                    context.LogMessagesWithErrorsAsWarnings(messages);
                    if (!saved)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Failed to store the exit code to variable '{ExitCodeVariable}'.", true), false);
                    }
                }
            }

            return base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
        }

        #endregion
    }
}
