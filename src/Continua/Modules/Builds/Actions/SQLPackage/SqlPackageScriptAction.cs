/*
 * Builds a SqlPackage "/Action:Script" command line that compares a source .dacpac against a
 * target database or target .dacpac and writes the script to Output Path. GetCommandLine adds the
 * arguments in a fixed order, and AddTargetDatabaseParameters handles the File connection type
 * itself and leaves every other type to the base.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.SQLPackage
{
    /// <summary>
    /// The group order attributes set the order of the Target, Variables, Properties, Options and
    /// Environment tabs.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "SQL Package Script", HelpUrlKey = "SQLPackageScriptActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources", IsPremium = true)]
    [PlugInGroupOrder("Target", 1)]
    [PlugInGroupOrder("Variables", 2)]
    [PlugInGroupOrder("Properties", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class SqlPackageScriptAction : SqlPackagePublishingAction
    {
        /// <summary>
        /// Required by Validate and anchored to the working directory when the command line is
        /// built.
        /// </summary>
        [DataMember(Order = 23)]
        [PlugInProperty("Settings", "Output Path", Order = 23, IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text,
        Description = "The path for the generated script file. [/OutputPath]",
        PlaceHolderText = @"$Workspace$\output.sql")]
        public string OutputPath { get; set; }

        /// <summary>
        /// Overridden here to attach this action's property attributes to the connection type;
        /// choosing File shows Target File.
        /// </summary>
        [DataMember(Order = 40)]
        [PlugInProperty("Target", "Connection Type", Order = 40, Group = "Target", IsRequired = true, Expandable = true,
            Type = PlugInPropertyType.Selection, Description = "", PlaceHolderText = "",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public override SqlPackageConnectionType TargetConnectionType { get; set; }


        /// <summary>
        /// Used only when the connection type is File, and Validate then requires it to be a
        /// .dacpac path.
        /// </summary>
        [DataMember(Order = 41)]
        [PlugInProperty("Target", "Target File", Order = 41, Group = "Target", IsRequired = true, Expandable = true, Default = "", Type = PlugInPropertyType.Text,
         FileSpecs = "dacpac", UseFileSpecs = true,
         Description = "A target file (that is, a .dacpac file) to be used as the target of action instead of a database. [/TargetFile]",
         PlaceHolderText = @"$Workspace$\target.dacpac")]
        [VisibilityRule("TargetConnectionType", PlugInRuleOperator.EqualTo, "File")]
        public string TargetFile { get; set; }



        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Uses ':' to join names and values, so this produces "/Action:Script".
            var args = new ProcessArguments(":");

            args.AddWithValue(@"/Action", "Script");
            AddBaseArguments(context, args);

            // Only false is passed explicitly; when the flag is true, no /OverwriteFiles argument
            // is added.
            if (!OverwriteFiles)
            {
                args.AddWithValue(@"/OverwriteFiles", "False");
            }

            var sourceFile = context.ExpandSafeString(this.SourceFile, "Source File");
            // Validation checks only the unexpanded text, so an expression that expands to blank
            // is caught here at run time.
            if (string.IsNullOrWhiteSpace(sourceFile))
            {
                throw new SteppingException("The Source File parameter is empty.");
            }

            // Relative paths are resolved against the working directory before quoting.
            var pSourceFile = AnchorPathToWorkingDirectory(context, sourceFile);
            args.AddWithValue(@"/SourceFile", pSourceFile, QuoteType.Whitespace);

            AddTargetDatabaseParameters(context, args);

            var outputFile = context.ExpandSafeString(this.OutputPath, "Output Path");
            if (string.IsNullOrWhiteSpace(outputFile))
            {
                throw new SteppingException("The Output Path parameter is empty.");
            }
            var pOutputFile = AnchorPathToWorkingDirectory(context, outputFile);
            args.AddWithValue(@"/OutputPath", pOutputFile, QuoteType.Whitespace);

            // Profile Arg
            var profile = context.ExpandSafeString(PublishProfile, "Publish Profile");
            if (!string.IsNullOrWhiteSpace(profile))
            {
                var useTargetDatabaseProfile = AnchorPathToWorkingDirectory(context, profile);
                args.AddWithValue(@"/Profile", useTargetDatabaseProfile, QuoteType.Whitespace);
            }

            // Properties and variables come after the paths, and any additional arguments are
            // appended last, unmodified.
            AddProperties(context, args);
            AddVariables(context, args);

            var additionalArguments = context.ExpandSafeString(AdditionalArguments, nameof(AdditionalArguments));
            if (!string.IsNullOrWhiteSpace(additionalArguments))
            {
                args.Add(additionalArguments);
            }
            return args;
        }

        /// <summary>
        /// With the File connection type, both /TargetFile and /TargetDatabaseName are required and
        /// a blank value stops the step; any other type is handled by the base method.
        /// </summary>
        protected override void AddTargetDatabaseParameters(IBuildSteppingContext context, ProcessArguments args)
        {
            if (this.TargetConnectionType.Equals(SqlPackageConnectionType.File))
            {
                var targetFile = context.ExpandSafeString(this.TargetFile, "Target File");
                if (string.IsNullOrWhiteSpace(targetFile))
                {
                    throw new SteppingException("The Target File parameter is empty.");
                }
                args.AddWithValue(@"/TargetFile", targetFile, QuoteType.Whitespace);

                var targetDatabaseName = context.ExpandSafeString(this.TargetDatabaseName, "Database Name");
                if (string.IsNullOrWhiteSpace(targetDatabaseName))
                {
                    throw new SteppingException("The Target Database Name parameter is empty.");
                }
                args.AddWithValue(@"/TargetDatabaseName", targetDatabaseName, QuoteType.Whitespace);
            }
            else
            {
                base.AddTargetDatabaseParameters(context, args);
            }
        }

        /// <summary>
        /// Output Path is always required, while Target File is required only for the File
        /// connection type; the base checks then follow.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(OutputPath))
            {
                throw new ValidationException("Output Path is required");
            }
            ExpressionUtils.ValidateExpressionPathField(OutputPath, "Output Path");

            if (this.TargetConnectionType.Equals(SqlPackageConnectionType.File))
            {
                if (string.IsNullOrWhiteSpace(TargetFile))
                {
                    throw new ValidationException("Target File is required");

                }
                ExpressionUtils.ValidateExpressionPathField(TargetFile, "Target File", ".dacpac");
            }
            return base.Validate(context);
        }
    }
}
