using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Continua.Shared.Constants;
namespace Continua.Shared.Utils
{
    /// <summary>
    /// Expands ANT-style patterns into (folder, file mask) pairs. It walks the directory tree below
    /// the part of the pattern that comes before the first wildcard.
    /// </summary>
    public class AntPattern
    {
        /// <summary>
        /// A null directoryOperations falls back to the real file system. The root is normalized
        /// here so later prefix checks compare like separators.
        /// </summary>
        public AntPattern(string rootPath, IDirectoryOperations directoryOperations = null)
        {
            _directoryOperations = directoryOperations ?? new DirectoryOperations();
            _rootPath = NormalizeDirectorySeparators(rootPath);
        }
        /// <summary>
        /// Expands an ANT pattern, relative to the root path unless rooted,
        /// into a list of folder and file mask patterns that match it,
        /// together with any errors raised while enumerating directories.
        /// </summary>
        /// <param name="antPattern">the ant pattern</param>
        /// <returns></returns>
        public (IEnumerable<Pattern> Results, List<(string RootDirPath, Exception Exception)> DirectoryExceptions) Expand(string antPattern)
        {
            List<Pattern> results = new List<Pattern>();
            // Separators are unified before the rooted check and the wildcard search, so '/' and
            // '\' patterns behave the same.
            antPattern = NormalizeDirectorySeparators(antPattern);
            if (!PathUtilities.IsRooted(antPattern))
                antPattern = PathUtilities.Combine(_rootPath, antPattern);
            // check if the filter has a wildcard
            int indexOfWildCard = antPattern.IndexOfAny(new char[] { '?', '*' });
            // If not, there is only one option
            if (indexOfWildCard == -1)
            {
                // Without a wildcard the pattern names a single entry and the disk is never
                // touched.
                string containingFolderPath = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(antPattern);
                string fileName = Alphaleonis.Win32.Filesystem.Path.GetFileName(antPattern);
                // When no containing folder can be taken from the path, the whole pattern is used
                // as a folder with mask "*".
                if (string.IsNullOrEmpty(containingFolderPath)) //in ANT, a patter with no path implies all folders
                {
                    containingFolderPath = antPattern;
                    fileName = "*";
                }
                Pattern match = new Pattern(IncludeTrailingDirectorySeparator(containingFolderPath), fileName);
                results.Add(match);
                return (results, new List<(string, Exception)>());
            }

            //otherwise we will have to detect the last "path separator"
            //去到最近的一个文件夹
            int lastPathSeparator = antPattern.LastIndexOf(Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar, indexOfWildCard);
            // The split is at the last separator before the first wildcard, and rootPath keeps its
            // trailing separator. For example, "C:\src\**\*.cs" gives rootPath "C:\src\" and
            // filter "**\*.cs".
            string rootPath = antPattern.Substring(0, lastPathSeparator + 1);
            string filterRelativePath = antPattern.Substring(lastPathSeparator + 1);

            //file masks do not like empty filters
            if (string.IsNullOrEmpty(filterRelativePath))
                filterRelativePath = "**";

            // The regex is matched against paths relative to rootPath, case-insensitively.
            string regexString = ConvertAntToRegexString(filterRelativePath);
            if (String.IsNullOrEmpty(regexString))
                return (results, new List<(string, Exception)>());

            Regex regex = new Regex(regexString, RegexOptions.IgnoreCase);
            var resultData = GetListOfMatchingFolderAndFileMasks(rootPath, regex);
            return (resultData.Results, resultData.DirectoryExceptions);
        }

