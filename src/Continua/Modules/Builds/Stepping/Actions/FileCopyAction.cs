/*
 * Copies the files matched by patterns under a source directory into a destination directory, as a
 * build step. Execute expands and anchors both directories, expands the patterns, gathers matches
 * with a FileMatcher and copies each file through PathUtilities. It records copied and skipped
 * files in two dictionaries only when per-file logging is on. LogFiles then walks the patterns
 * again, queries the same matcher for each one and joins those entries with the dictionaries to
 * report results per pattern. The step fails on the first copy exception, or when no file was
 * copied and FailIfNoFilesCopied is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Copy", DefaultInstanceName = "Copy [${Source}]", HelpUrlKey = "FileCopyActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class FileCopyAction : Common.Stepping.Action, IRemote, Stepping.IExecutable<IBuildSteppingContext>
    {
        /// <summary>
        /// The default of true applies only to instances built through this constructor.
        /// DataContractSerializer does not run constructors when deserializing, so a stored action
        /// without member 7 gets false.
        /// </summary>
        public FileCopyAction()
        {
            PreserveDirectoryStructure = true;
        }

        [PlugInProperty("Files", "Source Directory", IsRequired = true, Expandable = true, PlaceHolderText = @"$Source.MyRepository$\copyFilesRootFolder", Description = "The directory to be copied.")]
        [DataMember(Order = 1)]
        public string Source { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File Names / Patterns", 
            Type = PlugInPropertyType.MultilineCollection, MaxLength = 10240, 
            IsRequired = true, Expandable = true, Patternable = true, 
            PlaceHolderText = @"**.exe", Description="The files to be copied. The files/patterns are relative to the Source Directory entered above. Specify one pattern/file per line line.")]
        public string[] FilePatterns { get; set; }
 
        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Destination Directory", IsRequired = true, Expandable = true, PlaceHolderText = @"$Workspace$\Output", Description="Where the files will be copied.")]
        public string Destination { get; set; }
 
        [PlugInProperty("Files", "Overwrite existing files", Type = PlugInPropertyType.YesNo)]
        [DataMember(Order = 4)]
        public bool OverwriteExisting { get; set; }

        [PlugInProperty("Logging", "Log the result of each file", Type = PlugInPropertyType.YesNo, Default = "false")]
        [DataMember(Order = 5)]
        public bool LogCopiedFiles { get; set; }

        [PlugInProperty("Files", "Fail if no files are copied", Type = PlugInPropertyType.YesNo, Default = "true")]
        [DataMember(Order = 6)]
        public bool FailIfNoFilesCopied { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Preserve Directory Structure", "Recreate relative paths in destination folder", Type = PlugInPropertyType.YesNo, Default="true")]
        public bool PreserveDirectoryStructure { get; set; }


        public bool Execute(IBuildSteppingContext context)
        {
            string newDestination;
            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, string.Format("Overwrite existing files: {0}", OverwriteExisting)));
            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, string.Format("List each copied item: {0}", LogCopiedFiles)));
            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, string.Format("Fail if no files are copied: {0}", FailIfNoFilesCopied)));

            var destination = context.AnchorPathToWorkspace(context.ExpandQueries(Destination, true));
            var source = context.AnchorPathToWorkspace(context.ExpandQueries(Source, true));
            var expandedPatterns = context.ExpandQueries(FilePatterns, true);

            FileMatcher fm = new FileMatcher(true, 1000);
            // ToList runs the match once, before any copying. LogFiles later queries this same
            // matcher instance.
            var files = fm.GetMatches(source, expandedPatterns).ToList();

            // Stays false when nothing matched or when every copy attempt returned false, for
            // example three matches that all already exist while OverwriteExisting is off.
            bool copiedAFile = false;
            Dictionary<string, string> filesLogInfo = new Dictionary<string, string>();
            Dictionary<string, string> notcopiedLogInfo = new Dictionary<string, string>();
            foreach (var file in files)
            {
                try
                {
                    // The out value is recorded on both outcomes, so a file that was not copied is
                    // still logged with its target path.
                    if (PathUtilities.TryCopyFileAndPreservePath(file, source, destination, this.PreserveDirectoryStructure, out newDestination, OverwriteExisting))
                    {
                        copiedAFile = true;
                        if (LogCopiedFiles)
                        {
                            // Dictionary.Add throws if the same file is recorded twice, and that
                            // exception reaches the catch below and fails the step.
                            filesLogInfo.Add(file, newDestination);
                        }
                    }
                    else
                    {
                        if (LogCopiedFiles)
                        {
                            notcopiedLogInfo.Add(file, newDestination);
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Failure, string.Format("Failed to copy file '{0}'. {1}", file, ex.Message)));
                    // The first failing file ends the step. Files already copied stay in the
                    // destination, and no per-file report is written.
                    return false;
                }
            }

            // Log details of each file copied in log view
            if (LogCopiedFiles)
            {
                // This runs before the no-files check, so the per-pattern report appears even when
                // the step then fails.
                LogFiles(expandedPatterns, fm, context, filesLogInfo, notcopiedLogInfo);
            }


            // Check if we copied a file and log message.
            if (FailIfNoFilesCopied && !copiedAFile)
            {
                context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Failure, "No files were copied"));
                return false;
            }

            context.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Success, "Copy action completed successfully"));
            
            return true;
        }

        /// <summary>
        /// Reports what the matcher recorded for each expanded pattern, in the given order, and
        /// wraps each pattern's lines in a message group. Under an include pattern, a file found in
        /// neither dictionary produces no line.
        /// </summary>
        private void LogFiles(IEnumerable<string> expandedPatterns, FileMatcher fm, IBuildSteppingContext ctx, Dictionary<string, string> copiedFiles, Dictionary<string, string> notcopiedFiles)
        {
            string newDestination;
            foreach (var filePattern in expandedPatterns)
            {
                string pattern = filePattern;
                bool isExclude = false;
                var patternMessage = string.Format("Pattern: {0}", pattern);

                // A leading '-' marks an exclude pattern. For '-**.pdb' the matcher is queried
                // with '**.pdb' and isExclude true, and the heading reads 'Exclude Pattern:
                // **.pdb'.
                if (filePattern.StartsWith("-"))
                {
                    isExclude = true;
                    pattern = pattern.Substring(1);
                    patternMessage = string.Format("Exclude Pattern: {0}", pattern);
                }


                ctx.SendLogMessage(new Common.Stepping.MessageGroup(Common.Stepping.MessageGroupType.Open, Common.Stepping.MessageStatusType.Normal, patternMessage));

                // get all files matching this file/pattern
                var loggedFilesInGroup = fm.GetLoggedFilesForPattern(pattern, isExclude);

                foreach (var entry in loggedFilesInGroup)
                {
                    if (isExclude)
                    {
                        ctx.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, string.Format("Excluded file {0}.", entry.File)));
                    }
                    else
                    {
                        // Only entries with no excluding pattern are looked up in the copy
                        // results, and the copied dictionary is checked before the not-copied one.
                        if (entry.ExcludedByPatterns.Count == 0)
                        {
                            if (copiedFiles.TryGetValue(entry.File, out newDestination))
                            {
                                ctx.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Normal, string.Format("Copied '{0}' to '{1}'", entry.File, copiedFiles[entry.File])));
                            }
                            else if (notcopiedFiles.TryGetValue(entry.File, out newDestination))
                            {
                                ctx.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Warning, string.Format("Did not overwrite '{0}' to '{1}'", entry.File, notcopiedFiles[entry.File])));
                            }
                        }
                        else
                        {
                            // Only the first of the excluding patterns is named.
                            ctx.SendLogMessage(new Common.Stepping.Message(Common.Stepping.MessageStatusType.Warning, string.Format("File {0} was matched but excluded by pattern {1}.", entry.File, entry.ExcludedByPatterns.First())));
                        }
                    }
                }

                // Closes the group opened above for this pattern, so each Open is paired with one
                // Close.
                ctx.SendLogMessage(new Common.Stepping.MessageGroup(Common.Stepping.MessageGroupType.Close));
            }
        }
    }
}
