/*
 * Creates one directory as a build step, taking it from Path after query expansion and anchoring
 * to the workspace. Execute returns true when it creates the directory, or when the directory
 * already exists and FailIfExists is off. It returns false when the directory exists and
 * FailIfExists is on, or when creation throws. Each outcome is also sent as a log message.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Create Directory", DefaultInstanceName = "Create Directory [${Path}]", HelpUrlKey = "CreateDirectoryActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class CreateDirectoryAction : Common.Stepping.Action, IRemote, Stepping.IExecutable<IBuildSteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Path", "Path", IsRequired = true, Expandable = true, PlaceHolderText = @"$Workspace$\Output\directoryToCreate", Description = "The directory to create and its full path. Any directories in the path that do not exist will be created.")]
        public string Path { get; set; }
 
        [DataMember(Order = 2)]
        [PlugInProperty("Path", "Fail if directory exists", Type = PlugInPropertyType.YesNo)]
        public bool FailIfExists { get; set; }
 
        public bool Execute(IBuildSteppingContext context)
        {
            // The path is resolved before the try, so an exception from expansion or anchoring is
            // not caught by this method.
            string expPath = context.AnchorPathToWorkspace(context.ExpandQueries(Path, true));
 
            try
            {
                if (Directory.Exists(expPath))
                {
                    context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Warning, "The directory at path '{0}' already exists.", expPath));
                    // An existing directory always logs a warning. With FailIfExists off the step
                    // passes, but the final success message is skipped.
                    return !FailIfExists;
                }
                // CreateDirectory also creates any missing parent directories in the path, as the
                // Path description promises.
                Directory.CreateDirectory(expPath);
                context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, String.Format("New directory created at path '{0}'.", expPath)));
            }
            catch(Exception ex)
            {
                // The exception text is added to the failure message, so the log shows why
                // creation failed.
                context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Failure, String.Format("Failed to create directory at path '{0}'. {1}", expPath, ex.Message)));
                return false;
            }
 
            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Success, "Create directory action completed successfully"));
 
            return true;
        }
    }
}
