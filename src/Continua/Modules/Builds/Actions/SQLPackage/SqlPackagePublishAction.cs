/*
 * Builds the SQL package command line for a publish run, which deploys a package file to a target
 * database. GetCommandLine emits the action and shared switches, the overwrite flag, the required
 * source file and the target database switches. It then adds the optional script, report and
 * profile paths, followed by the /P properties, the SQLCMD variables and the raw additional
 * arguments, in that order. Every path is expanded and anchored to the workspace before it is
 * quoted. Validate checks only the optional output paths here and leaves the rest to the inherited
 * checks.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    /// <summary>
    /// Publish step: deploys a package to a target database, with optional script, report, profile
    /// and SQLCMD variables.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "SQL Package Publish", HelpUrlKey = "SQLPackagePublishActionHelp", IsPremium = true, HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Target", 1)]
    [PlugInGroupOrder("Variables", 2)]
    [PlugInGroupOrder("Properties", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class SqlPackagePublishAction : SqlPackagePublishingAction
    {
        #region Properties

        /// <summary>
        /// Blank means no script is written; otherwise the value is expanded at run time and passed
        /// as /DeployScriptPath.
        /// </summary>
        [DataMember(Order = 23)]
        [PlugInProperty("Settings", "Deployment Script", Order = 23, Expandable = true, Default = "",
            Type = PlugInPropertyType.Text, Description = "An optional file path to output the deployment script to. [/DeployScriptPath]", HoverInformation = "For Azure deployments, if there are TSQL commands to create or modify the master database, a script will be written to the same path but with \"Filename_Master.sql\" as the output file name.",
            PlaceHolderText = @"$Workspace$\DeployScript.sql")]
        public string DeploymentScript { get; set; }

        /// <summary>
        /// Handled the same way as the script path, producing /DeployReportPath when set.
        /// </summary>
        [DataMember(Order = 24)]
        [PlugInProperty("Settings", "Deployment Report", Order = 24, Expandable = true, Default = "", Type = PlugInPropertyType.Text,
            Description = "An optional file path to output the deployment report to. [/DeployReportPath]", PlaceHolderText = @"$Workspace$\DeployReport.xml")]
        public string DeploymentReport { get; set; }

        #endregion

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments(":");

            args.AddWithValue("/Action", "Publish");

            // Verbosity and /MaxParallelism come first, matching the other SQL package steps.
            AddBaseArguments(context, args);

            // Only the non-default false value is passed to the tool.
            if (!OverwriteFiles)
            {
                args.AddWithValue("/OverwriteFiles", "False");
            }

            // Unlike the output paths, the source file is mandatory: a blank expansion stops the
            // step with a SteppingException instead of building a command line.
            var sourceFile = context.ExpandSafeString(SourceFile, "Source File");

            if (string.IsNullOrWhiteSpace(sourceFile))
            {
                throw new SteppingException("The Source File parameter is empty.");
            }

            var fullSourceFile = AnchorPathToWorkingDirectory(context, sourceFile);

            // Always quoted, so a path such as C:\My Packages\db.dacpac reaches the tool as one
            // argument.
            args.AddWithValue("/SourceFile", fullSourceFile, QuoteType.Always);

            AddTargetDatabaseParameters(context, args);

            // The script and report outputs are optional; each switch is added only when its path
            // expands to non-blank text.
            var deploymentScript = context.ExpandSafeString(DeploymentScript, "Deployment Script");

            if (!string.IsNullOrWhiteSpace(deploymentScript))
            {
                // Anchored like the source file, so a relative script path lands under the
                // workspace.
                var fullDeploymentScript = AnchorPathToWorkingDirectory(context, deploymentScript);
                args.AddWithValue("/DeployScriptPath", fullDeploymentScript, QuoteType.Always);
            }

            var deploymentReport = context.ExpandSafeString(DeploymentReport, "Deployment Report");

            if (!string.IsNullOrWhiteSpace(deploymentReport))
            {
                var fullDeploymentReport = AnchorPathToWorkingDirectory(context, deploymentReport);
                args.AddWithValue("/DeployReportPath", fullDeploymentReport, QuoteType.Always);
            }

            // A publish profile is optional and, like the other paths, is resolved against the
            // workspace.
            var publishProfile = context.ExpandSafeString(PublishProfile, "Publish Profile");

            if (!string.IsNullOrWhiteSpace(publishProfile))
            {
                var fullPublishProfile = AnchorPathToWorkingDirectory(context, publishProfile);
                args.AddWithValue("/Profile", fullPublishProfile, QuoteType.Always);
            }

            // Merges the Command Timeout option into the /P list and fully masks, in the log, any
            // property whose name contains password or apikey.
            AddProperties(context, args);
            // Variables are added after properties and before any additional arguments.
            AddVariables(context, args);

            // Expanded and appended unquoted as the final text, so anything written here follows
            // every generated switch.
            var additionalArgs = context.ExpandSafeString(AdditionalArguments, "Additional Arguments");

            if (!string.IsNullOrWhiteSpace(additionalArgs))
            {
                args.Add(additionalArgs);
            }

            return args;
        }

        #region IRequireable Implementation

        /// <summary>
        /// This override checks only the two optional output paths; base.Validate then runs the
        /// inherited checks, including the one on a literal Command Timeout.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // The optional output paths are checked only when set, and no file extension is
            // required.
            if (!string.IsNullOrWhiteSpace(DeploymentScript))
            {
                ExpressionUtils.ValidateExpressionPathField(DeploymentScript, "Deployment Script", false);
            }

            if (!string.IsNullOrWhiteSpace(DeploymentReport))
            {
                ExpressionUtils.ValidateExpressionPathField(DeploymentReport, "Deployment Report", false);
            }

            return base.Validate(context);
        }

        #endregion
    }
}
