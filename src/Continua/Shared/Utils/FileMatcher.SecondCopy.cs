/*
 * Selects file paths by Ant-style patterns: entries starting with '-' are exclude patterns and the
 * rest are include patterns. Include patterns are grouped by a shared root folder. For each group,
 * the candidates are either the list the caller passed in or one built from disk by expanding the
 * patterns, and each candidate is tested against the patterns' regexes. Matches are then dropped
 * when any exclude pattern's regex matches them. Root path, candidate list and enumeration flag
 * are instance state shared by all calls, so Reset is needed between unrelated runs; with logging
 * on, matched and excluded files are recorded in LoggedFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Shared.Utils
{
    public class FileMatcher
    {
        /// <summary>
        /// Candidate full paths tested by MatchFiles: either the caller's list or, when it is null
        /// at the start of a run, the files that GetIncludedFiles finds on disk.
        /// </summary>
        private List<string> _files { get; set; }
        /// <summary>
        /// Root folder. When it is set, every pattern falls into one group under it, and it is
        /// stripped from patterns and from paths before matching.
        /// </summary>
        private string _rootPath;
        /// <summary>
        /// True only for a non-empty root; it decides whether MatchFiles strips the root from
        /// patterns and tests paths relative to the group path.
        /// </summary>
        private bool _rootPathSupplied;
        /// <summary>
        /// Set once per run in GetMatches: true when no candidate list was supplied, so files must
        /// be read from disk.
        /// </summary>
        private bool _filesEnumerated;
        private readonly bool _logFiles;
        /// <summary>
        /// Upper bound on LoggedFiles entries; matches past it are not logged.
        /// </summary>
        private readonly int _logCount;

        public List<FileLog> LoggedFiles { get; set; }

        /// <summary>
        /// By default nothing is logged, and the log limit is 1000 entries.
        /// </summary>
        public FileMatcher(bool logFiles = false, int logCount = 1000)
        {
            _logFiles = logFiles;
            _logCount = logCount;
            LoggedFiles = new List<FileLog>();
        }

        /// <summary>
        /// Matches against the given list instead of the disk; _rootPath keeps whatever value an
        /// earlier call set.
        /// </summary>
        public IEnumerable<string> GetMatches(IEnumerable<string> files, IEnumerable<string> patterns)
        {
            _files = files.ToList();
            return GetMatches(patterns);
        }

        /// <summary>
        /// Any _files kept from an earlier call is reused, so the disk is read only when _files is
        /// null, as after construction or Reset.
        /// </summary>
        public IEnumerable<string> GetMatches(string rootPath, IEnumerable<string> patterns)
        {
            _rootPath = rootPath;
            _rootPathSupplied = !string.IsNullOrEmpty(rootPath);
            return GetMatches(patterns);
        }

        public IEnumerable<string> GetMatches(string rootPath, IEnumerable<string> files, IEnumerable<string> patterns)
        {
            _files = files.ToList();
            _rootPath = rootPath;
            _rootPathSupplied = !string.IsNullOrEmpty(rootPath);
            return GetMatches(patterns);
        }

        public IEnumerable<string> GetMatches(IEnumerable<string> patterns)
        {
            // With no patterns the result is an empty array, not every file.
            if (patterns.IsNullOrEmpty()) return new string[] { };
            // Decided once per run: after the first include group fills _files, later groups still
            // add their own files because this flag stays true.
            _filesEnumerated = _files == null;

            // For example, src\**\*.cs and -src\obj\** give one include pattern and the exclude
            // pattern src\obj\**, with the dash removed by ParsePatterns.
            var includePatterns = patterns.Where(x => !x.StartsWith("-"));
            var excludePatterns = ParsePatterns(patterns.Where(x => x.StartsWith("-")));

            var includeGroups = GroupPatterns(includePatterns);
            // Exclude groups are used only for their pattern lists; FindExcludedMatch ignores
            // their paths.
            var exGroup = GroupPatterns(excludePatterns);

            //Get files for inclusion patterns
            var matchedFiles = new List<string>();
            // Each group runs GetIncludedFiles, which may extend _files, and its matches are
            // appended in group order.
            foreach (var group in includeGroups)
            {
                var files = GetIncludedFiles(group.Path, group.AntPatterns);
                matchedFiles.AddRange(files);

                //If we have logging then add all files found
                if (_logFiles) AddFilesToLog(files, group.AntPatterns);
            }

            //Filter matched files with exclude patterns
            matchedFiles.RemoveAll(x => FindExcludedMatch(x, exGroup));

            return matchedFiles;
        }

        public void Reset()
        {
            // _rootPath is cleared here, so a later call without a root does not use the
            // previous one for grouping and exclude matching.
            _files = null;
            _rootPath = null;
            _rootPathSupplied = false;
        }

        /// <summary>
        /// Walks down from basePath and returns, relative to it, each matching directory that has
        /// no files or subdirectories.
        /// </summary>
        public static IEnumerable<string> GetEmptyDirectories(string basePath, IEnumerable<string> patterns)
        {
            if (patterns.IsNullOrEmpty()) return new string[] { };
            // Lazy query: the conversion runs again each time DirMatches enumerates it.
            var expressions = patterns.Select(x => AntPattern.ConvertAntToRegexString(x));

            var emptyDirs = new List<string>();

            Action<string> walk = null;
            walk = (dir) =>
            {
                // Only matching directories are entered, so a nested empty directory is found only
                // if the patterns also match every folder above it; errors from these directory
                // calls are not caught here.
                foreach (var directory in Directory.GetDirectories(dir)) {
                    if (DirMatches(directory, basePath, expressions)) {
                        //If its an empty directory then add it to the list, else start walking through the directory again
                        if (Directory.GetFileSystemEntries(directory).Length == 0) {
                            // Stored relative: basePath C:\data and directory C:\data\a\b give
                            // a\b.
                            emptyDirs.Add(directory.Replace(basePath, string.Empty).Trim('\\', '/'));
                        }
                        else {
                            walk(directory);
                        }
                    }
                }
            };
            walk(basePath);

            return emptyDirs;
        }

        /// <summary>
        /// Tests a directory path, made relative to basePath and trimmed of separators, against the
        /// regex strings, ignoring case; an empty pattern list gives false.
        /// </summary>
        public static bool DirMatches(string directory, string basePath, IEnumerable<string> regexPatterns)
        {
            if (regexPatterns.IsNullOrEmpty()) return false;

            var hasMatch = false;
            foreach (var pattern in regexPatterns)
            {
                // Replace removes every occurrence of basePath, not only a leading one.
                if (!string.IsNullOrEmpty(basePath))
                    directory = directory.Replace(basePath, string.Empty);

                directory = directory.Trim('\\', '/');
                
                //If the folder is a match, no need to check further patterns
                if (Regex.IsMatch(directory, pattern, RegexOptions.IgnoreCase))
                {
                    hasMatch = true;
                    break;
                }
            }
            return hasMatch;
        }

        /// <summary>
        /// True when any exclude pattern's regex matches the file path, taken relative to _rootPath
        /// when one is set.
        /// </summary>
        private bool FindExcludedMatch(string file, IEnumerable<FileMatcherGrouping> groups)
        {
            var matchString = file;

            if (!string.IsNullOrEmpty(_rootPath))
            {
                // Takes the file to start with the root: C:\build\bin\a.dll with root C:\build
                // gives \bin\a.dll, then bin\a.dll below.
                matchString = file.Substring(_rootPath.Length);

                //Make the file look the same as the pattern. If it starts with \ just take it off
                if (Path.IsPathRooted(matchString))
                {
                    if (matchString.StartsWith("\\") || matchString.StartsWith("/"))
                        matchString = matchString.Substring(1);
                }
            }
            
            var hasMatch = false;
            // Every pattern is tested, without stopping at the first hit, so each matching exclude
            // pattern gets logged for the file.
            foreach (var group in groups)
            {
                foreach (var pattern in group.AntPatterns)
                {
                    var regexStr = AntPattern.ConvertAntToRegexString(pattern);

                    if (!string.IsNullOrEmpty(regexStr))
                    {
                        //Create Regex
                        var regex = CreateRegex(regexStr, pattern); 

                        //Test Match
                        var isMatch = regex.IsMatch(matchString);

                        //if this pattern matches flag it
                        if (isMatch)
                        {
                            if (_logFiles) LogExcludedFile(file, pattern);
                            hasMatch = true;
                        }
                    }
                }
            }

            return hasMatch;
        }

        /// <summary>
        /// Sorts patterns into FileMatcherGrouping entries by root folder, so patterns under a
        /// shared folder are expanded and matched together.
        /// </summary>
        private IEnumerable<FileMatcherGrouping> GroupPatterns(IEnumerable<string> patterns)
        {
            var groups = new List<FileMatcherGrouping>();
            
            foreach (var pattern in patterns)
            {
                //Find Root path for the group
                var path = _rootPath;
                // With a root set every pattern gets the same path, so all of them land in one
                // group.
                if (string.IsNullOrEmpty(path))
                    path = ExtractPath(pattern);

                //If we cant get the pattern root folder then skip it
                if (string.IsNullOrEmpty(pattern) || path == null) continue;

                //Look for an existing group whose root contains this path
                var matchedRoot = groups.FirstOrDefault(x => path.StartsWith(x.Path));
                // Example: after a group for src\, a pattern rooted at src\lib\ joins it above; if
                // the group were src\lib\ instead, a src\ pattern would join it through the check
                // below.
                if (matchedRoot == null)
                {
                    //Else try to find a different root that this group would work under
                    //This will help reduce the amount of times a folders need to be looked at
                    var matchedNotRoot = groups.FirstOrDefault(x => x.Path.StartsWith(path));
                    if (matchedNotRoot == null)
                    {
                        //Otherwise we need to create a new group
                        var newGroup = new FileMatcherGrouping(path);
                        newGroup.AntPatterns.Add(pattern);
                        groups.Add(newGroup);
                    }
                    else
                        matchedNotRoot.AntPatterns.Add(pattern);
                }
                else
                    matchedRoot.AntPatterns.Add(pattern);
            }
            return groups;
        }

        /// <summary>
        /// Returns the folder part of a pattern, cut at the last separator before the first
        /// wildcard.
        /// </summary>
        private static string ExtractPath(string regularStr)
        {
            if (regularStr == null) return null;

            try
            {
                var path = Path.GetDirectoryName(regularStr);
                // With backslash as separator, src\**\*.cs gives directory src\** with * at index
                // 4 and the separator at 3, so src\ is kept. With no separator before the wildcard
                // the result is an empty string, which GroupPatterns still accepts.
                var matchIndex = path.IndexOfAny(new[] { '?', '*' });
                if (matchIndex > -1)
                {
                    var indexOfLastSeperator = path.LastIndexOf(Path.DirectorySeparatorChar, matchIndex);
                    path = path.Substring(0, indexOfLastSeperator + 1);
                }
                return path;
            }
            catch (Exception ex)
            {
                // Any exception, including one caused by a null directory name, is logged and
                // yields null, so GroupPatterns skips the pattern.
                Log.Write.Error("File system", ex.Message);
                return null;
            }
        }

        private static IEnumerable<string> ParsePatterns(IEnumerable<string> patterns)
        {
            var newList = new List<string>();
            if (patterns == null)
                return newList;

            foreach (var item in patterns)
            {
                //Get rid of '-' before adding
                var pattern = item.Substring("-".Count());
                newList.Add(pattern);
            }

            return newList;
        }

        /// <summary>
        /// Wraps an invalid regex in InvalidPatternException naming the original pattern; nothing
        /// here catches it, so it leaves GetMatches.
        /// </summary>
        private static Regex CreateRegex(string regexStr, string originalPattern)
        {
            Regex regex = null;
            try
            {
                regex = new Regex(regexStr, RegexOptions.IgnoreCase);
            }
            catch (ArgumentException)
            {
                throw new InvalidPatternException(string.Format("Cannot create regular expression from pattern: {0}", originalPattern));
            }
            return regex;
        }

        /// <summary>
        /// Builds or extends _files from disk when needed, then matches all of _files against this
        /// group's patterns.
        /// </summary>
        private IEnumerable<string> GetIncludedFiles(string path, IEnumerable<string> patterns)
        {
            try
            {
                // The file list is built only when _files is null at the start of a run; each
                // include group's expansion then adds to it. Call Reset between runs or
                // the previous run's files are matched again.
                if (_filesEnumerated)
                {
                    if (_files == null) _files = new List<string>();

                    var pattern = new AntPattern(path);

                    foreach (var antPattern in patterns)
                    {
                        var expanded = pattern.Expand(antPattern);
                        foreach (var item in expanded)
                        {
                            // Expanded folders that don't exist are skipped; GetFiles with the
                            // mask lists only that folder's top-level files.
                            if (!Directory.Exists(item.DirectoryPath)) continue;

                            var dirInfo = new DirectoryInfo(item.DirectoryPath);
                            var dirFiles = dirInfo.GetFiles(item.FileMask);
                            var files = dirFiles.Select(x => x.FullName);
                            _files.AddRange(files);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // File system errors are logged and swallowed, so matching still runs over
                // whatever files were gathered.
                Log.Write.Error("File system:", ex.Message);
            }

            // This call is outside the try, so an InvalidPatternException from CreateRegex reaches
            // the caller.
            return MatchFiles(path, patterns);
        }

        /// <summary>
        /// Tests every entry of _files, not only those under path, against each pattern; each file
        /// is added once.
        /// </summary>
        private IEnumerable<string> MatchFiles(string path, IEnumerable<string> patterns)
        {
            var matchList = new List<string>();

            foreach (var f in _files)
            {
                foreach (var item in patterns)
                {
                    var pattern = item;

                    //If the root path has been defined and the user included was actually for the root path lets take it off 
                    //so that the regular expression and for following checks work as expected
                    if (_rootPathSupplied)
                    {
                        if (pattern.StartsWith(_rootPath))
                            pattern = pattern.Substring(_rootPath.Length);
                        else if (pattern.StartsWith("\\") || pattern.StartsWith("/"))
                            pattern = pattern.Substring(1);
                    }

                    var regexStr = AntPattern.ConvertAntToRegexString(pattern);

                    if (!string.IsNullOrEmpty(regexStr))
                    {
                        //Create Regex
                        var regex = CreateRegex(regexStr, pattern);
                        
                        //Test Match
                        var isMatch = false; 
                        // Without a root, the full path is tried first. With one, files outside
                        // the group path are skipped for this pattern and only the relative test
                        // below runs.
                        if (!_rootPathSupplied || String.IsNullOrEmpty(path))
                            isMatch = regex.IsMatch(f);
                        else
                        {
                            if (!f.StartsWith(path)) continue;
                        }

                        if (!isMatch)
                        {
                            // Replace drops the group path wherever it occurs: C:\build\bin\a.dll
                            // with path C:\build gives \bin\a.dll, then bin\a.dll.
                            var matchString = string.IsNullOrEmpty(path) ? f : f.Replace(path, string.Empty);

                            //When its rooted strip of the first backslash so it looks the same as other regular expressions in the patterns
                            if (matchString.StartsWith("/") || matchString.StartsWith("\\"))
                                matchString = matchString.Substring(1);

                            isMatch = regex.IsMatch(matchString);
                        }

                        //If we have a match and its not already in the list then add it
                        if (isMatch && !matchList.Contains(f))
                            matchList.Add(f);
                    }
                }
            }

            return matchList;
        }

        /// <summary>
        /// Recursively collects the full paths of all files under dir; an error is logged and the
        /// list gathered so far is returned.
        /// </summary>
        protected virtual List<string> GetFiles(DirectoryInfo dir, List<string> files)
        {
            if (files == null)
                files = new List<string>();
            try
            { 
                foreach (var file in dir.GetFiles("*"))
                {
                    files.Add(file.FullName);
                }

                foreach (var subDir in dir.GetDirectories())
                {
                    files = GetFiles(subDir, files);
                }
            }
            catch (Exception ex)
            {
                Log.Write.Error("File system", ex.Message);
            }

            return files;
        }

        /// <summary>
        /// Adds one entry per file until LoggedFiles reaches _logCount; files after that are not
        /// logged.
        /// </summary>
        private void AddFilesToLog(IEnumerable<string> files, IEnumerable<string> patterns)
        {
            foreach (var file in files)
            {
                var log = new FileLog(file, patterns);

                if (LoggedFiles.Count < _logCount)
                    LoggedFiles.Add(log);
            }
        }

        /// <summary>
        /// Only files already in the log receive the exclude pattern, so files past the log limit
        /// are not tracked.
        /// </summary>
        private void LogExcludedFile(string file, string pattern)
        {
            var log = LoggedFiles.FirstOrDefault(x => x.File == file);
            if (log != null)
                log.ExcludedByPatterns.Add(pattern);
        }

        /// <summary>
        /// Exclude patterns are stored without their leading dash because ParsePatterns strips it,
        /// so pass that form when isExcludePattern is true; the check is an exact string
        /// comparison.
        /// </summary>
        public IEnumerable<FileLog> GetLoggedFilesForPattern(string pattern, bool isExcludePattern)
        {
            var logs = new List<FileLog>();

            foreach (var item in LoggedFiles)
            {
                if (isExcludePattern)
                {
                    if (item.ExcludedByPatterns.Contains(pattern))
                        logs.Add(item);
                }
                else
                {
                    if (item.MatchedByPatterns.Contains(pattern))
                        logs.Add(item);
                }
            }

            return logs;
        }
    }
}
