using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Continua.Shared.Extensions;

namespace Continua.Shared.Utils
{
	/// <summary>
	/// Contains method wrappers for <see cref="System.IO.Path"/> methods to avoid throwing certain exceptions.
	/// </summary>
	public static class PathUtilities
	{
		#region public static methods

		/// <summary>
		/// Using escape character to escape illegal chars of path.
		/// </summary>
		/// <param name="name">The origin name</param>
		/// <param name="escapeCharacter">The string to substitute invalid characters with</param>
		/// <returns>The new name after escape.</returns>
		public static string Escape(string name, string escapeCharacter = "_")
		{
			// Each invalid path character becomes one copy of escapeCharacter; a null
			// escapeCharacter removes it instead. Example: "a<b" with "_" gives "a_b". Characters
			// that are only invalid in file names are kept.
			char[] invalidpathc = Path.GetInvalidPathChars();
			string escapepath = "";
			foreach (char c in name)
			{
				if (invalidpathc.Contains(c))
				{
					escapepath += (escapeCharacter ?? String.Empty);
				}
				else
				{
					escapepath += c;
				}
			}
			return escapepath;
		}

        /// <summary>
        /// Attempts to get the path to an executable using environment variables.
        /// </summary>
        /// <param name="executable">The executable to find</param>
        /// <remarks>
        /// Will work only if user and system environment variables are set and available.
        /// </remarks>
        public static bool TryGetExecutablePathFromEnvironment(string executable, out string path)
        {
            path = null;
            // Process, then user, then machine PATH is searched, and the first folder holding the
            // file wins. The name is used as given, with no extension appended, so "git" will not
            // find "git.exe".
            foreach (EnvironmentVariableTarget target in new[] { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
            {
                var currentPath = Environment.GetEnvironmentVariable("PATH", target) ?? String.Empty;

                // Empty entries such as those from ";;" or a trailing ";" are skipped so they
                // never resolve against the current directory.
                foreach (string pathFolder in currentPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string pathToExecutable = Path.Combine(pathFolder, executable);
                    if (File.Exists(Path.Combine(pathFolder, executable)))
                    {
                        path = pathToExecutable;
                        return true;
                    }
                }
            }

            return false;
        }

		/// <summary>
		/// Gets the path to an executable using environment variables.
		/// </summary>
		/// <param name="executable">The executable to find</param>
		/// <remarks>
        /// Will work only if user and system environment variables are set and available.
		/// </remarks>
        /// <exception cref="FileNotFoundException">
        /// Path could not be found for <paramref name="executable"/>.
        /// </exception>
		public static string GetExecutablePathFromEnvironment(string executable)
		{
			string path;
			if (!TryGetExecutablePathFromEnvironment(executable, out path))
			{
				throw new FileNotFoundException(String.Format(CultureInfo.CurrentCulture, "Could not locate the path to '{0}'.", executable), executable);
			}

			return path;
		}

		/// <summary>
		/// Builds a path given a path to append a filename to.
		/// </summary>
		/// <param name="defaultFileName">The default file name</param>
		/// <param name="executablePath">The executable path</param>
        public static string GetFilePath(string defaultFileName, string executablePath)
		{
            Ensure.ArgumentIsNotNullOrEmpty(defaultFileName, "defaultFileName");

			// A null, empty or separator-terminated path has no file name, so the default is used.
			// Example: "tools\" gives "tools\<defaultFileName>".
			string fileName = Path.GetFileName(executablePath);
			if (String.IsNullOrEmpty(fileName))
			{
				fileName = defaultFileName;
			}

			string directoryName = Path.GetDirectoryName(executablePath);
			// A bare name such as "msbuild.exe" has no folder part and is looked up on PATH. This
			// throws FileNotFoundException if it is not found.
			if (String.IsNullOrEmpty(directoryName))
			{
				return GetExecutablePathFromEnvironment(fileName);
			}

			return Path.Combine(directoryName, fileName);
		}

		/// <summary>
		/// Opens a new unique file stream.
		/// </summary>
		/// <param name="path">The file path</param>
		/// <param name="fileNameFormat">The file format with "{0}" representing the optional suffix to be added upon conflicting file paths</param>
		/// <param name="filePath">Out parameter containing the file path of the created file</param>
		/// <returns>The freshly created file stream</returns>
		public static FileStream CreateUniqueFile(string path, string fileNameFormat, out string filePath)
		{
			Ensure.ArgumentIsNotNullOrEmpty(path, "path");
			Ensure.ArgumentIsNotNullOrEmpty(fileNameFormat, "fileNameFormat");
			// The first candidate uses an empty suffix, then "_0", "_1" and so on. Example:
			// "log{0}.txt" tries log.txt, log_0.txt, log_1.txt.
			filePath = Path.Combine(path, String.Format(CultureInfo.CurrentCulture, fileNameFormat, String.Empty));
			int incrementOffset = 0;
			while (File.Exists(filePath))
			{
				filePath = Path.Combine(path, String.Format(CultureInfo.CurrentCulture, fileNameFormat, "_" + incrementOffset.ToString(CultureInfo.CurrentCulture)));
				incrementOffset++;
			}
			// CreateNew throws IOException rather than overwriting if the file appeared after the
			// existence check.
			return File.Open(filePath, FileMode.CreateNew, FileAccess.ReadWrite);
		}

		/// <summary>
		/// Determines relative path given a base and file path.
		/// </summary>
		/// <param name="basePath">The base path</param>
		/// <param name="filePath">The file path</param>
		/// <returns>Returns the relative file path</returns>
		public static string GetRelativePath(string basePath, string filePath)
		{
			// The trailing separator stops "C:\a" from matching "C:\ab\x". Example: base
			// "C:\build" and file "C:\build\src\a.cs" give "src\a.cs".
			// Only the base path has its forward slashes converted. The file path must already use
			// backslashes, and the prefix test is case-sensitive.
			basePath = basePath.Replace("/", "\\");
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			if (!Path.IsPathRooted(basePath))
			{
				throw new ArgumentException("Base path is not rooted.");
			}
			if (!Path.IsPathRooted(filePath))
			{
				throw new ArgumentException("File path is not rooted.");
			}
			if (!filePath.StartsWith(basePath))
			{
				throw new ArgumentException("File does not exist under the base path.");
			}
			return filePath.Substring(basePath.Length);
		}

		/// <summary>
		/// Attempts to copy a file from the source path to the destination
		/// </summary>
		/// <param name="sourceFile">The source file path</param>
		/// <param name="commonPath">The common path of the source and destination</param>
		/// <param name="targetPath">The path under the common path to copy to</param>
		/// <param name="preserveDirectoryStructure">Preserve source directory structure in destination file path</param>
		/// <param name="destinationFilePath">The destination file path</param>
		/// <param name="overwriteExisting">If true, overwrites the file if it already exists</param>
		/// <returns>True if the operation succeeds, false otherwise</returns>
		public static bool TryCopyFileAndPreservePath(string sourceFile, string commonPath, string targetPath, bool preserveDirectoryStructure, out string destinationFilePath, bool overwriteExisting = false)
		{
			// The target folder is created before the overwrite check, so it exists even when
			// false is returned.
			string targetDirectory = Path.Combine(commonPath, targetPath);
			DirectoryInfo targetDirectoryInfo = Directory.CreateDirectory(targetDirectory);
			FileInfo sourceFileInfo = new FileInfo(sourceFile);
			// With preservation, sourceFile must lie under commonPath or GetRelativePath throws.
			// Example: common "C:\w", target "out", source "C:\w\src\a.dll" gives
			// "C:\w\out\src\a.dll".
			if (preserveDirectoryStructure)
			{
				string relativePath = GetRelativePath(commonPath, sourceFile);
				destinationFilePath = Path.Combine(targetDirectoryInfo.FullName, relativePath);
			}
			else
			{
				destinationFilePath = Path.Combine(targetDirectoryInfo.FullName, sourceFileInfo.Name);
			}
            FileInfo destFileInfo = new FileInfo(destinationFilePath);
			// False means only that the destination existed and overwriting was not allowed. Other
			// failures surface as exceptions.
			if (!destFileInfo.Exists || overwriteExisting)
			{
				// A preserved relative path can add subfolders below the target folder, so the
				// file's own folder is created here.
				string targetFilePathDir = Path.GetDirectoryName(destinationFilePath);
				DirectoryInfo targetFilePathDirInfo = new DirectoryInfo(targetFilePathDir);
				if (!targetFilePathDirInfo.Exists)
				{
					Directory.CreateDirectory(targetFilePathDir);
				}
				sourceFileInfo.CopyTo(destinationFilePath, true);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Attempts to move a file from the source path to the destination
		/// </summary>
		/// <param name="sourceFile">The source file path</param>
		/// <param name="commonPath">The common path of the source and destination</param>
		/// <param name="targetPath">The path under the common path to copy to</param>
		/// <param name="preserveDirectoryStructure">Preserve source directory structure in destination file path</param>
		/// <param name="destinationFilePath">The destination file path</param>
		/// <param name="overwriteExisting">If true, overwrites the file if it already exists</param>
		/// <returns>True if the operation succeeds, false otherwise</returns>
		public static bool TryMoveFileAndPreservePath(string sourceFile, string commonPath, string targetPath, bool preserveDirectoryStructure, out string destinationFilePath, bool overwriteExisting = false)
		{
			string targetDirectory = Path.Combine(commonPath, targetPath);
			DirectoryInfo targetDirectoryInfo = Directory.CreateDirectory(targetDirectory);

			FileInfo sourceFileInfo = new FileInfo(sourceFile);
			if (preserveDirectoryStructure)
			{
				string relativePath = GetRelativePath(commonPath, sourceFile);
				destinationFilePath = Path.Combine(targetDirectoryInfo.FullName, relativePath);
			}
			else
			{
				destinationFilePath = Path.Combine(targetDirectoryInfo.FullName, sourceFileInfo.Name);
			}
			FileInfo destFileInfo = new FileInfo(destinationFilePath);
			if (!destFileInfo.Exists || overwriteExisting)
			{
				string targetFilePathDir = Path.GetDirectoryName(destinationFilePath);
				DirectoryInfo targetFilePathDirInfo = new DirectoryInfo(targetFilePathDir);
				if (!targetFilePathDirInfo.Exists)
				{
					Directory.CreateDirectory(targetFilePathDir);
				}
				// File.Move throws if the destination exists, so an existing file is replaced in
				// place instead.
				if (destFileInfo.Exists)
				{
					try
					{
						string bakPath = destFileInfo.FullName + ".bak";
						FileInfo bakFileInfo = new FileInfo(bakPath);
						// The backup name must not already exist. Candidates are "x.bak", then
						// "x.bak1", "x.bak2" and so on.
						int x = 1;
						while (bakFileInfo.Exists)
						{
							bakPath = String.Format("{0}.bak{1}", destFileInfo.FullName, x++);
							bakFileInfo = new FileInfo(bakPath);
						}
						// Replace moves the source over the destination and leaves the old
						// destination at the backup path. That backup is then discarded.
						sourceFileInfo.Replace(destFileInfo.FullName, bakFileInfo.FullName, true);
						bakFileInfo.Delete();
					}
					catch (System.PlatformNotSupportedException)
					{
						if (destFileInfo.Exists)
						{
							destFileInfo.Delete();
						}
						File.Move(sourceFileInfo.FullName, destFileInfo.FullName);
					}
					return true;
				}
				else
				{
					File.Move(sourceFileInfo.FullName, destFileInfo.FullName);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Copy a file to its destination and preserve the path structure of the source
		/// </summary>
		/// <param name="sourceFile">The source file path</param>
		/// <param name="commonPath">The common path between the source and destination</param>
		/// <param name="targetPath">The path under the common path to copy the file to</param>
		/// <param name="preserve">Flag telling whether to preserve the source path</param>
		/// <param name="overwriteExising">True to overwrite existing file, false otherwise</param>
		/// <returns>The destination path of the created file</returns>
		public static string CopyFileAndPreservePath(string sourceFile, string commonPath, string targetPath,
			bool preserve, bool overwriteExising = false)
		{
			string destinationFilePath = null;
			// If either path is null nothing is copied and null is returned. If the destination
			// already existed and overwriting is off, its path is still returned although nothing
			// was copied.
			if (commonPath != null && targetPath != null)
			{
				TryCopyFileAndPreservePath(sourceFile, commonPath, targetPath, preserve, out destinationFilePath, overwriteExising);
			}
			return destinationFilePath;
		}

		/// <summary>
		/// Safely enumerates files; will not throw exception if access is denied
		/// </summary>
        public static IEnumerable<string> EnumerateFilesSafe(string path, string searchPattern = "*")
		{
			IEnumerable<string> files = new string[0];
			try
			{
                files = Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
			}
			catch (System.Security.SecurityException) { }
			catch (UnauthorizedAccessException) { }
			foreach (string file in files)
			{
				yield return file;
			}

			IEnumerable<string> subs = new string[0];
			try
			{
                subs = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);
			}
			catch (System.Security.SecurityException) { }
			catch (UnauthorizedAccessException) { }
			foreach (string dir in subs)
			{
                foreach (string file in EnumerateFilesSafe(dir, searchPattern))
				{
					yield return file;
				}
			}
		}

		/// <summary>
		/// Safely enumerates files; will not throw exception if access is denied
		/// </summary>
        public static IEnumerable<FileSystemInfo> EnumerateFileSystemInfosSafe(string path, string searchPattern = "*")
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(path);
			IEnumerable<FileSystemInfo> files = new FileSystemInfo[0];
			try
			{
                files = directoryInfo.EnumerateFileSystemInfos(searchPattern, SearchOption.TopDirectoryOnly);
			}
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
			foreach (FileSystemInfo file in files)
			{
				yield return file;
			}

			IEnumerable<DirectoryInfo> subs = new DirectoryInfo[0];
			try
			{
                subs = directoryInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly);
			}
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
			foreach (DirectoryInfo dir in subs)
			{
                foreach (FileSystemInfo file in EnumerateFileSystemInfosSafe(dir.FullName, searchPattern))
				{
					yield return file;
				}
			}
		}

		/// <summary>
		/// Concatenate the base path with several others path variations
		/// </summary>
		/// <param name="basePath">The base path</param>
		/// <param name="paths">The other paths</param>
		/// <returns>The concatenated path</returns>
		public static string Combine(string basePath, params string[] paths)
		{
			// basePath must not be null, because a null passes through RemoveInvalidPathChars and
			// then fails on Replace.
			string path = RemoveInvalidPathChars(basePath);
			path = path.Replace("/", "\\");
			if (paths != null)
			{
				foreach (string p in paths)
				{
					string partialPath = p;
					partialPath = partialPath.Replace("/", "\\");
					// One leading backslash is stripped because Path.Combine discards everything
					// before a rooted part. Example: ("C:\a", "/b/c") gives "C:\a\b\c".
					if (partialPath.StartsWith("\\"))
					{
						partialPath = partialPath.Substring(1);
					}
					path = Path.Combine(path, RemoveInvalidPathChars(partialPath));
				}
			}
			return path;
		}

		/// <summary>
		/// Remove invalid path characters from a path string
		/// </summary>
		/// <param name="path">The path to be cleansed</param>
		/// <returns>The cleansed path</returns>
		public static string RemoveInvalidPathChars(string path)
		{
			if (path == null)
			{
				return path;
			}
			char[] invalidPathChars = Path.GetInvalidPathChars();
			// The string is rebuilt only when at least one invalid character is present.
			if (path.Intersect(invalidPathChars).Count() > 0)
			{
				StringBuilder builder = new StringBuilder();
				foreach (char c in path)
				{
					if (!invalidPathChars.Contains(c))
					{
						builder.Append(c);
					}
				}
				path = builder.ToString();
			}
			return path;
		}

		/// <summary>
		/// Determines if a path is rooted (relative to the root path)
		/// </summary>
		/// <param name="str">The str path</param>
		/// <returns>True if it is rooted, false otherwise</returns>
		public static bool IsRooted(string str)
		{
			// Only backslash forms match, that is a drive letter with ":\" or a "\\" prefix.
			// "C:/x" and relative paths return false, and a null argument throws.
			return _rootedRegex.IsMatch(str);
		}

		/// <summary>
		/// Returns the directory name while removing wildcard characters if it exists
		/// </summary>
		/// <param name="path">The path</param>
		/// <returns>The path without the wildcard characters</returns>
		public static string GetDirectoryNameWithoutWildcard(string path)
		{
			string directoryPath = Path.GetDirectoryName(path);
			// The leading segments are kept up to the first segment with a wildcard. Example:
			// "src\lib\*\x.dll" gives "src\lib", and a wildcard in the first segment gives "".
			if (ContainsWildcard(directoryPath))
			{
				string[] paths = directoryPath.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string temp in paths)
				{
					bool first = temp == paths.First();
					if (ContainsWildcard(temp))
					{
						if (!first)
						{
							break;
						}
						directoryPath = "";
					}
					else if (first)
					{
						directoryPath = temp;
					}
					else
					{
						directoryPath = Path.Combine(directoryPath, temp);
					}
				}
			}
			return directoryPath;
		}

		/// <summary>
		/// Determines if a name contains wildcard characters
		/// </summary>
		/// <param name="name">The name</param>
		/// <returns>true if it contains wildcard characters, false otherwise</returns>
		public static bool ContainsWildcard(string name)
		{
			bool flag = false;
			if (name.Contains(@"*") || name.Contains(@"?"))
			{
				flag = true;
			}
			return flag;
		}

		/// <summary>
		/// Robust way of getting the prverviously called 'System.IO.Path.GetFileName' method that should not throw errors
		/// </summary>
		/// <param name="path">The path</param>
		/// <returns>The file name</returns>
		public static string GetFileName(string path)
		{
			// On any exception the input is returned unchanged rather than a file name.
			string result = path;
			try
			{
				result = System.IO.Path.GetFileName(path);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Robust way of getting the prverviously called 'System.IO.Path.GetDirectoryName' method that should not throw errors
		/// </summary>
		/// <param name="path">The path</param>
		/// <returns>The direactory name</returns>
		public static string GetDirectoryName(string path)
		{
			// On any exception the input is returned unchanged rather than a folder name.
			string result = path;
			try
			{
				result = System.IO.Path.GetDirectoryName(path);
			}
			catch
            {
			}
			return result;
		}
		#endregion

		#region private fields

		private static System.Text.RegularExpressions.Regex _rootedRegex = new System.Text.RegularExpressions.Regex(@"^([a-zA-z]\:\\|\\\\)(.*)");

		#endregion
	}
}
