/*
 * Applies a precomputed list of differences between a source folder and a destination cache
 * folder, and returns them as one changeset. When the context asks for checkout, it creates new
 * folders, copies updated and new files, and deletes removed files and folders in the destination.
 * Each successful file operation is recorded as a changeset file. Without checkout it only records
 * changeset entries and leaves the disk alone. File work runs in parallel workers that add to
 * shared concurrent lists of changeset files and errors. Those errors are reported at the end, and
 * any fatal one raises PlugInExecutionException instead of returning the changeset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
    public static class FileSystemSynchroniser
    {
        /// <summary>
        /// Uses half the processor count, with a floor of 2: 8 processors give 4, while 2 or 3
        /// processors give 1 and then rise to 2.
        /// </summary>
        private static int _maxDegreeOfParallelism = Math.Max(Environment.ProcessorCount / 2, 2);

        public static IChangeset SyncFolders(IRepositoryExecutionContext context, DirectoryInfo source, DirectoryInfo destination, FileSystemDifferences folderDifferences)
        {
            var checkoutFiles = context.CheckoutFiles;
            var changesetFactory = context.ChangesetFactory;
            
            var branch = context.BranchFactory.Create("default", null);
            // The tick count of the current UTC time, turned into a string, is used as one of the
            // changeset's identifying values.
            var changeset = changesetFactory.Create(branch, "Not available", DateTime.UtcNow, DateTime.UtcNow.Ticks.ToString(), null, null, true, 0);

            // Concurrent lists are needed because the Parallel.ForEach workers below add to both
            // of them at the same time.
            var errors= new ConcurrentList<FileSystemErrorDetails>();
            var changesetFiles = new ConcurrentList<IChangesetFile>();
            // This is local time, not UTC, and it is used only to build the changeset comment text
            // labelled server time.
            var changesetTime = DateTime.Now;

            // Folders are created before any file copy, so that new files whose parent folder is
            // also new have somewhere to land.
            if (checkoutFiles)
            {
                // create new folders so they are available to receive the changed and new live files below
                CreateNewDestinationFolders(destination, folderDifferences.NewFolders, errors);
            }

            if (checkoutFiles)
            {
                //copy the changed files from LIVE to changed
                CopyUpdatedFilesToDestination(source, destination, folderDifferences.UpdatedFiles, changesetFactory, changeset, errors, changesetFiles);
            }
            else
            {
                // Without checkout, entries are recorded from the source file's details and the
                // destination is not touched.
                AddChangesetFiles(source, destination, folderDifferences.UpdatedFiles, RepositoryAction.Modified, changesetFactory, changeset, changesetFiles);
            }

            if (checkoutFiles)
            {
                //copy the new files to changed.  If the parent folder is new, then need to create the folder first
                CopyNewFilesToDestination(source, destination, changesetFactory, changeset, errors, changesetFiles, folderDifferences.NewFiles);
            }
            else
            {
                AddChangesetFiles(source, destination, folderDifferences.NewFiles, RepositoryAction.Added, changesetFactory, changeset, changesetFiles);
            }

            // loop through each item in the changed files.  If no live file matches, then delete changed files.  Note are comparing the relative path
            // starting at the root of source/destination
            var deletedFiles = folderDifferences.DeletedFiles;
            if (checkoutFiles)
            {
                // Each file is only recorded as deleted when its delete succeeds; failures go to
                // errors instead.
                DeleteMissingFilesFromDestination(destination, deletedFiles, changesetFactory, changeset, errors, changesetFiles);
            }
            else
            {
                AddChangesetFiles(source, destination, folderDifferences.DeletedFiles, RepositoryAction.Deleted, changesetFactory, changeset, changesetFiles);
            }

            // loop through changed folders, if not in live folder, delete from changed folder.
            if (checkoutFiles)
            {
                // This runs after the file deletions, so the folders have already had their
                // deleted files removed by this point.
                DeleteMissingDestinationFolders(destination, folderDifferences.DeletedFolders, errors);
            }

            // The first time we build, there will be no changeset IDs, so this is the switch
            // between initial and subsequent changeset processing
            if (context.LastChangeSetID == -1)
            {
                changeset.RepositoryUserName = "Continua";
                changeset.Comment = "Continua CI initial changeset detection";
                
                context.LastChangeSetID = 1;
            }
            else
            {
                // For example, 3 changes give "3 file changes detected at <time> on <date> (server
                // time)", with the time and date formats following the current culture.
                changeset.Comment = $"{changesetFiles.Count} file changes detected at {changesetTime.ToShortTimeString()} on {changesetTime.ToShortDateString()} (server time)";
            } 

            // Files are attached only when at least one change was recorded, so a sync with no
            // changes returns a changeset with no files added.
            if (changesetFiles.Count > 0)
            {
                changeset.AddFiles(changesetFiles);
            }

            // This may throw on a fatal error, in which case the changeset is never returned.
            LogAnyFileSystemErrors(context, destination.FullName, errors);

            return changeset;
        }

        /// <summary>
        /// Deletes the folders listed as removed from the source, deepest first.
        /// </summary>
        private static void DeleteMissingDestinationFolders(DirectoryInfo destination, IList<string> deletedFolders, ConcurrentList<FileSystemErrorDetails> errors)
        {
            // sorting the folders so deeper folders get deleted first prevents accidentally trying to first delete folders that contain other folders/files that need to be deleted
            foreach (var folder in deletedFolders.OrderByDescending(x => x.Count(c => c == '\\')))
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                // Up to three attempts are allowed per folder, and the shared error list is passed
                // along with each call.
                FileSystemOperations.DeleteDirectory(PathUtilities.Combine(destination.FullName, folder), errors, maxAttempts: 3);
            }
        }

        /// <summary>
        /// Deletes removed files from the destination in parallel and records a Deleted changeset
        /// entry for each file whose delete call returns true.
        /// </summary>
        private static void DeleteMissingFilesFromDestination(DirectoryInfo destination, IList<string> deletedFiles, IChangesetFactory changesetFactory, IChangeset changeset, ConcurrentList<FileSystemErrorDetails> errors, ConcurrentList<IChangesetFile> changesetFiles)
        {
            Parallel.ForEach(deletedFiles, new ParallelOptions { MaxDegreeOfParallelism = _maxDegreeOfParallelism }, deletedFilePath =>
            {
                // Starts as empty so that the catch block still has a path value if the failure
                // comes before the path is combined.
                var deletedFilePathOfFileBeingProcessed = string.Empty;
                
                try
                {
                    if (string.IsNullOrWhiteSpace(deletedFilePath)) return;

                    deletedFilePathOfFileBeingProcessed = PathUtilities.Combine(destination.FullName, deletedFilePath);
                    if (FileSystemOperations.DeleteFile(deletedFilePathOfFileBeingProcessed, errors, maxAttempts: 3))
                    {
                        // The current UTC time is used because the file no longer exists to supply
                        // a timestamp.
                        AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, deletedFilePath, RepositoryAction.Deleted, DateTime.UtcNow);
                    }
                }
                catch (Exception exception)
                {
                    // Any exception escaping the delete is recorded as Fatal, and that later makes
                    // LogAnyFileSystemErrors throw.
                    errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Fatal, deletedFilePathOfFileBeingProcessed, exception.Message, FileSystemAction.DeletingFile));
                }
            });
        }

        /// <summary>
        /// Copies files that are new in the source into the destination in parallel and records
        /// them as Added, stamped with the source file's creation time.
        /// </summary>
        private static void CopyNewFilesToDestination(DirectoryInfo source, DirectoryInfo destination, IChangesetFactory changesetFactory, IChangeset changeset, ConcurrentList<FileSystemErrorDetails> errors, ConcurrentList<IChangesetFile> changesetFiles, IList<string> newFiles)
        {
            Parallel.ForEach(newFiles, new ParallelOptions { MaxDegreeOfParallelism = _maxDegreeOfParallelism }, newFilePath =>
            {
                var targetFilePathOfFileBeingProcessed = string.Empty;

                try
                {
                    if (string.IsNullOrWhiteSpace(newFilePath)) return;

                    targetFilePathOfFileBeingProcessed = PathUtilities.Combine(destination.FullName, newFilePath);

                    //If the file has been deleted after being detected, ignore it
                    var livePath = PathUtilities.Combine(source.FullName, newFilePath);
                    // A source file that disappeared after detection is skipped with no error and
                    // no changeset entry.
                    if (!File.Exists(livePath)) return;

                    // newFile is true here, so a new file that already exists in the cache is
                    // replaced.
                    if (FileSystemOperations.CopyFile(livePath, targetFilePathOfFileBeingProcessed, newFile: true, errors: errors, maxAttempts: 3))
                    {
                        var fileInfo = new FileInfo(livePath);
                        AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, newFilePath, RepositoryAction.Added, fileInfo.CreationTimeUtc);
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions are recorded as Fatal against the destination path, or against an
                    // empty path if they happen before that path is built.
                    errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Fatal, targetFilePathOfFileBeingProcessed, exception.Message, FileSystemAction.CopyingNewFile));
                }
            });
        }

        /// <summary>
        /// Records changeset entries without copying or deleting anything. It runs sequentially, so
        /// it uses the caller's list from a single thread.
        /// </summary>
        private static void AddChangesetFiles(DirectoryInfo source, DirectoryInfo destination, IList<string> files, RepositoryAction action, IChangesetFactory changesetFactory, IChangeset changeset, ConcurrentList<IChangesetFile> changesetFiles)
        {
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;

                try
                {
                    // Deleted files only get an entry, stamped with the current UTC time, because
                    // there is no source file left to read.
                    if (action == RepositoryAction.Deleted)
                    {
                        // the file was deleted so we mark it as deleted by using the destination path
                        AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, file, RepositoryAction.Deleted, DateTime.UtcNow);
                        continue;
                    }

                    var livePath = PathUtilities.Combine(source.FullName, file);

                    //If the file has been deleted after being detected, ignore it
                    if (!File.Exists(livePath))
                    {
                        // the file was deleted so we mark it as deleted by using the destination path
                        AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, file, RepositoryAction.Deleted, DateTime.UtcNow);
                        continue;
                    }

                    var fileInfo = new FileInfo(livePath);
                    // Added entries take the creation time and Modified entries take the last
                    // write time; for example, a file created at 09:00 and edited at 10:00 is
                    // stamped 09:00 if Added and 10:00 if Modified.
                    var updateTime = action == RepositoryAction.Added ? fileInfo.CreationTimeUtc : fileInfo.LastWriteTimeUtc;
                    AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, file, action, updateTime);
                }
                catch (Exception exception)
                {
                    // Any failure while reading file details is logged only at debug level and is
                    // treated as a deletion, never as a sync error.
                    Log.Write.Debug("File System Repository", $"An error occurred when getting details of {file} for file system repository: {exception.Message}. Recording file deletion.");
                    // the file was deleted so we mark it as deleted by using the destination path
                    AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, file, RepositoryAction.Deleted, DateTime.UtcNow);
                }
            }
        }

        /// <summary>
        /// Copies changed files over their destination copies in parallel and records them as
        /// Modified. If the source file is gone, the destination copy is deleted and recorded as
        /// Deleted instead.
        /// </summary>
        private static void CopyUpdatedFilesToDestination(DirectoryInfo source, DirectoryInfo destination, IList<string> updatedFiles, IChangesetFactory changesetFactory, IChangeset changeset, ConcurrentList<FileSystemErrorDetails> errors, ConcurrentList<IChangesetFile> changesetFiles)
        {
            Parallel.ForEach(updatedFiles, new ParallelOptions { MaxDegreeOfParallelism = _maxDegreeOfParallelism }, updatedFilePath =>
            {
                // This flag tells the catch block whether the failure happened during a delete or
                // a copy, so the error is filed under the right action.
                var isDeletingFileOperation = false;
                var targetFilePathOfFileBeingProcessed = string.Empty;

                try
                {
                    if (string.IsNullOrWhiteSpace(updatedFilePath)) return;

                    targetFilePathOfFileBeingProcessed = PathUtilities.Combine(destination.FullName, updatedFilePath);
                    var livePath = PathUtilities.Combine(source.FullName, updatedFilePath);

                    //If the source file has been deleted or is inaccessible after being detected, delete destination copy
                    if (!File.Exists(livePath))
                    {
                        isDeletingFileOperation = true;
                        if (FileSystemOperations.DeleteFile(targetFilePathOfFileBeingProcessed, errors, maxAttempts: 3))
                        {
                            AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, updatedFilePath, RepositoryAction.Deleted, DateTime.UtcNow);
                        }
                        // Returns here so that a vanished source file is never also passed to the
                        // copy below.
                        return;
                    }

                    // This call passes newFile: false, unlike the new-file copy.
                    if (FileSystemOperations.CopyFile(livePath, targetFilePathOfFileBeingProcessed, newFile: false, errors: errors, maxAttempts: 3))
                    {
                        var liveFileInfo = new FileInfo(livePath);
                        var destinationFileInfo = new FileInfo(targetFilePathOfFileBeingProcessed);
                        // Takes the later of the two last-write times; for example, a source
                        // written at 10:00 and a destination written at 10:01 after the copy give
                        // 10:01.
                        var lastUpdatedTime = new DateTime(Math.Max(liveFileInfo.LastWriteTimeUtc.Ticks, destinationFileInfo.LastWriteTimeUtc.Ticks), DateTimeKind.Utc);
                        AddChangesetFile(changesetFactory, changeset, changesetFiles, destination.FullName, updatedFilePath, RepositoryAction.Modified, lastUpdatedTime);
                    }
                }
                catch (Exception exception)
                {
                    errors.Add(new FileSystemErrorDetails(FileSystemErrorType.Fatal, targetFilePathOfFileBeingProcessed, exception.Message, isDeletingFileOperation ? FileSystemAction.DeletingFile : FileSystemAction.CopyingUpdatedFile));
                }
            });
        }

        /// <summary>
        /// Creates the folders that are new in the source, shallowest first.
        /// </summary>
        private static void CreateNewDestinationFolders(DirectoryInfo destination, IList<string> newFolders, ConcurrentList<FileSystemErrorDetails> errors)
        {
            // sorting the folders so shallower folders get created first prevents attempting to create folders that have parent folders that do not exist
            foreach (var folder in newFolders.OrderBy(x => x.Count(c => c == '\\')))
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                FileSystemOperations.CreateDirectory(PathUtilities.Combine(destination.FullName, folder), errors, maxAttempts: 3);
            }
        }

        /// <summary>
        /// Turns the collected errors into one message and decides whether to throw, log an error,
        /// or log a warning.
        /// </summary>
        private static void LogAnyFileSystemErrors(IRepositoryExecutionContext context, string cacheFolder, ConcurrentList<FileSystemErrorDetails> errors)
        {
            if (errors.Count <= 0) return;

            // Starts at the lowest level; the append calls below can only raise it to Error or
            // Fatal.
            var maxError = FileSystemErrorType.Warning;

            var sbMessage = new System.Text.StringBuilder();

            // The five calls run in a fixed order, so the message lists new-file copies first and
            // folder deletions last.
            AppendAnyMatchingFileSystemErrorMessages(sbMessage, errors, ref maxError, FileSystemAction.CopyingNewFile, "Errors occurred while copying the following new files to the repository cache:");
            AppendAnyMatchingFileSystemErrorMessages(sbMessage, errors, ref maxError, FileSystemAction.CopyingUpdatedFile, "Errors occurred while copying the following updated files to the repository cache:");
            AppendAnyMatchingFileSystemErrorMessages(sbMessage, errors, ref maxError, FileSystemAction.DeletingFile, "Errors occurred while deleted the following files from the repository cache:");
            AppendAnyMatchingFileSystemErrorMessages(sbMessage, errors, ref maxError, FileSystemAction.CreatingDirectory, "Errors occurred while creating the following new folders in the repository cache:");
            AppendAnyMatchingFileSystemErrorMessages(sbMessage, errors, ref maxError, FileSystemAction.DeletingDirectory, "Errors occurred while deleting the following folders from the repository cache:");

            // Returns without a report when no error matched any of the five actions.
            if (sbMessage.Length <= 0) return;

            var message = $"Errors occurred while synchronising the cache folder at '{cacheFolder}' for file system repository '{context.RepositoryName}'.\n{sbMessage}";

            // Any fatal error aborts the sync by throwing, even if all the other errors are
            // warnings.
            if (maxError == FileSystemErrorType.Fatal)
            {
                throw new PlugInExecutionException(message);
            }

            if (maxError == FileSystemErrorType.Warning)
            {
                Log.Write.Warning("File System Repository", message);
                return;
            }

            Log.Write.Error("File System Repository", message);
        }

        /// <summary>
        /// Adds a heading and one line per error for a single action, and raises maxError through
        /// the ref parameter.
        /// </summary>
        private static void AppendAnyMatchingFileSystemErrorMessages(System.Text.StringBuilder sbMessage, ConcurrentList<FileSystemErrorDetails> errors, ref FileSystemErrorType maxError, FileSystemAction fileSystemActionType, string message)
        {
            var fsErrors = errors.Where(e => e.Action == fileSystemActionType);
            if (!fsErrors.Any()) return;
            sbMessage.AppendLine(message);
            foreach (var err in fsErrors)
            {
                sbMessage.AppendLine("\t" + err.Path + ": " + err.ExceptionMessage);
                // Once maxError is Fatal nothing can change it; for errors of type Error, Fatal,
                // Warning it becomes Error, then Fatal, and stays Fatal.
                if (maxError == FileSystemErrorType.Fatal) continue;
                if (err.ErrorType == FileSystemErrorType.Fatal)
                {
                    maxError = FileSystemErrorType.Fatal;
                }
                else if (err.ErrorType == FileSystemErrorType.Error)
                {
                    maxError = FileSystemErrorType.Error;
                }
            }
        }

        /// <summary>
        /// Builds one changeset file from a path relative to the repository root and adds it to the
        /// shared list, which parallel workers may also be adding to.
        /// </summary>
        private static void AddChangesetFile(IChangesetFactory changesetFactory, IChangeset changeset, ConcurrentList<IChangesetFile> changesetFiles, string repositoryPath, string relativeFilePath, RepositoryAction action, DateTime time)
        {
            // The relative path is split into a file name and a directory part, and that directory
            // is passed through RemoveLeadingPathDelimiter; the null-conditional keeps a null
            // directory as null.
            var filename = PathUtilities.GetFileName(relativeFilePath);
            var directory = PathUtilities.GetDirectoryName(relativeFilePath)?.RemoveLeadingPathDelimiter();
            changesetFiles.Add(changesetFactory.CreateFile(
                changeset,
                repositoryPath,
                directory,
                filename,
                time,
                action,
                Enum.GetName(typeof(RepositoryAction), action)
            ));
        }
    }
}
