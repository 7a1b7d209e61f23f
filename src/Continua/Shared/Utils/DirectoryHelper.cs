/*
 * Deletes the contents of a directory tree, and optionally the root itself, while keeping the
 * listed files and folders. Each failure is gathered as a reason, an exception and a list of
 * locking processes, so one failure does not stop the run. DoClean walks the tree with an explicit
 * stack, empties each folder after its subfolders and deletes folders bottom-up. DeleteFile and
 * DeleteDirectory each retry once, then try two other delete calls before recording an error. The
 * public wrappers choose whether the root goes and can run the whole pass a second time after a
 * delay. They turn the gathered failures into one exception message through GetExceptionsMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Extensions;
using FileAttributes = System.IO.FileAttributes;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Shared.Utils
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// A depth-first walk that uses a stack instead of recursion. On its first visit a folder
        /// pushes itself back, with its subfolders above it. On its second visit, after all of
        /// those are done, its files are deleted and then the folder itself. Errors are appended to
        /// exceptions and nothing is thrown out of this method. Both exclusion lists are rewritten
        /// in place to absolute paths.
        /// </summary>
        private static void DoClean(string rootPath, List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions, bool deleteRoot, List<string> excludeDirectories = null, List<string> excludeFiles = null)
        {
            try
            {
                // A root that does not exist counts as already clean and adds no error.
                if (!Directory.Exists(rootPath))
                {
                    return;
                }

                // A null list and an empty list both mean nothing is excluded, which also lets the
                // subfolder check before each folder deletion be skipped.
                bool checkExcludeDirectories = excludeDirectories != null && excludeDirectories.Count > 0;
                bool checkExcludeFiles = excludeFiles != null && excludeFiles.Count > 0;

                if (checkExcludeDirectories)
                {
                    // Exclusions are matched against whole enumerated paths, so relative entries
                    // must first become absolute under rootPath.
                    FixUpPaths(rootPath, excludeDirectories);
                }

                if (checkExcludeFiles)
                {
                    FixUpPaths(rootPath, excludeFiles);
                }

                // 50 is only the starting capacity; the stack grows as needed.
                Stack<FolderStackItem> folderStack = new Stack<FolderStackItem>(50);
                folderStack.Push(new FolderStackItem(rootPath));
                // Trace with root R holding folder A and file f. R is popped and has subfolders,
                // so R goes back with SubFoldersAdded set and A is pushed above it. A is popped
                // and has no subfolders, so its files go and, with R still on the stack, A is
                // deleted. R is popped again and skips enumeration. Its file f is deleted, and
                // with the stack now empty R itself is deleted only if deleteRoot is set.
                while (folderStack.Count > 0)
                {
                    // Popping gives a copy of the struct, so a change to SubFoldersAdded only
                    // counts once the item is pushed again.
                    FolderStackItem stackedFolder = folderStack.Pop();
                    string directoryPath = stackedFolder.Path;
                    
                    DirectoryInfo dirInfo = new DirectoryInfo(directoryPath);
                    bool isExcluded = false;
                    
                    // Don't descend into symbolic links; only the link itself may be deleted
                    if (!dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        if (!stackedFolder.SubFoldersAdded) // Only process folders before checking the files in them, so that we don't delete a directory inside a directory currently being enumerated
                        {
                            IEnumerable<string> directories = Enumerable.Empty<string>();
                            try
                            {
                                directories = Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly);
                            }
                            catch (Exception ex)
                            {
                                // only show the exception if the directory exists
                                if (Directory.Exists(directoryPath))
                                {
                                    // A folder that has vanished in the meantime is not reported.
                                    // Either way the folder is skipped and so is not deleted on
                                    // this pass.
                                    exceptions.Add(($"Error while getting subfolders of directory '{directoryPath}'", ex, new List<string>()));
                                }
                                continue;
                            }

                            if (directories.Any())
                            {
                                // The flag is set on the copy before it is pushed, so the second
                                // visit goes straight to the files.
                                stackedFolder.SubFoldersAdded = true;
                                folderStack.Push(stackedFolder); // push the parent, so that we can come back and delete files in it

                                foreach (string subFolder in directories)
                                {
                                    // An excluded folder is never pushed, so neither it nor
                                    // anything under it is visited or deleted. Because it remains,
                                    // its parent stays too through the subfolder check before
                                    // deletion.
                                    if (!checkExcludeDirectories || !excludeDirectories.Any(x => subFolder.Equals(x, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        folderStack.Push(new FolderStackItem(subFolder)); // push any child directories, so that we can come back and delete them later
                                    }
                                }
                                continue;
                            }
                        }

                        IEnumerable<string> directoryFiles = Enumerable.Empty<string>();
                        try
                        {
                            directoryFiles = Directory.EnumerateFiles(directoryPath, "*", SearchOption.TopDirectoryOnly);
                        }
                        catch (Exception ex)
                        {
                            // only show the exception if the directory exists
                            if (Directory.Exists(directoryPath))
                            {
                                exceptions.Add(($"Error while getting files in directory '{directoryPath}'", ex, new List<string>()));
                            }
                            return;
                        }

                        foreach (var file in directoryFiles)
                        {
                            // Matching is by full path and ignores case.
                            if (checkExcludeFiles && excludeFiles.Any(x => file.Equals(x, StringComparison.OrdinalIgnoreCase)))
                            {
                                // One kept file is enough to keep its folder; the other files in
                                // that folder are still deleted.
                                isExcluded = true;
                            }
                            else
                            {
                                DeleteFile(directoryPath, file, exceptions);
                            }
                        }
                    }

                    if (!isExcluded)
                    {
                        // The root is pushed back beneath its children, so the stack is never
                        // empty while a subfolder is handled. The count test is false only on the
                        // root's final visit.
                        if (deleteRoot || folderStack.Count > 0) // Always try to delete subdirectories, only delete rootPath itself if deleteRoot is true
                        {
                            // The folder is deleted when no folder or file exclusions apply, when it
                            // never had subfolders, or when none remain now. A parent of a kept,
                            // excluded folder still lists it and so stays.
                            if (!checkExcludeDirectories && !checkExcludeFiles || !stackedFolder.SubFoldersAdded || !dirInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly).Any()) // We don't want to delete a directory that we may have Excluded
                            {
                                DeleteDirectory(dirInfo, exceptions);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner handlers, such as from the final
                // subfolder check, and ends the pass with one error for the root.
                exceptions.Add(($"Error while cleaning the directory '{rootPath}'", ex, new List<string>()));
            }
        }

        /// <summary>
        /// Rewrites each entry in place. Forward slashes become backslashes and trailing
        /// backslashes are dropped. Any entry that neither starts with a double backslash nor holds
        /// a colon is joined onto rootPath. For example, "bin/obj/" under "C:\work" becomes
        /// "bin\obj" and is then combined with "C:\work".
        /// </summary>
        private static void FixUpPaths(string rootPath, List<string> paths)
        {
            if (paths == null)
            {
                return;
            }

            for (int i = 0; i < paths.Count; i++)
            {
                string exclude = paths[i].Replace("/", "\\");
                while (exclude.EndsWith("\\") && exclude.Length > 0)
                {
                    exclude = exclude.Substring(0, exclude.Length - 1);
                }

                if (!exclude.StartsWith("\\\\") && !exclude.Contains(":"))
                {
                    exclude = PathUtilities.Combine(rootPath, exclude);
                }

                // The caller's list keeps the rewritten entries. On a second pass they already
                // contain a colon and so come through unchanged.
                if (paths[i] != exclude)
                {
                    paths[i] = exclude;
                }
            }
        }

        /// <summary>
        /// Clears the read-only flag and tries a recursive delete. On an IO or access error it
        /// waits one millisecond and tries once more. If that also fails, a folder that is gone
        /// counts as success. Otherwise it tries the library's Directory.Delete, then
        /// System.IO.Directory.Delete, before recording the first exception.
        /// </summary>
        private static void DeleteDirectory(DirectoryInfo dirInfo, List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions)
        {
            string dirPath = dirInfo.FullName;
            try
            {
                if (!dirInfo.Exists)
                {
                    return;
                }

                // A read-only attribute can block deletion, so it is cleared first.
                dirInfo.Attributes = dirInfo.Attributes & ~FileAttributes.ReadOnly;
                try
                {
                    dirInfo.Delete(true);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1);
                    dirInfo.Delete(true);
                }
                catch (UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(1);
                    dirInfo.Delete(true);
                }
            }
            catch (Exception ex)
            {
                // only show the exception if the directory exists
                if (!Directory.Exists(dirPath))
                {
                    return;
                }

                // Delete the directory using AlphaFS
                try
                {
                    Directory.Delete(dirPath, true);
                }
                catch
                {
                    // Delete the directory using .NET directory
                    try
                    {
                        System.IO.Directory.Delete(dirPath, true);
                    }
                    catch
                    {
                        var reason = $"Error while deleting directory '{dirPath}'";
                        // Locking processes are looked up only when the first failure was an
                        // access denial. The exceptions from the two fallback attempts are not
                        // kept.
                        var lockingProcesses = ex is UnauthorizedAccessException ? FileLockHelper.GetLockingProcesses(dirPath) : new List<string>();
                        exceptions.Add((reason, ex, lockingProcesses));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same steps as DeleteDirectory to a single file.
        /// </summary>
        private static void DeleteFile(string rootPath, string file, List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions)
        {
            var filePath = Path.Combine(rootPath, file);
            try
            {
                // Get info from full filename
                FileInfo info = new FileInfo(filePath);
                if (!info.Exists)
                {
                    return;
                }

                info.Attributes = info.Attributes & ~FileAttributes.ReadOnly;
                try
                {
                    info.Delete();
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(1);
                    info.Delete();
                }
                catch (UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(1);
                    info.Delete();
                }
            }
            catch (Exception ex)
            {
                // only show the exception if the file exists
                if (!File.Exists(filePath))
                {
                    return;
                }

                // Delete the file using AlphaFS
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                    // Delete the file using .NET file
                    try
                    {
                        System.IO.File.Delete(filePath);
                    }
                    catch
                    {
                        var reason = $"Error while deleting file '{filePath}'";
                        var lockingProcesses = ex is UnauthorizedAccessException ? FileLockHelper.GetLockingProcesses(filePath) : new List<string>();
                        exceptions.Add((reason, ex, lockingProcesses));
                    }
                }
            }
        }
        
        /// <summary>
        /// Cleans path but keeps the root, and returns true when no errors were gathered. With
        /// allowRetry the whole clean runs once more after the delay, and exceptions then holds
        /// only the second pass's errors.
        /// </summary>
        public static bool TryCleanFolder(string path, out List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions, List<string> excludeDirectories = null, List<string> excludeFiles = null, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            exceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
            DoClean(path, exceptions, false, excludeDirectories, excludeFiles);

            if (exceptions.Count <= 0)
            {
                return true;
            }

            if (allowRetry)
            {
                System.Threading.Thread.Sleep(retryDelayInMilliSeconds);
                exceptions.Clear();
                DoClean(path, exceptions, false, excludeDirectories, excludeFiles);

                if (exceptions.Count <= 0)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Works like TryCleanFolder but throws one Exception listing every error left after the
        /// last pass instead of returning them.
        /// </summary>
        public static void CleanFolder(string path, List<string> excludeDirectories = null, List<string> excludeFiles = null, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            var exceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
            DoClean(path, exceptions, false, excludeDirectories, excludeFiles);

            if (exceptions.Count <= 0)
            {
                return;
            }

            if (allowRetry)
            {
                System.Threading.Thread.Sleep(retryDelayInMilliSeconds);
                exceptions.Clear();
                DoClean(path, exceptions, false, excludeDirectories, excludeFiles);

                if (exceptions.Count <= 0)
                {
                    return;
                }
            }

            string errMsg = "Could not clean folder, the following exceptions occurred: \r\n";
            errMsg = GetExceptionsMessage(exceptions, errMsg);
            throw new Exception(errMsg);
        }
        
        /// <summary>
        /// Appends one tab-indented line per entry, "reason: message", to errMsg. When locking
        /// processes were found, their names follow in double quotes with no line break after them.
        /// </summary>
        public static string GetExceptionsMessage(List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions, string errMsg)
        {
            foreach (var exception in exceptions)
            {
                var reason = exception.reason;
                var ex = exception.ex;
                var lockingProcesses = exception.lockingProcesses;
                errMsg += $"\t{reason}: {ex.Message}\r\n";

                if (lockingProcesses.Count > 0)
                {
                    errMsg += $"Locked processes: {lockingProcesses.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true)}";
                }
            }

            return errMsg;
        }

        /// <summary>
        /// Removes path and everything under it, with the same single retry and throwing as
        /// CleanFolder.
        /// </summary>
        public static void DeleteTree(string path, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            var exceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
            DeleteTree(path, exceptions);

            if (exceptions.Count <= 0)
            {
                return;
            }

            if (allowRetry)
            {
                System.Threading.Thread.Sleep(retryDelayInMilliSeconds);
                exceptions.Clear();
                DeleteTree(path, exceptions);

                if (exceptions.Count <= 0)
                {
                    return;
                }
            }

            string errMsg = "Could not delete tree, the following exceptions occurred: \r\n";
            errMsg = GetExceptionsMessage(exceptions, errMsg);
            throw new Exception(errMsg);
        }

        /// <summary>
        /// Each path that is an existing directory is held back, and everything else goes to
        /// FileUtilities.DeleteFile at once. The directories are removed as trees only after all
        /// files are handled. Retries are per path, so the delay can be paid once for each failing
        /// path. All errors are collected and thrown together at the end.
        /// </summary>
        public static void DeletePathList(List<string> pathList, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            var exceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
            var dirPaths = new List<string>();
            
            foreach (var path in pathList)
            {
                var pathExceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
                bool isDir = false;
                try
                {
                    isDir = Directory.Exists(path) && (File.GetAttributes(path) & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;
                }
                catch (Exception ex)
                {
                    // A path that cannot be examined is recorded with the path itself as the
                    // reason and then skipped.
                    exceptions.Add((path, ex, new List<string>()));
                    continue;
                }

                // A path that does not exist is not a directory here, so it goes to the file
                // branch.
                if (isDir)
                {
                    dirPaths.Add(path);
                }
                else
                {
                    FileUtilities.DeleteFile(path, pathExceptions);                    
                }
                
                if (pathExceptions.Count > 0)
                {
                    if (allowRetry)
                    {
                        System.Threading.Thread.Sleep(retryDelayInMilliSeconds);
                        pathExceptions.Clear();
                        FileUtilities.DeleteFile(path, pathExceptions);
                    }
                    
                    exceptions.AddRange(pathExceptions);
                }
            }

            foreach (var dirPath in dirPaths)
            {
                var dirExceptions = new List<(string reason, Exception ex, List<string> lockingProcesses)>();
                DeleteTree(dirPath, dirExceptions);

                if (dirExceptions.Count > 0)
                {
                    if (allowRetry)
                    {
                        System.Threading.Thread.Sleep(retryDelayInMilliSeconds);
                        dirExceptions.Clear();
                        DeleteTree(dirPath, dirExceptions);
                    }
                    
                    exceptions.AddRange(dirExceptions);
                }
            }

            if (exceptions.Count <= 0)
            {
                return;
            }
            
            string errMsg = "Could not delete path list, the following exceptions occurred: \r\n";
            errMsg= GetExceptionsMessage(exceptions, errMsg);
            throw new Exception(errMsg);
        }
        
        /// <summary>
        /// Keeps the root and adds errors to the caller's list, with no file exclusions and no
        /// retry.
        /// </summary>
        public static void CleanFolder(string path, List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions, List<string> excludeDirectories = null)
        {
            DoClean(path, exceptions, false, excludeDirectories);
        }

        public static void DeleteTree(string path, List<(string reason, Exception ex, List<string> lockingProcesses)> exceptions)
        {
            // Passing true for deleteRoot removes the root too once it is empty.
            DoClean(path, exceptions, true);
        }

        /// <summary>
        /// Files and subfolders both count, so a folder holding only empty folders is not empty.
        /// </summary>
        public static bool IsDirectoryEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

        /// <summary>
        /// One stack entry holds a folder and whether its subfolders have been pushed, which tells
        /// a first visit from a second.
        /// </summary>
        private struct FolderStackItem
        {
            public readonly string Path;
            public bool SubFoldersAdded;

            public FolderStackItem(string path, bool subFoldersAdded = false)
            {
                this.Path = path;
                this.SubFoldersAdded = subFoldersAdded;
            }
        }
    }
}
