/*
 * Manages a Mercurial working copy in a server folder that serves as the cached copy of one
 * repository: it initialises it, commits snapshot files with automated messages, switches
 * branches, queries revisions and files, and cleans or deletes it. Callers run operations inside
 * WithLock, which takes a read, write or upgradeable-read lock keyed by folder path from a static
 * list shared by all instances, and raises the _locked flag that the guarded methods demand.
 * Include patterns narrow status and commit, while exclude patterns are written into a .hgignore
 * before hg operations. Case-only renames are handled by moving files into temporary folders and
 * later moving them back under their new names. Creating a fresh cache or removing one publishes
 * an agent cache delete message so agents resync every file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.Caching
{
    /// <summary>
    /// The repository is used to locate, manage and update the physical copies
    /// that are cached on the Continua server
    /// </summary>
    public class RepositoryCache : IRepositoryCache
    {
        /// <summary>
        /// Static, so every instance in the process shares it; locks are taken per folder path, so
        /// two instances for the same Folder exclude each other while different folders proceed
        /// independently.
        /// </summary>
        private static readonly ReadWriteLockList<string> _cacheFolderLockList = new ReadWriteLockList<string>(LockRecursionPolicy.NoRecursion);
        private readonly Mercurial _mercurial;
        private readonly IStoppable _stoppable;
        private readonly IMessageBroker _messaging;
        /// <summary>
        /// True only while WithLock is running; the methods that check it throw
        /// RepositoryCacheLockedException otherwise, so they must be called from inside a WithLock
        /// action.
        /// </summary>
        private bool _locked;
        private readonly Guid _repoId;

        private readonly List<string> _excludePatterns;
        private readonly List<string> _includePatterns;

        private readonly ILogger _log;
        private readonly CancellationTokenSource _cancellationTokenSource;


        public RepositoryCache(Guid repoId, string path, IStoppable stoppable, IMessageBroker messaging, ILogger log,
            IServerInfo serverInfo = null, List<string> includePatterns = null, List<string> excludePatterns = null,
            CancellationTokenSource cancellationTokenSource = null)
        {
            _stoppable = stoppable;
            _messaging = messaging;
            _log = log;
            _locked = false;
            Folder = path;
            _repoId = repoId;
            // The caller's lists are copied, so later changes to them do not alter this cache's
            // filtering; a null argument leaves an empty list.
            _excludePatterns = new List<string>();
            if (excludePatterns != null)
            {
                _excludePatterns.AddRange(excludePatterns);
            }
            _includePatterns = new List<string>();
            if (includePatterns != null)
            {
                _includePatterns.AddRange(includePatterns);
            }

            // These constructor arguments are defaults; when serverInfo is supplied, its code
            // page, UTF-8 flag and clone, pull and export timeouts replace them.
            _mercurial = new Mercurial(null, 1252, false);
            if (serverInfo != null)
            {
                _mercurial.CodePage = serverInfo.RepoCacheCodePage;
                _mercurial.UseUTF8 = serverInfo.RepoCacheUseUTF8;
                _mercurial.CloneTimeoutInSeconds = serverInfo.RepoCacheCloneTimeoutInSeconds;
                _mercurial.PullTimeoutInSeconds = serverInfo.RepoCachePullTimeoutInSeconds;
                _mercurial.ExportTimeoutInSeconds = serverInfo.RepoCacheExportTimeoutInSeconds;
            }

            // May be null; it is handed unchanged to the lock list in WithLock.
            _cancellationTokenSource = cancellationTokenSource;
        }

        public string Folder { get; set; }

        public bool RevisionExists()
        {
            // Needs the lock, because MostRecentRevisionHash checks it; true when hg gives a
            // non-blank hash with no branch specified.
            return !string.IsNullOrWhiteSpace(MostRecentRevisionHash());
        }

        public string MostRecentRevisionHash(string branch = null)
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            // The sanitised name is looked up case-insensitively among the cache's branches so hg
            // receives the stored spelling, e.g. "Release" finds "release"; if nothing matches,
            // match is null and the call proceeds as if no branch had been given.
            if (!string.IsNullOrEmpty(branch))
            {
                branch = _mercurial.SanitiseBranch(branch);
                string match = _mercurial.Branches(Folder, false).Find(
                    x => x.Equals(branch, StringComparison.OrdinalIgnoreCase));
                branch = match;
            }

            return _mercurial.MostRecentRevisionHash(Folder, branch);
        }

        public string GetWorkingVcsRevision()
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            return _mercurial.GetWorkingVcsRevision(Folder);
        }

        public void Init()
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            CreateFolderIfMissing();
            // hg init runs only for a folder without a .hg directory, so an existing cache keeps
            // its history and only a fresh cache triggers the agent cache delete message.
            if (!this.RepositoryCacheExists())
            {
                _mercurial.Init(Folder);
                // We need to clear the agent caches so it will sync all the files
                _messaging.Publish(new AgentCacheUpdateMessage(_repoId, AgentCacheUpdateType.Delete));
            }
        }

        public void CreateFolderIfMissing()
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
        }

        public void CreateDummyFileForEmptyChangeset()
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            CreateFolderIfMissing();

            // Ensure that we create at least one file in the repository, to avoid an empty repository
            string dummyFile = PathUtilities.Combine(Folder, "._Continua_CI_empty_changeset_marker");
            // Written only when absent, so repeat calls leave an existing marker as it is.
            if (!File.Exists(dummyFile))
            {
                File.WriteAllText(dummyFile, "# dummy file created by Continua to allow empty changeset");
            }
        }

        public void AddAndCommitFiles(string repositoryName, string revision = null, string branch = null,
            string comment = null, bool prepareBranch = false, bool isIntermediateCommit = false)
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            CreateFolderIfMissing();

            // A branch is prepared only when the cache is created here; for an existing cache
            // prepareBranch has no effect.
            if (!this.RepositoryCacheExists())
            {
                _mercurial.Init(Folder);

                // If we are creating a repository cache based on a branch then it should be necessary to explicitly
                // create the branch too, which will avoid the warning about creating a new head, when the changeset
                // is created on the server
                if (prepareBranch && branch != null)
                {
                    _log.Debug("Repository Cache",
                        "Preparing branch '{0}' for committing changeset with revision '{1}' to" +
                        " repository '{2}'", branch, revision, repositoryName);
                    PrepareBranch(branch);
                }
            }

            var ignorePath = Path.Combine(Folder, ".hgignore");
            var ignore = new FileInfo(ignorePath);
            // Any existing .hgignore is removed, read-only flag cleared first so it can be
            // deleted, and a fresh one is then built from the exclude patterns; this also clears
            // one left behind by an earlier commit that threw.
            if (ignore.Exists)
            {
                ignore.IsReadOnly = false;
                ignore.Refresh();
                ignore.Delete();
            }

            _mercurial.EnsureIgnoreFile(Folder, _excludePatterns, true);
            var dummy = new List<string> { "._Continua_CI_empty_changeset_marker" };
            // When hg status finds nothing within the include patterns (the marker is passed as a
            // separate list), the marker file is written so the commit has content.
            if (string.IsNullOrWhiteSpace(_mercurial.Status(Folder, _includePatterns, dummy)))
            {
                CreateDummyFileForEmptyChangeset();
            }

            // For repositoryName "Main", revision "42" and branch "dev" the log is "Automated
            // commit by Continua CI from 'Main' repository for revision '42'  on branch 'dev'."
            // with two spaces before "on"; with no revision the branch is ignored and "  - initial
            // commit" is used.
            string commit = revision == null ? " - initial commit" :
                "for revision '" + revision + "' " +
                    (branch == null ? string.Empty : " on branch '" + branch + "'");

            if (isIntermediateCommit)
            {
                commit += " (intermediate commit to allow case-renames)";
            }

            comment = comment == null ? string.Empty : " Comment: " + comment + ".";
            string log = "Automated commit by Continua CI from '" + repositoryName + "' repository " +
                         commit + "." + comment;

            List<string> includePatterns = null;
            // With include patterns set, the marker, changeset details and timestamp dictionary
            // files are added so they are committed with the filtered files; with none, null is
            // passed.
            if (_includePatterns.Count > 0)
            {
                includePatterns = new List<string>(_includePatterns);
                includePatterns.Add("._Continua_CI_empty_changeset_marker");
                includePatterns.Add("_CI_ChangesetDetails.xml");
                includePatterns.Add("._Continua_CI_timestamp_dictionary");
            }

            _mercurial.Commit(Folder, log, includePatterns, true);

            // The ignore file is removed only after a successful commit.
            _mercurial.RemoveIgnoreFile(Folder);
        }

        public static bool RepositoryCacheExists(string path)
        {
            // Only the presence of a .hg subfolder is tested, so working files without .hg count
            // as no cache; this check needs no lock.
            return Directory.Exists(Path.Combine(path, ".hg"));
        }

        public bool RepositoryCacheExists()
        {
            return RepositoryCacheExists(Folder);
        }

        public bool RepositoryCacheIsEmpty()
        {
            try
            {
                // Not guarded by the lock flag; any exception, such as from a folder never
                // initialised, is logged and reported as false.
                return _mercurial.CheckIfEmpty(Folder);
            }
            catch (Exception ex)
            {
                // Its possible that the repository cache has not been initialised yet
                // in which case we won't be able to check if it's empty
                _log.Debug("Repository Cache",
                    "Ignoring exception when checking if repository cache is empty: {0}", ex.Message);
                return false;
            }
        }

        public bool ContainsRevision(string revision)
        {
            _log.Debug("Repository Cache", "Checking RepositoryCache for revision {0}", revision);
            return _mercurial.ContainsRevision(Folder, revision);
        }

        public IEnumerable<string> FileList(string start, string fileExt = "", string branch = "")
        {
            // Starts as an empty array, so a failure while writing the ignore file or locating
            // files yields an empty sequence instead of an exception; the .hgignore written here
            // stays in the folder.
            IEnumerable<string> info = new string[0];
            try
            {
                _mercurial.EnsureIgnoreFile(Folder, _excludePatterns, false);
                info = _mercurial.Locate(Folder, start, fileExt, branch);
            }
            catch (Exception ex)
            {
                _log.Debug("Repository Cache",
                    "An error occurred while retrieving file list for folder '{0}': {1}",
                    Folder, ex.ToDetailedString());
            }
            return info;
        }

        /// <summary>
        /// performs an action with the lock
        /// </summary>
        /// <param name="lockType">operation requiring lock</param>
        /// <param name="action">action to be performed</param>
        public void WithLock(LockType lockType, Action<RepositoryCache> action)
        {
            // Used only in the log messages.
            var lockTypeText = lockType.ToString().DeCamelCase().ToLower();
            string cacheFolder = Folder;

            _log.Debug("Repository Cache", "Waiting to acquire " + lockTypeText + " lock for cache folder '" + cacheFolder + "'.");
            var stopwatch = Stopwatch.StartNew();

            // The "Acquired" message is logged inside the wrapped action, so it appears only once
            // the lock list runs it, after any wait.
            Action invokeAction =  () =>
            {
                _log.Debug("Repository Cache", "Acquired " + lockTypeText + " lock for cache folder '" + cacheFolder + "'.");
                action(this);
            };

            // Raised before the lock is requested and lowered in finally, so guarded methods
            // accept calls from within action and reject them once WithLock returns, including
            // when the action or the lock request throws.
            _locked = true;
            try
            {
                switch (lockType)
                {
                    case LockType.Read:
                        _cacheFolderLockList.WithReadLock(cacheFolder, _cancellationTokenSource, invokeAction);
                        break;
                    case LockType.Write:
                        _cacheFolderLockList.WithWriteLock(cacheFolder, _cancellationTokenSource, invokeAction);
                        break;
                    case LockType.UpgradeableRead:
                        _cacheFolderLockList.WithUpgradableReadLock(cacheFolder, _cancellationTokenSource, invokeAction);
                        break;
                    default:
                        // An unknown lock type throws, and the finally block still lowers the flag
                        // and logs the release.
                        throw new ArgumentOutOfRangeException("lockType", lockType, null);
                }
            }
            finally
            {
                _locked = false;
                // The stopwatch started before the lock request, so the time covers both the wait
                // and the action.
                _log.Debug("Repository Cache", $"Released {lockTypeText} lock for cache folder '{cacheFolder}' after {stopwatch.ElapsedMilliseconds}ms.");
            }
        }

        public void Clean(bool workingFolderOnly = true)
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            // With workingFolderOnly the .hg folder is kept, so history survives and only working
            // files go; false passes no exclusions.
            var excludes = workingFolderOnly ? new List<string> { ".hg" } : null;
            DirectoryHelper.CleanFolder(Folder, excludes);
        }

        public void Remove()
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            try
            {
                // We need to clear the agent caches so it will sync all the files
                _messaging.Publish(new AgentCacheUpdateMessage(_repoId, AgentCacheUpdateType.Delete));
                // The agent delete message goes out before the deletion, so it is sent even when
                // deleting then fails; that failure is logged and rethrown.
                DirectoryHelper.DeleteTree(Folder, false);
            }
            catch (Exception ex)
            {
                _log.Debug("Repository Cache",
                    "An error occurred while attempting to delete repository cache folder '{0}'. Details: {1}", Folder,
                    ex.Message);
                throw;
            }
        }

        public void PrepareBranch(string branch)
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            branch = _mercurial.SanitiseBranch(branch);
            // Unlike MostRecentRevisionHash this match is exact-case; a missing branch is created
            // with hg branch, an existing one is switched to with an update.
            string match = _mercurial.Branches(Folder, false).Find(x => x.Equals(branch));

            if (match == null)
            {
                _mercurial.Branch(Folder, branch);
            }
            else
            {
                // if we're in the correct branch, no action is required
                // but if not we need to update to the correct one
                _mercurial.Update(Folder, null, branch);
            }
        }

        public List<(string, string)> MoveAnyCaseRenamedFilesToTemporaryFolder(List<string> modifiedVcsFiles)
        {
            // Each pair holds a temporary path and the path it must later be renamed back to by
            // RenameTemporaryFiles; the marker file is added to the exclusions while hg status
            // runs.
            var renamedPaths = new List<(string, string)>();

            var excludeIncludingTemporaryAndDummyFiles = new List<string>(_excludePatterns);
            excludeIncludingTemporaryAndDummyFiles.Add("._Continua_CI_empty_changeset_marker");

            _log.Debug("Repository Cache", "Getting list of modified files for repository cache at " + Folder);
            _mercurial.EnsureIgnoreFile(Folder, excludeIncludingTemporaryAndDummyFiles);

            // This list will be based on case-sensitivity by default, which means the list will ONLY contain files
            // that have changed both their name and case.
            // dirstate is the list of files that hg compares (case-sensitively) with what is on the filesystem.
            // It doesn't include ignored files.
            // E.g. if you rename Temp.txt to TEMP.txt with --after and then change that file, both TEMP.txt and
            // Temp.txt will show up as modified in hg status even though they are the same physical file.
            // If you rename the file with --after and there are no other changes then Temp.txt will show instead as
            // *removed* while TEMP.txt will show as *modified*. This is the case even if we remove the -i option.
            List<string> modifiedWorkingFiles = _mercurial.GetModifiedWorkingFiles(Folder, _includePatterns);
            _log.Debug("Repository Cache", string.Format(
                "Got list of {0} modified files for repository cache at {1}", modifiedWorkingFiles.Count, Folder));
            // Except compares case-sensitively and drops entries hg already reports as modified,
            // leaving entries of modifiedVcsFiles that hg does not see as changed, the candidates
            // for a case-only rename.
            foreach (string modifiedWorkingFile in modifiedVcsFiles.Except(modifiedWorkingFiles))
            {
                _log.Debug("Repository Cache",
                    "Checking if the file " + modifiedWorkingFile + " has been case-renamed for repository at " +
                    Folder);
                List<string> equivalentCaseInsensitiveFiles = _mercurial.GetStoredFilePaths(Folder, modifiedWorkingFile);
                foreach (string equivalentCaseInsensitiveFile in equivalentCaseInsensitiveFiles)
                {
                    // Names are compared after trimming, so a stored "docs/readme.md" differs from
                    // "Docs/README.md" and is moved, while an identical stored path is left alone.
                    if (!string.IsNullOrEmpty(equivalentCaseInsensitiveFile) &&
                        equivalentCaseInsensitiveFile.Trim() != modifiedWorkingFile.Trim())
                        // The file is present, but with a different case to as modified in the working folder
                    {
                        // A new GUID folder per file keeps temporary paths apart, e.g.
                        // "Docs/README.md" goes to "_ci_rename_<guid>/Docs/README.md".
                        string renamedPath = PathUtilities.Combine(
                            string.Format("_ci_rename_{0}", Guid.NewGuid()),
                            modifiedWorkingFile.Trim());
                        _log.Debug("Repository Cache",
                            "Renaming the file " + equivalentCaseInsensitiveFile.Trim() + " to temporary path at " +
                            renamedPath + " for repository at " + Folder + " as it has been case-renamed.");
                        try
                        {
                            _mercurial.Rename(Folder, equivalentCaseInsensitiveFile.Trim(), renamedPath);
                            // The pair is added only after the rename succeeds; a failed rename is
                            // logged, adds no pair and is not retried later.
                            renamedPaths.Add((renamedPath, modifiedWorkingFile.Trim()));
                        }
                        catch (ProcessException pex)
                        {
                            _log.Error("Repository Cache",
                                "An error occurred while renaming the case-renamed file " +
                                equivalentCaseInsensitiveFile + " to temporary path at " + renamedPath +
                                " for repository at " + Folder + ": " + pex.Message);
                            // Continue
                        }
                    }
                }
            }

            _mercurial.RemoveIgnoreFile(Folder);

            return renamedPaths;
        }

        public void RenameTemporaryFiles(List<(string, string)> renamedPaths)
        {
            var excludeIncludingTemporaryFiles = new List<string>(_excludePatterns);
            excludeIncludingTemporaryFiles.Add("._Continua_CI_empty_changeset_marker");
            _mercurial.EnsureIgnoreFile(Folder, excludeIncludingTemporaryFiles);

            // A failed rename is logged and the temporary folder is then kept.
            foreach (var renamedPath in renamedPaths)
            {
                try
                {
                    // Moves each temporary path to its target, which carries the new case.
                    _mercurial.Rename(Folder, renamedPath.Item1, renamedPath.Item2);
                }
                catch (ProcessException pex)
                {
                    _log.Error("Repository Cache", "An error occurred while renaming the case-renamed " +
                                                            "temporary file " + renamedPath.Item1 + " to " + renamedPath.Item2 +
                                                            " for repository at " + Folder + ": " + pex.Message);
                    // Continue
                    continue;
                }

                try
                {
                    // This will delete the temporary folder as the last level has been removed by renaming above
                    DirectoryHelper.DeleteTree(PathUtilities.GetDirectoryName(PathUtilities.Combine(Folder, renamedPath.Item1)), true);
                }
                catch (Exception ex)
                {
                    _log.Error("Repository Cache",
                        "An error occurred while deleting the temporary folder containing " + renamedPath.Item1 +
                        " for repository at " + Folder + ": " + ex.Message);
                }
            }

            _mercurial.RemoveIgnoreFile(Folder);
        }

        /// <summary>
        /// This method is used to determine whether the <see cref="Repository.ExcludePatterns" /> and
        /// <see cref="Repository.IncludePatterns" /> are valid and will produce the intended results.
        /// </summary>
        public void ValidateFilteringPatterns(string repositoryName)
        {
            if (!_locked)
            {
                throw new RepositoryCacheLockedException("Attempted to call RepositoryCache method when not locked");
            }

            // This method deletes Folder in its finally block whatever the outcome, so it must run
            // on a scratch folder, never on a live cache.
            CreateFolderIfMissing();

            try
            {
                if (!this.RepositoryCacheExists())
                {
                    _mercurial.Init(Folder);
                }

                // The returned ignore file name is used below to strip that path from hg's error
                // lines.
                string ignoreFileName =
                    _mercurial.EnsureIgnoreFile(Folder, _excludePatterns);

                string status = string.Empty;
                try
                {
                    // A clean status means the patterns are accepted and the method returns
                    // normally after the folder is deleted.
                    status = _mercurial.Status(Folder, _includePatterns);
                }
                catch (ProcessException ex)
                {
                    _log.Debug("Repository Validation",
                        "The hg status command returned an error when validating repository '{0}'. Message: {1}. Output. {2}",
                        repositoryName, ex.Message, status);

                    // The message text falls back first to the process output and then to the
                    // exception message, so some text is always parsed.
                    if (string.IsNullOrWhiteSpace(status))
                    {
                        status = ex.Output;
                    }

                    if (string.IsNullOrWhiteSpace(status))
                    {
                        status = ex.Message;
                    }

                    var errors = new List<string>();
                    foreach (
                        string line in
                        status.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()))
                    {
                        string processed = line;
                        // Everything up to the first colon after the ignore file name is cut, so
                        // with name F the line "abort: F: bad pattern" becomes "bad pattern";
                        // lines without the name are kept whole.
                        int ignoreFilePathIndex = processed.IndexOf(ignoreFileName);
                        if (ignoreFilePathIndex > -1)
                        {
                            int colonIndex = processed.IndexOf(":", ignoreFilePathIndex + ignoreFileName.Length);
                            if (colonIndex > -1)
                            {
                                processed = processed.Substring(colonIndex + 1).Trim();
                            }
                        }

                        errors.Add(processed);
                    }

                    string errorText = string.Join("<br />", errors);

                    // This exception leaves the try block, so the sibling catch below does not
                    // wrap it.
                    throw new ValidationException(
                        "The following errors occurred when validating the path filters: <br />" + errorText);
                }
                catch (Exception ex)
                {
                    // Only exceptions from the status call other than ProcessException arrive
                    // here; failures from init or the ignore file propagate unwrapped.
                    throw new ValidationException(
                        "An unexpected error occurred when validating the path filters. <br />" + "Details: " +
                        ex.Message);
                }
            }
            finally
            {
                try
                {
                    // Deletion failures are only logged so they do not replace the validation
                    // result or exception.
                    DirectoryHelper.DeleteTree(Folder, false);
                }
                catch (Exception ex)
                {
                    _log.Debug("Repository Validation",
                        "An error occurred while deleting the folder '{0}' used to validate repository '{1}' filter patterns. Message: {2}",
                        Folder, repositoryName, ex.Message);
                }
            }
        }
    }
}
