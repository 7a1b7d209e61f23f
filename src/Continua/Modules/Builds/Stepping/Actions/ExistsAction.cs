/*
 * Decides whether a build step's condition holds by checking that a configured path exists, as a
 * file when IsFile is set and as a directory otherwise. Continue passes Source through
 * ExpandQueries and AnchorPathToWorkspace, rejects an empty result, then hands the path to
 * CheckFileExists or CheckDirectoryExists. Both checkers log their outcome and turn any exception
 * into false. Continue has its own catch for failures while resolving the path, so the caller only
 * ever gets a bool and the reason for a false is left in the log.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security;

using Continua.Common.Stepping;
using Continua.API.PlugIns;
using Continua.Stepping;

namespace Continua.Modules.Builds.Stepping.Actions
{
    [DataContract]
    [PlugIn(Category = "Flow Control", Name = "If Exists", DefaultInstanceName = "If Exists [${Source}]")]
    public class ExistsAction : Common.Stepping.Action, IConditional<IBuildSteppingContext>
    {
        /// <summary>
        /// FirstChild is serialized first in the contract, but no code in this class reads it.
        /// </summary>
        [DataMember(Order = 1)]
        public Common.Stepping.Action FirstChild { get; set; }

        /// <summary>
        /// Source holds the raw entered text; it is resolved only inside Continue, and several
        /// messages quote this unresolved value.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty(Group = Group.Files, Name = "File/Directory", IsRequired = true, Expandable = true)]
        public string Source { get; set; }

        /// <summary>
        /// When false, the default for a bool, Source is checked as a directory, so a path naming
        /// an existing file yields false, and the reverse holds when true.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty(Group = Group.Files, Name = "Is a File", Type = PlugInPropertyType.Bool)]
        public bool IsFile { get; set; }

        /// <summary>
        /// Returns true only when the resolved path exists as the selected kind; an empty resolved
        /// path, a missing entry and any exception all give false.
        /// </summary>
        public bool Continue(IBuildSteppingContext context)
        {
            var exists = false;
            // Starts empty so the catch can tell whether resolution failed before any path was
            // produced.
            var fullPath = "";

            try
            {
                fullPath = context.AnchorPathToWorkspace(context.ExpandQueries(Source));

                // Only null or empty is rejected here; a whitespace-only path is not caught by
                // this test.
                if (string.IsNullOrEmpty(fullPath))
                {
                    var message = string.Format("The File/Directory '{0}' specified for the If Exists action expands to an empty string", Source);

                    context.SendLogMessage(new Message(MessageStatusType.Warning, message));

                    return false;
                }

                exists = IsFile ? CheckFileExists(context, fullPath) : CheckDirectoryExists(context, fullPath);
            }
            catch (Exception ex)
            {
                // Names Source when fullPath is still empty, for example when ExpandQueries
                // throws, and the resolved path otherwise; the word "file" or "directory" follows
                // IsFile.
                var message = string.Format("An error occurred while checking for the existence of the {0} '{1}': {2}", IsFile ? "file" : "directory", string.IsNullOrEmpty(fullPath) ? Source : fullPath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Error, message));
                
                // Logged at Error level, unlike the checkers, which log their caught exceptions at
                // Warning level.
                exists = false;
            }
            
            return exists;
        }

        /// <summary>
        /// Builds a FileInfo for the path and reads Exists; each caught exception type gets its own
        /// warning text, and the method returns false for all of them.
        /// </summary>
        private bool CheckFileExists(IBuildSteppingContext context, string fullFilePath)
        {
            var fileExists = false;
            string message;

            try
            {
                var file = new FileInfo(fullFilePath);

                fileExists = file.Exists;

                // For a missing file this logs "...found not to exist." at Debug level.
                message = string.Format("The file '{0}' has been checked and found {1} exist.", fullFilePath, (fileExists ? "to" : "not to"));

                context.SendLogMessage(new Message(MessageStatusType.Debug, message));
            }
            catch (SecurityException ex)
            {
                message = string.Format("There was a security exception while checking for the existence of the file '{0}': '{1}'", fullFilePath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (ArgumentException)
            {
                message = string.Format("The file '{0}' specified for the If Exists action expands to an invalid path '{1}'", Source, fullFilePath);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (UnauthorizedAccessException ex)
            {
                message = string.Format("There was a unauthorised access exception while checking for the existence of the file '{0}': '{1}'", fullFilePath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (PathTooLongException ex)
            {
                message = string.Format("The file '{0}' specified for the If Exists action expands to an path which is too long for the operating system '{1}': Message: {2}", Source, fullFilePath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (NotSupportedException)
            {
                message = string.Format("The file '{0}' specified for the If Exists action expands to an invalid path '{1}'", Source, fullFilePath);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (Exception ex)
            {
                message = string.Format("An exception occurred while checking for the existence of the file '{0}': '{1}'", fullFilePath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }

            // Stays false unless Exists was read without an exception and was true.
            return fileExists;
        }

        /// <summary>
        /// Mirrors CheckFileExists with DirectoryInfo, but has no separate
        /// UnauthorizedAccessException or NotSupportedException catch, so those reach the general
        /// catch and its generic warning.
        /// </summary>
        private bool CheckDirectoryExists(IBuildSteppingContext context, string fullDirectoryPath)
        {
            var directoryExists = false;
            string message;

            try
            {
                var directory = new DirectoryInfo(fullDirectoryPath);

                directoryExists = directory.Exists;

                message = string.Format("The directory '{0}' has been checked and found {1} exist.", fullDirectoryPath, (directoryExists ? "to" : "not to"));

                context.SendLogMessage(new Message(MessageStatusType.Debug, message));
            }
            catch (SecurityException ex)
            {
                message = string.Format("There was a security exception while checking for the existence of the directory '{0}': '{1}'", fullDirectoryPath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (ArgumentException)
            {
                message = string.Format("The directory '{0}' specified for the If Exists action expands to an invalid path '{1}'", Source, fullDirectoryPath);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (PathTooLongException ex)
            {
                message = string.Format("The directory '{0}' specified for the If Exists action expands to an path which is too long for the operating system '{1}': Message: {2}", Source, fullDirectoryPath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }
            catch (Exception ex)
            {
                message = string.Format("An exception occurred while checking for the existence of the directory '{0}': '{1}'", fullDirectoryPath, ex.Message);

                context.SendLogMessage(new Message(MessageStatusType.Warning, message));
            }

            return directoryExists;
        }

        public bool ControlsExecution { get { return false; } }
    }
}
