/*
 * Defines a build action that starts the Python interpreter in one of three ways: a script path, a
 * module passed with -m, or inline statements passed with -c. Its serialized properties feed the
 * plug-in editor, where regex visibility rules tested against the selected version's tag hide
 * options that version lacks. At run time GetCommandLine repeats those version limits through
 * CheckVersionGreaterThanOrEqualTo, adding interpreter switches first and the run target with its
 * own arguments last, because Python hands anything after the target to the program.
 * GetExecutablePath can prefer an active virtual environment's interpreter, GetWorkingDirectory
 * resolves the folder the process starts in, and Validate checks path fields before deferring to
 * the base action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions {

    /// <summary>
    /// The default instance name pulls in ${PythonName}, the hidden tag property whose value
    /// follows RunType. The group order attributes fix the order in which the Commands, Script,
    /// Module, Settings, Options and Environment groups are shown.
    /// </summary>
    [DataContract]
    [PlugIn("Scripting", "Python",
        DefaultInstanceName = "Python [${PythonName}]",
        HelpUrlKey = nameof(ActionResources.PythonActionHelp),
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]

    [PlugInGroupOrder("Commands", 2)]
    [PlugInGroupOrder("Script", 3)]
    [PlugInGroupOrder("Module", 4)]
    [PlugInGroupOrder("Settings", 5)]
    [PlugInGroupOrder("Options", 6)]
    [PlugInGroupOrder("Environment", 7)]
    public class PythonAction : BuildExecuteAction {
        #region Constants

        /// <summary>
        /// The patterns below are used only in VisibilityRule attributes with UseTag = true, so
        /// they are tested against the tag of the selected PythonVersion. With DoesNotMatchRegEx an
        /// option stays visible only for versions the pattern does not match. For example, a tag of
        /// 2.1 matches this pattern, so an option gated by it is hidden.
        /// </summary>
        private const string pre2_2VersionPattern = @"^2(?:\.[01](?:\..*)?)?$";           //match 2.0.*, 2.1.* or simply 2
        private const string pre2_6VersionPattern = @"^2(?:\.[0-5](?:\..*)?)?$";           //match 2.0.*, 2.1.*, ..., 2.5.* or simply 2
        private const string pre2_6_8VersionPattern = @"^2(?:\.[0-6](?:\.[0-7])?)?$";      //match 2.0.0, 2.0.1...2.6.7 or simply 2.0.*, 2.1.*,..., 2.6.* or simply 2
        private const string only2_6And2_7VersionPattern = @"^2(?:\.[67](?:\..*)?)?$";     //match 2.6.*, 2.7.* or simply 2
        private const string pre3_0VersionPattern = @"^2(?:\..*)?$";                      //match 2.*
        /// <summary>
        /// Matches every 2.x tag, plus 3, 3.0 and 3.1 with any suffix. For example, 3.1.4 matches,
        /// while 3.2 and 3.10 do not, because after "3." only one digit from 0 to 1 may follow
        /// before the optional ".suffix".
        /// </summary>
        private const string pre3_2VersionPattern = @"^(?:[2](?:\..*)?|3(?:\.[01](?:\..*)?)?)$";    //match 3.0, 3.1 or simply 2.* or 3
        /// <summary>
        /// Unlike the others, this pattern limits the third part to a single digit from 0 to 2. So
        /// 3.2.2 matches but 3.2.3 does not, which lines up with the 3.2.3 threshold GetCommandLine
        /// uses for -R.
        /// </summary>
        private const string post3AndPre3_2_3VersionPattern = @"^3(?:\.[0-2](?:\.[0-2])?)?$"; //match 3.0.0...3.2.2 or simply 3
        private const string pre3_4VersionPattern = @"^(?:[2](?:\..*)?|3(?:\.[0-3](?:\..*)?)?)$";                       //match 3.0...3.3 or simply 2.* or 3

        /// <summary>
        /// Only GetWorkingDirectory reads this at run time, where it is expanded and anchored to
        /// the workspace. Validate checks it as a path expression only when it is not blank.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Working Folder",
            Order = 1,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "The working directory for the python command line. Leave blank to default to the workspace folder.")]
        public string WorkingFolder { get; set; }


        #endregion

        /// <summary>
        /// Chooses the branch of the final switch in GetCommandLine and which target fields are
        /// shown. It also picks which field PythonName mirrors through that property's conditional
        /// rules.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "What To Run",
            Order = 1,
            Type = PlugInPropertyType.Selection,
            Default = "Script",
            Expandable = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public PythonRunType RunType { get; set; }

        /// <summary>
        /// Validate rejects a blank value when RunType is Script. At run time it is expanded with
        /// masking and added with AutoDouble quoting. If it expands to blank, neither the script
        /// nor ScriptArguments reach the command line.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Script",
            Order = 2,
            Type = PlugInPropertyType.Text,
            Group = "Script",
            Expandable = true,
            IsRequired = true,
            Description = "Path to a python script file, a directory containing a __main__.py file, or a zipfile containing a __main__.py file to run.",
            PlaceHolderText = "myscript.py")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Script))]
        public string Script { get; set; }

        /// <summary>
        /// Sent as the value of -m after expansion. If the expanded module name is blank, both -m
        /// and ModuleArguments are left off the command line.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Module",
            Order = 3,
            Type = PlugInPropertyType.Text,
            Group = "Module",
            Expandable = true,
            IsRequired = true,
            Description = "The name of the module or package to run. [-m]",
            PlaceHolderText = "MyModule")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Module))]
        public string Module { get; set; }

        /// <summary>
        /// Each non-blank expanded line becomes one statement in a single exec('...') call passed
        /// through -c, with the lines joined by a backslash-n escape. Leading whitespace inside a
        /// line is kept, so indented blocks still work.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Commands",
            Order = 4,
            Group = "Commands",
            Size = 12,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            IsRequired = true,
            Description = "Python code to be executed in command. One statement per line or separated by a \';\' with significant leading white space as in normal module code. It is suggested that this method is used only when running simple commands. [-c]",
            PlaceHolderText = "print(&apos;This is a statement&apos;)\nprint(&quot;This also works&quot;); print(&quot;using \';\' for multiple statements&quot;)\nfor n in range(1,4):\n  print(n)")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Commands))]
        public string[] Commands { get; set; }

        /// <summary>
        /// Used only for the Commands run type and only when at least one command line is
        /// non-blank. Each non-blank line is trimmed and added as a separate argument after the -c
        /// value, without the AutoDouble quote type given to the target.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Arguments",
            Order = 5,
            Size = 3,
            Type = PlugInPropertyType.Text,
            Group = "Commands",
            Expandable = true,
            Description = "List of arguments to be passed to the command. One per line.",
            PlaceHolderText = "-argumentName value\n-argumentName")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Commands))]
        public string[] CommandArguments { get; set; }

        /// <summary>
        /// Read only when RunType is Module and the module name expands to something non-blank.
        /// Each non-blank line is trimmed and appended after the module name as its own argument.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Arguments",
            Order = 5,
            Size = 8,
            Type = PlugInPropertyType.Text,
            Group = "Module",
            Expandable = true,
            Description = "List of arguments to be passed to the module. One per line.",
            PlaceHolderText = "-argumentName value\n-argumentName")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Module))]
        public string[] ModuleArguments { get; set; }

        /// <summary>
        /// Read only when RunType is Script and the script expands to a non-blank path. Each
        /// non-blank line is trimmed and appended after the script path, in the same way as the
        /// other argument lists.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Arguments",
            Order = 5,
            Size = 8,
            Type = PlugInPropertyType.Text,
            Group = "Script",
            Expandable = true,
            Description = "List of arguments to be passed to the script. One per line.",
            PlaceHolderText = "-argumentName value\n-argumentName")]
        [VisibilityRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Script))]
        public string[] ScriptArguments { get; set; }

        /// <summary>
        /// Latest makes every version check in CheckVersionGreaterThanOrEqualTo return true. Any
        /// other value is compared through its enum description, so a switch for newer versions is
        /// added, and every block limited to versions below 3.0 is skipped.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Command Line Version",
            Order = 6,
            Type = PlugInPropertyType.Selection,
            Default = "Latest",
            Expandable = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            ValueOptionsGetterTagFilter = "_TagWithDisplayName")]
        public PythonCommandLineVersion PythonVersion { get; set; }

        /// <summary>
        /// When true, GetExecutablePath looks for Scripts\python.exe under the VIRTUAL_ENV folder
        /// before falling back to the collected interpreter path.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Use command line executable in virtual environment scripts folder if it exists.",
            Order = 7,
            Default = "True",
            Type = PlugInPropertyType.Boolean)]
        public bool UseExecutableInVirtualEnvironment { get; set; }

        /// <summary>
        /// Adds -I only when the version is at least 3.4. Once -I is used, -E and -s are left out
        /// even if they are ticked, and the editor hides those two options while this is true.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Run Python in isolated mode. [-I]",
            Order = 1,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre3_4VersionPattern, UseTag = true)]
        public bool IsolatedMode { get; set; }

        /// <summary>
        /// Adds -E for version 2.2 or later, but only when isolated mode is not actually in effect.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Ignore all PYTHON* environment variables. [-E]",
            Order = 2,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre2_2VersionPattern, UseTag = true)]
        [VisibilityRule("IsolatedMode", PlugInRuleOperator.EqualTo, "False")]
        public bool IgnoreEnvironmentVariables { get; set; }

        /// <summary>
        /// Adds -s only within the version 2.6 or later block of GetCommandLine, and never together
        /// with an active -I.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Don’t add the user site-packages directory to sys.path. [-s]",
            Order = 5,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre2_6VersionPattern, UseTag = true)]
        [VisibilityRule("IsolatedMode", PlugInRuleOperator.EqualTo, "False")]
        public bool DontAddUserSitePackage { get; set; }



        /// <summary>
        /// Nothing leaves the switch off entirely. Otherwise, for 3.0 or later, Default maps to
        /// "default", Always maps to "always", and every other value maps to "never", passed with
        /// --check-hash-based-pycs.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Validation of Hash-Based .pyc Files",
            Order = 4,
            Type = PlugInPropertyType.Selection,
            Default = "Nothing",
            Expandable = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre3_0VersionPattern, UseTag = true)]
        public PythonCheckHashBasedPycsOption CheckHashBasedPycsOption { get; set; }

        /// <summary>
        /// AssertStatements adds -O, Docstrings adds -OO, and any other value adds nothing. No
        /// version check applies here.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Code Optimisation",
            Order = 5,
            Type = PlugInPropertyType.Selection,
            Default = "Nothing",
            Expandable = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Group = "Settings")]
        public PythonRemoveCodeOption RemoveCode { get; set; }

        /// <summary>
        /// Shown only for 2.x tags and emitted only when the version is below 3.0, so with Latest
        /// it is never sent. Old, New, Warn and WarnAll map to the matching -Q value, and any other
        /// non-Default value falls back to "old".
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Division Control Semantics",
            Order = 6,
            Type = PlugInPropertyType.Selection,
            Default = "Default",
            Expandable = true,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.MatchesRegEx, pre3_0VersionPattern, UseTag = true)]
        public PythonDivisionControl DivisionControl { get; set; }

        /// <summary>
        /// Adds -B only when the version check for 2.6 passes.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Don’t try to write .pyc files on the import of source modules. [-B]",
            Order = 7,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre2_6VersionPattern, UseTag = true)]
        public bool PythonNoWriteByteCode { get; set; }

        /// <summary>
        /// Adds -R for versions from 2.6.8 up to but not including 3.0, or from 3.2.3 on. For
        /// example, 2.7 and 3.3 get -R, while 2.6.7, 3.1 and 3.2.2 do not. The two visibility rules
        /// mirror these two ranges in the editor.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Turn on hash randomisation. [-R]",
            Order = 8,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings",
            HoverInformation = "Note that this option only has an effect if the PYTHONHASHSEED environment variable is set to 0, since hash randomisation is enabled by default")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre2_6_8VersionPattern, UseTag = true)]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, post3AndPre3_2_3VersionPattern, UseTag = true)]
        public bool HashRandomisation { get; set; }

        /// <summary>
        /// Adds -S whenever ticked, with no version check.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Disable the import of the module site and the site-dependent manipulations of sys.path that it entails. [-S]",
            Order = 9,
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        public bool DisableImportSiteModule { get; set; }

        /// <summary>
        /// Adds -u whenever ticked, with no version check.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Force the stdout and stderr streams to be unbuffered.",
            Order = 10,
            Description = "Note that this option has no effect on the stdin stream. [-u]",
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        public bool ForceStreamsUnbuffered { get; set; }

        /// <summary>
        /// Adds -x whenever ticked, with no version check.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Skip the first line of the source.",
            Order = 11,
            Description = "This allows use of non-Unix forms of \'#!cmd\' and is intended as a DOS specific hack only. [-x]",
            HoverInformation = "Note that, with this option ticked, line numbers in error messages will be off by one.",
            Type = PlugInPropertyType.Boolean,
            Group = "Settings")]
        public bool SkipFirstLineOfSource { get; set; }

        /// <summary>
        /// Each non-blank expanded line becomes its own -X value, quoted with AutoDouble. These are
        /// emitted only inside the 3.2 or later block, which also always adds -q.
        /// </summary>
        [DataMember]
        [PlugInProperty("Settings",
            "Implementation Specific Options",
            Order = 12,
            Size = 3,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "Enter any implementation-specific options. These can be predefined or arbitrary values. One per line. [-X]",
            PlaceHolderText = "importtime\na=b",
            Group = "Settings")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre3_2VersionPattern, UseTag = true)]
        public string[] ImplementationSpecificOptions { get; set; }

        /// <summary>
        /// Module adds -v, File adds -vv, and any other value, Normal included, adds nothing.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Verbosity",
            Order = 1,
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Description = "Specify the amount of information to display in the build log. [-v | -vv]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Normal",
            Group = "Options")]
        public PythonVerbosity Verbosity { get; set; }

        /// <summary>
        /// Warning adds -b and Error adds -bb, but only inside the version 2.6 or later block.
        /// Default adds nothing.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Byte / Literals Comparison",
            Order = 1,
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Description = "Whether to issue a warning or error when comparing bytes or bytearray with str or bytes with int. [-b | -bb]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default",
            Group = "Options")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.DoesNotMatchRegEx, pre2_6VersionPattern, UseTag = true)]
        public PythonComparingBytesOption ComparingBytesOption { get; set; }

        /// <summary>
        /// Warning adds -t and Error adds -tt. These are added only in the block for versions below
        /// 3.0, so Latest never emits them.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Indentation Issues",
            Order = 1,
            Type = PlugInPropertyType.Selection,
            UseSmallInputBox = true,
            Description = "Select whether to issue a warning or error when a source file mixes tabs and spaces for indentation in a way that makes it depend on the worth of a tab expressed in spaces. [-t | -tt]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = "Default",
            Group = "Options")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.MatchesRegEx, pre3_0VersionPattern, UseTag = true)]
        public PythonIndentationOption IndentationOption { get; set; }

        /// <summary>
        /// Each non-blank expanded line becomes a separate -W value with no version check. Their
        /// order is kept, which matters because Python applies the last matching option.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Options",
            "Warning Control",
            Order = 2,
            Group = "Options",
            Type = PlugInPropertyType.Text,
            PlaceHolderText = "ignore\ndefault:::module",
            Description = "This option controls how often warnings are output to stderr. Leave blank to default to one warning for each source line where it occurs. [-W]",
            HoverInformation = @"<p>Multiple options may be given; when a warning matches more than one option, the action for the last matching option is performed. Invalid options are ignored (though, a warning message is printed about invalid options when the first warning is issued).</p>
			<p>The simplest form of argument is one of the following action strings:</p>
			<dl class=""dl-horizontal"">
				<dt>ignore</dt><dd>Ignore all warnings.</dd>
				<dt>default</dt><dd>Explicitly request the default behaviour (printing each warning once per source line).</dd>
				<dt>all</dt><dd>Print a warning each time it occurs (this may generate many messages if a warning is triggered repeatedly for the same source line, such as inside a loop).</dd>
				<dt>module</dt><dd>Print each warning only the first time it occurs in each module.</dd>
				<dt>once</dt><dd>Print each warning only the first time it occurs in the program.</dd>
				<dt>error</dt><dd>Raise an exception instead of printing a warning message.</dd>
			</dl>
			<p>The full form of argument is: <pre>action:message:category:module:line</pre></p>

			<p>See <a href=""https://docs.python.org/3.7/library/warnings.html#module-warnings"" target=""_blank"">the warnings module</a> in the python documentation for further information</p>",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public string[] WarningOptions { get; set; }

        /// <summary>
        /// Adds -3 only when the version is below 3.0 and at least 2.6. Since Latest passes every
        /// check, it never emits this switch.
        /// </summary>
        [DataMember]
        [PlugInProperty("Options",
            "Warn about Python 3.x possible incompatibilities",
            Order = 3,
            Type = PlugInPropertyType.Boolean,
            Group = "Options",
            Description = "With this option ticked, a \'DeprecationWarning\' is emitted for features that are removed or significantly changed in Python 3 and can’t be detected using static code analysis. [-3]")]
        [VisibilityRule("PythonVersion", PlugInRuleOperator.MatchesRegEx, only2_6And2_7VersionPattern, UseTag = true)]
        public bool Python3IncompatibilitiesWarning { get; set; }

        #region Tags

        /// <summary>
        /// Hidden value used by the default instance name. Its conditional rules tie it to
        /// Commands, Script or Module according to RunType, so a new instance is named after what
        /// it runs.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Tags",
            "Action Name",
            Description = "Hidden control to store action identifier.",
            Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Commands), FieldIfTrue = nameof(Commands), FieldIfFalse = nameof(Script))]
        [ConditionalValueRule("RunType", PlugInRuleOperator.EqualTo, nameof(PythonRunType.Module), FieldIfTrue = nameof(Module))]
        public string PythonName { get; set; }

        #endregion


        #region Common Overrides

        /// <summary>
        /// Builds the argument list in a fixed order: version-gated and plain switches first, then
        /// warning and 2.x-only options, and last the run target with its arguments. A switch
        /// placed after the target would reach the script instead of the interpreter. Expanded user
        /// text is added together with its masked form, and an empty or blank target leaves the
        /// command line without a target.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context) {
            var commandLine = new ProcessArguments();

            // The 3.2 or later block always adds -q, then each -X option. ExpandStringsWithMask
            // may return null, and that case is checked before the loop.
            if (this.CheckVersionGreaterThanOrEqualTo("3.2")) {
                commandLine.Add("-q");
                var implementationSpecificOptions = context.ExpandStringsWithMask(this.ImplementationSpecificOptions, "Implementation Specific Options");
                if (implementationSpecificOptions != null) {
                    foreach (MaskedString optionToProcess in implementationSpecificOptions) {
                        if (!string.IsNullOrWhiteSpace(optionToProcess.Value)) {
                            commandLine.AddWithValue("-X", optionToProcess.Value, QuoteType.AutoDouble, maskedValue: optionToProcess.MaskedValue);
                        }
                    }
                }
            }

            if (this.HashRandomisation) {
                // Mirrors the two visibility rules on HashRandomisation. The first range rules out
                // 3.0 through 3.2.2, where the editor also hides the option.
                if ((this.CheckVersionGreaterThanOrEqualTo("2.6.8") && !this.CheckVersionGreaterThanOrEqualTo("3.0")) ||
                    (this.CheckVersionGreaterThanOrEqualTo("3.2.3"))) {
                    commandLine.Add("-R");
                }
            }

            if (this.DisableImportSiteModule) {
                commandLine.Add("-S");
            }

            if (this.ForceStreamsUnbuffered) {
                commandLine.Add("-u");
            }

            if (this.SkipFirstLineOfSource) {
                commandLine.Add("-x");
            }

            // Computed once so the -E check and the -s check below both see whether -I was really
            // emitted, not just whether it was ticked.
            bool usedIsolatedMode = IsolatedMode && CheckVersionGreaterThanOrEqualTo("3.4");
            if (usedIsolatedMode) {
                commandLine.Add("-I");
            }

            if (!usedIsolatedMode && IgnoreEnvironmentVariables && this.CheckVersionGreaterThanOrEqualTo("2.2")) {
                commandLine.Add("-E");
            }

            // The 2.6 or later block groups -B, -s, and the -b or -bb switch.
            if (this.CheckVersionGreaterThanOrEqualTo("2.6")) {
                if (this.PythonNoWriteByteCode) {
                    commandLine.Add("-B");
                }

                if (!usedIsolatedMode && DontAddUserSitePackage) {
                    commandLine.Add("-s");
                }

                if (ComparingBytesOption == PythonComparingBytesOption.Warning) {
                    commandLine.Add("-b");
                } else if (ComparingBytesOption == PythonComparingBytesOption.Error) {
                    commandLine.Add("-bb");
                }
            }

            if (RemoveCode == PythonRemoveCodeOption.AssertStatements) {
                commandLine.Add("-O");
            } else if (RemoveCode == PythonRemoveCodeOption.Docstrings) {
                commandLine.Add("-OO");
            }

            // The Nothing check comes first, so the version test and the switch are skipped when
            // the option is unset.
            if (CheckHashBasedPycsOption != PythonCheckHashBasedPycsOption.Nothing && CheckVersionGreaterThanOrEqualTo("3.0")) {
                string checkHashBasedPycsArgument;
                switch (CheckHashBasedPycsOption) {
                    case PythonCheckHashBasedPycsOption.Default:
                        checkHashBasedPycsArgument = "default";
                        break;
                    case PythonCheckHashBasedPycsOption.Always:
                        checkHashBasedPycsArgument = "always";
                        break;
                    default:
                        checkHashBasedPycsArgument = "never";
                        break;
                }
                commandLine.AddWithValue("--check-hash-based-pycs", checkHashBasedPycsArgument);
            }

            if (this.Verbosity == PythonVerbosity.Module) {
                commandLine.Add("-v");
            } else if (this.Verbosity == PythonVerbosity.File) {
                commandLine.Add("-vv");
            }

            // Expanded with masking so each -W value carries a masked form alongside its real
            // value. Null results and blank lines are skipped.
            var processedWarningOptions = context.ExpandStringsWithMask(this.WarningOptions, "Warning Control");
            if (processedWarningOptions != null) {
                foreach (var optionToProcess in processedWarningOptions) {
                    if (!string.IsNullOrWhiteSpace(optionToProcess.Value)) {
                        commandLine.AddWithValue("-W", optionToProcess.Value, QuoteType.AutoDouble, maskedValue: optionToProcess.MaskedValue);
                    }
                }
            }

            // Options that exist only for Python 2 are added here. With Latest this check is
            // always false, so -Q, -t, -tt and -3 never appear.
            if (!this.CheckVersionGreaterThanOrEqualTo("3.0")) {
                if (this.DivisionControl != PythonDivisionControl.Default) {
                    string processedValue;
                    switch (DivisionControl) {
                        case PythonDivisionControl.Old:
                            processedValue = "old";
                            break;
                        case PythonDivisionControl.New:
                            processedValue = "new";
                            break;
                        case PythonDivisionControl.Warn:
                            processedValue = "warn";
                            break;
                        case PythonDivisionControl.WarnAll:
                            processedValue = "warnall";
                            break;
                        default:
                            processedValue = "old";
                            break;
                    }
                    commandLine.AddWithValue("-Q", processedValue);
                }

                if (this.IndentationOption == PythonIndentationOption.Warning) {
                    commandLine.Add("-t");
                } else if (this.IndentationOption == PythonIndentationOption.Error) {
                    commandLine.Add("-tt");
                }

                if (this.Python3IncompatibilitiesWarning && this.CheckVersionGreaterThanOrEqualTo("2.6")) {
                    commandLine.Add("-3");
                }
            }

            // The target goes last. Module and Script are matched explicitly, and any other
            // RunType value is treated as Commands.
            switch (this.RunType) {
                case PythonRunType.Module:
                    var expandedModule = context.ExpandStringWithMask(this.Module, "Module");
                    if (!string.IsNullOrWhiteSpace(expandedModule.Value)) {
                        commandLine.AddWithValue("-m", expandedModule.Value, QuoteType.AutoDouble, maskedValue: expandedModule.MaskedValue);
                        var expandedModuleArguments = context.ExpandStringsWithMask(this.ModuleArguments, "Arguments");
                        if (expandedModuleArguments != null) {
                            foreach (var argToProcess in expandedModuleArguments) {
                                if (!string.IsNullOrWhiteSpace(argToProcess.Value)) {
                                    commandLine.Add(argToProcess.Value.Trim(), maskedValue: argToProcess.MaskedValue.Trim());
                                }
                            }
                        }
                    }
                    break;
                case PythonRunType.Script:
                    var scriptToProcess = context.ExpandStringWithMask(this.Script, "Script");
                    if (!string.IsNullOrWhiteSpace(scriptToProcess.Value)) {
                        commandLine.Add(scriptToProcess.Value, QuoteType.AutoDouble, maskedValue: scriptToProcess.MaskedValue);
                        var expandedScriptArguments = context.ExpandStringsWithMask(this.ScriptArguments, "Arguments");
                        if (expandedScriptArguments != null) {
                            foreach (var argToProcess in expandedScriptArguments) {
                                if (!string.IsNullOrWhiteSpace(argToProcess.Value)) {
                                    commandLine.Add(argToProcess.Value.Trim(), maskedValue: argToProcess.MaskedValue.Trim());
                                }
                            }
                        }
                    }
                    break;
                default: //commands
                    // The value and masked value grow in step, so both end up with the same exec
                    // wrapping.
                    var commandsPlaceholder = new MaskedString() { Value = string.Empty, MaskedValue = string.Empty };
                    var commandsToProcess = context.ExpandStringsWithMask(this.Commands, "Commands");

                    if (commandsToProcess != null) {
                        foreach (var commandToProcess in commandsToProcess) {
                            if (!string.IsNullOrWhiteSpace(commandToProcess.Value)) {
                                // "\\n" appends a two-character backslash-n, not a newline. Python
                                // reads it as a newline escape inside the quoted exec string, so
                                // the whole command stays on one line.
                                commandsPlaceholder.Value += commandToProcess.Value + "\\n";
                                commandsPlaceholder.MaskedValue += commandToProcess.MaskedValue + "\\n";
                            }
                        }

                        //join multiple statements in commands
                        if (commandsPlaceholder.Value.Length > 1) {
                            // Removes the last two-character separator, then backslash-escapes
                            // both quote kinds so they survive inside exec('...'). For example,
                            // print(1) and print('a') become exec('print(1)\nprint(\'a\')').
                            commandsPlaceholder.Value = "exec('" + commandsPlaceholder.Value.Substring(0, commandsPlaceholder.Value.Length - 2).Replace("\"", "\\\"").Replace("\'", "\\\'") + "')";//Backslash escape DoubleQuotes and Quotes inside commands
                            commandsPlaceholder.MaskedValue = "exec('" + commandsPlaceholder.MaskedValue.Substring(0, commandsPlaceholder.MaskedValue.Length - 2).Replace("\"", "\\\"").Replace("\'", "\\\'") + "')";//Backslash escape DoubleQuotes and Quotes inside commands
                            // This is reached only when at least one non-blank line was collected.
                            // Each kept line adds its text plus two characters, so a length above
                            // 1 means at least one command.
                            commandLine.AddWithValue("-c", commandsPlaceholder.Value, QuoteType.AutoDouble, maskedValue: commandsPlaceholder.MaskedValue);
                            var expandedCommandArguments = context.ExpandStringsWithMask(this.CommandArguments, "Arguments");
                            if (expandedCommandArguments != null) {
                                foreach (var argToProcess in expandedCommandArguments) {
                                    if (!string.IsNullOrWhiteSpace(argToProcess.Value)) {
                                        commandLine.Add(argToProcess.Value.Trim(), maskedValue: argToProcess.MaskedValue.Trim());
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
            return commandLine;
        }

        /// <summary>
        /// Latest counts as newer than any version. Otherwise the comparison is handed to an
        /// overload with the selected enum value's description as the version string, which is read
        /// only when that delegate is called.
        /// </summary>
        private bool CheckVersionGreaterThanOrEqualTo(string comparisonVersionString) {
            if (this.PythonVersion == PythonCommandLineVersion.Latest) {
                return true;
            } else {
                return this.CheckVersionGreaterThanOrEqualTo(comparisonVersionString, () => EnumUtils.GetDescription(this.PythonVersion));
            }
        }

        /// <summary>
        /// Returns a single definition with a fixed GUID. It searches the directories in %PATH% for
        /// Python.exe and stores the result in the property named Path.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors() {
            return new[] {
                new PropertyCollectorDefinition (
                    new Guid("{AAB1EC64-A1E5-444C-A549-BC234845398E}"),
                    "Python.Default",
                    "Default property collector for Python.",
                    new Continua.Shared.PropertyCollectors.PlugIns.PathFinderPlugIn () {
                        Executable = "Python.exe",
                        PropertyName = "Path",
                        SearchPaths = new [] { "%PATH%" }
                    }
                )
            };
        }
        /// <summary>
        /// Matches "Python" alone or names that start with "Python.", but not names that start with
        /// "Python.VirtualEnv". For example, "Python.Default" matches, while
        /// "Python.VirtualEnv.Default" and "Python3" do not.
        /// </summary>
        public override string PropertyCollectorPattern { get { return @"^Python(?!\.VirtualEnv)(?:\.|$)"; } }
        #endregion
        /// <summary>
        /// VIRTUAL_ENV is read from the current process environment, not from build variables. The
        /// base path is used when the option is off, the variable is unset or blank, or
        /// Scripts\python.exe does not exist there.
        /// </summary>
        protected override string GetExecutablePath(IBuildSteppingContext context) {
            if (this.UseExecutableInVirtualEnvironment) {
                var virtualEnvironment = Environment.GetEnvironmentVariable("VIRTUAL_ENV", EnvironmentVariableTarget.Process);
                if (!string.IsNullOrWhiteSpace(virtualEnvironment)) {
                    var virtualPythonPath = PathUtilities.Combine(virtualEnvironment, @"Scripts\python.exe");
                    if (File.Exists(virtualPythonPath)) {
                        return virtualPythonPath;
                    }
                }
            }
            return base.GetExecutablePath(context);
        }
        /// <summary>
        /// A non-blank folder is expanded and then passed through AnchorPathToWorkspace. A blank
        /// folder uses the workspace path directly.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context) {
            if (!string.IsNullOrWhiteSpace(this.WorkingFolder)) {
                string expandedWorkingFolder = context.ExpandSafeString(this.WorkingFolder, "Working Folder");
                expandedWorkingFolder = context.AnchorPathToWorkspace(expandedWorkingFolder);
                return expandedWorkingFolder;
            }
            return context.GetWorkspacePath();
        }
        /// <summary>
        /// Only WorkingFolder and, for the Script run type, Script are checked here. A blank Script
        /// throws ValidationException instead of returning false, and any other result comes from
        /// the base action's validation.
        /// </summary>
        public override bool Validate(IExpansionContext context) {
            if (!string.IsNullOrWhiteSpace(this.WorkingFolder)) {
                ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder");
            }
            if (this.RunType == PythonRunType.Script) {
                if (string.IsNullOrWhiteSpace(this.Script)) {
                    throw new ValidationException("Script is required");
                } else {
                    ExpressionUtils.ValidateExpressionPathField(this.Script, "Script");
                }
            }
            return base.Validate(context);
        }
    }
}
