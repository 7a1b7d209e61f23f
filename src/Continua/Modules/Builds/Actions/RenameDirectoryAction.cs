/*
 * Moves a directory to a new name under the same parent as a build step, with a configurable
 * response when the destination already exists. Execute expands and checks the source and builds
 * the destination from the source's parent and the expanded New Name. Depending on the option, it
 * then stops, merges, deletes the existing destination or picks a numbered name, and finally calls
 * Directory.Move. When clashing files must fail the step, the merge path runs
 * CheckForExistingFiles first; CopyAll then walks both trees breadth-first and the source tree is
 * deleted afterwards. AddNumberToName supplies the " (n)" suffix for numbered directories and
 * numbered file copies alike, and Validate rejects a New Name with inner path separators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

using Alphaleonis.Win32.Filesystem;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

using static Continua.Modules.Builds.Actions.ActionResources;

using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Rename Directory", DefaultInstanceName = "Rename Directory [${DirectoryName} -> ${NewName}]", HelpUrlKey = "RenameDirectoryActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    public class RenameDirectoryAction : FileAndDirectoryBaseAction
    {
        [DataMember(Order = 1)]
        [PlugInProperty("Path", "Source Directory", IsRequired = true, Expandable = true, Description = "The directory to be renamed.", PlaceHolderText = "$Workspace$\\Output\\directoryToRename")]
        public string DirectoryName { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Path", "New Name", IsRequired = true, Expandable = true, Description = "The new directory name.", PlaceHolderText = "newDirectoryName")]
        public string NewName { get; set; }

        /// <summary>
        /// The selection options come from the enum through EnumPlugInPropertyValueOptionsGetter.
        /// The default, FailAction, has no case in Execute's switch and ends the step through the
        /// default branch.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Path", "Action if directory already exists", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "FailAction")]
        public DirectoryExistsAction ActionIfDirectoryExists { get; set; }

        /// <summary>
        /// Visible, logged and used only when the directory option is MoveAllFiles. FailAction here
        /// triggers a full pre-scan with CheckForExistingFiles before anything is copied.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Path", "Action if file already exists", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "FailAction")]
        [VisibilityRule(nameof(ActionIfDirectoryExists), PlugInRuleOperator.EqualTo, nameof(DirectoryExistsAction.MoveAllFiles))]
        public FileExistsAction ActionIfFileExists { get; set; }

        /// <summary>
        /// Exposed as a plug-in property under Options with default False; Execute logs its value
        /// at the start.
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; } = false;

        /// <summary>
        /// Each member is handled by the switch in Execute. FailAction has no case of its own and
        /// falls to the default branch, which returns false after the existing destination was
        /// logged as an error.
        /// </summary>
        public enum DirectoryExistsAction
        {
            DoNothing = 0,
            FailAction = 1,
            MoveAllFiles = 2,
            Delete = 3,
            AddNumberToDirectoryName = 4
        }

        /// <summary>
        /// Consulted by CopyAll for each clashing file. Skip has no case there, so a clashing file
        /// is left untouched and does not change the result.
        /// </summary>
        public enum FileExistsAction
        {
            Skip = 0,
            FailAction = 1,
            Overwrite = 2,
            AddNumberToFileName = 3
        }

        public override bool Execute(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Action if directory exists: {ActionIfDirectoryExists}"));
            if (ActionIfDirectoryExists == DirectoryExistsAction.MoveAllFiles)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information, $"Action if file exists: {ActionIfFileExists}"));
            }
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Ignore Warnings: {IgnoreWarnings}"));

            string expandedSourceDirectoryPath;
            try
            {
                // Only the source is anchored to the workspace; the new name is expanded later and
                // combined with the source's parent instead.
                expandedSourceDirectoryPath = context.AnchorPathToWorkspace(context.ExpandSafeString(DirectoryName, "Source Directory"));
            }
            catch (Exception e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, e.Message));
                return false;
            }

            string destinationPath;
            string expandedNewName = null;

            try
            {
                // A missing source ends the step with an error before New Name is expanded, so no
                // destination option is consulted.
                if (!Directory.Exists(expandedSourceDirectoryPath))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"The directory at path '{expandedSourceDirectoryPath}' does not exist."));
                    return false;
                }

                try
                {
                    expandedNewName = context.ExpandSafeString(NewName, "New Name");
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, e.Message));
                    return false;
                }

                // The destination always shares the source's parent: source "C:\ws\Output\bin"
                // with new name "release" gives "C:\ws\Output\release". A root source has a null
                // Parent, and the resulting exception is reported by the catch below.
                destinationPath = PathUtilities.Combine(new DirectoryInfo(expandedSourceDirectoryPath).Parent.FullName, expandedNewName);
            }
            catch (Exception e)
            {
                // expandedNewName is still null if the existence check threw, so the message falls
                // back to the raw NewName.
                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to combine existing full parent directory path at '{expandedSourceDirectoryPath}' with new name '{expandedNewName ?? NewName}'. {e.Message}"));
                return false;
            }
            
            try
            {
                // String equality is ordinal, so only an identical path string is rejected here; a
                // name differing only in letter case goes on to the existence check below.
                if (expandedSourceDirectoryPath == destinationPath)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"The new directory name cannot be the same as the source directory name at path '{destinationPath}'"));
                    return false;
                }

                // Set only by the merge branch, which has already relocated the contents, so the
                // final Directory.Move must be skipped.
                bool moved = false;

                if (Directory.Exists(destinationPath))
                {
                    // Only FailAction logs the existing directory as an error; every other option
                    // logs it as a warning before acting.
                    MessageStatusType messageType = ActionIfDirectoryExists == DirectoryExistsAction.FailAction ? MessageStatusType.Error : MessageStatusType.Warning;
                    context.SendLogMessage(new Message(messageType, "The directory at path '{0}' already exists.", destinationPath));

                    switch (ActionIfDirectoryExists)
                    {
                        // Leaves both directories as they are and reports success without the
                        // completion message.
                        case DirectoryExistsAction.DoNothing:
                            return true;

                        case DirectoryExistsAction.MoveAllFiles:
                            try
                            {
                                // With FailAction, any clash found by the pre-scan, or a scan
                                // error (which also returns true), stops the step before a single
                                // file is copied, leaving both trees untouched.
                                if (ActionIfFileExists == FileExistsAction.FailAction && CheckForExistingFiles(context, expandedSourceDirectoryPath, destinationPath))
                                {
                                    return false;
                                }

                                // For the other file options, CopyAll keeps going after individual
                                // errors and returns false if any occurred. In that case the
                                // source is kept, because the delete below runs only after a
                                // complete copy.
                                if (!CopyAll(expandedSourceDirectoryPath, destinationPath, context, ActionIfFileExists))
                                {
                                    return false;
                                }
                            }
                            catch (Exception e)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to copy the directory and all of its contents at path '{destinationPath}'. {e.Message}"));
                                return false;
                            }
                            try
                            {
                                // The source is deleted only after a successful copy, so a failure
                                // here leaves the data in both places rather than losing it.
                                DirectoryHelper.DeleteTree(expandedSourceDirectoryPath, false, 2000);
                            }
                            catch (Exception e)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to delete the existing directory after all its content was copied to the new directory '{expandedSourceDirectoryPath}' with directory at path '{destinationPath}'. {e.Message}"));
                                return false;
                            }
                            moved = true;
                            break;
                        // Removes the existing destination tree so the Directory.Move below can
                        // take its place; if this fails, the source stays where it was.
                        case DirectoryExistsAction.Delete:
                            try
                            {
                                DirectoryHelper.DeleteTree(destinationPath, false, 2000);
                            }
                            catch (Exception e)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to delete the existing directory at path '{destinationPath}'. {e.Message}"));
                                return false;
                            }
                            break;

                        case DirectoryExistsAction.AddNumberToDirectoryName:
                            try
                            {
                                // Replaces the destination with the first free " (n)" variant, for
                                // example "release (2)", which the move below then uses.
                                destinationPath = AddNumberToName(destinationPath, isDirectory: true);
                            }
                            catch (Exception e)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to give a unique name to the new directory name at path '{destinationPath}'. {e.Message}"));
                            }
                            break;

                        // Reached for FailAction, which has no case above, and for any value
                        // outside the enum.
                        default:
                            return false;
                    }
                }

                try
                {
                    if (!moved)
                    {
                        try
                        {
                            // One retry after a 1 ms pause is made for IOException or
                            // UnauthorizedAccessException. A second failure, or any other
                            // exception type, falls to the catch below and ends the step.
                            Directory.Move(expandedSourceDirectoryPath, destinationPath);
                        }
                        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) // Retry for a issue like is described in this forum https://stackoverflow.com/questions/439621/directory-move-naming-and-permissions-issues
                        {
                            Thread.Sleep(1);
                            Directory.Move(expandedSourceDirectoryPath, destinationPath);
                        }
                    }
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to move directory from '{expandedSourceDirectoryPath}' to path '{destinationPath}'. {e.Message}"));
                    return false;
                }
                // Logged on every path that gets here, including the merge case where the source
                // was copied and deleted rather than moved.
                context.SendLogMessage(new Message(MessageStatusType.Information, $"Renamed Directory '{expandedSourceDirectoryPath}' to '{destinationPath}'"));
            }
            catch (Exception e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to rename directory at path '{expandedSourceDirectoryPath}'. {e.Message}"));
                return false;
            }
            context.SendLogMessage(new Message(MessageStatusType.Success, "Rename directory action completed successfully"));
            return true;
        }

        /// <summary>
        /// Add a number between parenthesis to a directory or file name to make a unique name within the directory
        /// </summary>
        /// <param name="name">The name without the number</param>
        /// <param name="isDirectory">true if adding to a directory name, otherwise false for a file name</param>
        /// <returns>The name with the added number in parentheses or null if the input name is an empty string or null</returns>
        public static string AddNumberToName(string name, bool isDirectory = false)
        {
            // Blank input returns null rather than a numbered name.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Numbering starts at 2, so the first candidate for "C:\ws\Output\release" is
            // "C:\ws\Output\release (2)". If that exists the loop tries " (3)", and so on until a
            // free name is found.
            int attempts = 2;
            string token = $" ({attempts})";

            // For directories the token goes at the very end of the path, and only a directory
            // with that name counts as taken, not a file.
            if (isDirectory)
            {
                while (Directory.Exists(name + token))
                {
                    token = $" ({++attempts})";
                } 

                return name + token;
            }

            // Files keep their extension after the token: "C:\out\lib.dll" is tried as "C:\out\lib
            // (2).dll", then "lib (3).dll". Only the last extension is split off, so "a.tar.gz"
            // becomes "a.tar (2).gz".
            FileInfo fileInfo = new FileInfo(name);
            string extension = fileInfo.Extension;
            string fileName = fileInfo.Name;
            fileName = fileName.Substring(0, fileName.Length - extension.Length); // Split the file name into its name and extension

            string directoryName = fileInfo.DirectoryName;
            while (File.Exists(PathUtilities.Combine(directoryName, fileName + token + extension)))
            {
                token = $" ({++attempts})";
            }

            return PathUtilities.Combine(directoryName, fileName + token + extension);
        }

        /// <summary>
        /// Returns true when the move must not proceed: either at least one source file already
        /// exists at the matching target path (the list is logged as an error), or a folder could
        /// not be enumerated. Returns false when the target is missing or nothing clashes.
        /// </summary>
        public static bool CheckForExistingFiles(IBuildSteppingContext context, string sourceFolder, string targetFolder)
        {
            if (!Directory.Exists(targetFolder))
            {
                return false;
            }

            List<string> existingFiles = new List<string>();
            // Walks source and target in parallel, breadth-first, pairing each source folder with
            // its matching target folder.
            Queue<(string sourceFolder, string targetFolder)> directoryQueue = new Queue<(string sourceFolder, string targetFolder)>(50);
            directoryQueue.Enqueue((sourceFolder, targetFolder));

            const int maxFilesToList = 10;

            // Scanning stops once ten clashes are collected, so a large tree with many conflicts
            // is not walked to the end.
            while (directoryQueue.Count > 0 && existingFiles.Count < maxFilesToList)
            {
                (string currentSourceFolder, string currentTargetFolder) = directoryQueue.Dequeue();

                IEnumerable<string> subfolders = Enumerable.Empty<string>();
                try
                {
                    subfolders = Directory.EnumerateDirectories(currentSourceFolder, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while getting subfolders of directory '{currentSourceFolder}'. {e.Message}"));
                    // An unreadable folder counts as blocking, so the caller stops before copying.
                    return true;
                }

                foreach (string subfolder in subfolders)
                {
                    DirectoryInfo subfolderInfo = new DirectoryInfo(subfolder);
                    string newTargetFolder = PathUtilities.Combine(currentTargetFolder, subfolderInfo.Name);

                    // Only subfolders that also exist under the target are queued, since files in
                    // a subfolder with no target counterpart cannot clash.
                    if (Directory.Exists(newTargetFolder))
                    {
                        directoryQueue.Enqueue((subfolder, newTargetFolder));
                    }
                }

                IEnumerable<string> files = Enumerable.Empty<string>();
                try
                {
                    files = Directory.EnumerateFiles(currentSourceFolder, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while getting list of files in directory '{currentSourceFolder}'. {e.Message}"));
                    return true;
                }

                foreach (string filePath in files)
                {
                    FileInfo sourceFile = new FileInfo(filePath);
                    string targetPath = PathUtilities.Combine(currentTargetFolder, sourceFile.Name);
                    if (File.Exists(targetPath))
                    {
                        // With ten clashes already listed, the next one adds the "and more..."
                        // marker and ends this folder's scan; the while condition then ends the
                        // whole walk. Exactly ten clashes with no eleventh produce no marker.
                        if (existingFiles.Count >= maxFilesToList)
                        {
                            existingFiles.Add("and more...");
                            break;
                        }

                        existingFiles.Add(targetPath);
                    }
                }
            }

            if (existingFiles.Count > 0)
            {
                // Joining with newline-tab puts each clash on its own indented line in the error.
                string message = string.Join("\n\t", existingFiles);
                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to move directory from '{sourceFolder}' to path '{targetFolder}' as the following files exist on the target:\n\t{message}"));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the whole source tree into the target breadth-first, creating missing target
        /// folders. An error on a folder or file is logged and recorded but does not stop the walk,
        /// and the result is false if any error occurred.
        /// </summary>
        public static bool CopyAll(string sourceFolder, string targetFolder, IBuildSteppingContext context, FileExistsAction existsAction)
        {
            bool passedCopyAll = true;
            Queue<(string sourceFolder, string targetFolder)> directoryQueue = new Queue<(string sourceFolder, string targetFolder)>(50);
            directoryQueue.Enqueue((sourceFolder, targetFolder));

            while (directoryQueue.Count > 0)
            {
                (string currentSourceFolder, string currentTargetFolder) = directoryQueue.Dequeue();

                if (!Directory.Exists(currentTargetFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(currentTargetFolder);
                    }
                    catch (Exception e)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while creating directory '{currentTargetFolder}'. {e.Message}"));
                        passedCopyAll = false;
                        // A target folder that cannot be created skips that source folder
                        // completely, including its subfolders, since they are never queued.
                        continue;
                    }
                }
                else
                {
                    new DirectoryInfo(currentSourceFolder);
                }

                IEnumerable<string> subfolders = Enumerable.Empty<string>();
                try
                {
                    subfolders = Directory.EnumerateDirectories(currentSourceFolder, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while getting subfolders of directory '{currentSourceFolder}'. {e.Message}"));
                    passedCopyAll = false;
                    continue;
                }

                foreach (string subfolder in subfolders)
                {
                    DirectoryInfo subfolderInfo = new DirectoryInfo(subfolder);
                    string newTargetFolder = PathUtilities.Combine(currentTargetFolder, subfolderInfo.Name);
                    // Every subfolder is queued, unlike in CheckForExistingFiles, because a
                    // missing target folder is created when its pair is dequeued.
                    directoryQueue.Enqueue((subfolder, newTargetFolder));
                }

                IEnumerable<string> files = Enumerable.Empty<string>();
                try
                {
                    files = Directory.EnumerateFiles(currentSourceFolder, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while getting list file in directory '{currentSourceFolder}'. {e.Message}"));
                    passedCopyAll = false;
                    continue;
                }

                foreach (string filePath in files)
                {
                    FileInfo sourceFile = new FileInfo(filePath);
                    string targetPath = PathUtilities.Combine(currentTargetFolder, sourceFile.Name);

                    try
                    {
                        if (File.Exists(targetPath))
                        {
                            switch (existsAction)
                            {
                                // This continue applies to the foreach, so the clashing file is
                                // skipped, the remaining files are still copied, and the result
                                // becomes false.
                                case FileExistsAction.FailAction:
                                    passedCopyAll = false;
                                    continue;
                                case FileExistsAction.Overwrite:
                                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"Overwriting existing file at path '{targetPath}'."));
                                    // Overwrite logs a warning for the file it replaces, then
                                    // copies with overwriting enabled.
                                    sourceFile.CopyTo(targetPath, true);
                                    break;
                                case FileExistsAction.AddNumberToFileName:
                                    // The numbered name is found by probing the target folder, so
                                    // a clashing "data.json" becomes "data (2).json", which the
                                    // plain CopyTo then creates.
                                    string newTargetPath = AddNumberToName(targetPath);
                                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"The file already exists at path '{targetPath}'. Copying source file {filePath} to renamed file at '{newTargetPath}'."));
                                    sourceFile.CopyTo(newTargetPath);
                                    break;
                            }
                        }
                        else
                        {
                            sourceFile.CopyTo(targetPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed copy of one file is logged and marks the result false, while
                        // the loop continues with the next file.
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while copying source file '{filePath}' to folder '{currentTargetFolder}'. {e.Message}"));
                        passedCopyAll = false;
                    }
                }
            }

            return passedCopyAll;
        }

        /// <summary>
        /// Requires both fields, checks the source as a directory path expression and rejects a New
        /// Name with inner separators before the base validation runs.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(DirectoryName))
            {
                throw new ValidationException("Source Directory is required");
            }
            if (string.IsNullOrWhiteSpace(NewName))
            {
                throw new ValidationException("New Name is required");
            }

            ExpressionUtils.ValidateExpressionPathField(DirectoryName, "Source Directory", isDirectory: true);

            // Leading and trailing slashes are stripped first, so "release\" passes while
            // "out\release" is rejected as containing a subfolder.
            string trimmed = NewName.Trim(new char[] { '\\', '/' });
            if (trimmed.Contains(@"\") || trimmed.Contains("/"))
            {
                throw new ValidationException("New Name cannot include subfolders");
            }

            ExpressionUtils.ValidateExpressionPathField(NewName, "New Name", isDirectory: true);

            return base.Validate(context);
        }
    }
}
