/*
 * Moves the files that a list of include and exclude patterns selects under a source root into a
 * destination directory, both anchored to the workspace after query expansion. Execute asks one
 * FileMatcher, built with logging on, for the matches and moves each with
 * PathUtilities.TryMoveFileAndPreservePath. When LogMovedFiles is set, it records each result in
 * one of two dictionaries keyed by source path. LogFiles then goes through the patterns and checks
 * the matcher's per-pattern log against those dictionaries, so it must run after GetMatches and on
 * the same matcher.
 */
using Continua.Shared.Messaging;
using Continua.Common.Stepping;
using Continua.Stepping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.IO;
using Continua.Shared.Utils;
using Continua.API.PlugIns;
using Continua.Common;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Move", DefaultInstanceName = "Move [${File}]", HelpUrlKey = "FileMoveActionHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    public class FileMoveAction : Continua.Common.Stepping.Action, IRemote, IExecutable<IBuildSteppingContext>
    {
        #region Properties

        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Source Directory", IsRequired = true, Expandable = true, Description = "Root directory of the files that will be moved.", PlaceHolderText = @"$Workspace$\moveFilesRootDirectory")]
        public string Source { get; set; }

        [PlugInProperty("Files", "File Names / Patterns", Type = PlugInPropertyType.MultiLineString, MaxLength = 10240, IsRequired = true, Expandable = true, Patternable = true, Description = "The files to be moved. The files/patterns are relative to the Source Directory entered above. Place a pattern/file on each line.", PlaceHolderText = "**.exe")]
        [DataMember(Order = 2)]
        public string[] FilePatterns { get; set; }

        [PlugInProperty("Files", "Destination Directory", IsRequired = true, Expandable = true, Description = "Where the files should be moved.", PlaceHolderText = @"$WorkSpace$\Output\destinationDirectory")]
        [DataMember(Order = 3)]
        public string Destination { get; set; }

        [PlugInProperty("Files", "Overwrite existing files", Type = PlugInPropertyType.Boolean)]
        [DataMember(Order = 4)]
        public bool OverwriteExisting { get; set; }

        [PlugInProperty("Logging", "Log each moved item", Type = PlugInPropertyType.Boolean, Default = "false")]
        [DataMember(Order = 5)]
        public bool LogMovedFiles { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Files", "Fail if no files are moved", Type = PlugInPropertyType.Boolean, Default = "true")]
        public bool FailIfNoFilesMoved { get; set; }

        /// <summary>
        /// DataContractSerializer writes members in Order sequence, so changing this number changes
        /// the layout of stored step data.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("Preserve Directory Structure", "Recreate relative paths in destination folder", Type = PlugInPropertyType.Boolean, Default = "true")]
        public bool PreserveDirectoryStructure { get; set; }

        #endregion

        #region Constructors

        public FileMoveAction()
        {
            // The constructor sets all three flags to false, so a fresh instance differs from the
            // Default values declared on the plug-in properties.
            this.PreserveDirectoryStructure = false;
            this.OverwriteExisting = false;
            this.FailIfNoFilesMoved = false;
        }

        #endregion

        #region Methods
        
        public bool Execute(IBuildSteppingContext context)
        {
            string outFile;

            context.SendLogMessage(new Message(MessageStatusType.Info, string.Format("List each moved item: {0}", this.LogMovedFiles)));
            context.SendLogMessage(new Message(MessageStatusType.Info, string.Format("Fail if no files are moved: {0}", this.FailIfNoFilesMoved)));

            // Queries are expanded before anchoring, so a relative result still resolves against
            // the workspace.
            string targetRelativePath = context.AnchorPathToWorkspace(context.ExpandQueries(this.Destination));
            string sourceRootDirectory = context.AnchorPathToWorkspace(context.ExpandQueries(this.Source));
            // The same expanded array drives both the matching and the later LogFiles pass, so
            // both see identical pattern text.
            string[] expandedPatterns = context.ExpandQueries((string[])this.FilePatterns);

            // Logging in the matcher must stay on, because LogFiles reads the per-pattern results
            // back from this same instance.
            var fm = new FileMatcher(true, 1000); // keep logs on

            // ToList finishes the match enumeration before the first move, so the loop works on a
            // fixed set of paths.
            var matchedFiles = fm.GetMatches(sourceRootDirectory, expandedPatterns).ToList();
            bool filesWereMoved = false;

            // move files and populate a log
            var movedFiles = new Dictionary<string,string>();
            // Both maps are keyed by matched path. A repeated path would make Add throw after that
            // file had already been moved, and the catch below would then fail the whole step.
            var notMovedFiles = new Dictionary<string,string>();
            foreach (string fileName in matchedFiles)
            {
                try
                {
                    // A false return means the file was left in place, which is expected when an
                    // existing target is not overwritten; any exception aborts the whole step,
                    // leaving files moved earlier in their new place.
                    if (PathUtilities.TryMoveFileAndPreservePath(fileName, sourceRootDirectory, targetRelativePath, this.PreserveDirectoryStructure, out outFile, this.OverwriteExisting))
                    {
                        // A single successful move is enough to satisfy FailIfNoFilesMoved.
                        filesWereMoved = true;
                        // Only successful moves are recorded, so a step that skips every file
                        // still counts as moved nothing for FailIfNoFilesMoved.
                        if (this.LogMovedFiles)
                            movedFiles.Add(fileName, outFile);
                    }
                    else if (this.LogMovedFiles)
                        notMovedFiles.Add(fileName, outFile);
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, string.Format("Failed to move file '{0}'. {1}", fileName, ex.Message)));
                    return false;
                }
            }

            // Without per-file logging the dictionaries are empty, so LogFiles is skipped entirely
            // rather than run with nothing to report.
            if (this.LogMovedFiles)
                LogFiles(expandedPatterns, fm, context, movedFiles, notMovedFiles);

            // When the flag is off, an empty match set still ends in success.
            if (this.FailIfNoFilesMoved && !filesWereMoved)
            {
                // The check comes after the per-file log, so the detail is written before this
                // failure message.
                context.SendLogMessage(new Message(MessageStatusType.Error, "No files were moved"));
                return false;
            }

            context.SendLogMessage(new Message(MessageStatusType.Success, "Move action completed successfully"));
            return true;
        }

        /// <summary>
        /// Writes one Header/Footer group per pattern, in the order given. Exclude groups list
        /// every file they removed. Include groups report each match as moved, not overwritten, or
        /// excluded. For example, with "**.exe" and "-**.vshost.exe", a matched app.vshost.exe
        /// shows as excluded in the first group and again in the second.
        /// </summary>
        private void LogFiles(IEnumerable<string> expandedPatterns, FileMatcher fm, IBuildSteppingContext ctx, Dictionary<string, string> movedFiles, Dictionary<string, string> notMovedFiles)
        {
            // log
            foreach (var strPattern in expandedPatterns)
            {
                string strPatternToUse = strPattern;
                bool bExcludePattern = false;
                string sHeader = string.Format("Pattern: {0}", strPatternToUse);
                // A leading "-" marks an exclude pattern; the dash is stripped before the lookup,
                // so the matcher log must be keyed by the bare pattern.
                if (strPattern.StartsWith("-"))
                {
                    bExcludePattern = true;
                    strPatternToUse = strPatternToUse.Substring(1);
                    sHeader = string.Format("Exclude Pattern: {0}", strPatternToUse);
                }

                // The group opened here is closed by the Footer at the end of the same pass, even
                // when the pattern logged no files.
                ctx.SendLogMessage(new MessageGroup(MessageGroupType.Header, MessageStatusType.Info, sHeader));
                // The lookup uses the bare pattern plus the exclude flag, so "x" and "-x" read
                // different entries.
                var log = fm.GetLoggedFilesForPattern(strPatternToUse, bExcludePattern);
                foreach (var file in log)
                {
                    // sOut only receives the TryGetValue result; the message reads the value again
                    // through the dictionary indexer.
                    string sOut;

                    // Exclude entries are reported at Info level, without consulting the move
                    // dictionaries.
                    if (bExcludePattern)
                        ctx.SendLogMessage(new Message(MessageStatusType.Info, string.Format("Excluded file {0}.", file.File)));
                    else if (file.ExcludedByPatterns.Count == 0)
                    {
                        // A match with no excluding pattern that is in neither dictionary produces
                        // no line at all.
                        if (movedFiles.TryGetValue(file.File, out sOut))
                            ctx.SendLogMessage(new Message(MessageStatusType.Info, string.Format("Moved '{0}' to '{1}'", file.File, movedFiles[file.File])));
                        else if (notMovedFiles.TryGetValue(file.File, out sOut))
                            ctx.SendLogMessage(new Message(MessageStatusType.Warning, string.Format("Did not overwrite '{0}' to '{1}'", file.File, notMovedFiles[file.File])));
                    }
                    else
                        ctx.SendLogMessage(new Message(MessageStatusType.Warning, string.Format("File {0} was matched but excluded by pattern {1}.", file.File, file.ExcludedByPatterns.First())));
                }

                // The Footer closes the Header opened for this pattern, so every group is
                // balanced.
                ctx.SendLogMessage(new MessageGroup(MessageGroupType.Footer));
            }
        }

        #endregion

    }
}
