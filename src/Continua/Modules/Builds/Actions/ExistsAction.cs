/*
 * Decides whether a conditional build step goes ahead by checking that a configured file or
 * directory path exists. CanContinue expands the Source expression and anchors it to the
 * workspace. It then hands the result to the file or directory helper that IsFile selects. Each
 * failure, from expansion through the filesystem probe, is logged as an error message and becomes
 * a false result rather than an exception, so a broken path behaves like a missing one. Validate
 * runs separately and rejects a blank Source with an exception.
 */
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Stepping.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Alphaleonis.Win32.Filesystem;
using System.Security;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The DataMember Order values 1 to 3 fix the serialised order of FirstChild, Source and
    /// IsFile.
    /// </summary>
    [DataContract]
    [PlugIn("Flow Control", "If Exists", DefaultInstanceName = "If Exists [${Source}]", HelpUrlKey = "ExistsActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    public class ExistsAction : Action, IConditional<IBuildSteppingContext>, IParent
    {
        [DataMember(Order = 1)]
        public Action FirstChild { get; set; }

        /// <summary>
        /// Stored unexpanded, since the property is marked Expandable; expansion happens on every
        /// CanContinue call, so a change in expression values between runs changes the path
        /// checked.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Files", "File / Directory Path", IsRequired = true, Expandable = true)]
        public string Source { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Files", "Is a file", Type = PlugInPropertyType.Boolean)]
        public bool IsFile { get; set; }

        public bool CanContinue(IBuildSteppingContext context)
        {
            // Stays false unless a helper reports that the path exists.
            bool fileExists = false;
            // Declared outside the try so the catch can report the expanded path when expansion
            // succeeded, and fall back to the raw Source when it did not.
            string expanded = String.Empty;

            try
            {
                expanded = context.AnchorPathToWorkspace(context.ExpandSafeString(Source, "File / Directory"));

                // An expression that expands to nothing is reported as an error and treated as not
                // existing, instead of probing an empty path.
                if (String.IsNullOrEmpty(expanded))
                {
                    string message = "The File / Directory '" + Source + "' specified for the If Exists action expands to an empty string";
                    context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
                    return false;
                }

                if (IsFile)
                {
                    fileExists = CheckFileExists(context, expanded);
                }
                else
                {
                    fileExists = CheckDirectoryExists(context, expanded);
                }
            }
            catch (System.Exception exp)
            {
                // Reached mainly by failures from expanding or anchoring Source, because both
                // helpers catch their own exceptions; the message prefers the expanded path when
                // there is one.
                string message = "An error occurred while checking for the existence of the " + (IsFile ? "file" : "directory") + " '" +
                    (String.IsNullOrEmpty(expanded) ? Source : expanded) + "': " + exp.Message;

                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
                fileExists = false;
            }

            return fileExists;
        }

        /// <summary>
        /// Probes the path with the AlphaFS FileInfo type and logs the outcome at debug level. Each
        /// caught exception is logged as an error with its own wording and leaves fileExists false,
        /// so the caller treats an inaccessible or malformed path as absent. The invalid-path and
        /// too-long messages quote both the raw Source and the expanded path, so the user can see
        /// which expression produced the bad value.
        /// </summary>
        private bool CheckFileExists(IBuildSteppingContext context, string fullFilePath)
        {
            bool fileExists = false;

            string message;

            try
            {
                FileInfo fileInfo = new FileInfo(fullFilePath);
                fileExists = fileInfo.Exists;

                message = "The file '" + fullFilePath + "' has been checked and found " + (fileExists ? "to" : "not to") + " exist.";
                context.SendLogMessage(new Message(MessageStatusType.Debug, message, true), false);
            }
            catch (System.Security.SecurityException sexp)
            {
                message = "There was a security exception while checking for the existence of the file '" + fullFilePath + "': '" + sexp.Message + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (ArgumentException)
            {
                message = "The file '" + Source + "' specified for the If Exists action expands to an invalid path '" + fullFilePath + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (UnauthorizedAccessException uexp)
            {
                message = "There was a unauthorised access exception while checking for the existence of the file '" + fullFilePath + "': '" + uexp.Message + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (System.IO.PathTooLongException plexp)
            {
                message = "The file '" + Source + "' specified for the If Exists action expands to an path which is too long for the operating system '" + fullFilePath + "': Message: " + plexp.Message;
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (NotSupportedException)
            {
                message = "The file '" + Source + "' specified for the If Exists action expands to an invalid path '" + fullFilePath + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (System.Exception exp)
            {
                message = "An exception occurred while checking for the existence of the file '" + fullFilePath + "': '" + exp.Message + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }

            return fileExists;
        }

        /// <summary>
        /// Follows the same pattern as CheckFileExists, but uses DirectoryInfo.
        /// UnauthorizedAccessException and NotSupportedException have no dedicated handler here, so
        /// the general catch reports them.
        /// </summary>
        private bool CheckDirectoryExists(IBuildSteppingContext context, string fullDirectoryPath)
        {
            bool directoryExists = false;

            string message;

            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(fullDirectoryPath);
                directoryExists = directoryInfo.Exists;

                message = "The directory '" + fullDirectoryPath + "' has been checked and found " + (directoryExists ? "to" : "not to") + " exist.";
                context.SendLogMessage(new Message(MessageStatusType.Debug, message, true), false);
            }
            catch (System.Security.SecurityException sexp)
            {
                message = "There was a security exception while checking for the existence of the directory '" + fullDirectoryPath + "': '" + sexp.Message + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (ArgumentException)
            {
                message = "The directory '" + Source + "' specified for the If Exists action expands to an invalid path '" + fullDirectoryPath + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (System.IO.PathTooLongException plexp)
            {
                message = "The directory '" + Source + "' specified for the If Exists action expands to an path which is too long for the operating system '" + fullDirectoryPath + "': Message: " + plexp.Message;
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }
            catch (System.Exception exp)
            {
                message = "An exception occurred while checking for the existence of the directory '" + fullDirectoryPath + "': '" + exp.Message + "'";
                context.SendLogMessage(new Message(MessageStatusType.Error, message, true), false);
            }

            return directoryExists;
        }


        /// <summary>
        /// Fixed at false, whatever Source or IsFile hold.
        /// </summary>
        public bool ControlsExecution { get { return false; } }

        /// <summary>
        /// Throws ValidationException instead of returning false when Source is null, empty or
        /// whitespace. Otherwise it checks the path expression and returns the base validation
        /// result.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (String.IsNullOrWhiteSpace(Source))
            {
                throw new ValidationException("File / Directory Path is required");
            }

            // The final argument to ValidateExpressionPathField is false for a file and true for a
            // directory, so the same Source text is checked differently depending on IsFile.
            if (IsFile)
            {
                ExpressionUtils.ValidateExpressionPathField(Source, "File / Directory Path", false, false);
            }
            else
            {
                ExpressionUtils.ValidateExpressionPathField(Source, "File / Directory Path", false, true);
            }

            return base.Validate(context);
        }
    }
}