        /// <summary>
        /// Depth-first walk with an explicit stack. A folder whose relative path matches is
        /// reported as "folder\*" and its files are not tested one by one. Its subfolders are still
        /// walked, so nested matching folders each add their own entry. Enumeration errors are
        /// collected rather than thrown, and results found so far are kept.
        /// </summary>
        private (List<Pattern> Results, List<(string RootDirPath, Exception Exception)> DirectoryExceptions) GetListOfMatchingFolderAndFileMasks(string rootPath, Regex regex)
        {
            List<Pattern> results = new List<Pattern>();
            List<(string RootDirPath, Exception Exception)> directoryExceptions = new List<(string RootDirPath, Exception Exception)>();

            if (!(_directoryOperations.Exists(rootPath)))
                return (results, directoryExceptions);

            Stack<(string Path, bool CheckMatches)> directoriesToCheck = new Stack<(string Path, bool CheckMatches)>(50);

            // A filter that matches a bare separator or the empty string (such as "**" -> ".*")
            // selects the root folder itself.
            if (regex.IsMatch("\\") || regex.IsMatch("/") || regex.IsMatch(String.Empty)) //a slash or an empty string could mean that we select the top folders
            {
                results.Add(new Pattern(IncludeTrailingDirectorySeparator(rootPath), "*"));
                directoriesToCheck.Push((rootPath, false));
            }
            else
            {
                directoriesToCheck.Push((rootPath, true));
            }

            while (directoriesToCheck.Count > 0)
            {
                (string rootDirPath, bool checkMatches) = directoriesToCheck.Pop();
                // Reparse points are never entered, so links cannot lead the walk into a cycle.
                // Existence is rechecked because folders can disappear while the walk runs.
                if (!(_directoryOperations.IsReparsePoint(rootDirPath)) && _directoryOperations.Exists(rootDirPath))
                {
                    string currentFile = null; //used to gather some info about the causes of exceptions just for debugging context.
                    if (checkMatches)
                    {

                        try
                        {
                            var files = _directoryOperations.EnumerateAllDirectoryFiles(rootDirPath);
                            foreach (string file in files)
                            {
                                // Relative paths are the text after rootPath, which ends in a
                                // separator. For example, rootPath "C:\src\" and file
                                // "C:\src\a\b.cs" give "a\b.cs".
                                if (file.StartsWith(rootPath)) //fix weirdness where the filename "knows" about the network drive but the pattern does not.
                                {
                                    currentFile = file.Substring(rootPath.Length);

                                    if (regex.IsMatch(currentFile))
                                    {
                                        results.Add(new Pattern(IncludeTrailingDirectorySeparator(Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(file)), Alphaleonis.Win32.Filesystem.Path.GetFileName(file)));
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // A vanished folder skips straight to the next stack entry, so its
                            // subfolders are not enumerated. Any other error is recorded, and
                            // subfolders are still visited.
                            if (ex is System.IO.DirectoryNotFoundException) //file was deleted between enumeration and check.
                                continue;

                            string message = $"Error while getting files in directory '{rootDirPath}'";
                            if (currentFile != null)
                                message += $" (last file relative path: '{currentFile}')";

                            //log andcontinue
                            directoryExceptions.Add((message, ex));
                        }

                    }

                    //push subdirectories
                    string currentFolder = null;
                    try
                    {
                        var subDirs = _directoryOperations.EnumerateAllSubdirectories(rootDirPath);
                        foreach (string folder in subDirs)
                        {
                            if (folder.StartsWith(rootPath))  //fix weirdness where the filename "knows" about the network drive but the pattern does not.
                            {
                                currentFolder = folder.Substring(rootPath.Length);

                                if (regex.IsMatch(currentFolder))
                                {
                                    results.Add(new Pattern(IncludeTrailingDirectorySeparator(folder), "*"));
                                    directoriesToCheck.Push((folder, false));
                                }
                                else
                                {
                                    directoriesToCheck.Push((folder, true));
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Skips to the next stack entry. Subfolders pushed before the error stay
                        // on the stack.
                        if (ex is System.IO.DirectoryNotFoundException) //file was deleted between enumeration and check.
                            continue;


                        string message = $"Error while enumerating subfolders of the directory '{rootDirPath}'";
                        if (currentFolder != null)
                            message += $" (last subfolder relative path: '{currentFolder}')";

                        directoryExceptions.Add((message, ex));
                    }
                }

            }

            return (results, directoryExceptions);

        }

        /// <summary>
        /// path must not be empty, because its last character is read.
        /// </summary>
        private static string IncludeTrailingDirectorySeparator(string path)
        {
            if (path[path.Length - 1] != Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar)
                path += Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar;
            return path;
        }

        private static string NormalizeDirectorySeparators(string path)
        {
            return path.Replace(Alphaleonis.Win32.Filesystem.Path.AltDirectorySeparatorChar, Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar);
        }
        private readonly string _rootPath;
        private readonly IDirectoryOperations _directoryOperations;
        /// <summary>
        /// Shared by all instances and threads. Entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _antPatternRegexDictionary = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Turns a filter relative to one folder into an anchored regex string, or null for null or
        /// empty input. Order matters: the "**" forms are rewritten while "/" is still a single
        /// character and before single "*" is converted. Otherwise "**" would become two one-level
        /// wildcards.
        /// </summary>
        public static string ConvertAntToRegexString(string antFilter)
        {
            if (string.IsNullOrEmpty(antFilter))
                return null;

            // Since entries are never removed, the key is still present when the indexer reads it.
            if (_antPatternRegexDictionary.ContainsKey(antFilter))
            {
                return _antPatternRegexDictionary[antFilter];
            }
            //Escape any other things that are meaningful to regex   (like dots)
            string regexString = Regex.Escape(antFilter.Trim());

            // After escaping, a backslash appears as two characters. Both separators become "/" so
            // the rules below only have to handle one form.
            regexString = Regex.Replace(regexString, @"(\\\\|/)", "/"); //backslashes become forward slashes

            //Ant's ** means "starting in this folder any folder or file",
            // some corner cases need clean-up
            regexString = Regex.Replace(regexString, @"^\\\*\\\*($|/)", ".*"); // filter "**/*"  ->  ".*/.*"  no change   || filter "**"  ->  ".*"
            regexString = Regex.Replace(regexString, @"(?<c>[^/])\\\*/\\\*\\\*/?$", "${c}.*"); // filter "**/*Foo/**" -> "**/*Foo" ->  ".*/.*Foo" -> ".*Foo"
            regexString = Regex.Replace(regexString, @"/\\\*\\\*/?$", "(?:/.+)*"); // filter "/**" or "/**/"  ->  "(?:/.+)*"
            regexString = Regex.Replace(regexString, @"/\\\*\\\*/?$", @"(?:/[^;]+)*;");
            // ** by itself is any folder or file, cater for anything that contains ** but doesn't leave it with another *
            regexString = Regex.Replace(regexString, @"(?<!(\\\*))\\\*/\\\*\\\*/(\\\*)?(?!(\\\*))", "[^/]*/.*");
            regexString = Regex.Replace(regexString, @"(?<!(\\\*))/\\\*\\\*/(\\\*)(?!(\\\*))", "/.*"); //filter "test/**/*" to "test/.*"
            regexString = Regex.Replace(regexString, @"(?<!(\\\*))/\\\*\\\*/(?!(\\\*))", "/(?:.*/)*"); //filter "test/**/" to "test/(?:.*/)*"
            // cater for leftover "match anything" (**) that dont have the format "/**/" or "/**"
            regexString = Regex.Replace(regexString, @"(?<c>/?)\\\*\\\*", "${c}.*");

            // convert any commands that are left (all by themselves)
            regexString = Regex.Replace(regexString, @"^/", "/?"); //make an initial / meaning nothing so we do not have to worry about "rooted" filters.
            regexString = Regex.Replace(regexString, @"/", @"(?:\\|/)"); //convert / to a regex matching either directory separator
            regexString = Regex.Replace(regexString, @"\[\^\\\\\]", "[^\\\\/]"); //if there are windows separators that match, then duplicate the "/"
            // handle wildcards
            regexString = regexString.Replace(@"\*", @"[^\\/]*");
            // Each "?" stands for exactly one character that is not a separator, just as "*" now
            // stands for any run of them.
            regexString = regexString.Replace(@"\?", @"[^\\/]");

            // Regex.Escape leaves ';' alone, so it separates alternatives. For example, "a;b"
            // becomes "(?:a)|(?:b)" inside the anchors.
            if (regexString.Contains(";"))
            {
                string childRegexString = regexString.Replace(";", ")|(?:");
                regexString = "(?:" + childRegexString + ")";
            }
            // Anchoring forces the whole relative path to match, not just a substring.
            regexString = "^(?:" + regexString + ")$";

            // Concurrent callers may both compute the entry. They store the same string, so the
            // last write is harmless.
            _antPatternRegexDictionary[antFilter] = regexString;
            return regexString;
        }

        /// <summary>
        /// Every call lists only the immediate children of a folder. Recursion is left to the
        /// caller.
        /// </summary>
        public class DirectoryOperations : IDirectoryOperations
        {
            public IEnumerable<string> EnumerateAllDirectoryFiles(string path)
            {
                return Alphaleonis.Win32.Filesystem.Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly);
            }

            public IEnumerable<string> EnumerateAllSubdirectories(string path)
            {
                return Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly);
            }

            public bool Exists(string path)
            {
                return Alphaleonis.Win32.Filesystem.Directory.Exists(path);
            }

            public bool IsReparsePoint(string path)
            {
                Alphaleonis.Win32.Filesystem.DirectoryInfo directoryInfo = new Alphaleonis.Win32.Filesystem.DirectoryInfo(path);
                return directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
            }
        }
        public interface IDirectoryOperations
        {
            IEnumerable<string> EnumerateAllDirectoryFiles(string path);
            IEnumerable<string> EnumerateAllSubdirectories(string path);
            bool Exists(string path);
            bool IsReparsePoint(string path);
        }
    }
}
