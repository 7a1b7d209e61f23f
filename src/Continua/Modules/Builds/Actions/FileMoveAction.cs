/*
 * Defines a build-step plug-in that moves files matched by patterns under a source directory into
 * a destination directory. Execute expands Source, Destination and the pattern lines, anchors both
 * folders to the workspace, and gets matches from a FileMatcher. Each match then goes to
 * PathUtilities.TryMoveFileAndPreservePath with the overwrite and directory-structure options.
 * When per-file logging is on, results are gathered into moved and not-moved maps that go with the
 * matcher to PatternMatchedFilesLogger after the loop. Validate rejects blank required fields and
 * checks each path expression before deferring to the base class.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Actions
{

    [DataContract]
    [PlugIn("File Operations", "Move", DefaultInstanceName = "Move [${Source}]", HelpUrlKey = "FileMoveActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrderAttribute("Options", 2)]
    public class FileMoveAction : FileAndDirectoryBaseAction
    {
        /// <summary>
        /// Stays null until assigned; the MaximumFilestoLog getter maps null to 1000, so a stored
        /// record without this member still reads as 1000.
        /// </summary>
        private int? _maximumFilestoLog;
        public FileMoveAction()
        {
            // A newly constructed instance starts with these three options set to false, whatever
            // the plug-in attributes list as defaults.
            PreserveDirectoryStructure = false;
            OverwriteExisting = false;
            FailIfNoFilesMoved = false;
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Source Directory",
            IsRequired = true, Expandable = true, Description = "Root directory of the files that will be moved.", PlaceHolderText = @"$Workspace$\moveFilesRootDirectory")]
        public string Source { get; set; }


        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File Names / Patterns", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true,
            Expandable = true, Patternable = true, Description = "The files to be moved. The files/patterns are relative to the Source Directory entered above. Specify one pattern/file per line. Prefix the file name or pattern with - to exclude files.", PlaceHolderText = "**.exe")]
        public string[] FilePatterns { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Destination Directory", IsRequired = true, Expandable = true, Description = "Where the files should be moved.", PlaceHolderText = @"$WorkSpace$\Output\destinationDirectory")]
        public string Destination { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Files", "Overwrite existing files", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteExisting { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Files", "Overwrite read-only files", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("OverwriteExisting", PlugInRuleOperator.EqualTo, "true")]
        public bool OverwriteExistingReadOnlyFiles { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Logging", "Log each moved item", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool LogMovedFiles { get; set; }


        [DataMember(Order = 7)]
        [PlugInProperty("Files", "Max Files To Log", Group = "Options", Type = PlugInPropertyType.Numeric, Default = "1000", UseSmallInputBox = true)]
        [VisibilityRule("LogMovedFiles", PlugInRuleOperator.EqualTo, "True")]
        public int MaximumFilestoLog
        {
            // Null means never assigned and yields 1000; any assigned value, including zero or a
            // negative number, is returned unchanged.
            get { return _maximumFilestoLog ?? 1000; }
            set { _maximumFilestoLog = value; }
        }

        [DataMember(Order = 8)]
        [PlugInProperty("Files", "Fail if no files are moved", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool FailIfNoFilesMoved { get; set; }

        [DataMember(Order = 9)]
        [PlugInProperty("Preserve Directory Structure", "Recreate relative paths in destination folder", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool PreserveDirectoryStructure { get; set; }

        /// <summary>
        /// Returns false when expansion fails, when a move throws, or when nothing is moved and
        /// FailIfNoFilesMoved is set; otherwise it returns true.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Overwrite existing files: {OverwriteExisting}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"List each moved item: {LogMovedFiles}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Fail if no files are moved: {FailIfNoFilesMoved}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Recreate relative paths in destination folder: {PreserveDirectoryStructure}", true), false);

            string destFolder;
            string sourceFolder;
            string[] filePatterns;
            try
            {
                // Destination is expanded and anchored before Source, then the patterns follow;
                // the first step to throw goes to the catch below, so matching never runs on a
                // partly expanded set.
                destFolder = context.ExpandSafeString(Destination, "Destination Directory");
                destFolder = context.AnchorPathToWorkspace(destFolder);

                sourceFolder = context.ExpandSafeString(Source, "Source Directory");
                sourceFolder = context.AnchorPathToWorkspace(sourceFolder);

                filePatterns = context.ExpandSafeStrings(FilePatterns, "File Names / Patterns");

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the action stops before any file is
                // matched or moved.
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                return false;
            }


            if (LogMovedFiles)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    "Moving files in folder '{0}' matching pattern(s) '{1}' to folder '{2}'", sourceFolder,
                    string.Join(",", filePatterns), destFolder), false);
            }



            // The matcher receives the logging flag and the list limit, and it stays alive through
            // the loop because PatternMatchedFilesLogger takes it afterwards; the using block
            // disposes it on every exit, including the early returns.
            using (var matcher = new FileMatcher(LogMovedFiles, MaximumFilestoLog))
            {
                // ToList materialises the matches before the first move, so the list does not
                // change as files leave the source folder, and its count feeds the final message.
                var foundfiles = matcher.GetMatches(filePatterns, null, sourceFolder).ToList();
                var anyfilemoved = false;
                // Both maps are keyed by file path and filled only when LogMovedFiles is on; each
                // value is the string returned through the out parameter.
                var movedMap = new Dictionary<string, string>();
                var notMovedMap = new Dictionary<string, string>();

                foreach (var file in foundfiles)
                {
                    try
                    {
                        string error;
                        // A false result is not fatal: the file is recorded in the not-moved map
                        // when logging is on, and the loop moves on to the next file.
                        if (PathUtilities.TryMoveFileAndPreservePath(file, sourceFolder, destFolder,
                            PreserveDirectoryStructure, out error, OverwriteExisting, OverwriteExistingReadOnlyFiles))
                        {
                            anyfilemoved = true;
                            if (LogMovedFiles)
                            {
                                // Dictionary.Add throws on a repeated key, so a path returned
                                // twice by the matcher would be caught below and end the action
                                // with false.
                                movedMap.Add(file, error);
                            }
                        }
                        else if (LogMovedFiles)
                        {
                            notMovedMap.Add(file, error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception aborts the action: files already moved are no longer in
                        // the source folder, and the summary log and the no-files check are
                        // skipped.
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Failed to move file '{0}'. Exception: {1}", file, ex.Message), false);
                        return false;
                    }
                }

                // Log included and excluded files
                if (LogMovedFiles) PatternMatchedFilesLogger.LogFiles(filePatterns, matcher, context, movedMap, notMovedMap, "Moved");

                if (!anyfilemoved)
                {
                    // FailIfNoFilesMoved picks both the severity and the return value: when set,
                    // an error is logged and the method returns false; when clear, a warning is
                    // logged and it returns true. This covers zero matches as well as matches
                    // whose moves all returned false.
                    var warningOrFailure = FailIfNoFilesMoved ? MessageStatusType.Error : MessageStatusType.Warning;
                    context.SendLogMessage(new Message(warningOrFailure, "No files were moved", true));
                    return !FailIfNoFilesMoved;
                }

                // The figure counts matched files, not successful moves: 3 matches with one false
                // result still read 3 files. Exactly one match drops the plural s.
                var plural = foundfiles.Count == 1 ? string.Empty : "s";
                context.SendLogMessage(new Message(MessageStatusType.Success, "Move action completed successfully. {0} file{1} moved.", foundfiles.Count, plural), false);
            }
            return true;
        }

        /// <summary>
        /// The first missing required field throws a ValidationException; the return value comes
        /// from the base class once every check passes.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(Source))
            {
                throw new ValidationException("Source Directory is required");
            }
            if (string.IsNullOrWhiteSpace(Destination))
            {
                throw new ValidationException("Destination Directory is required");
            }
            // The check passes only if at least one entry is non-blank, so an array holding only
            // empty lines fails the same way as null.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("File Names / Patterns is required");
            }

            // Both directories share one flag pair in the path-expression check; the pattern lines
            // below use the opposite pair.
            ExpressionUtils.ValidateExpressionPathField(Source, "Source Directory", false, true);
            ExpressionUtils.ValidateExpressionPathField(Destination, "Destination Directory", false, true);

            foreach (var filepattern in FilePatterns)
            {
                // Blank lines are skipped, in line with the required check above, which ignores
                // them too.
                if (!string.IsNullOrWhiteSpace(filepattern))
                {
                    ExpressionUtils.ValidateExpressionPathField(filepattern, "File Names / Patterns", true, false);
                }
            }
            return base.Validate(context);
        }


    }

}
