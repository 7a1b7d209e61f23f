/*
 * Deletes one directory as a build step. The configured Path is expanded, anchored to the
 * workspace, checked for existence and then removed through DirectoryHelper.DeleteTree. Each
 * outcome is written to the stepping context's log, and Execute's return value is the step's pass
 * or fail result.
 */
using System;
using Continua.Common.Stepping;
using Continua.Properties;
using Continua.IO;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.Shared.Validation;
using Continua.Shared.Services;
using Continua.Shared.Utils;
using Continua.Stepping;
using System.Runtime.Serialization;
using Continua.API.PlugIns;






namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("File Operations", "Delete Directory", DefaultInstanceName = "Delete Directory [${Path}]", HelpUrlKey = "DeleteDirectoryActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    public class DeleteDirectoryAction : Common.Stepping.Action, IRemote, IExecutable<IBuildSteppingContext>
    {

        [PlugInProperty("Path", "Path", IsRequired = true, Expandable = true, Description = "The directory to delete.", PlaceHolderText = @"$Workspace$\Output\directoryToDelete")]
        [DataMember(Order = 1)]
        public string Path { get; set; }

        /// <summary>
        /// A bool defaults to false, so a missing directory passes the step unless this option is
        /// ticked.
        /// </summary>
        [PlugInProperty("Path", "Fail if directory does not exist", Type = PlugInPropertyType.Boolean)]
        [DataMember(Order = 2)]
        public bool FailIfDoesntExists { get; set; }

        public bool Execute(IBuildSteppingContext context)
        {
            // Variables in Path are expanded first, then a relative result is placed under the
            // workspace.
            string dPath = context.AnchorPathToWorkspace(context.ExpandQueries(Path, true));

            try
            {
                if (!System.IO.Directory.Exists(dPath))
                {
                    context.SendLogMessage(new Continua.Common.Stepping.Message(MessageStatusType.Standard, "The directory at path '{0}' doesn't  exist.", dPath));
                    // Returns the inverse of the flag. When the flag is unticked the step passes
                    // with only a standard log line; when it is ticked the step fails.
                    return !FailIfDoesntExists;
                }

                DirectoryHelper.DeleteTree(dPath, false, 2000);

                context.SendLogMessage(new Common.Stepping.Message(MessageStatusType.Information, string.Format("Directory deleted at path '{0}'.", dPath)));
            }
            catch (Exception ex)
            {
                // Any exception from the existence check or the delete ends up here. It is logged
                // with its message and reported as false rather than propagated.
                context.SendLogMessage(new Common.Stepping.Message(MessageStatusType.Error, string.Format("Failed to delete directory at path '{0}'. {1}", dPath, ex.Message)));
                return false;
            }

            context.SendLogMessage(new Common.Stepping.Message(MessageStatusType.Verbose, "Delete directory action completed successfully"));

            return true;
        }
    }
}
