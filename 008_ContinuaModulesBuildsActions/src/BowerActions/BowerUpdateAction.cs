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

        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "Package Names(s)", IsRequired = false, Type = PlugInPropertyType.Text, Expandable = true, Description = "Name(s) of package or packages to update.",
            PlaceHolderText = "[<name> [<name> ...]]")]
        public string PackageNames { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            return context.AnchorPathToWorkspace(context.ExpandSafeString(PackageDirectory, "Package Directory"));
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var arguments1 = new ProcessArguments();
            var command = GetCommandPath(context);
            arguments1.Add(command, QuoteType.QuoteAll);
            arguments1.Add("update");
            // Added unquoted so several space-separated names become separate bower arguments; an
            // empty value updates all packages.
            arguments1.Add(PackageNames);
            if (Production)
            {
                arguments1.Add("--production");
            }
            if (ForceLatest)
            {
                arguments1.Add("--force-latest");
            }

            if (!LogStandardOutput)
            {
                arguments1.Add("--silent");
            }
            else if (VerboseLogging)
            {
                arguments1.Add("--verbose");
            }

            // Prompts are turned off so the build cannot stall, and color is off to keep escape
            // codes out of the log.
            arguments1.AddWithValue("--config.interactive", "false", "=");
            arguments1.AddWithValue("--config.color", "false", "=");

            var cmdArguments = new ProcessArguments();
            // The shell runs the assembled bower command as a single "/c" argument and then exits.
            cmdArguments.AddWithValue("/c", arguments1.ToString());
            return cmdArguments;
        }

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
