/*
 * Resolves Ant-style include and exclude patterns into lists of matching files or directories. For
 * files, GetMatches splits the patterns on a leading "-" and groups them by base path. For each
 * group it takes candidates from disk or from a supplied list and filters them through cached
 * case-insensitive regexes built by AntPattern; it then drops every candidate that an exclude
 * pattern matches. The static directory methods walk the tree recursively and test each relative
 * directory path with DirMatches. An instance keeps a listing cache, cleared by Dispose, and can
 * record which patterns matched or excluded each file, for GetLoggedFilesForPattern to report
 * after GetMatches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Shared.Utils
{
    public sealed class FileMatcher : IDisposable
    {
        /// <summary>
        /// Per-file record of the patterns that matched or excluded it, keyed by the full path as
        /// given to MatchFiles; filled only when logging is on and capped at _maxLogCount entries.
        /// </summary>
        private readonly Dictionary<string, FileLog> _loggedFiles = new Dictionary<string, FileLog>();
        private readonly bool _logFiles;
        private readonly int _maxLogCount;
        /// <summary>
        /// Both values are overwritten at the end of every MatchFiles call, so after GetMatches
        /// they describe only the last include group processed.
        /// </summary>
        private bool _allFilesLogged;
        private int _fileCount;
        /// <summary>
        /// Listing cache keyed by "directory:::mask". It holds the full paths that one wildcard
        /// enumeration returned, so repeated patterns in the same directory skip the disk; it lives
        /// until Dispose.
        /// </summary>
        private readonly Dictionary<string, List<string>> _directoryMaskFileNames = new Dictionary<string, List<string>>();

        #region Constructors

        public FileMatcher(bool logFiles = false, int maxLogCount = 1000)
        {
            _logFiles = logFiles;
            _maxLogCount = maxLogCount;
        }

        #endregion Constructors

        /// <summary>
        /// When filesToMatch is null the files are found on disk, otherwise only the given paths
        /// are filtered. The result can contain the same file more than once if several include
        /// groups produce it.
        /// </summary>
        public IList<string> GetMatches(IEnumerable<string> patterns, IEnumerable<string> filesToMatch = null,
            string rootPath = "")
        {
            if (patterns.IsNullOrEmpty())
            {
                return new List<string>();
            }

            patterns = patterns.Select(p => p.Trim());

            var includePatterns = patterns.Where(x => !x.StartsWith("-"));
            // The leading "-" is removed, so exclude patterns are grouped, converted and logged
            // without it.
            var excludePatterns = patterns.Where(x => x.StartsWith("-")).Select(x => x.Substring(1));

            // Empty patterns, and patterns whose base path cannot be extracted, are dropped here
            // and never matched.
            var includedGroups = GroupPatternsByPath(includePatterns, rootPath);
            var excludedGroups = GroupPatternsByPath(excludePatterns, rootPath);

            var matches = new List<string>();

            foreach (var grouping in includedGroups)
            {
                var included = GetIncludedFiles(grouping.Path, grouping.AntPatterns, filesToMatch, rootPath);
                matches.AddRange(included);
            }

            // Exclusion runs once over the combined include results, so an exclude pattern removes
            // a file whichever group added it.
            matches.RemoveAll(x => FindExcludedMatch(x, excludedGroups, rootPath));
            return matches;
        }

        /// <summary>
        /// Returns paths relative to basePath with separators trimmed from both ends. Patterns are
        /// trimmed and split on a leading "-" in the same way as in GetMatches, but they are
        /// converted straight to regex strings without grouping.
        /// </summary>
        public static IList<string> GetDirectoryMatches(string basePath, IEnumerable<string> patterns, bool excludeEmptyDirectories = false)
        {
            if (patterns.IsNullOrEmpty())
            {
                return new List<string>();
            }

            patterns = patterns.Select(p => p.Trim()).ToList();

            var includePatterns = patterns.Where(x => !x.StartsWith("-")).Select(AntPattern.ConvertAntToRegexString).ToList();

            var excludePatterns = patterns.Where(x => x.StartsWith("-")).Select(x => AntPattern.ConvertAntToRegexString(x.Substring(1))).ToList();

            var matches = new List<string>();

            // The walk starts with basePath as the current directory, so basePath itself is never
            // tested or returned.
            RecurseDirectoryMatches(matches, basePath, basePath, includePatterns, excludePatterns, excludeEmptyDirectories);

            return matches;
        }

        /// <summary>
        /// If the AlphaFS enumeration raises DirectoryNotFoundException, the System.IO enumeration
        /// is tried for the same directory. If that retry raises PathTooLongException, the original
        /// DirectoryNotFoundException is rethrown; any other exception from the retry propagates.
        /// </summary>
        private static void RecurseDirectoryMatches(List<string> matchingDirectories, string basePath, string currentDirectory,
            IList<string> includeExpressions, IList<string> excludeExpressions, bool excludeEmptyDirectories)
        {
            // Stops the recursion quietly for a blank base or current path instead of letting the
            // enumeration throw.
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(currentDirectory))
            {
                return;
            }

            IEnumerable<string> childDirectories = Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(currentDirectory);
            try
            {
                RecurseDirectoryMatchesInternal(matchingDirectories, basePath, includeExpressions, excludeExpressions, excludeEmptyDirectories, childDirectories);
            }
            catch (DirectoryNotFoundException)
            {
                childDirectories = Directory.EnumerateDirectories(currentDirectory);
                try
                {
                    RecurseDirectoryMatchesInternal(matchingDirectories, basePath, includeExpressions, excludeExpressions, excludeEmptyDirectories, childDirectories);
                    return;
                }
                catch (PathTooLongException)
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Descends only into children that match an include expression and no exclude expression.
        /// The subtree of an unmatched or excluded directory is therefore never visited, even if
        /// deeper directories would match. A directory skipped as empty is not descended into
        /// either.
        /// </summary>
        private static void RecurseDirectoryMatchesInternal(List<string> matchingDirectories, string basePath, IList<string> includeExpressions,
            IList<string> excludeExpressions, bool excludeEmptyDirectories, IEnumerable<string> childDirectories)
        {
            foreach (var childDirectory in childDirectories)
            {
                // if the directory is matching the inclusion then add
                if (DirMatches(childDirectory, basePath, includeExpressions))
                {
                    // if the exclusion is masching then do not add
                    if (!DirMatches(childDirectory, basePath, excludeExpressions))
                    {
                        // Tested only after the include and exclude checks pass, so an empty
                        // directory costs an extra enumeration only when it would otherwise be
                        // added.
                        if (excludeEmptyDirectories && DirectoryIsEmpty(childDirectory))
                        {
                            continue;
                        }

                        // Replace removes every occurrence of basePath, not only the prefix.
                        // Trimming both slash kinds turns "C:\work\src\lib" with base "C:\work"
                        // into "src\lib".
                        var relativePath = childDirectory.Replace(basePath, string.Empty).Trim(@"\/".ToCharArray());
                        matchingDirectories.Add(relativePath);
                        RecurseDirectoryMatches(matchingDirectories, basePath, childDirectory, includeExpressions, excludeExpressions,
                            excludeEmptyDirectories);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the directory has no files and no subdirectories. On
        /// DirectoryNotFoundException it falls back to System.IO in the same way as
        /// RecurseDirectoryMatches.
        /// </summary>
        private static bool DirectoryIsEmpty(string directory)
        {
            try
            {
                return !Alphaleonis.Win32.Filesystem.Directory.EnumerateFileSystemEntries(directory).Any();
            }
            catch (DirectoryNotFoundException)
            {
                try
                {
                    return !System.IO.Directory.EnumerateFileSystemEntries(directory).Any();
                }
                catch (PathTooLongException)
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Uses the same two-stage enumeration fallback as RecurseDirectoryMatches, with the same
        /// rethrow rules.
        /// </summary>
        private static void RecurseEmptyDirectories(List<string> emptyDirectories, string basePath, string currentDirectory,
            IList<string> expressions)
        {
            if (string.IsNullOrWhiteSpace(basePath) || string.IsNullOrWhiteSpace(currentDirectory))
            {
                return;
            }

            IEnumerable<string> childDirectories = Alphaleonis.Win32.Filesystem.Directory.EnumerateDirectories(currentDirectory);
            try
            {
                RecurseEmptyDirectoriesInternal(emptyDirectories, basePath, expressions, childDirectories);
            }
            catch (DirectoryNotFoundException)
            {
                childDirectories = Directory.EnumerateDirectories(currentDirectory);
                try
                {
                    RecurseEmptyDirectoriesInternal(emptyDirectories, basePath, expressions, childDirectories);
                    return;
                }
                catch (PathTooLongException)
                {
                }

                throw;
            }
        }

        private static void RecurseEmptyDirectoriesInternal(List<string> emptyDirectories, string basePath, IList<string> expressions,
            IEnumerable<string> childDirectories)
        {
            // A matching empty directory is reported and not descended into. A matching non-empty
            // one is searched for empty descendants. A directory that does not match is skipped
            // along with its whole subtree.
            foreach (var childDirectory in childDirectories)
            {
                if (DirMatches(childDirectory, basePath, expressions))
                {
                    if (DirectoryIsEmpty(childDirectory))
                    {
                        var relativePath = childDirectory.Replace(basePath, string.Empty).Trim(@"\/".ToCharArray());
                        emptyDirectories.Add(relativePath);
                    }
                    else
                    {
                        RecurseEmptyDirectories(emptyDirectories, basePath, childDirectory, expressions);
                    }
                }
            }
        }

        /// <summary>
        /// Patterns are neither trimmed nor checked for a leading "-", so each one is converted as
        /// written and only acts as an include.
        /// </summary>
        public static IList<string> GetEmptyDirectories(string basePath, IEnumerable<string> patterns)
        {
            if (patterns.IsNullOrEmpty())
            {
                return new List<string>();
            }

            var matchGroups = patterns.Select(AntPattern.ConvertAntToRegexString).ToList();

            var emptyDirs = new List<string>();

            RecurseEmptyDirectories(emptyDirs, basePath, basePath, matchGroups);

            return emptyDirs;
        }
        /// <summary>
        /// Returns false for a null or empty pattern list. Callers rely on this: with no exclude
        /// expressions nothing is excluded, and with no include expressions nothing is returned.
        /// </summary>
        public static bool DirMatches(string directory, string basePath, IEnumerable<string> regexPatterns)
        {
            if (regexPatterns.IsNullOrEmpty())
            {
                return false;
            }

            var matched = false;
            foreach (var pattern in regexPatterns)
            {
                // The directory string is reassigned inside the loop, so the base-path removal and
                // trimming apply again on each pass; repeating them on the already reduced string
                // changes nothing further.
                if (!string.IsNullOrEmpty(basePath))
                {
                    directory = directory.Replace(basePath, string.Empty);
                }

                // Trimming makes "\src\lib\" and "src\lib" compare the same against a pattern.
                directory = directory.Trim().Trim(@"\/".ToCharArray());
                var isMatch = Regex.IsMatch(directory, pattern, RegexOptions.IgnoreCase);
                if (isMatch)
                {
                    matched = true;
                    break;
                }

                // A second test on the form returned by AddTrailingPathDelimiter lets a pattern
                // match even when its regex needs a trailing separator after the directory name.
                isMatch = Regex.IsMatch(directory.AddTrailingPathDelimiter(), pattern, RegexOptions.IgnoreCase);
                if (isMatch)
                {
                    matched = true;
                    break;
                }
            }

            return matched;
        }

        /// <summary>
        /// Strips rootPath from the front of the file and tests the relative path against every
        /// exclude pattern. The loop does not stop at the first hit, so each matching exclude
        /// pattern is recorded in the file's log entry.
        /// </summary>
        private bool FindExcludedMatch(string file, IEnumerable<FileMatcherGrouping> groups, string rootPath)
        {
            var path = file;
            if (!string.IsNullOrEmpty(rootPath))
            {
                // Assumes the file path begins with rootPath; the first rootPath.Length characters
                // are cut off without checking.
                path = file.Substring(rootPath.Length);
                // Leading separators are removed only while IsPathRooted reports the remainder as
                // rooted, so "\bin\a.dll" becomes "bin\a.dll" before the relative regex is
                // applied.
                while (Alphaleonis.Win32.Filesystem.Path.IsPathRooted(path) && (path.StartsWith("\\") || path.StartsWith("/")))
                {
                    path = path.Substring(1);
                }
            }

            var matched = false;
            foreach (var group in groups)
            {
                foreach (var antPattern in group.AntPatterns)
                {
                    // A pattern whose conversion yields an empty regex string is skipped and
                    // excludes nothing.
                    var regexStr = AntPattern.ConvertAntToRegexString(antPattern);
                    if (string.IsNullOrEmpty(regexStr))
                    {
                        continue;
                    }

                    var reg = CreateRegex(regexStr, antPattern);

                    if (reg.IsMatch(path))
                    {
                        if (_logFiles)
                        {
                            LogExcludedFile(file, antPattern);
                        }

                        matched = true;
                    }
                }
            }

            return matched;
        }

        /// <summary>
        /// Buckets patterns by base directory. When rootPath is set, every pattern gets rootPath as
        /// its path, so all of them end up in one group.
        /// </summary>
        private IEnumerable<FileMatcherGrouping> GroupPatternsByPath(IEnumerable<string> patterns, string rootPath)
        {
            var groups = new List<FileMatcherGrouping>();
            foreach (var pattern in patterns)
            {
                var path = rootPath;
                if (string.IsNullOrEmpty(path))
                {
                    path = ExtractPath(pattern);
                }

                if (string.IsNullOrEmpty(pattern) || path == null)
                {
                    continue;
                }

                // The first existing group whose Path is a prefix of the new path absorbs the
                // pattern. For example, base paths "src\" and then "src\lib" share the "src\"
                // group.
                var shorterGroup = groups.FirstOrDefault(x => path.StartsWith(x.Path));
                if (shorterGroup == null)
                {
                    // If the new path is a prefix of an existing group's Path, the pattern joins
                    // that group and the group keeps its existing Path.
                    var longerGroup = groups.FirstOrDefault(x => x.Path.StartsWith(path));
                    if (longerGroup == null)
                    {
                        var newGroup = new FileMatcherGrouping(path);
                        newGroup.AntPatterns.Add(pattern);
                        groups.Add(newGroup);
                    }
                    else
                    {
                        longerGroup.AntPatterns.Add(pattern);
                    }
                }
                else
                {
                    shorterGroup.AntPatterns.Add(pattern);
                }
            }

            return groups;
        }

        /// <summary>
        /// Returns the directory part of a pattern, cut back to the last separator before the first
        /// "*" or "?". Any exception is logged and turned into null, which makes
        /// GroupPatternsByPath skip the pattern.
        /// </summary>
        private static string ExtractPath(string regularStr)
        {
            if (regularStr == null)
            {
                return null;
            }

            try
            {
                var path = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(regularStr);

                // find the path before any wildcard indicator of * or ?
                var wildcardInd = path.IndexOfAny("?*".ToCharArray());
                // For a directory part "src\**", the wildcard is at index 4 and the last separator
                // before it is at index 3, so Substring(0, 4) gives "src\". With no separator
                // before the wildcard, LastIndexOf returns -1 and the result is "".
                if (wildcardInd > -1)
                {
                    var separator = Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar;
                    var index = path.LastIndexOf(separator, wildcardInd);
                    path = path.Substring(0, index + 1);
                }

                return path;
            }
            catch (Exception ex)
            {
                Log.Write.Error("File system", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Static cache shared by all instances and guarded by a lock; it is never cleared, so it grows
        /// with each distinct pattern.
        /// </summary>
        private static readonly Dictionary<string, Regex> _patternRegExDictionary = new Dictionary<string, Regex>();

        /// <summary>
        /// The cache is read under the lock, but the Regex is built outside it, so two threads may
        /// both compile the same string; the second store simply overwrites the first.
        /// </summary>
        private static Regex CreateRegex(string regexStr, string originalPattern)
        {
            lock (_patternRegExDictionary)
            {
                if (_patternRegExDictionary.TryGetValue(regexStr, out var cached))
                {
                    return cached;
                }
            }

            Regex reg;
            try
            {
                // RegexOptions.Compiled makes construction slow but matching fast, which suits
                // entries that are reused from the static cache.
                reg = new Regex(regexStr, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                lock (_patternRegExDictionary)
                {
                    _patternRegExDictionary[regexStr] = reg;
                }
            }
            catch (ArgumentException)
            {
                // Reports the Ant pattern the caller wrote rather than the generated regex text.
                throw new InvalidPatternException("Cannot create regular expression from pattern: " + originalPattern);
            }
            return reg;
        }

        /// <summary>
        /// Any failure, including a rethrown enumeration error, is logged and turned into an empty
        /// list. One bad group therefore contributes nothing, while the other groups still run.
        /// </summary>
        private IList<string> GetIncludedFiles(string path, IList<string> patterns, IEnumerable<string> filesToMatch, string rootPath)
        {
            try
            {
                if (filesToMatch == null)
                {
                    // Files found on disk are still passed through MatchFiles, because a directory
                    // mask alone is looser than the full pattern regex.
                    var files = GetFilesMatchingAntPatterns(path, patterns);
                    return MatchFiles(path, patterns, files, rootPath);
                }

                return MatchFiles(path, patterns, filesToMatch, rootPath);
            }
            catch (Exception ex)
            {
                Log.Write.Error("File Matcher",
                    "An error occurred while getting list of included files matching pattern: " + ex.Message);
            }

            return new List<string>();
        }

        /// <summary>
        /// Expands each Ant pattern into directory and mask pairs under the group path. Pairs in
        /// directories that do not exist are skipped. A mask without wildcards is checked with
        /// File.Exists and is not cached; a wildcard mask is enumerated in that directory only, and
        /// the result is cached.
        /// </summary>
        private IList<string> GetFilesMatchingAntPatterns(string path, IEnumerable<string> patterns)
        {
            var matchingFiles = new List<string>();

            var ant = new AntPattern(path);
            foreach (var antPattern in patterns)
            {
                var (expandedPath, errors) = ant.Expand(antPattern);
                // A pattern that fails to expand is logged and skipped, and the remaining patterns
                // still run.
                if (errors.Any())
                {
                    var errMsg = string.Join(Environment.NewLine, errors.Select(x => x.Item1));
                    Log.Write.Error("File Matcher", "Errors occurred while expanding pattern '" + antPattern + "': " + errMsg);
                    continue;
                }

                var patternGroups = expandedPath.GroupBy(p => p.DirectoryPath);
                foreach (var patternGroup in patternGroups)
                {
                    var directory = patternGroup.Key;
                    var dirExists = Alphaleonis.Win32.Filesystem.Directory.Exists(directory);
                    if (!dirExists)
                    {
                        continue;
                    }

                    foreach (var pattern in patternGroup) // these are all for the same path
                    {
                        // look up quickly if we have visited this pattern
                        var directoryMaskCacheKey = pattern.DirectoryPath + ":::" + pattern.FileMask;
                        // A cache hit adds the stored list again, so the same file can appear more
                        // than once in matchingFiles; MatchFiles later keeps a single copy.
                        if (_directoryMaskFileNames.ContainsKey(directoryMaskCacheKey))
                        {
                            matchingFiles.AddRange(_directoryMaskFileNames[directoryMaskCacheKey]);
                        }
                        else
                        {
                            if (!PathUtilities.ContainsWildcard(pattern.FileMask))
                            {
                                var filefilter = PathUtilities.Combine(pattern.DirectoryPath, pattern.FileMask);
                                if (Alphaleonis.Win32.Filesystem.File.Exists(filefilter))
                                {
                                    matchingFiles.Add(filefilter);
                                }

                                continue;
                            }

                            var d = new Alphaleonis.Win32.Filesystem.DirectoryInfo(pattern.DirectoryPath);
                            try
                            {
                                Log.Write.Debug("File Matcher", $"Enumerating files in the directory '{pattern.DirectoryPath}' matching the mask '{pattern.FileMask}'");
                                var fileList = d.EnumerateFiles(pattern.FileMask, System.IO.SearchOption.TopDirectoryOnly).Select(x => x.FullName)
                                    .ToList();
                                matchingFiles.AddRange(fileList);
                                _directoryMaskFileNames.Add(directoryMaskCacheKey, fileList);
                            }
                            catch (Exception ex)
                            {
                                Log.Write.Error("File Matcher", $"An error occurred while enumerating files in the directory '{pattern.DirectoryPath}' matching the mask '{pattern.FileMask}': {ex.Message}");
                                // Rethrown after logging, so GetIncludedFiles discards every file
                                // this call had already gathered for the group.
                                throw;
                            }
                        }
                    }
                }
            }

            return matchingFiles;
        }

        /// <summary>
        /// Filters the candidate paths through each pattern's regex and returns each matching file
        /// once. When logging is on, it also records which patterns matched each file.
        /// </summary>
        private IList<string> MatchFiles(string path, IList<string> patterns, IEnumerable<string> filesToMatch, string rootPath)
        {
            var hasRoot = !string.IsNullOrWhiteSpace(rootPath);
            var fileList = filesToMatch.ToList();
            List<string> matches = null;
            HashSet<string> matchesSet = null;
            // Above 20 candidates a HashSet replaces the List for the duplicate check, trading
            // List's input order for constant-time lookups; HashSet enumeration order is not
            // guaranteed.
            if (fileList.Count > 20)
            {
                matchesSet = new HashSet<string>();
            }
            else
            {
                matches = new List<string>();
            }

            var capacityReached = false;
            var filesLogged = 0;
            foreach (var file in fileList)
            {
                // if its already been matched then we have already logged the file
                if (matchesSet == null)
                {
                    if (matches.Contains(file))
                    {
                        continue;
                    }
                }
                else
                {
                    if (matchesSet.Contains(file))
                    {
                        continue;
                    }
                }

                var fileMatched = false; // tracks that this file has been matched so it is not resolved twice

                foreach (var antPattern in patterns)
                {
                    var pattern = antPattern;
                    // With a root, a pattern that begins with rootPath is made relative by
                    // removing it; otherwise a single leading slash or backslash is dropped.
                    if (hasRoot)
                    {
                        if (pattern.StartsWith(rootPath))
                        {
                            pattern = pattern.Substring(rootPath.Length);
                        }
                        else if (pattern.StartsWith("\\") || pattern.StartsWith("/"))
                        {
                            pattern = pattern.Substring(1);
                        }
                    }

                    var regexStr = AntPattern.ConvertAntToRegexString(pattern);
                    if (string.IsNullOrEmpty(regexStr))
                    {
                        continue;
                    }

                    var reg = CreateRegex(regexStr, pattern);
                    var isMatch = false;

                    // With both a root and a group path, the full path is not tested, and a file
                    // outside the group path is skipped for this pattern.
                    if (!hasRoot || string.IsNullOrEmpty(path))
                    {
                        isMatch = reg.IsMatch(file);
                    }
                    else
                    {
                        if (!file.StartsWith(path))
                        {
                            continue;
                        }
                    }

                    if (!isMatch) // didn't match full path, so try relative path
                    {
                        // For group path "C:\ws" and file "C:\ws\src\a.cs", removing the path and
                        // the leading backslash gives "src\a.cs". Replace removes every occurrence
                        // of the path, not only the prefix.
                        var fileRelPath = string.IsNullOrEmpty(path) ? file : file.Replace(path, string.Empty);
                        while (fileRelPath.StartsWith("/") || fileRelPath.StartsWith("\\"))
                        {
                            fileRelPath = fileRelPath.Substring(1);
                        }

                        isMatch = reg.IsMatch(fileRelPath);
                    }

                    if (isMatch)
                    {
                        // fileMatched keeps the file from being added twice when several patterns
                        // match it, while the logging below still records every matching pattern.
                        if (!fileMatched)
                        {
                            if (matchesSet == null)
                            {
                                matches.Add(file);
                            }
                            else
                            {
                                matchesSet.Add(file);
                            }

                            fileMatched = true;
                        }

                        if (_logFiles)
                        {
                            FileLog fileLog;

                            if (!_loggedFiles.TryGetValue(file, out fileLog))
                            {
                                fileLog = new FileLog(file, new[] { pattern });
                                // Counted even when capacity is full, so _fileCount can exceed the
                                // number of logged entries.
                                filesLogged++;

                                if (_loggedFiles.Count < _maxLogCount)
                                {
                                    _loggedFiles.Add(file, fileLog);
                                }
                                else
                                {
                                    capacityReached = true;
                                }
                            }
                            else
                            {
                                // The pattern recorded is the form left after root stripping, so
                                // GetLoggedFilesForPattern must be queried with that same string.
                                fileLog.MatchedByPatterns.Add(pattern);
                            }
                        }
                    }
                }
            }

            _allFilesLogged = !capacityReached;
            _fileCount = filesLogged;
            // Exactly one of the two collections is non-null, as chosen by the size check above.
            return matches ?? matchesSet.ToList();
        }

        /// <summary>
        /// Records an exclusion only for files that already have a log entry, meaning they were
        /// matched and fitted under the capacity.
        /// </summary>
        private void LogExcludedFile(string file, string pattern)
        {
            if (_loggedFiles.TryGetValue(file, out FileLog fileLog))
            {
                fileLog.ExcludedByPatterns.Add(pattern);
            }
        }

        /// <summary>
        /// Filters log entries by exact, case-sensitive string equality on the pattern. Exclude
        /// patterns are stored without their "-", so they must be passed without it. Throws if the
        /// matcher was created with logging off.
        /// </summary>
        public (IList<FileLog>, bool allFilesLogged, int fileCount) GetLoggedFilesForPattern(string pattern,
            bool isExcludePattern)
        {
            if (!_logFiles)
            {
                throw new InvalidOperationException("Cannot get logged files when logging is disabled");
            }

            var files = new List<FileLog>();
            foreach (var keyValuePair in _loggedFiles)
            {
                var fileLog = keyValuePair.Value;
                if (isExcludePattern)
                {
                    if (fileLog.ExcludedByPatterns.Contains(pattern))
                    {
                        files.Add(fileLog);
                    }
                }
                else
                {
                    if (fileLog.MatchedByPatterns.Contains(pattern))
                    {
                        files.Add(fileLog);
                    }
                }
            }

            return (files, _allFilesLogged, _fileCount);
        }

        #region IDisposable

        public void Dispose()
        {
            // Clears only the directory listing cache; the logged file records and the static
            // regex cache stay.
            _directoryMaskFileNames?.Clear();
        }

        #endregion IDisposable
    }

    /// <summary>
    /// One base directory plus the include or exclude patterns that GroupPatternsByPath placed
    /// under it.
    /// </summary>
    public class FileMatcherGrouping
    {
        public FileMatcherGrouping(string path)
        {
            Path = path;
            AntPatterns = new List<string>();
        }

        #region Public Properties

        public IList<string> AntPatterns { get; private set; }
        public string Path { get; set; }

        #endregion Public Properties
    }

}
