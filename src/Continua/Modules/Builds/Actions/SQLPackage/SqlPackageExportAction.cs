/*
 * Defines the SQL Package Export build action, which runs SqlPackage with /Action Export to save a
 * database's schema and data to a .bacpac file. GetCommandLine adds, in order, the action, the
 * shared switches, the target file, the overwrite flag, the source database parameters, the /P
 * properties and any free-form extra arguments. Validate checks the target file before the base
 * checks run.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    [DataContract]
    [PlugIn("Deployment", "SQL Package Export", HelpUrlKey = "SQLPackageExportActionHelp", IsPremium = true, HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Source", 1)]
    [PlugInGroupOrder("Properties", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class SqlPackageExportAction : SqlPackageActionWithSourceDatabase
    {
        #region Properties

        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Target File", Order = 10, IsRequired = true, Expandable = true, Default = "",
            Type = PlugInPropertyType.Text, Description = "Path to a target data-tier application package file to save a logical copy of the database schema and data to. This should have the extension .bacpac. [/TargetFile]", PlaceHolderText = @"$Workspace$\extract.bacpac")]
        public string TargetFile { get; set; }

        #region Options

        /// <summary>
        /// True adds nothing; only false emits /OverwriteFiles with "False".
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Options", "Overwrite existing files. [/OverwriteFiles]", Order = 11, Expandable = true, Default = "True", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteFiles { get; set; }

        #endregion
        #endregion

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // SqlPackage's switch syntax is /Name:Value, so ":" is given as the separator.
            var args = new ProcessArguments(":");

            args.AddWithValue("/Action", "Export");

            AddBaseArguments(context, args);

            var targetFile = context.ExpandSafeString(TargetFile, "Target File");

            // The field can be an expression that passes validation but expands to nothing, so it
            // is checked again at run time.
            if (string.IsNullOrWhiteSpace(targetFile))
            {
                throw new SteppingException("The Target File parameter is empty.");
            }

            var fullTargetFile = AnchorPathToWorkingDirectory(context, targetFile);

            // The path is anchored to the working directory and always quoted.
            args.AddWithValue("/TargetFile", fullTargetFile, QuoteType.Always);

            if (!OverwriteFiles)
            {
                args.AddWithValue("/OverwriteFiles", "False");
            }

            AddSourceDatabaseParameters(context, args);
            AddProperties(context, args);

            // Extra arguments are appended unchanged after every generated switch.
            var additionalArgs = context.ExpandSafeString(AdditionalArguments, nameof(AdditionalArguments));

            if (!string.IsNullOrWhiteSpace(additionalArgs))
            {
                args.Add(additionalArgs);
            }

            return args;
        }

        #region IRequireable Implementation

        public override bool Validate(IExpansionContext context)
        {
            // Validation checks that the field is present, then the path and .bacpac extension,
            // and only then runs the base checks.
            if (string.IsNullOrWhiteSpace(TargetFile))
            {
                throw new ValidationException("The Target File is required");
            }

            ExpressionUtils.ValidateExpressionPathField(TargetFile, "Target File", ".bacpac");

            return base.Validate(context);
        }

        #endregion
    }
}
