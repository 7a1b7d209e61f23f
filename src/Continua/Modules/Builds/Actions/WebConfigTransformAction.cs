/*
 * A build action plug-in that transforms a config file by running Continua.Transforms.exe from the
 * application directory. Each path setting goes through ExpandSafeString and then
 * AnchorPathToWorkspace before use. GetWorkingDirectory takes the directory of the resolved source
 * path, and GetCommandLine passes the three resolved paths plus an optional verbose flag. The file
 * also declares a FileConflictAction enum.
 */
using System;
using System.Linq;
using Continua.Modules.Builds.API.Actions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    using System.Runtime.Serialization;
    using Continua.API.PlugIns;
    using Continua.Shared.Utils;

    /// <summary>
    /// The default instance name embeds the SourceFile property, so each instance is labelled by
    /// the file it transforms.
    /// </summary>
    [PlugIn("File Operations", "Web.Config Transform", DefaultInstanceName = "Web.Config Transform [${SourceFile}]", HelpUrlKey = "WebConfigTransformActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [DataContract]
    public class WebConfigTransformAction : ExecuteAction
    {
        /// <summary>
        /// The DataMember Order values 1 to 4 fix the order in which the four settings are
        /// serialized.
        /// </summary>
        [PlugInProperty("Files", "Source File", Expandable = true, Type = PlugInPropertyType.Text, Description = "The Web.Config file that will be transformed.", PlaceHolderText = "$Source.Repo$\\configToTransform.config", UseFileSpecs=true, FileSpecs = "config|xml")]
        [DataMember(Order = 1)]
        public string SourceFile { get; set; }

        [PlugInProperty("Files", "Transform File", Expandable = true, Type = PlugInPropertyType.Text, Description = "The file which contains the Web.config Transformation instructions.", PlaceHolderText = "$Source.Repo$\\transformInstructions.config", UseFileSpecs = true, FileSpecs = "config|xml")]
        [DataMember(Order = 2)]
        public string TransformFile { get; set; }

        [PlugInProperty("Files", "Destination File", Expandable = true, Type = PlugInPropertyType.Text, Description = "The Web.Config once it has been transformed.", PlaceHolderText = "$Workspace$\\Output\\transformedConfig.config")]
        [DataMember(Order = 3)]
        public string DestinationFile { get; set; }

        [PlugInProperty("Files", "Verbose logging", Type = PlugInPropertyType.Boolean)]
        [DataMember(Order = 4)]
        public bool Verbose { get; set; }

        /// <summary>
        /// The source path is resolved exactly as in GetCommandLine, so the process runs in the
        /// folder of the file it is given.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            var sourceFile = context.ExpandSafeString(this.SourceFile, "Source File");
            var sourcePath = context.AnchorPathToWorkspace(sourceFile);

            var dir = string.Empty;
            try
            {
                dir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(sourcePath);
            }
            catch (Exception ex)
            {
                // Any path error is rethrown as a SteppingException that carries the source path
                // and the message, and keeps the original as the inner exception.
                throw new SteppingException(string.Format("An error occurred while getting working directory from the source file '{0}'. Details: {1}", sourcePath, ex.Message), ex);
            }

            return dir;
        }

        protected override string GetExecutablePath(IBuildSteppingContext context)
        {
            return PathUtilities.Combine(Continua.Shared.Constants.Constants.ApplicationDirectoryPath, "Continua.Transforms.exe");
        }

        /// <summary>
        /// The Add calls set the argument order: source, transform, destination. Each path is
        /// quoted as a path.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            string sourceFile = context.AnchorPathToWorkspace(context.ExpandSafeString(this.SourceFile, "Source File"));
            string transformFile = context.AnchorPathToWorkspace(context.ExpandSafeString(this.TransformFile, "Transform File"));
            string destinationFile = context.AnchorPathToWorkspace(context.ExpandSafeString(this.DestinationFile, "Destination File"));

            var args = new ProcessArguments();
            args.Add(sourceFile, QuoteType.Path);
            args.Add(transformFile, QuoteType.Path);
            args.Add(destinationFile, QuoteType.Path);

            // The verbose flag goes after the three paths and gets no quoting.
            if (this.Verbose)
                args.Add("v");

            return args;
        }
    }

    /// <summary>
    /// Numbering starts at 1, so default(FileConflictAction), which is 0, matches no named member.
    /// </summary>
    public enum FileConflictAction
    {
        None = 1,

        Overwrite,

        Ignore,
    }
}
