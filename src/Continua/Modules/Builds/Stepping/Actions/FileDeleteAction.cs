/*
 * Deletes every file that the expanded patterns match under a root directory, as a build step.
 * Execute expands and anchors the root, expands the patterns and collects matches with a
 * FileMatcher. It then deletes the files one by one, logging each deletion only when
 * LogDeletedFiles is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Delete", DefaultInstanceName = "Delete [${Directory}]", HelpUrlKey = "FileDeleteActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class FileDeleteAction : Common.Stepping.Action, IRemote, Stepping.IExecutable<IBuildSteppingContext>
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Root Directory", IsRequired = true, Expandable = true, PlaceHolderText = @"$Workspace$\bin\deleteFilesRootFolder", Description="The root directory to use when searching for files to delete.")]
        public string Directory { get; set; }
        
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File Names / Patterns", 
            Type = PlugInPropertyType.MultilineCollection, MaxLength = 10240, 
            IsRequired = true, Expandable = true, Patternable = true, 
            PlaceHolderText = @"**.tmp", Description="A list of patterns/files to delete")]
        public string[] FilePatterns { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Logging", "Log each deleted item", Type = PlugInPropertyType.YesNo, Default = "false")]
        public bool LogDeletedFiles { get; set; }

        public bool Execute(IBuildSteppingContext context)
        {
            var directory = context.AnchorPathToWorkspace(context.ExpandQueries(Directory, true));
            var expandedFiles = context.ExpandQueries(FilePatterns, true);
            var fileMatcher = new FileMatcher(false, 1000);
            // An empty match list is not an error: the loop does nothing and the step still
            // reports success.
            var files = fileMatcher.GetMatches(directory, expandedFiles).ToList();

            foreach (string file in files)
            {
                try
                {
                    // File.Delete does not throw when the file is already gone, so a file removed
                    // between matching and deletion does not fail the step.
                    File.Delete(file);
                    if (LogDeletedFiles)
                    {
                        context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, String.Format("Deleted file '{0}'", file)));
                    }
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Failure, String.Format("Failed to delete file '{0}'. {1}", file, ex.Message)));
                    // The first failing deletion stops the step. Files deleted before it stay
                    // deleted, and later matches are left in place.
                    return false;
                }
            }
  
            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Success, "Delete action completed successfully"));
  
            return true;
        }
    }
}
