/*
 * Defines a build-step plug-in that deletes files matched by patterns under a root directory.
 * Execute expands and anchors the root, expands the patterns, and collects the matches with a
 * FileMatcher. It then deletes each file through FileUtilities.DeleteFile and logs per-file
 * failures without stopping. Unlike the copy and move actions, it returns false only when
 * expansion fails; zero matches or failed deletions produce a warning or error messages but still
 * return true. Validate checks the required fields and each path expression before deferring to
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
    [PlugIn("File Operations", "Delete", DefaultInstanceName = "Delete [${Directory}]", HelpUrlKey = "FileDeleteActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    public class FileDeleteAction : FileAndDirectoryBaseAction
    {


        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Root Directory",
            IsRequired = true, Expandable = true, Description = "The root directory to use when searching for files to delete.", PlaceHolderText = @"$Workspace$\bin\deleteFilesRootFolder")]
        public string Directory { get; set; }


        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File Names / Patterns", Type = PlugInPropertyType.Memo, MaxLength = 10240, IsRequired = true,
            Expandable = true, Patternable = true, Description = "The files to be deleted. The files/patterns are relative to the Root Directory entered above. Specify one pattern/file per line. Prefix the file name or pattern with - to exclude files.", PlaceHolderText = "**.tmp")]
        public string[] FilePatterns { get; set; }


        [DataMember(Order = 3)]
        [PlugInProperty("Logging", "Log each deleted item", Type = PlugInPropertyType.Boolean, Default = "False")]
        public bool LogDeletedFiles { get; set; }


        /// <summary>
        /// Overrides the base property so that it appears as an option in the Options category; it
        /// carries no DataMember attribute here.
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Type = PlugInPropertyType.Boolean, Default = "False")]
        public override bool IgnoreWarnings { get; set; }

        /// <summary>
        /// The only false returns come from the two expansion blocks; every path after matching
        /// returns true.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            string dir;
            string[] filePatterns;
            try
            {
                // The root and the patterns are expanded in separate try blocks, and either
                // failure logs only the message and returns false before any matching.
                dir = context.ExpandSafeString(Directory, "Root Directory");
                dir = context.AnchorPathToWorkspace(dir);
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                return false;
            }
            try
            {
                filePatterns = context.ExpandSafeStrings(FilePatterns, "File Names / Patterns");
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                return false;
            }

            if (LogDeletedFiles)
            {
                context.SendLogMessage(new Message(MessageStatusType.Information,
                    "Deleting files in folder '{0}' matching pattern(s) '{1}'", dir,
                    string.Join(",", filePatterns)), false);
            }

            List<string> foundfiles;
            // The matcher's own logging is off and its limit is fixed at 1000. Because ToList
            // copies the matches inside the using block, the loop below can run after the matcher
            // has been disposed.
            using (var matcher = new FileMatcher(false, 1000))
            {
                foundfiles = matcher.GetMatches(filePatterns, null, dir).ToList();
            }

            var anyfiledeleted = false;
            foreach (var file in foundfiles)
            {
                try
                {
                    // A fresh error list is created for each file because DeleteFile reports
                    // problems by adding to this list; exceptions it throws are handled separately
                    // by the catch below.
                    var errors = new List<(string message, Exception exception, List<string> filePaths)>();
                    FileUtilities.DeleteFile(file, errors);
                    if (errors.Count > 0)
                    {
                        // The header is built first, and GetExceptionsMessage returns it extended
                        // with the collected entries; the file counts as not deleted, and the loop
                        // continues.
                        var msg = "Failed to delete file '" + file + "',' the following exceptions occurred: \r\n";
                        msg = DirectoryHelper.GetExceptionsMessage(errors, msg);
                        context.SendLogMessage(new Message(MessageStatusType.Error, msg, true));
                    }
                    else
                    {
                        // Set only when the error list stayed empty, so a single clean deletion is
                        // enough to avoid the warning below.
                        anyfiledeleted = true;
                        if (LogDeletedFiles)
                        {
                            context.SendLogMessage(
                                new Message(MessageStatusType.Information, "Deleted file '{0}'", file), false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike in the copy and move actions, an exception here is logged and the
                    // loop goes on to the next file.
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Failed to delete file '{0}'. {1}", file, ex.Message), false);
                }
            }

            // No deletion, whether from zero matches or from every attempt failing, produces only
            // a warning; the method still returns true.
            if (!anyfiledeleted)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning, "No files were deleted", true));
            }
            else
            {
                // The figure counts matched files, so failed deletions are included: 4 matches
                // with 1 failure still report 4 files. Exactly one match drops the plural s.
                var plural = foundfiles.Count == 1 ? string.Empty : "s";
                context.SendLogMessage(new Message(MessageStatusType.Success, "Delete action completed successfully. {0} file{1} deleted.", foundfiles.Count, plural), false);
            }

            return true;
        }

        public override bool Validate(IExpansionContext context)
        {
            // Validation throws on the first missing field instead of returning false.
            if (string.IsNullOrWhiteSpace(Directory))
            {
                throw new ValidationException("Root Directory is required");
            }
            // The check passes only when at least one line is non-blank; null or all-blank lines
            // both fail.
            if (FilePatterns == null || !FilePatterns.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new ValidationException("File Names / Patterns is required");
            }

            // The root directory and the pattern lines are checked with opposite flag pairs; blank
            // pattern lines are skipped, as in the required check above.
            ExpressionUtils.ValidateExpressionPathField(Directory, "Root Directory", false, true);
            foreach (var filepattern in FilePatterns)
            {
                if (!string.IsNullOrWhiteSpace(filepattern))
                {
                    ExpressionUtils.ValidateExpressionPathField(filepattern, "File Names / Patterns", true, false);
                }
            }
            return base.Validate(context);
        }

    }

}
