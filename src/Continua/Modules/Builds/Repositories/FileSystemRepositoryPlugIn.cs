/*
 * Treats a folder on the server as a source repository: each poll compares that folder with the
 * repository cache folder and reports the differences as at most one changeset. GetNewChangesets
 * drives the poll. It turns the user's include and exclude patterns into regexes and adds the
 * built-in exclusions. It then hands both to FileSystemComparer and passes any differences to
 * FileSystemSynchroniser, which returns the changeset. The built-in regexes live in static fields
 * shared by every instance, and user pattern regexes are cached process-wide by their regex text.
 * GetFileLastWriteTimeDictionary applies the same built-in exclusions when listing a folder's
 * files with their UTC write times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Repositories.FileSystemRepository;
using Continua.Shared.Collections;
using Continua.Shared.Configuration;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories {
    /// <summary>
    /// DirectoryPath identifies the repository, while the option properties below only change how
    /// each poll compares and filters the two folders.
    /// </summary>
    [Serializable]
    [PlugInAttribute("File System", "File System", "Simple source repository for using a folder on the server as the source repository", HelpUrlKey="FileSystemRepositoryPlugInHelp", HelpUrlResource="Continua.Modules.Builds.Repositories.Resources")]
    public class FileSystemRepositoryPlugIn : RepositoryPlugIn, IFileAwareRepositoryPlugIn {
        /// <summary>
        /// The directory separator that starts the relative paths, as a regex.
        /// </summary>
        private static readonly string _separator = Regex.Escape(System.IO.Path.DirectorySeparatorChar.ToString());
        /// <summary>
        /// Built-in file exclusions, matched against paths relative to the repository root that
        /// start with the directory separator. The anchored entries only hit those names in the root
        /// folder itself; the lock-file patterns match at any depth.
        /// </summary>
        private static readonly string[] _fileExclusions = new string[]{
                ("^" + _separator + Regex.Escape("._Continua_CI_empty_changeset_marker") + "$"),
                ("^" + _separator + Regex.Escape("._Continua_CI_file_info_store") + "$"),
                ("^" + _separator + Regex.Escape("._Continua_CI_directory_list_store") + "$"),
                ("^" + _separator + Regex.Escape("._Continua_CI_timestamp_dictionary") + "$"),
                (_separator + ".hgignore$"),
                (@"\.fb[7-9]lck$"),
                (@"\.at[4-6]lck$")};
        /// <summary>
        /// Log file patterns kept apart so they can be left out of the exclusion set when
        /// IncludeSelneLioLogFiles is ticked.
        /// </summary>
        private static readonly string[] _fbLogFileExclusions = new string[]{
                (@"\.fbl[7-9]$"),
                (@"\.log[4-6]$")};
        /// <summary>
        /// Relative directory paths start with the separator, so this matches any path whose first
        /// segment begins with .hg. For example, "\.hg\store" matches but "\src\.hg" does not.
        /// </summary>
        private static readonly string[] _folderExclusions = new string[]{
                ("^" + _separator + @"\.hg")};
        /// <summary>
        /// Compiled once when the type loads and reused by all instances and threads, since a Regex
        /// can be shared for matching.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex[] _fileExclusionRegExs = _fileExclusions.Select(x => new System.Text.RegularExpressions.Regex(x, System.Text.RegularExpressions.RegexOptions.Compiled)).ToArray();
        private static readonly System.Text.RegularExpressions.Regex[] _fbLogFileExclusionRegExs = _fbLogFileExclusions.Select(x => new System.Text.RegularExpressions.Regex(x, System.Text.RegularExpressions.RegexOptions.Compiled)).ToArray();
        private static readonly System.Text.RegularExpressions.Regex[] _folderExclusionRegExs = _folderExclusions.Select(x => new System.Text.RegularExpressions.Regex(x, System.Text.RegularExpressions.RegexOptions.Compiled)).ToArray();
        /// <summary>
        /// Cache of user pattern regexes keyed by regex text, compiled case-insensitively; nothing
        /// in this class removes entries, so it grows with each distinct pattern seen.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> _patternRegExDictionary = new ConcurrentDictionary<string, Regex>();

        [PlugInProperty("Location", "Path", Description="Directory to monitor for changes.", IsRequired = true, IsIdentifying = true, Validation = PluginValidationType.Path, Protected = "Changing the Path will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string DirectoryPath { get; set; }

        [PlugInProperty("Options", "Recursive", Description = "Recursively check all subdirectories.", Type = PlugInPropertyType.Boolean)]
        public bool Recursive { get; set; }

        [PlugInProperty("Options", "Include reparse points", Description = "Follow junctions and symbolic links treating them as normal directories and files.", Type = PlugInPropertyType.Boolean)]
        public bool IncludeReparsePoints { get; set; }

        [PlugInProperty("Options", "Include FB and AT Log Files", Description = "Tick to include .fbl[7-9] and .log[4-6] files when synchronising.", HoverInformation = "SelneLio and Automise log files are locked for read access when open and an error will be raised when synchronising. They are therefore excluded by default.", Type = PlugInPropertyType.Boolean)]
        public bool IncludeSelneLioLogFiles { get; set; }

        [PlugInProperty("Changeset Details", "Write changeset details to file", Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.", HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.", Type = PlugInPropertyType.Boolean, Order = 900)]
        public override bool ChangesetDetailsFileRequired { get; set; }

        [PlugInProperty("Changeset Details", "Include list of changed files in changeset details file", Type = PlugInPropertyType.Boolean, Order = 901, Default="True")]
        [VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True")]
        public override bool IncludeFileListInChangesetDetailsFile { get; set; }

        [PlugInProperty("Options", "Preserve original file modified timestamps when copying files to agent workspace", Type = PlugInPropertyType.Boolean, Order = 902, Default="False")]
        public override bool PreserveFileTimestamps { get; set; }

        public override string GetRepoUrl() {
            return DirectoryPath;
        }

        public override string GetDescription() {
            return "File System: " + DirectoryPath;
        }

        public override string GetRepoTypeName() {
            return "File System";
        }
        
        /// <summary>
        /// These are the same two store file names that the built-in exclusions hide from
        /// comparison.
        /// </summary>
        public override List<string> GetCacheIgnorePatterns() {
            return new List<string>(new[]{"._Continua_CI_file_info_store", "._Continua_CI_directory_list_store"});
        }

        public override bool SupportsDelayedCacheCommit {
            get { return false; }
        }
        
        /// <summary>
        /// A missing folder is reported by throwing, so callers get the message instead of a false
        /// result.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context) {
            if (!Directory.Exists(DirectoryPath)) {
                throw new ValidationException(DirectoryPath + " does not exist.");
            }

            return true;
        }

        /// <summary>
        /// Splits on CR and LF separately, so CRLF text leaves empty entries that
        /// RemoveEmptyEntries drops. Each trimmed line is either a raw regex after a "re:" prefix
        /// or an Ant pattern converted to regex text. Results are deduplicated by regex text, and a
        /// null or blank input gives an empty list.
        /// </summary>
        private List<Regex> ConvertPatternsToRegExPatterns(string pathPatterns, string repositoryName, string patternType) {
            var pattern2RegexDictionary = new Dictionary<string, Regex>();
            if (string.IsNullOrWhiteSpace(pathPatterns)) return new List<Regex>();
            foreach (var pattern in pathPatterns.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())) {
                // The "re:" prefix check is case-sensitive. For example, "re: \.tmp$" becomes the
                // regex text "\.tmp$", and any other line goes through
                // AntPattern.ConvertAntToRegexString.
                string regExString = pattern.StartsWith("re:") ? pattern.Substring(3).Trim() : AntPattern.ConvertAntToRegexString(pattern);

                // Two lines that produce the same regex text, for example the same Ant pattern
                // written twice, yield one entry.
                if (pattern2RegexDictionary.ContainsKey(regExString)) continue;
                // Reusing the cached instance avoids compiling the same pattern again on every
                // poll.
                if (_patternRegExDictionary.TryGetValue(regExString, out var cachedRegex)) {
                    pattern2RegexDictionary[regExString] = cachedRegex;
                    continue;
                }
                Regex regex = null;
                // A bad user regex is logged and skipped rather than failing the whole poll, so
                // the remaining patterns still apply.
                try {
                    regex = new Regex(regExString, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
                catch (ArgumentException ex) {
                    Log.Write.Warning("File System Repository", $"The regex pattern '{regExString}' extracted from the {patternType} pattern '{pattern}' for repository {repositoryName} could not be parsed and will be skipped. Error: {ex.Message}");
                    continue;
                }
                // If another thread added the same key first, TryAdd leaves its entry in place and
                // this call still uses its own equivalent regex.
                _patternRegExDictionary.TryAdd(regExString, regex);
                pattern2RegexDictionary[regExString] = regex;
            }
            return pattern2RegexDictionary.Values.ToList();
        }

        /// <summary>
        /// When the log files are included, this returns the shared static array itself. Otherwise
        /// it returns a new array of nine regexes: the seven built-in file exclusions followed by
        /// the two log-file patterns.
        /// </summary>
        private Regex[] GetFileExclusionRegexPatterns() {
            var fileExclusionRegExs = _fileExclusionRegExs;
            return IncludeSelneLioLogFiles ? _fileExclusionRegExs : fileExclusionRegExs.Concat(_fbLogFileExclusionRegExs).ToArray();
        }
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache) {
            var sw = Stopwatch.StartNew();

            // A null DirectoryPath stays null here and is rejected by the blank check below, as is
            // a path of only whitespace.
            string trimmedDirectoryPathWithTrailingDirectorySeparator = DirectoryPath?.Trim().RemoveTrailingPathDelimiter();
            if (string.IsNullOrWhiteSpace(trimmedDirectoryPathWithTrailingDirectorySeparator)) {
                throw new RepositoryPlugInExecutionException($"The directory path '{trimmedDirectoryPathWithTrailingDirectorySeparator}' for file system repository '{context.RepositoryName}' is not valid.");
            }

            var source = FileSystemOperations.GetValidSourceDirectoryInfo(context, trimmedDirectoryPathWithTrailingDirectorySeparator);
            var destination = FileSystemOperations.GetValidDestinationDirectoryInfo(context, cache);
            var changesets = new List<IChangeset>();

            context.SetCurrentOperation("Translating include and exclude patterns");

            var translatedExcludePatterns = ConvertPatternsToRegExPatterns(context.PathExcludePatterns, context.RepositoryName, "path exclude");
            var translatedIncludePatterns = ConvertPatternsToRegExPatterns(context.PathIncludePatterns, context.RepositoryName, "path include");
            var fileExclusions = GetFileExclusionRegexPatterns();

            context.SetCurrentOperation("Comparing folders");
            // The built-in file and folder exclusions are passed separately from the user's
            // include and exclude patterns.
            var diffs = FileSystemComparer.CompareFolders(context, source, destination, Recursive, IncludeReparsePoints, fileExclusions, _folderExclusionRegExs, translatedIncludePatterns, translatedExcludePatterns);

            // Captured before the stopwatch restarts, so the later log line reports
            // synchronisation time and comparison time separately.
            var comparisonRuntime = sw.ElapsedMilliseconds;
            Log.Write.Debug("File System Repository", $"Take taken to compare folders '{source.FullName}' and '{destination.FullName}' for file system repository '{context.RepositoryName}' was {comparisonRuntime}ms.");

            sw.Restart();

            if (!diffs.Exist) {
                Log.Write.Debug("File System Repository", $"No differences found between folders '{source.FullName}' and '{destination.FullName}' for file system repository '{context.RepositoryName}'.");
                // A LastChangeSetID of -1 is taken as no changeset yet recorded. The repository
                // then gets a synthetic initial changeset on a "default" branch, with the current
                // UTC ticks as its id, even though nothing changed.
                if (context.LastChangeSetID == -1) {
                    context.SetCurrentOperation("Creating initial changeset");

                    var initialBranch = context.BranchFactory.Create("default",null);
                    changesets.Add(context.ChangesetFactory.Create(initialBranch, "Continua", DateTime.UtcNow, DateTime.UtcNow.Ticks.ToString(), "Continua CI initial changeset detection", null, true, 0));
                    cache.CreateDummyFileForEmptyChangeset();
                    // Setting the id to 1 means a later poll with no differences returns an empty
                    // list instead of another initial changeset.
                    context.LastChangeSetID = 1;
                }
                return changesets;
            }

            var diffTotal = diffs.Total;
            Log.Write.Debug("File System Repository",
                string.Format(
                    "Total differences between folders '{0}' and '{1}' for file system repository '{2}' was {3}.",
                    source.FullName, destination.FullName, context.RepositoryName, diffTotal));

            context.SetCurrentOperation("Syncronising folders");
            // The synchroniser always returns a changeset object, which is filtered below.
            IChangeset changeset = FileSystemSynchroniser.SyncFolders(context, source, destination, diffs);
            Log.Write.Debug("File System Repository",
                string.Format(
                    "Take taken to synchronise folders '{0}' and '{1}' for file system repository '{2}' was {3}ms. Comparison was {4}ms. Total differences was {5}",
                    source.FullName, destination.FullName, context.RepositoryName, sw.ElapsedMilliseconds, comparisonRuntime, diffTotal));

            // A changeset with no files is still reported when it carries an error message, so
            // sync failures surface rather than vanish.
            if (changeset.FileCount > 0 || !string.IsNullOrWhiteSpace(changeset.ErrorMessage))
                changesets.Add(changeset);

            return changesets;
        }

        /// <summary>
        /// Both this and UpdateToChangeset do no work here and report success.
        /// </summary>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache) {
            return true;
        }

        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            return true;
        }

        /// <summary>
        /// The cache is treated as invalid when its folder is missing or the revision check throws.
        /// A ProcessException counts as invalid without logging, while any other exception is
        /// logged first.
        /// </summary>
        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (!Directory.Exists(cache.Folder)) return false;
            try {
                return cache.RevisionExists();
            }
            catch (ProcessException) {
                return false;
            }
            catch (Exception e) {
                Log.Write.Error("File system repository", $"An error occurred while checking the repository cache folder at '{cache.Folder}' for file system repository '{context.RepositoryName}: {e.ToDetailedString()}");
                return false;
            }
        }

        /// <summary>
        /// Relative keys are cut at the root length, so they keep a leading separator when
        /// rootDirectory has no trailing one, which the anchored exclusions expect. For example,
        /// root "C:\ws" and file "C:\ws\a\b.txt" give the key "\a\b.txt".
        /// </summary>
        public override Dictionary<string,DateTime> GetFileLastWriteTimeDictionary(IRepositoryExecutionContext context, string rootDirectory) {
            var rootStartIndex = rootDirectory.Length;
            var lastWriteTimeDictionary = new Dictionary<string, DateTime>();
            var fexs = GetFileExclusionRegexPatterns();
            foreach (var fileSystemInfo in PathUtilities.EnumerateFileSystemInfosSafe(rootDirectory,"*")) {
                // Reparse points are skipped here whatever the IncludeReparsePoints setting is.
                if (fileSystemInfo.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint)) continue;
                // The length check keeps Substring in range; entries that are not files add
                // nothing.
                if (fileSystemInfo is FileInfo fsi && fsi != null && fsi.FullName.Length >= rootStartIndex)
                {
                    var relativePath = fsi.FullName.Substring(rootStartIndex);

                    if (fexs.Any(e => e.IsMatch(relativePath)))
                    {
                        continue;
                    }

                    // A file directly in the root has the root itself as its directory, which
                    // gives an empty relative path that no folder exclusion matches. A file under
                    // "C:\ws\.hg\store" gives "\.hg\store", which is excluded.
                    var relativeDirectoryPath = fsi.DirectoryName.Length >= rootStartIndex ? fsi.DirectoryName.Substring(rootStartIndex) : string.Empty;

                    if (_folderExclusionRegExs.Any(e => e.IsMatch(relativeDirectoryPath)))
                    {
                        continue;
                    }

                    // Keys come from unique full paths, so the indexer only ever adds; times are
                    // UTC so they compare alike across machines.
                    lastWriteTimeDictionary[relativePath] = fsi.LastWriteTimeUtc;
                    continue;
                }
            }

            return lastWriteTimeDictionary;
        }
    }
}
