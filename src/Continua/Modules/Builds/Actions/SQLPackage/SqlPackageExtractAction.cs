/*
 * Builds the SQL package command line for an extract run, which snapshots a source database into a
 * .dacpac file. GetCommandLine appends switches in a fixed order: the action, the shared logging
 * and parallelism switches, the target file, the overwrite flag, the source database switches, the
 * /P properties and finally the raw additional arguments. Validate checks the literal Target File
 * before the step runs, and GetCommandLine checks it again after expansion.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    /// <summary>
    /// Extract step: saves a snapshot of a live source database to a .dacpac file.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "SQL Package Extract", HelpUrlKey = "SQLPackageExtractActionHelp", IsPremium = true, HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Source", 1)]
    [PlugInGroupOrder("Properties", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class SqlPackageExtractAction : SqlPackageActionWithSourceDatabase
    {
        #region Properties

        /// <summary>
        /// Stored as entered, possibly with expressions; it is only expanded and turned into a full
        /// path inside GetCommandLine.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Target File", Order = 10, IsRequired = true, Expandable = true, Default = "",
            Type = PlugInPropertyType.Text, Description = "Path to a target data-tier application package file to save the live database snapshot to. This should have the extension .dacpac. [/TargetFile]", PlaceHolderText = @"$Workspace$\extract.dacpac")]
        public string TargetFile { get; set; }

        #region Options

        /// <summary>
        /// Defaults to true, so false is the only value that changes the command line.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Options", "Overwrite existing files. [/OverwriteFiles]", Order = 11, Expandable = true, Default = "True", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteFiles { get; set; }
        #endregion
        #endregion

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var args = new ProcessArguments(":");

            args.AddWithValue("/Action", "Extract");

            // Adds /Quiet or /Diagnostics for the chosen verbosity, and /MaxParallelism only for a
            // positive value other than 8.
            AddBaseArguments(context, args);

            // Expansion may yield an empty string even though Validate required a value, so it is
            // checked again here.
            var targetFile = context.ExpandSafeString(TargetFile, "Target File");

            if (string.IsNullOrWhiteSpace(targetFile))
            {
                throw new SteppingException("The Target File parameter is empty.");
            }

            // A relative target is anchored to the working directory, which GetWorkingDirectory
            // sets to the workspace path.
            var fullTargetFile = AnchorPathToWorkingDirectory(context, targetFile);

            // QuoteType.Always quotes the path whether or not it holds spaces.
            args.AddWithValue("/TargetFile", fullTargetFile, QuoteType.Always);

            // Only the non-default false value is passed to the tool.
            if (!OverwriteFiles)
            {
                args.AddWithValue("/OverwriteFiles", "False");
            }


            AddSourceDatabaseParameters(context, args);
            // Properties and additional arguments come after the generated switches.
            AddProperties(context, args);

            // Appended as one raw string after every generated switch; nothing in it is parsed or
            // quoted here.
            var additionalArgs = context.ExpandSafeString(AdditionalArguments, nameof(AdditionalArguments));

            if (!string.IsNullOrWhiteSpace(additionalArgs))
            {
                args.Add(additionalArgs);
            }

            return args;
        }

        #region IRequireable Implementation

        /// <summary>
        /// Throws ValidationException on the first problem instead of returning false, then defers
        /// to the base check of a literal Command Timeout.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(TargetFile))
            {
                throw new ValidationException("The Target File is required");
            }

            // Checks the path or expression and expects the .dacpac extension.
            ExpressionUtils.ValidateExpressionPathField(TargetFile, "Target File", ".dacpac");

            return base.Validate(context);
        }

        #endregion
    }
}
