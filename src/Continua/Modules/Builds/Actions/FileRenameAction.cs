/*
 * Renames one file as a build step. Execute expands the Existing File path against the workspace,
 * takes its directory, expands New Name, and passes all three to PathUtilities.TryRenameFile along
 * with the two overwrite flags. Each failure after the source path is known goes through
 * WriteMessageToLogAndContinue. There, FailIfNoFilesRenamed decides whether the failure ends the
 * step with false or is logged as a warning while Execute still returns true. Validate only checks
 * that both fields are non-blank and pass the path-expression checks, then defers to the base
 * class.
 */
using System;
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

using static Continua.Modules.Builds.Actions.ActionResources;

namespace Continua.Modules.Builds.Actions
{
    [DataContract]
    [PlugIn("File Operations", "Rename", DefaultInstanceName = "Rename [${FileName}]", HelpUrlKey = "FileRenameActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    public class FileRenameAction : FileAndDirectoryBaseAction
    {
        /// <summary>
        /// Execute trims, expands and anchors this value to the workspace; Validate rejects a blank
        /// value before any expression check.
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Files", "Existing File", IsRequired = true, Expandable = true, Description = "The file to be renamed.", PlaceHolderText = "$Workspace$\\fileToRename.exe")]
        public string FileName { get; set; }

        /// <summary>
        /// Unlike FileName, this value is expanded without trimming, and it is passed to
        /// TryRenameFile next to the source file's directory path.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "New Name", IsRequired = true, Expandable = true, Description = "The new name of the file.", PlaceHolderText = "newFileName.exe")]
        public string NewName { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Overwrite existing files", Type = PlugInPropertyType.Boolean)]
        public bool OverwriteExisting { get; set; } = false;

        /// <summary>
        /// Shown only when OverwriteExisting is true; both overwrite flags reach TryRenameFile
        /// unchanged.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Files", "Overwrite read-only file", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(OverwriteExisting), PlugInRuleOperator.EqualTo, "true")]
        public bool OverwriteExistingReadOnlyFiles { get; set; } = false;

        [DataMember(Order = 5)]
        [PlugInProperty("Logging", "Log each file renamed", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        public bool LogRenamedFile { get; set; }

        /// <summary>
        /// Read by WriteMessageToLogAndContinue. True turns each reported failure into an error
        /// that ends Execute with false; false downgrades it to a warning.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Files", "Fail if file cannot be renamed (e.g. source file does not exist)", Type = PlugInPropertyType.Boolean, Default = "True", Group = "Options")]
        public bool FailIfNoFilesRenamed { get; set; }

        public override bool Execute(IBuildSteppingContext context)
        {
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Overwrite existing file: {OverwriteExisting}"));
            context.SendLogMessage(new Message(MessageStatusType.Information, $"List each renamed file: {LogRenamedFile}"));
            context.SendLogMessage(new Message(MessageStatusType.Information, $"Fail if no files are renamed: {FailIfNoFilesRenamed}"));

            // Cleared by any failure that was downgraded to a warning. It only decides whether the
            // final success message is logged, because Execute returns true once it reaches the
            // end.
            bool successful = true;

            string expandedSourcefilePath = null;
            try
            {
                // A failure here always ends the step, whatever FailIfNoFilesRenamed says, because
                // there is no source path yet to report in later messages.
                expandedSourcefilePath = context.AnchorPathToWorkspace(context.ExpandSafeString(FileName?.Trim(), "Existing File"));
            }
            catch (Exception e)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Exception occurred while expanding file path: " + e.Message));
                return false;
            }

            string directoryPath = null;
            try
            {
                // A malformed source path is reported through WriteMessageToLogAndContinue, so
                // whether it stops the step depends on FailIfNoFilesRenamed.
                directoryPath = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(expandedSourcefilePath);
            }
            catch (Exception e)
            {
                string message = $"Failed to rename file '{expandedSourcefilePath}' as the path of the original file is invalid. {e.Message}";
                if (!WriteMessageToLogAndContinue(context, message))
                {
                    return false;
                }
                successful = false;
            }

            string expandedNewName = null;
            try
            {
                expandedNewName = context.ExpandSafeString(NewName, "New Name");
            }
            catch (Exception e)
            {
                string message = $"Failed to rename file '{expandedSourcefilePath}' as the new name '{NewName}' is invalid. {e.Message}";
                if (!WriteMessageToLogAndContinue(context, message))
                {
                    return false;
                }
                successful = false;
            }

            // The rename is skipped without any further message when either expanded value is
            // blank, for example after a failed New Name expansion left expandedNewName null.
            if (!string.IsNullOrWhiteSpace(expandedSourcefilePath) &&
                !string.IsNullOrWhiteSpace(expandedNewName))
            {
                string destinationFilePath = null;
                try
                {
                    // A false return is reported as the destination already existing, with
                    // destinationFilePath supplying the target for the message. A successful
                    // rename is logged at Information level only when LogRenamedFile is set.
                    if (!PathUtilities.TryRenameFile(expandedSourcefilePath, directoryPath, expandedNewName, out destinationFilePath, OverwriteExisting, OverwriteExistingReadOnlyFiles))
                    {
                        string message = "Cannot rename file '" + expandedSourcefilePath + "' to '" + destinationFilePath + "' as the destination file already exists";
                        if (!WriteMessageToLogAndContinue(context, message))
                        {
                            return false;
                        }
                        successful = false;
                    }
                    else if (LogRenamedFile)
                    {
                        string message = "Renamed file '" + expandedSourcefilePath + "' to '" + destinationFilePath + "'";
                        context.SendLogMessage(new Message(MessageStatusType.Information, message));
                    }
                }
                catch (Exception e)
                {
                    // destinationFilePath is still null if TryRenameFile threw before assigning
                    // it, so the message falls back to the expanded new name.
                    string message = "Failed to rename file '" + expandedSourcefilePath + "' to '" + (destinationFilePath ?? expandedNewName) + "'. Exception: " + e.Message;
                    if (!WriteMessageToLogAndContinue(context, message))
                    {
                        return false;
                    }
                    successful = false;
                }
            }

            if (successful)
            {
                context.SendLogMessage(new Message(MessageStatusType.Success, "Rename action completed successfully"));
            }
            return true;
        }

        /// <summary>
        /// Returns whether Execute may carry on. With FailIfNoFilesRenamed set, the message is
        /// logged as an error and false makes the caller return false; otherwise it is a warning
        /// and the caller only clears its success flag.
        /// </summary>
        private bool WriteMessageToLogAndContinue(IBuildSteppingContext context, string message)
        {
            if (FailIfNoFilesRenamed)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, message));
                return false;
            }
            context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            return true;
        }

        /// <summary>
        /// A blank field throws before the expression path checks run on either field, so the
        /// required-field message takes precedence; the base validation runs last.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(FileName))
            {
                throw new ValidationException("Existing File is required");
            }
            if (string.IsNullOrWhiteSpace(NewName))
            {
                throw new ValidationException("New Name is required");
            }

            ExpressionUtils.ValidateExpressionPathField(FileName, "Existing File");
            ExpressionUtils.ValidateExpressionPathField(NewName, "New Name");

            return base.Validate(context);
        }
    }
}
