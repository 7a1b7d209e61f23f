/*
 * Runs bower update through the ComSpec shell, in a package directory that Validate requires and
 * that GetWorkingDirectory expands and anchors to the workspace. GetCommandLine takes the real
 * bower path from GetCommandPath, then adds update, the raw package names and the shared
 * Production, ForceLatest and logging flags. The whole assembled string is handed to the shell
 * after "/c".
 */
using System.IO;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using System.Runtime.Serialization;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.BowerActions
{
    [DataContract]
    [PlugIn("Package Managers", "Bower Update", DefaultInstanceName = "Bower Update [${PackageNames}]", HelpUrlKey = "BowerUpdateActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Settings", 1)]
    [PlugInGroupOrder("Options", 2)] 
    [PlugInGroupOrder("Environment", 3)]
    public class BowerUpdateAction : BowerActionBase
    {
        public BowerUpdateAction()
        {
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Package Directory", IsRequired = true, Type = PlugInPropertyType.Text, Expandable = true, Description = "Path where the packages to update is located.", 
             PlaceHolderText = @"$Workspace$\MyApp")]
        public string PackageDirectory { get; set; }

        /// <summary>
        /// Optional and not checked by Validate; a null or blank value is still passed to
        /// ProcessArguments.Add unchanged.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "Package Names(s)", IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Name(s) of package or packages to update.",
            PlaceHolderText = "[<name> [<name> ...]]")]
        public string PackageNames { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // Resolved the same way as in the install step: a relative Package Directory such as
            // MyApp is expanded first, then anchored to the workspace path.
            return context.AnchorPathToWorkspace(context.ExpandSafeString(PackageDirectory, "Package Directory"));
        }

        /// <summary>
        /// For example, PackageNames "jquery bootstrap" with Production ticked and output logged
        /// gives the quoted bower path, update, jquery bootstrap, --production and the two --config
        /// settings as the /c value. Unlike install, this step adds no save flags.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var bowerArguments = new ProcessArguments();
            var command = GetCommandPath(context);
            bowerArguments.Add(command, QuoteType.QuoteAll);
            bowerArguments.Add("update");
            // Added unquoted so several space-separated names become separate bower arguments; an
            // empty value updates all packages.
            bowerArguments.Add(PackageNames);
            if (Production)
            {
                bowerArguments.Add("--production");
            }
            if (ForceLatest)
            {
                bowerArguments.Add("--force-latest");
            }

            if (!LogStandardOutput)
            {
                bowerArguments.Add("--silent");
            }
            else if (VerboseLogging)
            {
                bowerArguments.Add("--verbose");
            }

            // Prompts are turned off so the build cannot stall, and color is off to keep escape
            // codes out of the log.
            bowerArguments.AddWithValue("--config.interactive", "false", "=");
            bowerArguments.AddWithValue("--config.color", "false", "=");

            var cmdArguments = new ProcessArguments();
            // The shell runs the assembled bower command as a single "/c" argument and then exits.
            cmdArguments.AddWithValue("/c", bowerArguments.ToString());
            return cmdArguments;
        }

        /// <summary>
        /// Throws for a blank Package Directory instead of returning false; PackageNames needs no
        /// check because it may be empty.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(PackageDirectory))
            {
                throw new ValidationException("Package Directory is required");
            }

            // Path replacers are rejected, environment variables allowed.
            ExpressionUtils.ValidateExpressionPathField(PackageDirectory, "Package Directory");

            return base.Validate(context);
        }
    }
}
