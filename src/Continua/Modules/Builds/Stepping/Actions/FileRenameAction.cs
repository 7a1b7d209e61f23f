/*
 * Renames one file in place as a build step. Execute expands and workspace-anchors FileName, takes
 * that file's directory, joins it with the expanded NewName and moves the file there. Each of the
 * three stages has its own try/catch that logs an error and returns false, so a failed step stops
 * before the next stage. On success it logs the old and new paths and then a success message, and
 * returns true.
 */
using Continua.API.PlugIns;
using Continua.Stepping;
using System;
using System.IO;
using System.Runtime.Serialization;
using Continua.Shared.Messaging;
using Continua.Common.Stepping;
using Continua.Common;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [PlugIn("File Operations", "Rename", DefaultInstanceName = "Rename [${FileName}]", HelpUrlKey = "FileRenameActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [DataContract]
    public class FileRenameAction : Continua.Common.Stepping.Action, IRemote, IExecutable<IBuildSteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Existing File", IsRequired = true, Expandable = true, Description = "The file to be renamed.", PlaceHolderText = @"$Workspace$\fileToRename.exe")]
        public string FileName { get; set; }

        [PlugInProperty("Files", "New Name", IsRequired = true, Expandable = true, Description = "The new name of the file.", PlaceHolderText = "newFileName.exe")]
        [DataMember(Order = 2)]
        public string NewName { get; set; }

        /// <summary>
        /// Example: if FileName resolves to C:\ws\out\app.exe and NewName expands to app2.exe,
        /// directory is C:\ws\out and the target is C:\ws\out\app2.exe.
        /// </summary>
        public bool Execute(IBuildSteppingContext context)
        {
            // Determine the full directory path
            string fullFileName = context.AnchorPathToWorkspace(context.ExpandQueries(this.FileName, true));
            String directory;
            try
            {
                directory = Path.GetDirectoryName(fullFileName);
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, String.Format("Failed to rename file '{0}' as the path of the original is invalid. {1}", fullFileName, ex.Message)));
                return false;
            }

            // Determine the final name of the file
            string finalFileName;
            try
            {
                // Only NewName's expanded value is joined to the original directory, so a NewName
                // with subfolders moves the file below that directory, and a rooted NewName makes
                // Path.Combine return NewName alone.
                finalFileName = Path.Combine(directory, context.ExpandQueries(this.NewName, true));
            }
            catch (Exception ex)
            {
                // The log shows the raw NewName as entered, not its expanded form.
                context.SendLogMessage(new Message(MessageStatusType.Error, String.Format("Failed to rename file '{0}' as the new name '{1}' is invalid. {2}", fullFileName, this.NewName, ex.Message)));
                return false;
            }

            // Rename the file
            try
            {
                // File.Move throws if the source is missing or the target exists, and the catch
                // turns that into a logged failure.
                File.Move(fullFileName, finalFileName);
                context.SendLogMessage(new Message(MessageStatusType.Info, String.Format("Renamed file '{0}' to '{1}'", fullFileName, finalFileName)));
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, String.Format("Failed to rename file '{0}'. {1}", fullFileName, ex.Message)));
                return false;
            }

            // Success
            context.SendLogMessage(new Message(MessageStatusType.Success, "Rename action completed successfully"));
            return true;
        }
    }
}
