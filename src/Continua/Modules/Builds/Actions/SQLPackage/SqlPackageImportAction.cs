/*
 * Defines the SQL Package Import build action, which runs SqlPackage with /Action Import to load a
 * .bacpac file into a target database. GetCommandLine adds, in order, the action, the shared
 * switches, the source file, the target database parameters, the /P properties and any free-form
 * extra arguments. Validate checks the source file before the base checks run.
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
    [PlugIn("Deployment", "SQL Package Import", HelpUrlKey = "SQLPackageImportActionHelp", IsPremium = true, HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Target", 1)]
    [PlugInGroupOrder("Properties", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    public class SqlPackageImportAction : SqlPackageActionWithTargetDatabase
    {
        #region Properties

        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Source File", Order = 21, IsRequired = true, Expandable = true, Default = "",
            Type = PlugInPropertyType.Text, FileSpecs = "bacpac", UseFileSpecs = true, Description = "The path to a file to be used as the source. This would generally have the extension .bacpac. [/SourceFile]", PlaceHolderText = @"$Workspace$\source.bacpac")]
        public string SourceFile { get; set; }

        #endregion

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // SqlPackage's switch syntax is /Name:Value, so ":" is given as the separator.
            var args = new ProcessArguments(":");

            args.AddWithValue("/Action", "Import");

            AddBaseArguments(context, args);

            var sourceFile = context.ExpandSafeString(SourceFile, "Source File");

            // An expression can pass validation and still expand to nothing, so the value is
            // checked again here.
            if (string.IsNullOrWhiteSpace(sourceFile))
            {
                throw new SteppingException("The Source File parameter is empty.");
            }

            var fullSourceFile = AnchorPathToWorkingDirectory(context, sourceFile);

            // The path is anchored to the working directory and always quoted.
            args.AddWithValue("/SourceFile", fullSourceFile, QuoteType.Always);

            AddTargetDatabaseParameters(context, args);
            AddProperties(context, args);

            var additionalArgs = context.ExpandSafeString(AdditionalArguments, "Additional Arguments");

            // Extra arguments are appended unchanged after every generated switch.
            if (!string.IsNullOrEmpty(additionalArgs))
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
            if (string.IsNullOrWhiteSpace(SourceFile))
            {
                throw new ValidationException("The Source File is required");
            }

            ExpressionUtils.ValidateExpressionPathField(SourceFile, "Source File", ".bacpac");

            return base.Validate(context);
        }


        #endregion

    }
}
