/*
 * Builds and reads zip archives with SharpZipLib, using the long-path-aware filesystem types for
 * local file access. CompressSetOfFiles and CreateArchiveWithFolderContents turn source file paths
 * into entry names through GetEntryName. Depending on whether the target exists, they either
 * stream the files into a new archive or add them to an existing one in a single batched update.
 * ExtractSetOfFiles goes the other way: it filters entries, rewrites their names and skips any
 * whose destination resolves outside the target folder. All methods are static and share no state.
 */
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Extensions;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using Path = Alphaleonis.Win32.Filesystem.Path;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace Continua.Shared.Utils
{
    public class ZipCompression
    {
        /// <summary>
        /// Creates or overwrites zipFilePath with a single entry named textFileName that holds the
        /// UTF-8 bytes of content, stamped with the current local time.
        /// </summary>
        public static void PackTextFileContent(string zipFilePath, string content, string textFileName)
        {
            using (var fileStream = File.Create(zipFilePath))
            using (var zipStream = new ZipOutputStream(fileStream))
            {
                // Deflate level 3 on SharpZipLib's 0–9 scale, trading some compression for speed;
                // the other writer uses the same level.
                zipStream.SetLevel(3);
                var newEntry = new ZipEntry(textFileName);
                newEntry.DateTime = DateTime.Now;

                zipStream.PutNextEntry(newEntry);

                using (var fs = new MemoryStream(Encoding.UTF8.GetBytes(content)))
                {
                    StreamUtils.Copy(fs, zipStream, new byte[4096]);
                }
                zipStream.CloseEntry();

                // Marking the zip stream as owner makes Close also close the underlying file
                // stream.
                zipStream.IsStreamOwner = true;
                zipStream.Close();
            }           
        }

        /// <summary>
        /// Adds each file to an existing archive under its computed entry name. The changes are
        /// buffered between BeginUpdate and CommitUpdate and only written to disk on commit.
        /// </summary>
        private static void UpdateArchiveWithSetOfFiles(IList<string> filePaths, string zipFilePath, int folderOffset, string subfolder, bool preservePaths, Action<string> LogFileCompression)
        {
            ZipFile zipfile = new ZipFile(zipFilePath, null);
            zipfile.BeginUpdate();
            foreach (string entryName in filePaths)
            {
                // The file path is used both to read the data and to derive the entry name.
                string entry = GetEntryName(folderOffset, subfolder, preservePaths, entryName);

                zipfile.Add(entryName, entry);
                if (LogFileCompression != null)
                {
                    LogFileCompression(entryName);
                }
            }
            zipfile.CommitUpdate();
            zipfile.Close();
        }

        /// <summary>
        /// Streams each file into a freshly created archive, making the parent directory first so
        /// File.Create does not fail on a missing folder.
        /// </summary>
        private static void CreateArchiveWithSetOfFiles(IEnumerable<string> filePaths, string zipFilePath, int folderOffset, string subfolder, bool preservePaths, Action<string> LogFileCompression)
        {
            var directoryName = Path.GetDirectoryName(zipFilePath);
            
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
                
            using (var fileStream = File.Create(zipFilePath))
            using (var zipStream = new ZipOutputStream(fileStream))
            {
                zipStream.SetLevel(3);

                foreach (var path in filePaths)
                {                    
                    FileInfo fi;
                    // The FileInfo returned by GetEntryName provides the entry's size without a
                    // second lookup.
                    var newEntry = new ZipEntry(GetEntryName(folderOffset, subfolder, preservePaths, path, out fi));
                    newEntry.DateTime = fi.LastWriteTime;
                    newEntry.DateTime = DateTime.Now;
                    newEntry.Size = fi.Length;

                    zipStream.PutNextEntry(newEntry);

                    var buffer = new byte[4096];
                    using (var fs = File.OpenRead(path))
                    {
                        StreamUtils.Copy(fs, zipStream, buffer);
                    }
                    zipStream.CloseEntry();

                    if (LogFileCompression != null)
                    {
                        LogFileCompression(path);
                    }
                } 
                zipStream.IsStreamOwner = true;
                zipStream.Close();
            }
        }

        /// <summary>
        /// Overload for callers that need only the name and not the FileInfo.
        /// </summary>
        private static string GetEntryName(int folderOffset, string subfolder, bool preservePaths, string filePath)
        {
            FileInfo fi;
            return GetEntryName(folderOffset, subfolder, preservePaths, filePath, out fi);
        }

        /// <summary>
        /// With preservePaths, the entry name is the file path minus its first folderOffset
        /// characters, so every path must start with the base path. For example, base "C:\src"
        /// gives an offset of 7, and "C:\src\a\b.txt" becomes "a\b.txt". CleanName then turns
        /// backslashes into forward slashes, giving "a/b.txt". Without preservePaths, only the file
        /// name is kept.
        /// </summary>
        private static string GetEntryName(int folderOffset, string subfolder, bool preservePaths, string filePath, out FileInfo fi)
        {
            fi = new FileInfo(filePath);
            string entryName;

            if(preservePaths)
            {
                entryName = filePath.Substring(folderOffset);
                // A non-blank subfolder is prefixed before cleaning, so "pkg" yields an entry such
                // as "pkg/a/b.txt".
                if (!string.IsNullOrWhiteSpace(subfolder))
                    entryName = PathUtilities.Combine(subfolder, entryName);
            }
            else
            {
                entryName = fi.Name;
            }
            
            return ZipEntry.CleanName(entryName);
        }

        /// <summary>
        /// An existing archive is updated in place unless cleanTarget is set. In that case it is
        /// deleted and rebuilt from filePaths alone, dropping its earlier entries.
        /// </summary>
        public static void CompressSetOfFiles(IList<string> filePaths, string zipFilePath, string basePath,
            string subfolder, bool preservePaths, bool cleanTarget, Action<string> LogFileCompression = null)
        {
            // Adds one to skip the separator after basePath unless basePath already ends with a
            // backslash.
            int folderOffset = basePath.Length + (basePath.EndsWith("\\") ? 0 : 1);

            if (File.Exists(zipFilePath))
            {
                if (cleanTarget == false)
                {
                    UpdateArchiveWithSetOfFiles(filePaths, zipFilePath, folderOffset, subfolder, preservePaths, LogFileCompression);

                    if (LogFileCompression != null)
                        LogFileCompression("Updating existing archive.");
                    return;
                }
                else
                {
                    FileUtilities.DeleteFile(zipFilePath, 3, 10);
                }
            }

            if (LogFileCompression != null)
                LogFileCompression("Creating new archive.");

            CreateArchiveWithSetOfFiles(filePaths, zipFilePath, folderOffset, subfolder, preservePaths, LogFileCompression);
        }

        /// <summary>
        /// Returns the number of files written. Directory entries are skipped, and a null
        /// matchIncludePattern accepts every file entry.
        /// </summary>
        public static int ExtractSetOfFiles(string zipFilePath, string relativeBasePath, string targetFolder, string includePattern,
            Func<string, string, bool> matchIncludePattern, bool preservePaths, Action<string> logFileExtraction = null)
        {
            int nFiles = 0;

            ZipFile zf = null;
            try
            {
                byte[] buffer = new byte[4096];

                zf = new ZipFile(System.IO.File.OpenRead(zipFilePath));

                foreach (ZipEntry entry in zf)
                {
                    if (entry.IsFile)
                    {
                        string filename = entry.Name;

                        if ((matchIncludePattern == null) || matchIncludePattern(filename, includePattern))
                        {
                            // The entry stream is opened before the name is rewritten or the
                            // destination is checked, so it is opened even for entries skipped
                            // below.
                            var inputStream = zf.GetInputStream(entry);

                            if (!preservePaths)
                            {
                                // Flattening keeps only the last path segment, so entries with the
                                // same file name in different folders overwrite one another in
                                // targetFolder.
                                filename = filename.GetRestAfterLast("/");
                            }
                            else if (!string.IsNullOrWhiteSpace(relativeBasePath))
                            {
                                // The base path is normalised to have no leading delimiter and a
                                // trailing "/", matching zip-style names. The prefix is only
                                // stripped when it matches case-insensitively; otherwise the full
                                // entry name is kept.
                                relativeBasePath = relativeBasePath.RemoveLeadingPathDelimiter().AddTrailingPathDelimiter("/");
                                if (filename.StartsWith(relativeBasePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    filename = filename.SafeSubstring(relativeBasePath.Length);
                                }
                            }

                            string destinationPath = PathUtilities.Combine(targetFolder, filename);
                            // Entries whose destination resolves outside targetFolder are skipped
                            // and not counted. For example, "../x.txt" under "C:\out" resolves to
                            // "C:\x.txt", which does not start with "C:\out\".
                            if (!IsInsideFolder(targetFolder, destinationPath))
                            {
                                continue;
                            }
                            string destinationFolder = Path.GetDirectoryName(destinationPath);
                            if (!string.IsNullOrEmpty(destinationFolder))
                            {
                                Directory.CreateDirectory(destinationFolder);
                            }

                            // File.Create overwrites any existing file at the destination.
                            using (FileStream streamWriter = File.Create(destinationPath))
                            {
                                StreamUtils.Copy(inputStream, streamWriter, buffer);
                            }

                            if (logFileExtraction != null)
                                logFileExtraction(destinationPath);

                            nFiles++;
                        }
                    }
                }
            }
            finally
            {
                // The finally block closes the archive and its file stream even if extraction
                // throws partway through, leaving earlier files in place.
                if (zf != null)
                {
                    zf.IsStreamOwner = true;
                    zf.Close();
                }
            }

            return nFiles;
        }

        /// <summary>
        /// Both paths are resolved to absolute form, and a separator is appended to the folder so
        /// that "C:\out" does not match a sibling such as "C:\outer". An empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string separator = Path.DirectorySeparatorChar.ToString();
            if (!fullFolder.EndsWith(separator))
                fullFolder += separator;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false without touching anything if the archive already exists. Otherwise it
        /// archives every file under baseFolderPath recursively, keeping relative paths with no
        /// subfolder prefix.
        /// </summary>
        public static bool CreateArchiveWithFolderContents(string baseFolderPath, string zipFilePath, Action<string> LogFileCompression = null)
        {
            if (File.Exists(zipFilePath))
            {                
                return false;
            }            

            int folderOffset = baseFolderPath.Length + (baseFolderPath.EndsWith("\\") ? 0 : 1);
            var filesToAdd = Directory.EnumerateFiles(baseFolderPath, DirectoryEnumerationOptions.Recursive);

            if (LogFileCompression != null)
                LogFileCompression("Creating new archive.");

            CreateArchiveWithSetOfFiles(filesToAdd, zipFilePath, folderOffset, string.Empty, true, LogFileCompression);

            return true;
        }
    }
}
