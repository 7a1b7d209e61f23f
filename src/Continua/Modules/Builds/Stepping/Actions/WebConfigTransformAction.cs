/*
 * Applies a Web.config transform as a build step by running Continua.Transforms.exe from the
 * application directory with three double-quoted paths: the source, the transform and the
 * destination. Each path is expanded and then anchored to the workspace before use. The source
 * file's folder becomes the working directory. Unlike the other build runners here, this action
 * supplies its own executable path.
 */
using System;
using System.IO;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Resources;
using Continua.Resources;
using Continua.Shared;
using Continua.API.PlugIns;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Actions;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("File Operations", "Web.Config Transform", DefaultInstanceName = "Web.Config Transform [${SourceFile}]", HelpUrlKey = "WebConfigTransformActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [System.Runtime.Serialization.DataContract]
    public class WebConfigTransformAction : ExecuteAction<IBuildSteppingContext>, IRemote
    {
        /// <summary>
        /// The Web.Config file that will be transformed.
        /// </summary>
        [PlugInProperty("Files", "Source File", Type = PlugInPropertyType.FileOrFolderPath, Expandable = true, Description = "The Web.Config file that will be transformed.", PlaceHolderText = "$Workspace$\\Output\\configToTransform.config")]
        [System.Runtime.Serialization.DataMember(Order = 1)]
        public string SourceFile { get; set; }

        /// <summary>
        /// The file which contains the Web.config Transformation instructions.
        /// </summary>
        [PlugInProperty("Files", "Transform File", Type = PlugInPropertyType.FileOrFolderPath, Expandable = true, Description = "The file which contains the Web.config Transformation instructions.", PlaceHolderText = "$Workspace$\\Output\\transformInstructions.config")]
        [System.Runtime.Serialization.DataMember(Order = 2)]
        public string TransformFile { get; set; }

        /// <summary>
        /// The Web.Config once it has been transformed.
        /// </summary>
        [PlugInProperty("Files", "Destination File", Type = PlugInPropertyType.FileOrFolderPath, Expandable = true, Description = "The Web.Config once it has been transformed.", PlaceHolderText = "$Workspace$\\Output\\transformedConfig.config")]
        [System.Runtime.Serialization.DataMember(Order = 3)]
        public string DestinationFile { get; set; }

        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            // ExpandQueries is called with false here and for all three paths in GetCommandLine,
            // so the working directory is derived from the source path expanded the same way as
            // the one passed to the tool.
            var expandedValue = context.ExpandQueries(SourceFile, false);
            var foldername = context.AnchorPathToWorkspace(expandedValue);

            var hasfolderName = "";
            try
            {
                hasfolderName = System.IO.Path.GetDirectoryName(foldername);
            }
            catch (Exception ex)
            {
                // A malformed source path makes GetDirectoryName throw; the error is rewrapped as
                // a SteppingException that names the anchored path and keeps the original as the
                // inner exception.
                throw new Continua.Stepping.SteppingException(string.Format("An error occurred while getting working directory from the source file '{0}'. Details: {1}", foldername, ex.Message), ex);
            }
            return hasfolderName;
        }

        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            // The tool is located under the application directory, not the workspace, so it does
            // not depend on the build's sources.
            return PathUtilities.Combine(Constants.ApplicationDirectoryPath, new string[]{"Continua.Transforms.exe"});
        }

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var sourceFile = context.AnchorPathToWorkspace(context.ExpandQueries(SourceFile, false));
            var transformfilePath = context.AnchorPathToWorkspace(context.ExpandQueries(TransformFile, false));
            var destinationFile = context.AnchorPathToWorkspace(context.ExpandQueries(DestinationFile, false));
            var args = new ProcessArguments();
            // The order is fixed as source, transform, destination; for example SourceFile
            // "$Workspace$\Output\web.config" becomes the first argument as its expanded,
            // anchored, double-quoted path.
            args.Add(sourceFile, QuoteType.Double, false);
            args.Add(transformfilePath, QuoteType.Double, false);
            args.Add(destinationFile, QuoteType.Double, false);
            return args;
        }
    }
}
