/*
 * Defines a build-step plug-in that copies files matched by patterns under a source directory into
 * a destination directory. Execute expands Source, Destination and the pattern lines through the
 * stepping context and anchors both folders to the workspace. It then asks a FileMatcher for
 * matches and hands each one to PathUtilities.TryCopyFileAndPreservePath along with the overwrite
 * and directory-structure options. When per-file logging is on, results are gathered into copied
 * and not-copied maps, and these go with the same matcher to PatternMatchedFilesLogger after the
 * loop. Validate rejects blank required fields and checks each path expression before deferring to
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Shared.Exceptions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{

    [DataContract]
    [PlugIn("File Operations", "Copy", DefaultInstanceName = "Copy [${Source}]",
        HelpUrlKey = "FileCopyActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrderAttribute("Options", 2)]
    public class FileCopyAction : FileAndDirectoryBaseAction
    {
        /// <summary>
        /// Stays null until a value is assigned, and the MaximumFilestoLog getter maps null to
        /// 1000, so a stored record that lacks this member still reads as 1000.
        /// </summary>
        private int? _maximumFilestoLog;
        public FileCopyAction()
        {
            // Only this option is set here; the other booleans start as false, the language
            // default.
            PreserveDirectoryStructure = true;
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Source Directory",
            IsRequired = true, Expandable = true, Description = "The directory to be copied.", PlaceHolderText = @"$Source.MyRepository$\copyFilesRootFolder")]
        public string Source { get; set; }


        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File Names / Patterns", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true,
            Expandable = true, Patternable = true, Description = "The files to be copied. The files/patterns are relative to the Source Directory entered above. Specify one pattern/file per line. Prefix the file name or pattern with - to exclude files.", PlaceHolderText = "**.exe")]
        public string[] FilePatterns { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Destination Directory", IsRequired = true, Expandable = true, Description = "Where the files will be copied.", PlaceHolderText = @"$Workspace$\Output")]
        public string Destination { get; set; }
        
        [DataMember(Order = 4)]
        [PlugInProperty("Files", "Overwrite existing files", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteExisting { get; set; }


        [DataMember(Order = 5)]
        [PlugInProperty("Files", "Overwrite read-only files", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("OverwriteExisting", PlugInRuleOperator.EqualTo, "true")]
        public bool OverwriteExistingReadOnlyFiles { get; set; }
        
        [DataMember(Order = 6)]
        [PlugInProperty("Logging", "Log the result of each file", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool LogCopiedFiles { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Files", "Max Files To Log", Group = "Options", Type = PlugInPropertyType.Numeric, Default = "1000", UseSmallInputBox = true)]
        [VisibilityRule("LogCopiedFiles", PlugInRuleOperator.EqualTo, "True")]
        public int MaximumFilestoLog
        {
            // Null means never assigned and yields 1000; any assigned value, including zero or a
            // negative number, is returned unchanged.
            get { return _maximumFilestoLog ?? 1000; }
            set { _maximumFilestoLog = value; }
        }

        [DataMember(Order = 8)]
        [PlugInProperty("Files", "Fail if no files are copied", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool FailIfNoFilesCopied { get; set; }


        [DataMember(Order = 9)]
        [PlugInProperty("Preserve Directory Structure", "Recreate relative paths in the destination folder", Group = "Options", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool PreserveDirectoryStructure { get; set; }

        /// <summary>
        /// Returns false when expansion fails, when a copy throws, or when nothing is copied and
        /// FailIfNoFilesCopied is set; otherwise it returns true.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Overwrite existing files: {OverwriteExisting}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"List each copied item: {LogCopiedFiles}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Fail if no files are copied: {FailIfNoFilesCopied}", true), false);
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Recreate relative paths in destination folder: {PreserveDirectoryStructure}", true), false);

            string destFolder;
            string sourceFolder;
            string[] filePatterns;
            try
            {
                // Destination is expanded and anchored before Source, then the patterns follow;
                // the first of these steps to throw sends control to the catch below, so matching
                // never runs on a partly expanded set.
                destFolder = context.ExpandSafeString(Destination, "Destination Directory");
                destFolder = context.AnchorPathToWorkspace(destFolder);

                sourceFolder = context.ExpandSafeString(Source, "Source Directory");
                sourceFolder = context.AnchorPathToWorkspace(sourceFolder);

                filePatterns = context.ExpandSafeStrings(FilePatterns, "File Names / Patterns");

            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the action stops before any file is
                // matched.
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                return false;
            }


            if (LogCopiedFiles)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    "Copying files in folder '{0}' matching pattern(s) '{1}' to folder '{2}'", sourceFolder,
                    string.Join(",", filePatterns), destFolder), false);
            }

            // The matcher receives the logging flag and the list limit, and it must stay alive
            // through the loop because PatternMatchedFilesLogger takes it afterwards; the using
            // block disposes it on every exit, including the early returns.
            using (var matcher = new FileMatcher(LogCopiedFiles, MaximumFilestoLog))
            {
                // Null is passed as the second argument, and ToList materialises the matches once,
                // so the count used in the final message is fixed.
                var foundfiles = matcher.GetMatches(filePatterns, null, sourceFolder).ToList();
                var anyfilecopied = false;
                // Both maps are keyed by file path and filled only when LogCopiedFiles is on; each
                // value is the string returned through the out parameter.
                var copiedMap = new Dictionary<string, string>();
                var notCopiedMap = new Dictionary<string, string>();
                foreach (var file in foundfiles)
                {
                    try
                    {
                        string error;
                        // A false result is not fatal: the file goes to the not-copied map when
                        // logging is on, and the loop moves on to the next file.
                        if (PathUtilities.TryCopyFileAndPreservePath(file, sourceFolder, destFolder,
                            PreserveDirectoryStructure, out error, OverwriteExisting, OverwriteExistingReadOnlyFiles))
                        {
                            anyfilecopied = true;
                            if (LogCopiedFiles)
                            {
                                // Dictionary.Add throws on a repeated key, so a path returned
                                // twice by the matcher would be caught below and end the action
                                // with false.
                                copiedMap.Add(file, error);
                            }
                        }
                        else if (LogCopiedFiles)
                        {
                            notCopiedMap.Add(file, error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception aborts the whole action: files already copied stay in the
                        // destination, and the summary log and the no-files check are skipped.
                        context.SendLogMessage(new Message(MessageStatusType.Error, "Failed to copy file '{0}'. {1}", file, ex.Message), false);
                        return false;
                    }
                }

                // Log included and excluded files
                if (LogCopiedFiles) PatternMatchedFilesLogger.LogFiles(filePatterns, matcher, context, copiedMap, notCopiedMap, "Copied");

                if (!anyfilecopied)
                {
                    // FailIfNoFilesCopied picks both the severity and the return value: when set,
                    // an error is logged and the method returns false; when clear, a warning is
                    // logged and it returns true. This covers both zero matches and matches whose
                    // copies all returned false.
                    var warningOrFailure = FailIfNoFilesCopied ? MessageStatusType.Error : MessageStatusType.Warning;
                    context.SendLogMessage(new Message(warningOrFailure, "No files were copied", true));
                    return !FailIfNoFilesCopied;
                }


                // The figure is the number of matched files, not of successful copies: with 3
                // matches, one of which returned false, the message still reads 3 files. Exactly
                // one match drops the plural s.
                var plural = foundfiles.Count == 1 ? string.Empty : "s";
                context.SendLogMessage(new Message(MessageStatusType.Success, "Copy action completed successfully. {0} file{1} copied.", foundfiles.Count, plural), false);

            }
            return true;
        }

        /// <summary>
        /// The first missing required field throws a ValidationException rather than returning
        /// false; the return value comes from the base class once every check passes.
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

            // Both directories go through the same path-expression check with the same flag pair;
            // the pattern lines below use the opposite pair.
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
