/*
 * Runs a separate transform executable from the application directory, which applies a transform
 * file to a source configuration file and writes the result to a destination file. It supplies the
 * ExecuteAction base with the working directory, the executable path and the command line. Each
 * path property is expanded through the context and then anchored to the workspace, and the
 * working directory is the folder holding the anchored source file. Validate requires all three
 * paths and checks them as expression path fields before handing off to the base validation. The
 * constructor turns the three environment-variable options off.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Properties;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

using System;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Transform Configuration File",
        DefaultInstanceName = "Transform Configuration File [${SourceFile}]",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources",
        HelpUrlKey = "TransformConfigurationFileActionHelp")]
    [PlugInGroupOrder("Options", 1)]
    public class TransformConfigFileAction : ExecuteAction
    {
        /// <summary>
        /// Sets the three inherited environment-variable options to false for each instance built
        /// through this constructor.
        /// </summary>
        public TransformConfigFileAction()
        {
            LogEnvironmentVariables = false;
            SendSystemEnvironmentVariables = false;
            SendDefaultSystemEnvironmentVariables = false;
        }
        
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Source File",
            Type = PlugInPropertyType.Text,
            Description = "The configuration file that will be transformed.",
            PlaceHolderText = "$Source.Repo$\\configToTransform.config",
            UseFileSpecs = true,
            Expandable = true,
            IsRequired = true,
            FileSpecs = "config|xml")]
        public string SourceFile { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Files", "Transform File",
            Type = PlugInPropertyType.Text,
            Description = "The file which contains the configuration transformation instructions.",
            PlaceHolderText = "$Source.Repo$\\transformInstructions.config",
            UseFileSpecs = true,
            Expandable = true,
            IsRequired = true,
            FileSpecs = "config|xml")]
        public string TransformFile { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Destination File",
            Type = PlugInPropertyType.Text,
            Description = "The configuration once it has been transformed.",
            PlaceHolderText = "$Workspace$\\Output\\transformedConfig.config",
            Expandable = true,
            IsRequired = true)]
        public string DestinationFile { get; set; }

        /// <summary>
        /// When set, GetCommandLine adds an unquoted "v" argument after the three paths.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Files", "Verbose logging", Group = "Options", Type = PlugInPropertyType.Boolean)]
        public bool Verbose { get; set; }

        /// <summary>
        /// Overridden here to attach this action's own label, description and validation. The
        /// validation rule admits zero as well as positive integers.
        /// </summary>
        [DataMember(Order = 5)]
        [PlugInProperty("Options", "Timeout (in seconds)",
            Description = "How long to wait for the transform to finish running before timing out. Leaving this blank (or zero) will default to 86400 seconds (24 hours).",
            Default = "0",
            IsRequired = false,
            Group = "Options",
            Validation = PluginValidationType.PositiveIntegerOr0,
            UseSmallInputBox = true)]
        public override int TimeoutInSeconds { get; set; }

        /// <summary>
        /// Expands and anchors the source file in the same way as GetCommandLine, so the process
        /// runs in the folder of the file it transforms. For example, a source that resolves to a
        /// file in the repository folder gives that folder.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string expandedSourceFile = context.ExpandSafeString(SourceFile, "Source File");
            string anchoredSourceFile = context.AnchorPathToWorkspace(expandedSourceFile);
            
            string directory = string.Empty;

            try
            {
                directory = Path.GetDirectoryName(anchoredSourceFile);
            }
            catch (Exception ex)
            {
                // Any failure in getting the directory is rethrown as a SteppingException that
                // names the anchored path and keeps the original as the inner exception.
                throw new SteppingException(
                    $"An error occurred while getting working directory from the source file '{anchoredSourceFile}'. Details: {ex.Message}", 
                    ex);
            }

            return directory;
        }

        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // The executable path does not depend on the context or on any property: it is always
            // the transform program in the application directory.
            return PathUtilities.Combine(Continua.Shared.Constants.Constants.ApplicationDirectoryPath, "Continua.Transforms.exe");
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            string expandedSourceFile = context.ExpandSafeString(SourceFile, "Source File");
            string anchoredSourceFile = context.AnchorPathToWorkspace(expandedSourceFile);

            string expandedTransformFile = context.ExpandSafeString(TransformFile, "Transform File");
            string anchoredTransformFile = context.AnchorPathToWorkspace(expandedTransformFile);

            string expandedDestinationFile = context.ExpandSafeString(DestinationFile, "Destination File");
            string anchoredDestinationFile = context.AnchorPathToWorkspace(expandedDestinationFile);

            // The arguments are positional, in the order source, transform, destination. The three
            // paths use the default of Add, while the verbose flag is added with QuoteType.None.
            var args = new ProcessArguments();
            args.Add(anchoredSourceFile);
            args.Add(anchoredTransformFile);
            args.Add(anchoredDestinationFile);
            if (Verbose)
                args.Add("v", QuoteType.None);

            return args;
        }

        /// <summary>
        /// Checks the raw, unexpanded values, so an entry such as $Source.Repo$\\a.config is judged
        /// as an expression and not as a resolved path. A null, empty or whitespace-only value
        /// throws a ValidationException naming the field before any path check runs.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(SourceFile))
                throw new ValidationException("Source File is required");
            if (string.IsNullOrWhiteSpace(TransformFile))
                throw new ValidationException("Transform File is required");
            if (string.IsNullOrWhiteSpace(DestinationFile))
                throw new ValidationException("Destination File is required");

            ExpressionUtils.ValidateExpressionPathField(SourceFile, "Source File", false, false);
            ExpressionUtils.ValidateExpressionPathField(TransformFile, "Transform File", false, false);
            ExpressionUtils.ValidateExpressionPathField(DestinationFile, "Destination File", false, false);

            // Reached only when all three fields passed the checks above; the base result is
            // returned as it is.
            return base.Validate(context);
        }
    }
}
