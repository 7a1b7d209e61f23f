/*
 * Runs bower install for a build step: Validate requires a Target Directory, GetWorkingDirectory
 * expands it and anchors it to the workspace so bower runs there, and GetCommandLine assembles the
 * bower arguments. The bower path comes from GetCommandPath, which is the base executable lookup.
 * The process actually launched is the ComSpec shell, and it receives the whole bower command
 * after "/c". The Production, ForceLatest, LogStandardOutput and VerboseLogging settings come from
 * BowerActionBase and are read here alongside the install-only endpoint and save options.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using System.Runtime.Serialization;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.BowerActions
{
    [DataContract]
    [PlugIn("Package Managers", "Bower Install", DefaultInstanceName = "Bower Install [${Endpoints}]", HelpUrlKey = "BowerInstallActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 2)] 
    [PlugInGroupOrder("Options", 3)] 
    [PlugInGroupOrder("Environment", 4)]
    
    public class BowerInstallAction : BowerActionBase
    {
        /// <summary>
        /// The implicit base constructor runs first, so the output logging, verbose logging and
        /// UTF8 encoding defaults are already set when SaveExact is assigned.
        /// </summary>
        public BowerInstallAction()
        {
            // Defaults to true even though the attribute declares "False" as the default.
            SaveExact = true;
        }

        /// <summary>
        /// Never passed to bower as an argument; it only sets the working directory, and Validate
        /// rejects a null or blank value before any run.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Target Directory", IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "Path where the package is be installed.", PlaceHolderText = @"$Workspace$\MyApp")]
        public string TargetDirectory { get; set; }

        /// <summary>
        /// One endpoint per element; the expanded values appear on the command line in array order
        /// after "install".
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Paths", "Endpoints", Description = "List of packages endpoints - one per line. e.g. &lt;package&gt;, &lt;package&gt;#&lt;version&gt;, &lt;name&gt;=&lt;package&gt;#&lt;version&gt; where &lt;package&gt; is a package URL, physical location or registry name, &lt;version&gt; is a valid range, commit, branch, etc., &lt;name&gt; is the name it should have locally. See bower documentation for further information.", PlaceHolderText = "packagename", Expandable = true, MaxLength = 10240, Size = 4, Type = PlugInPropertyType.Memo)]
        public string[] Endpoints { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Options", "Save dependency", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings",
             Description = "Save installed packages into the project’s bower.json dependencies. [--save]")]
        public bool SaveDependency { get; set; }

        /// <summary>
        /// Independent of SaveDependency: when both are ticked, both --save and --save-dev are
        /// passed.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Options", "Save development dependency", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings",
            Description = "Save installed packages into the project’s bower.json devDependencies. [--save-dev]")]
        public bool SaveDevDependency { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Options", "Save exact", Validation = PluginValidationType.None, Type = PlugInPropertyType.Boolean, Default = "False", Group = "Settings",
             Description = "Configure installed packages with an exact version rather than semvers. [--save-exact]")]
        public bool SaveExact { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Relative paths are resolved against the workspace after expansion.
            return context.AnchorPathToWorkspace(context.ExpandSafeString(TargetDirectory, "Target Directory"));
        }

        /// <summary>
        /// For example, Endpoints ["jquery"] with SaveDependency and the default SaveExact on,
        /// output logged and not verbose, gives the quoted bower path, install, "jquery", --save,
        /// --save-exact, --config.interactive=false and --config.color=false in that order, all as
        /// the value of /c.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var bowerArguments = new ProcessArguments();
            var command = GetCommandPath(context);
            // The bower path is fully quoted so paths with spaces survive the shell.
            bowerArguments.Add(command, QuoteType.QuoteAll);
            bowerArguments.Add("install");
            // With no endpoints, bower installs the dependencies
            // listed in the directory's bower.json.
            if (Endpoints != null && Endpoints.Length != 0)
            {
                // Each expanded value is quoted in full, so an endpoint containing spaces stays
                // one bower argument.
                foreach (var endpoint in context.ExpandSafeStrings(Endpoints, "Endpoints"))
                {
                    bowerArguments.Add(endpoint, QuoteType.QuoteAll);
                }
            }

            // The three save flags exist only on the install step; Production and ForceLatest
            // below come from the base class and are shared with the update step.
            if (SaveDependency)
            {
                bowerArguments.Add("--save");
            }
            if (SaveDevDependency)
            {
                bowerArguments.Add("--save-dev");
            }
            if (SaveExact)
            {
                bowerArguments.Add("--save-exact");
            }
            if (Production)
            {
                bowerArguments.Add("--production");
            }
            if (ForceLatest)
            {
                bowerArguments.Add("--force-latest");
            }

            // Silent wins over verbose; verbose only applies when output is logged.
            if (!LogStandardOutput)
            {
                bowerArguments.Add("--silent");
            }
            else if (VerboseLogging)
            {
                bowerArguments.Add("--verbose");
            }

            // Interactive prompts are disabled so the step cannot hang waiting for input, and
            // color codes would clutter the log.
            bowerArguments.AddWithValue("--config.interactive", "false", "=");
            bowerArguments.AddWithValue("--config.color", "false", "=");

            var cmdArguments = new ProcessArguments();
            // The whole bower command is passed as one argument to "/c" so the shell runs it and
            // exits.
            cmdArguments.AddWithValue("/c", bowerArguments.ToString());
            return cmdArguments;
        }

        /// <summary>
        /// A blank Target Directory fails by throwing ValidationException rather than returning
        /// false, so the base Validate is reached only once the field is present and passes the
        /// path-expression check.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(TargetDirectory))
            {
                throw new ValidationException("Target Directory is required");
            }

            // Path replacers are rejected here while environment variables are allowed.
            ExpressionUtils.ValidateExpressionPathField(TargetDirectory, "Target Directory");

            return base.Validate(context);
        }
    }
}
