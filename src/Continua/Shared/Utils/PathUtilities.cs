/*
 * Static helpers for file paths, built on the Alphaleonis.Win32.Filesystem types that the aliases
 * at the top bring in. GetInvalidPathChars decides which characters are invalid, and Escape,
 * Combine and PathIsSubPathOf clean their input through it or through the helpers built on it. The
 * copy, rename and move helpers share one pattern: build a destination under a common base folder,
 * refuse or unlock an existing target depending on flags, then write the file, keeping a temporary
 * backup when replacing. GetRelativePath feeds the structure-preserving copy and move. The
 * enumeration helpers walk folder trees lazily and skip folders that deny access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using DriveInfo = Alphaleonis.Win32.Filesystem.DriveInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using FileSystemInfo = Alphaleonis.Win32.Filesystem.FileSystemInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Shared.Utils
{
    /// <summary>
    ///     Defines methods to manipulate file paths, names and extensions.
    /// </summary>
    public static class PathUtilities
    {
        /// <summary>
        ///     Replaces each character which is invalid in a path with the escape character.
        /// </summary>
        public static string Escape(string name, string escapeCharacter = "_")
        {
            // Wildcards are included by default, so '*' and '?' are escaped as well; "a*b" becomes
            // "a_b".
            var invalidPathCharacters = GetInvalidPathChars();
            string t = string.Empty;
            foreach (char trimEnd in name)
            {
                if (invalidPathCharacters.Contains(trimEnd))
                {
                    // A null escape character drops the invalid character instead of replacing it.
                    t = t + (escapeCharacter ?? string.Empty);
                }
                else
                {
                    t += trimEnd.ToString();
                }
            }

            return t;
        }

        /// <summary>
        /// Searches the user PATH first, then the machine PATH, splitting each on ';' and returning
        /// the first directory that holds the file. The current process's own PATH is not read.
        /// Empty entries are skipped, and an unset variable counts as empty.
        /// </summary>
        public static bool TryGetExecutablePathFromEnvironment(string executable, out string path)
        {
            path = null;
            foreach (EnvironmentVariableTarget target in new[]
            {
                EnvironmentVariableTarget.User,
                EnvironmentVariableTarget.Machine
            })
            {
                var environmentVariable = Environment.GetEnvironmentVariable("PATH", target) ?? string.Empty;
                foreach (var directory in environmentVariable.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var file = Path.Combine(directory, executable);
                    if (File.Exists(file))
                    {
                        path = file;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps the Try variant and turns a miss into a FileNotFoundException that carries the
        /// executable name.
        /// </summary>
        public static string GetExecutablePathFromEnvironment(string executable)
        {
            if (!TryGetExecutablePathFromEnvironment(executable, out var path))
            {
                throw  new FileNotFoundException(
                    string.Format(CultureInfo.CurrentCulture, "Could not locate the path to '{0}'.", executable),
                    executable);
            }
            return path;
        }

        /// <summary>
        /// The file name comes from executablePath, or from defaultFileName when that path has
        /// none. A path without a directory part, such as "tool.exe", is resolved through the PATH
        /// search and throws if not found, while "C:\bin\tool.exe" is returned as is. A
        /// directory-only path such as "C:\bin\" keeps the directory and gets the default file
        /// name.
        /// </summary>
        public static string GetFilePath(string defaultFileName, string executablePath)
        {
            Ensure.ArgumentIsNotNullOrEmpty(defaultFileName, "defaultFileName");
            var executable = Path.GetFileName(executablePath);
            if (string.IsNullOrEmpty(executable))
                executable = defaultFileName;
            var directoryName = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrEmpty(directoryName))
            {
                return GetExecutablePathFromEnvironment(executable);
            }
            return Path.Combine(directoryName, executable);
        }

        /// <summary>
        /// fileNameFormat must hold a {0} slot: the first try fills it with nothing, later tries
        /// with "_0", "_1" and so on. For "log{0}.txt" the candidates are log.txt, then log_0.txt,
        /// then log_1.txt. The caller owns the returned stream and must dispose it.
        /// </summary>
        public static FileStream CreateUniqueFile(string path, string fileNameFormat, out string filePath)
        {
            Ensure.ArgumentIsNotNullOrEmpty(path, "path");
            Ensure.ArgumentIsNotNullOrEmpty(fileNameFormat, "fileNameFormat");
            filePath = Path.Combine(path,
                string.Format(CultureInfo.CurrentCulture, fileNameFormat, string.Empty));
            int num = 0;
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(path,
                    string.Format(CultureInfo.CurrentCulture, fileNameFormat,
                        "_" + num.ToString(CultureInfo.CurrentCulture)));
                ++num;
            }
            // CreateNew makes the open throw IOException if a file of that name appears after the
            // existence check.
            return File.Open(filePath, FileMode.CreateNew, FileAccess.ReadWrite);
        }

        public static string GetRelativePath(string basePath, string filePath, bool ignoreCase = true)
        {
            // The trailing separator stops "C:\a" from matching "C:\ab\file" as a prefix. The
            // result then has no leading separator.
            // Only the base path is normalised to the platform separator, so a file path written
            // with the other one will not match it.
            basePath = basePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            if (!Path.IsPathRooted(basePath))
                throw new ArgumentException("Base path is not rooted.");
            if (!Path.IsPathRooted(filePath))
                throw new ArgumentException("File path is not rooted.");
            // Matching ignores case by default, so base c:\work with file C:\Work\x.txt gives
            // "x.txt".
            if (!filePath.StartsWith(basePath, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new ArgumentException("File does not exist under the base path.");
            return filePath.Substring(basePath.Length);
        }

        /// <summary>
        /// The destination folder is commonPath combined with targetPath and is created first. With
        /// preserveDirectoryStructure, the source's path relative to commonPath is appended, so the
        /// source must lie under commonPath or GetRelativePath throws. For commonPath C:\w,
        /// targetPath out and source C:\w\src\a.dll, the result is C:\w\out\src\a.dll; without the
        /// flag it is C:\w\out\a.dll. Returns false for blank arguments, or for an existing target
        /// when overwriting is off.
        /// </summary>
        public static bool TryCopyFileAndPreservePath(this string sourceFile, string commonPath, string targetPath,
            bool preserveDirectoryStructure, out string destinationFilePath, bool overwriteExisting = false,
            bool overwriteReadOnly = false, int maxAttempts = 10)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetPath))
            {
                destinationFilePath = null;
                return false;
            }
            string targetDirectory = Path.Combine(commonPath, targetPath);
            Directory.CreateDirectory(targetDirectory);
            var directoryInfo = new DirectoryInfo(targetDirectory);
            FileInfo sourceFileInfo = new FileInfo(sourceFile);
            if (preserveDirectoryStructure)
            {
                string relativePath = GetRelativePath(commonPath, sourceFile);
                destinationFilePath = Path.Combine(directoryInfo.FullName, relativePath);
            }
            else
                destinationFilePath = Path.Combine(directoryInfo.FullName, sourceFileInfo.Name);
            FileInfo destinationFileInfo = new FileInfo(destinationFilePath);
            // The read-only flag of an existing target is cleared only when asked. The parent
            // folder is created only for a new target, since an existing target already has one.
            if (destinationFileInfo.Exists)
            {
                if (!overwriteExisting)
                {
                    return false;
                }

                if (overwriteReadOnly)
                    destinationFileInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
            else
                Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath));
            bool copied = false;
            int currentAttempt = 0;
            // Each IOException or UnauthorizedAccessException waits 2^attempt milliseconds before
            // the next try: 2, 4, 8 and so on, about one second in all across the default ten
            // attempts. The last failing attempt rethrows instead of returning false.
            while (!copied && currentAttempt++ < maxAttempts)
            {
                try
                {
                    sourceFileInfo.CopyTo(destinationFilePath, true);
                    copied = true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (currentAttempt == maxAttempts)
                        throw;
                    copied = false;
                    Thread.Sleep((int) Math.Pow(2.0, currentAttempt));
                }
            }
            return true;
        }

        /// <summary>
        /// Moves sourceFile into commonPath, which is created if missing, under targetFileName.
        /// Returns false for blank arguments or for an existing target when overwriteExisting is
        /// off; otherwise it returns true or throws.
        /// </summary>
        public static bool TryRenameFile(string sourceFile, string commonPath, string targetFileName,
            out string destinationFilePath, bool overwriteExisting = false, bool overwriteReadOnly = false)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetFileName))
            {
                destinationFilePath = null;
                return false;
            }
            var directoryInfo = Directory.CreateDirectory(commonPath);
            FileInfo sourceFileInfo = new FileInfo(sourceFile);
            destinationFilePath = Path.Combine(directoryInfo.FullName, targetFileName);
            FileInfo destinationFileInfo = new FileInfo(destinationFilePath);
            if (!destinationFileInfo.Exists || overwriteExisting)
            {
                if (destinationFileInfo.Exists)
                {
                    if (overwriteReadOnly)
                        destinationFileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    // The backup name is the first free one of target.bak, target.bak1,
                    // target.bak2 and so on.
                    FileInfo destinationBackup = new FileInfo(destinationFileInfo.FullName + ".bak");
                    int backupNumber = 1;
                    while (destinationBackup.Exists)
                        destinationBackup =
                            new FileInfo($"{destinationFileInfo.FullName}.bak{backupNumber++}");
                    bool replaced = false;
                    DriveInfo destinationDrive = new DriveInfo(destinationFileInfo.Directory.Root.FullName);
                    DriveInfo sourceDrive = new DriveInfo(sourceFileInfo.Directory.Root.FullName);
                    // Replace is tried only when both files sit on fixed drives; it swaps the
                    // source in and keeps the old target as the backup, ignoring metadata errors.
                    // Other drive types, or a platform that does not support Replace, take the
                    // copy, delete and move path below.
                    if (sourceDrive.DriveType == System.IO.DriveType.Fixed && destinationDrive.DriveType == System.IO.DriveType.Fixed)
                    {
                        try
                        {
                            sourceFileInfo.Replace(destinationFileInfo.FullName, destinationBackup.FullName, true);
                            replaced = true;
                        }
                        catch (PlatformNotSupportedException)
                        {
                            replaced = false;
                        }
                    }
                    if (!replaced)
                    {
                        if (destinationFileInfo.Exists)
                        {
#pragma warning disable CA1031 // Do not catch general exception types
                            // The backup copy is best effort: a failure is ignored, and the old
                            // target is still deleted before the move.
                            try
                            {
                                File.Copy(destinationFileInfo.FullName, destinationBackup.FullName);
                            }
                            catch { }
#pragma warning restore CA1031 // Do not catch general exception types
                            Thread.Sleep(1);
                            destinationFileInfo.Delete();
                        }
                        File.Move(sourceFileInfo.FullName, destinationFileInfo.FullName);
                    }
                    // The backup only guards the swap and is removed afterwards. Failures to
                    // delete it are ignored, so a .bak file can be left behind.
                    try
                    {
                        destinationBackup.Refresh();
                        if (destinationBackup.Exists)
                            destinationBackup.Delete();
#pragma warning disable CA1031 // Do not catch general exception types
                    }
                    catch (Exception) { }
#pragma warning restore CA1031 // Do not catch general exception types
                    return true;
                }
                // With no existing target, a plain move is enough.
                File.Move(sourceFileInfo.FullName, destinationFileInfo.FullName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Combines the destination rules of TryCopyFileAndPreservePath with the replace logic of
        /// TryRenameFile. The destination is built from commonPath, targetPath and, optionally, the
        /// source's relative path. Its folder is created when missing, and an existing target is
        /// replaced through a temporary backup.
        /// </summary>
        public static bool TryMoveFileAndPreservePath(string sourceFile, string commonPath, string targetPath,
            bool preserveDirectoryStructure, out string destinationFilePath, bool overwriteExisting = false,
            bool overwriteReadOnly = false)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || string.IsNullOrWhiteSpace(targetPath))
            {
                destinationFilePath = null;
                return false;
            }
            string targetDirectory = Path.Combine(commonPath, targetPath);
            Directory.CreateDirectory(targetDirectory);
            var directoryInfo = new DirectoryInfo(targetDirectory);
            FileInfo sourceFileInfo = new FileInfo(sourceFile);
            if (preserveDirectoryStructure)
            {
                string relativePath = GetRelativePath(commonPath, sourceFile);
                destinationFilePath = Path.Combine(directoryInfo.FullName, relativePath);
            }
            else
                destinationFilePath = Path.Combine(directoryInfo.FullName, sourceFileInfo.Name);
            FileInfo destinationFileInfo = new FileInfo(destinationFilePath);
            if (!destinationFileInfo.Exists || overwriteExisting)
            {
                DirectoryInfo destinationDirectory = new DirectoryInfo(Path.GetDirectoryName(destinationFilePath));
                if (!destinationDirectory.Exists)
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath));
                if (destinationFileInfo.Exists)
                {
                    if (overwriteReadOnly)
                        destinationFileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    FileInfo destinationBackup = new FileInfo(destinationFileInfo.FullName + ".bak");
                    int backupNumber = 1;
                    while (destinationBackup.Exists)
                        destinationBackup =
                            new FileInfo($"{destinationFileInfo.FullName}.bak{backupNumber++}");
                    bool replaced = false;
                    DriveInfo destinationDrive = new DriveInfo(destinationFileInfo.Directory.Root.FullName);
                    DriveInfo sourceDrive = new DriveInfo(sourceFileInfo.Directory.Root.FullName);
                    if (sourceDrive.DriveType == System.IO.DriveType.Fixed && destinationDrive.DriveType == System.IO.DriveType.Fixed)
                    {
                        try
                        {
                            // Unlike the rename, this call passes PathFormat.FullPath, telling the
                            // library the paths are already full paths.
                            sourceFileInfo.Replace(destinationFileInfo.FullName, destinationBackup.FullName, true, PathFormat.FullPath);
                            replaced = true;
                        }
                        catch (PlatformNotSupportedException)
                        {
                            replaced = false;
                        }
                    }
                    if (!replaced)
                    {
                        if (destinationFileInfo.Exists)
                        {
#pragma warning disable CA1031 // Do not catch general exception types
                            try
                            {
                                File.Copy(destinationFileInfo.FullName, destinationBackup.FullName);
                            }
                            catch { }
#pragma warning restore CA1031 // Do not catch general exception types
                            Thread.Sleep(1);
                            destinationFileInfo.Delete();
                        }
                        File.Move(sourceFileInfo.FullName, destinationFileInfo.FullName);
                    }
                    try
                    {
                        destinationBackup.Refresh();
                        if (destinationBackup.Exists)
                            destinationBackup.Delete();
#pragma warning disable CA1031 // Do not catch general exception types
                    }
                    catch (Exception) { }
#pragma warning restore CA1031 // Do not catch general exception types
                    return true;
                }
                File.Move(sourceFileInfo.FullName, destinationFileInfo.FullName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the tree lazily and depth-first: a folder's matching files come before those of
        /// its subfolders, and the pattern is applied at every level. A folder whose listing call
        /// raises SecurityException or UnauthorizedAccessException contributes nothing at that step
        /// instead of ending the walk.
        /// </summary>
        public static IEnumerable<string> EnumerateFilesSafe(this string path, string searchPattern = "*")
        {
            IEnumerable<string> files = new string[0];
            try
            {
                files =
                    Directory.EnumerateFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            IEnumerable<string> directories;
            foreach (string file in files)
                yield return file;
            // Subfolders are listed without the search pattern, so every branch is searched.
            directories = new string[0];
            try
            {
                directories = Directory.EnumerateDirectories(path);
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            foreach (string directory in directories)
            {
                foreach (string file in EnumerateFilesSafe(directory, searchPattern))
                    yield return file;
            }
        }

        /// <summary>
        /// Works like EnumerateFilesSafe but yields FileSystemInfo entries, so folders whose names
        /// match the pattern are returned as well as files. Each folder is then walked whether or
        /// not it matched.
        /// </summary>
        public static IEnumerable<FileSystemInfo> EnumerateFileSystemInfosSafe(string path,
            string searchPattern = "*")
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            IEnumerable<FileSystemInfo> entries = new FileSystemInfo[0];
            try
            {
                entries = directoryInfo.EnumerateFileSystemInfos(
                    searchPattern, SearchOption.TopDirectoryOnly);
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            IEnumerable<DirectoryInfo> directoryInfos;
            foreach (FileSystemInfo entry in entries)
                yield return entry;
            directoryInfos = new DirectoryInfo[0];
            try
            {
                // Every subfolder is walked; the pattern filters the entries at each level.
                directoryInfos = directoryInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly);
            }
            catch (SecurityException) { }
            catch (UnauthorizedAccessException) { }
            foreach (DirectoryInfo subdirectory in directoryInfos)
            {
                foreach (FileSystemInfo fileSystemInfo in EnumerateFileSystemInfosSafe(subdirectory.FullName, searchPattern))
                    yield return fileSystemInfo;
            }
        }

        /// <summary>
        /// Extension method. The base path loses invalid characters (wildcards are kept), is
        /// trimmed and has '/' turned into the platform separator; a null paths array returns it as
        /// is. For example "C:\work".Combine("/src/", " ", "a.cs") gives "C:\work\src\a.cs", with
        /// the blank part dropped. A blank or null base makes the first remaining part the start.
        /// </summary>
        public static string Combine(this string basePath, params string[] paths)
        {
            string trimmedBasePath = RemoveInvalidPathChars(basePath);
            trimmedBasePath = trimmedBasePath?.Trim()?.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (paths == null)
                return trimmedBasePath;
            // Each part has slashes turned to the platform separator and one leading separator
            // stripped, so Path.Combine does not treat it as rooted. Parts that end up blank are
            // dropped.
            return paths.Select((p =>
            {
                p = p.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                if (p.StartsWith(Path.DirectorySeparatorChar.ToString()))
                    p = p.Substring(1);
                p = RemoveInvalidPathChars(p);
                return p;
            })).Where((p => !string.IsNullOrWhiteSpace(p))).Aggregate(trimmedBasePath,
                (combinedPath, nextSubDirTrimmed) =>
                {
                    if (string.IsNullOrWhiteSpace(combinedPath))
                        return nextSubDirTrimmed;
                    else
                        return Path.Combine(combinedPath, nextSubDirTrimmed);
                });
        }

        /// <summary>
        /// Trims the path, turns '/' into the platform separator and collapses a doubled backslash
        /// into one, leaving a leading UNC prefix untouched. Null comes back unchanged and blank
        /// input comes back trimmed. For example " C:/a//b " becomes "C:\a\b".
        /// </summary>
        public static string ChangeForwardSlashesToBackSlashes(string path)
        {
            if (path == null)
                return path;
            string trimmedPath = path.Trim();
            if (trimmedPath.Length < 1)
                return trimmedPath;
            string normalizedPath;
            if (trimmedPath.StartsWith(Path.UncPrefix))
            {
                string pathAfterPrefix = trimmedPath.Substring(Path.UncPrefix.Length);
                normalizedPath = Path.UncPrefix + pathAfterPrefix.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(@"\\", @"\");
            }
            else
                normalizedPath = trimmedPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Replace(@"\\", @"\");
            return normalizedPath;
        }

        /// <summary>
        /// Returns true when the path has a problem: any invalid path character anywhere, or an
        /// invalid file-name character as its last non-space character. With allowWildCards, a
        /// trailing '*' or '?' passes, so "C:\logs\*.txt" is accepted while "C:\logs\a:" is not.
        /// </summary>
        public static bool CheckForInvalidFilePathChars(string filePath, bool allowWildCards = false)
        {
            if (CheckForInvalidPathChars(filePath, allowWildCards))
            {
                return true;
            }
            var invalidFileChars = Path.GetInvalidFileNameChars();
            // An empty path has no last character and counts as valid.
            if (filePath.Length < 1)
                return false;
            char lastChar = filePath.TrimEnd().Last();
            if (allowWildCards)
            {
                if (lastChar == '*' || lastChar == '?')
                    return false;
            }
            return invalidFileChars.Any((c => c == lastChar));
        }

        /// <summary>
        /// Wildcards '*' and '?' are appended by default; pass false to keep them allowed.
        /// </summary>
        public static char[] GetInvalidPathChars(bool includeWildcards = true)
        {
            char[] invalidPathChars = Path.GetInvalidPathChars();
            if (includeWildcards)
                invalidPathChars = invalidPathChars.Concat(new char[]
                {
                    '*',
                    '?'
                }).ToArray();
            return invalidPathChars;
        }

        public static bool CheckForInvalidPathChars(string path, bool allowWildCards = false)
        {
            // allowWildCards is inverted into includeWildcards, so allowing wildcards drops them
            // from the set being checked. A null path counts as having no invalid characters.
            return path != null && GetInvalidPathChars(!allowWildCards).Intersect(path).Any();
        }

        /// <summary>
        /// Wildcards are kept unless includeWildCards is true, and "a&lt;b" becomes "ab". When the
        /// path has no invalid character, the same string is returned without being rebuilt.
        /// </summary>
        public static string RemoveInvalidPathChars(string path, bool includeWildCards = false)
        {
            if (path == null)
                return path;
            var invalidPathChars = GetInvalidPathChars(includeWildCards);
            if (path.Intersect(invalidPathChars).Any())
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (char ch in path)
                {
                    if (!invalidPathChars.Contains(ch))
                        stringBuilder.Append(ch);
                }
                path = stringBuilder.ToString();
            }
            return path;
        }

        /// <summary>
        /// Works like RemoveInvalidPathChars but substitutes replacementChar, so "a&lt;b" becomes
        /// "a_b". Unlike Escape, wildcards survive by default.
        /// </summary>
        public static string ReplaceInvalidPathChars(string path, char replacementChar = '_', bool includeWildCards = false)
        {
            if (path == null)
                return path;
            var invalidPathChars = GetInvalidPathChars(includeWildCards);
            if (path.Intersect(invalidPathChars).Any())
            {
                var stringBuilder = new StringBuilder();
                foreach (char c in path)
                {
                    if (invalidPathChars.Contains(c))
                        stringBuilder.Append(replacementChar);
                    else
                        stringBuilder.Append(c);
                }
                path = stringBuilder.ToString();
            }
            return path;
        }

        /// <summary>
        /// A path counts as rooted if it matches the drive or double-backslash pattern below, or,
        /// where the platform separator is '/', if it starts with '/'. Forward-slash drive paths
        /// such as "C:/x" do not match; AnchorPathToWorkspace normalises slashes before calling
        /// this.
        /// </summary>
        public static bool IsRooted(string str)
        {
            return _rootedRegex.IsMatch(str) || (Path.DirectorySeparatorChar == '/' && str.StartsWith("/"));
        }

        private static readonly Regex _rootedRegex =
            new Regex(@"^[a-zA-z]\:\\|\\\\", RegexOptions.Compiled);

        /// <summary>
        /// Cuts the directory part of a path back to just before its first wildcard folder. For
        /// "C:\src\*\bin\x.dll" the directory is C:\src\*\bin, with segments C:, src, * and bin: C:
        /// becomes "C:\", src gives C:\src, and '*' stops the loop, so the result is C:\src. A path
        /// with no directory part returns empty, and one without wildcards returns its directory
        /// unchanged.
        /// </summary>
        public static string GetDirectoryNameWithoutWildcard(this string path)
        {
            string directoryName = Path.GetDirectoryName(path?.Replace('\\', Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(directoryName))
                return string.Empty;
            if (!ContainsWildcard(directoryName))
                return directoryName;
            string[] segments = directoryName.Split(new[]
            {
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            }, StringSplitOptions.RemoveEmptyEntries);
            string firstSegment = segments[0];
            // A UNC start keeps its "\\" on the first segment. A drive segment such as "C:" gets a
            // trailing separator, so later Path.Combine calls build from the drive root.
            string root = directoryName.StartsWith(@"\\") || directoryName.StartsWith("//") ? @"\\" : string.Empty;
            foreach (string segment in segments)
            {
                bool matchesFirstSegment = segment == firstSegment;
                if (ContainsWildcard(segment))
                {
                    if (!matchesFirstSegment)
                        break;
                    directoryName = string.Empty;
                }
                else
                    directoryName = matchesFirstSegment
                        ? root + segment + (segment.EndsWith(":") ? Path.DirectorySeparatorChar.ToString() : string.Empty)
                        : Path.Combine(directoryName, segment);
            }
            return directoryName;
        }

        public static bool ContainsWildcard(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            return name.IndexOfAny(new[] {'?', '*'}) > -1;
        }

        /// <summary>
        /// Any exception from Path.GetFileName is swallowed, and the input is returned unchanged.
        /// </summary>
        public static string GetFileName(this string path)
        {
            string fileName = path;
            try
            {
                fileName = Path.GetFileName(path);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch { }
#pragma warning restore CA1031 // Do not catch general exception types
            return fileName;
        }

        /// <summary>
        /// Like GetFileName, falls back to the input itself when Path.GetDirectoryName throws.
        /// </summary>
        public static string GetDirectoryName(this string path)
        {
            string directoryName = path;
            try
            {
                directoryName = Path.GetDirectoryName(path);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch { }
#pragma warning restore CA1031 // Do not catch general exception types
            return directoryName;
        }

        /// <summary>
        /// On failure, returns false with the exception message and leaves directoryName as the
        /// input path.
        /// </summary>
        public static bool TryGetDirectoryName(this string path, out string directoryName, out string errorMessage)
        {
            errorMessage = null;
            directoryName = path;
            try
            {
                directoryName = Path.GetDirectoryName(path);
                return true;
#pragma warning disable CA1031 // Do not catch general exception types
            }
            catch (Exception ex)
#pragma warning restore CA1031 // Do not catch general exception types
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Uses System.IO directly; a missing path makes GetAttributes throw rather than return
        /// false.
        /// </summary>
        public static bool IsFile(string path)
        {
            return !System.IO.File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }

        /// <summary>
        /// Both paths are cleaned of invalid characters, have slashes turned to backslashes and are
        /// expanded with GetFullPath, so relative paths resolve against the current directory. A
        /// bare drive such as "C:" gets a backslash so it means the drive root, and both full paths
        /// end in a backslash so "C:\ab" is not under "C:\a". The test ignores case and counts a
        /// path equal to the base as inside it; "C:\a\b" against "C:\a" compares "C:\a\b\" with
        /// "C:\a\" and returns true.
        /// </summary>
        public static bool PathIsSubPathOf(this string path, string baseDirPath)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDirPath))
                return false;
            path = RemoveInvalidPathChars(path);
            baseDirPath = RemoveInvalidPathChars(baseDirPath);
            if (path.EndsWith(":"))
                path += "\\";
            string fullPath = Path.GetFullPath(path.Replace('/', '\\'));
            if (!fullPath.EndsWith("\\"))
                fullPath += "\\";
            if (baseDirPath.EndsWith(":"))
                baseDirPath += "\\";
            string fullBaseDirPath = Path.GetFullPath(baseDirPath.Replace('/', '\\'));
            if (!fullBaseDirPath.EndsWith("\\"))
                fullBaseDirPath += "\\";
            return fullPath.StartsWith(fullBaseDirPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalises slashes and returns rooted paths unchanged. Otherwise it joins the path onto
        /// workspacePath through Combine, which also strips invalid characters.
        /// </summary>
        public static string AnchorPathToWorkspace(this string path, string workspacePath)
        {
            path = ChangeForwardSlashesToBackSlashes(path);
            if (IsRooted(path)) return path;
            return Combine(workspacePath, path);
        }
    }
}
