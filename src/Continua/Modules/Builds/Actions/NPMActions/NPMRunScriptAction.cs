/*
 * Runs a named npm script as a build action. GetWorkingDirectory and GetCommandLine give the base
 * class the project folder and a command line that calls the npm run-script command, wrapped as
 * the value of a /c argument. OnBeforeExecute writes the project's npm config file first and stops
 * if that fails, and OnAfterExecute clears it afterwards. Validate rejects a blank Working Folder
 * or Command before base validation runs.
 */
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.NPMActions
{
    /// <summary>
    /// The six settings are serialized in their DataMember order. The default instance name embeds
    /// the Command value, so a step running "build" is named "NPM Run [build]".
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "NPM Run", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", HelpUrlKey = "NPMRunActionHelp", DefaultInstanceName = "NPM Run [${Command}]")]
    [PlugInGroupOrder("Configuration", 2)]
    [PlugInGroupOrder("Settings", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    [PlugInCategoryDescription("Registry", "These define a custom registry and will be added to the .npmrc configuration file.")]
    public class NPMRunScriptAction : NPMActionBase
    {
        public NPMRunScriptAction() { }

        /// <summary>
        /// Path to the NPM project
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings",
            "Working Folder",
            Type = PlugInPropertyType.Text,
            Order = 1,
            IsRequired = true,
            Expandable = true,
            PlaceHolderText = @"$Workspace$\Source\npm-project\",
            Default = "")]
        public string WorkingFolder { get; set; }

        /// <summary>
        /// The script for the command to execute
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Settings",
            "Command",
            IsRequired = true,
            Order = 2,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "Name of the script command to run.",
            PlaceHolderText = "build")]
        public string Command { get; set; }

        /// <summary>
        /// The remaining arguments that will be passed to the the script command
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings",
            "Command Arguments",
            Order = 3,
            Type = PlugInPropertyType.Text,
            Expandable = true,
            Description = "Arguments to pass to the script command. [--]")]
        public string CommandArguments { get; set; }

        /// <summary>
        /// The optional shell to use when running the script
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings",
            "Script Shell",
            Order = 4,
            Group = "Settings",
            Type = PlugInPropertyType.Text,
            PlaceHolderText = "$Agent.Bash.Default.Path$",
            Expandable = true,
            Description = "Path to the shell to use to run the script. Leave blank to use the default 'cmd.exe'. [script-shell]")]
        public string ScriptShell { get; set; }

        /// <summary>
        /// whether not to fail when the named script cannot be found
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Settings",
            "Run script only if present",
            Order = 5,
            Group = "Settings",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "With this option ticked, the action will not fail is the named script is missing. [--if-present]")]
        public bool OnlyIfNotPresent { get; set; }

        /// <summary>
        /// whether to skip running any pre- and post-scripts defined
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Settings",
            "Ignore pre- and post-scripts",
            Order = 6,
            Group = "Settings",
            Type = PlugInPropertyType.Boolean,
            Default = "False",
            Description = "Tick to skip running any pre- and post-scripts defined. [--ignore-scripts]")]
        public bool IgnoreScripts { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Variables in WorkingFolder are expanded first, and the expanded path is then passed
            // to AnchorPathToWorkspace, so the folder may be given relative to the workspace.
            return context.AnchorPathToWorkspace(context.ExpandSafeString(WorkingFolder, "Working Folder"));
        }

        /// <summary>
        /// Arguments are added in a fixed order: npm path, run-script, script name, npm flags, the
        /// global arguments, and then "--" with the script's own arguments. For example, Command
        /// "build" with IgnoreScripts ticked and CommandArguments "--prod" gives roughly: npm-path
        /// run-script build --ignore-scripts -- --prod.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var npmArgs = new ProcessArguments();

            // run-script [command]
            var path = this.GetCommandPath(context);
            // The npm path is auto-quoted because it may contain spaces.
            npmArgs.Add(path, QuoteType.AutoDouble);
            npmArgs.Add("run-script", QuoteType.Never);

            var command = context.ExpandSafeString(Command, "Command");
            // Validate only checks the raw Command, so an expression that expands to blank still
            // reaches this point. In that case the script name is left out.
            if (!string.IsNullOrWhiteSpace(command))
            {
                npmArgs.Add(command, QuoteType.Never);
            }

            // When ticked, this adds --if-present so that npm does not fail if the script is
            // missing.
            if (OnlyIfNotPresent)
            {
                npmArgs.Add("--if-present", QuoteType.Never);
            }
            if (IgnoreScripts)
            {
                npmArgs.Add("--ignore-scripts", QuoteType.Never);
            }

            string expandedScriptShell = context.ExpandSafeString(ScriptShell, "Script Shell");
            // A blank shell adds no flag, which leaves npm's default shell in effect.
            if (!string.IsNullOrWhiteSpace(expandedScriptShell))
            {
                npmArgs.AddWithValue("--script-shell", expandedScriptShell, QuoteType.AutoDouble);
            }

            // using the standard appendages
            AddGlobalCommandLineArguments(context, npmArgs);

            // The "--" separator goes last, after the global arguments, because npm passes
            // everything after it to the script instead of reading it as its own options.
            var commandArgs = context.ExpandSafeString(CommandArguments, "Command Arguments");
            if (!string.IsNullOrWhiteSpace(commandArgs))
            {
                // additional command arguments
                npmArgs.AddWithValue("--", commandArgs, QuoteType.Never);
            }

            // The whole npm command is flattened to one string and always quoted as the value of
            // /c. The quoted string holds the unquoted "run-script", so those inner arguments must
            // not break that quoting.
            var cmd = new ProcessArguments();
            // using cmd.exe to deal with nmp/npx being .cmd files
            cmd.AddWithValue("/c", npmArgs.ToString(), QuoteType.Always);

            return cmd;
        }

        protected override bool OnBeforeExecute(IBuildSteppingContext context)
        {
            // If the config file update fails, this returns false before the base pre-execute step
            // runs.
            if (!UpdateNpmProjectConfigFile(context))
                return false;

            return base.OnBeforeExecute(context);
        }

        protected override bool OnAfterExecute(IBuildSteppingContext context)
        {
            // The config file is cleared before the base after-execute step runs, and the result
            // of that base step is what this method returns.
            ClearNpmProjectConfigFile(context);

            return base.OnAfterExecute(context);
        }

        /// <summary>
        /// Validation checks the raw, unexpanded values and throws ValidationException instead of
        /// returning false. Base validation runs only after both required fields pass.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            //  working directory
            if (string.IsNullOrWhiteSpace(WorkingFolder))
            {
                throw new ValidationException("Working Folder is required");
            }
            ExpressionUtils.ValidateExpressionPathField(WorkingFolder, "Working Folder", false, true);

            // Command
            if (string.IsNullOrWhiteSpace(Command))
            {
                throw new ValidationException("Command is required");
            }

            return base.Validate(context);
        }
    }
}
