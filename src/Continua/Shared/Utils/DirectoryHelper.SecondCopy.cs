using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Static helpers that empty or delete folders and path lists, collecting every failure as a
    /// (path, exception) pair instead of stopping at the first one.
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// Walks subfolders first, then files, then the folder itself, and removes the folder only
        /// when deleteRoot is true. Failures are appended to exceptions rather than thrown. A
        /// missing path is not an error.
        /// </summary>
        private static void DoClean(string path, List<Tuple<string, Exception>> exceptions, bool deleteRoot, List<string> excludeDirectories = null)
        {
            // Plain suffix match on the path, so an excluded folder is skipped along with
            // everything under it.
            if (excludeDirectories != null && excludeDirectories.Any(x => path.EndsWith(x)))
            {
                return;
            }
            // Treats an already removed folder as done, so a retry pass reports nothing for parts
            // the first pass removed.
            if (!Directory.Exists(path))
            {
                return;
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(path);

            // Contents of a linked folder are never walked, so files reached through the link are
            // not deleted here. Only the link itself can go, when deleteRoot is true.
            if (!directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                string[] directories;
                try
                {
                    directories = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    exceptions.Add(new Tuple<string, Exception>(path, ex));
                    // The folder itself is also left in place, since returning skips the delete
                    // below.
                    return; // can't recurse.
                }
                foreach (var dir in directories)
                {
                    // Subfolders are always removed whole, even when this folder is kept.
                    DoClean(dir, exceptions, true, excludeDirectories);
                }
                string[] files;
                try
                {
                    files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    exceptions.Add(new Tuple<string, Exception>(path, ex));
                    return;
                }
                foreach (var file in files)
                {
                    string fileFullName = Path.Combine(path, file);
                    try
                    {
                        FileInfo fileInfo = new FileInfo(fileFullName);
                        // Deleting a read-only file throws, so the flag must be cleared first.
                        fileInfo.Attributes &= ~FileAttributes.ReadOnly; // remove readonly attribute so it will delete.

                        // One retry only. A second failure reaches the outer catch, is recorded
                        // under the file's name, and the loop moves on to the next file.
                        try
                        {
                            fileInfo.Delete();
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(1); //sleep 1ms and try again.  We are trying to mimick behavior from 64Bit from 32Bit and sometimes the file may still be used in 32Bit long enough to trigger an exception.
                            fileInfo.Delete();
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Thread.Sleep(1); //sleep 1ms and try again.  We are trying to mimick behavior from 64Bit from 32Bit and sometimes the file may still be used in 32Bit long enough to trigger an exception.
                            fileInfo.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Tuple<string, Exception>(fileFullName, ex));
                    }
                }
            }

            try
            {
                // False only for the top folder of a clean, which keeps that folder and removes
                // what is inside it. A folder still holding excluded content is kept as well.
                if (deleteRoot && !(excludeDirectories != null && !directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint) && Directory.EnumerateFileSystemEntries(path).Any()))
                {
                    directoryInfo.Attributes &= ~FileAttributes.ReadOnly; // remove readonly attribute so it will delete.

                    try
                    {
                        directoryInfo.Delete(true);
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1); //sleep 1ms and try again.  We are trying to mimick behavior from 64Bit from 32Bit and sometimes the file may still be used in 32Bit long enough to trigger an exception.
                        directoryInfo.Delete(true);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Thread.Sleep(1); //sleep 1ms and try again.  We are trying to mimick behavior from 64Bit from 32Bit and sometimes the file may still be used in 32Bit long enough to trigger an exception.
                        directoryInfo.Delete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(new Tuple<string, Exception>(path, ex));
            }
        }

        /// <summary>
        /// Empties path but keeps the folder. With allowRetry, a failed pass waits and then runs
        /// once more in full, and only the second pass's errors are reported.
        /// </summary>
        public static void CleanFolder(string path, List<string> excludeDirectories = null, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
            DoClean(path, exceptions, false, excludeDirectories); //deletes the files in the folder but does not delete the folder itself

            if (exceptions.Count > 0)
            {
                if (allowRetry)
                {
                    Thread.Sleep(retryDelayInMilliSeconds);
                    // First-pass errors are dropped because the second pass may have cleared them.
                    exceptions.Clear();
                    DoClean(path, exceptions, false, excludeDirectories); //deletes the files in the folder but does not delete the folder itself
                    if (exceptions.Count > 0)
                    {
                        string exceptionMessage = "Could not clean folder, the following exceptions occurred: \r\n";
                        foreach (var exception in exceptions)
                        {
                            exceptionMessage += string.Format("\t{0}: {1}\r\n", exception.Item1, exception.Item2.Message);
                        }
                        throw new Exception(exceptionMessage);
                    }
                }
                else
                {
                    string exceptionMessage = "Could not clean folder, the following exceptions occurred: \r\n";
                    foreach (var exception in exceptions)
                    {
                        exceptionMessage += string.Format("\t{0}: {1}\r\n", exception.Item1, exception.Item2.Message);
                    }
                    throw new Exception(exceptionMessage);
                }
            }
        }

        /// <summary>
        /// Same as CleanFolder, except the folder itself is removed too.
        /// </summary>
        public static void DeleteTree(string path, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
            DeleteTree(path, exceptions);

            if (exceptions.Count > 0)
            {
                if (allowRetry)
                {
                    Thread.Sleep(retryDelayInMilliSeconds);
                    exceptions.Clear();
                    DeleteTree(path, exceptions);
                    if (exceptions.Count > 0)
                    {
                        string exceptionMessage = "Could not delete tree, the following exceptions occurred: \r\n";
                        foreach (var exception in exceptions)
                        {
                            exceptionMessage += string.Format("\t{0}: {1}\r\n", exception.Item1, exception.Item2.Message);
                        }
                        throw new Exception(exceptionMessage);
                    }
                }
                else
                {
                    string exceptionMessage = "Could not delete tree, the following exceptions occurred: \r\n";
                    foreach (var exception in exceptions)
                    {
                        exceptionMessage += string.Format("\t{0}: {1}\r\n", exception.Item1, exception.Item2.Message);
                    }
                    throw new Exception(exceptionMessage);
                }
            }
        }

        /// <summary>
        /// Files are deleted as they are met, and folders only after every file. Each failing item
        /// waits on its own, so three failures at the default delay add 6000 ms. All errors are
        /// thrown together at the end.
        /// </summary>
        public static void DeletePathList(List<string> pathList, bool allowRetry = false, int retryDelayInMilliSeconds = 2000)
        {
            List<Tuple<string, Exception>> exceptions = new List<Tuple<string, Exception>>();
            List<string> directoryPaths = new List<string>();

            foreach (var path in pathList)
            {
                List<Tuple<string, Exception>> localExceptions = new List<Tuple<string, Exception>>();
                bool isDirectory = false;
                try
                {
                    // A path that does not exist counts as a file here.
                    isDirectory = Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
                }
                catch (Exception ex)
                {
                    exceptions.Add(new Tuple<string, Exception>(path, ex));
                    // An item whose attributes cannot be read is recorded and skipped.
                    continue;
                }
                
                if (isDirectory)
                {
                    directoryPaths.Add(path);
                }
                else
                {
                    FileUtilities.DeleteFile(path, localExceptions);
                }

                if (localExceptions.Count > 0)
                {
                    if (allowRetry)
                    {
                        Thread.Sleep(retryDelayInMilliSeconds);
                        localExceptions.Clear();
                        FileUtilities.DeleteFile(path, localExceptions); 
                    }
                    exceptions.AddRange(localExceptions);
                }
            }
            

            foreach (var directoryPath in directoryPaths)
            {
                List<Tuple<string, Exception>> localExceptions = new List<Tuple<string, Exception>>();
                DeleteTree(directoryPath, localExceptions);

                if (localExceptions.Count > 0)
                {
                    if (allowRetry)
                    {
                        Thread.Sleep(retryDelayInMilliSeconds);
                        localExceptions.Clear();
                        DeleteTree(directoryPath, localExceptions);
                    }
                    exceptions.AddRange(localExceptions);
                }
            }


            if (exceptions.Count > 0)
            {
                string exceptionMessage = "Could not delete path list, the following exceptions occurred: \r\n";
                foreach (var exception in exceptions)
                {
                    exceptionMessage += string.Format("\t{0}: {1}\r\n", exception.Item1, exception.Item2.Message);
                }
                throw new Exception(exceptionMessage);
            }
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, with no retry and no aggregate throw.
        /// </summary>
        public static void CleanFolder(string path, List<Tuple<string, Exception>> exceptions, List<string> excludeDirectories = null)
        {
            DoClean(path, exceptions, false, excludeDirectories); //deletes the files in the folder but does not delete the folder itself
        }

        public static void DeleteTree(string path, List<Tuple<string, Exception>> exceptions)
        {
            DoClean(path, exceptions, true);
        }

        public static bool IsDirectoryEmpty(string path)
        {
            // Any stops at the first entry found, so a large folder is not fully listed.
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }
    }
}
