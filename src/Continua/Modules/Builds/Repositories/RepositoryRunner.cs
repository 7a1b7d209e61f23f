/*
 * Polls one repository through its version-control plug-in for new changesets and commits them
 * into a local repository cache. It also records the newest branch and revision in a shared
 * execution context. GetRepositoryChanges is the entry point: it runs the enabled, manual-polling,
 * resetting and cancellation guards, makes sure the working copy is initialised, then calls
 * GetNewChangesets. GetNewChangesets filters out excluded changesets and, depending on the
 * plug-in, copies revisions across or commits to the cache through UpdateCacheForAllNewChangesets
 * and UpdateToChangeset. The repository object holds the state and current-operation text, while
 * the context holds last-changeset values and two cancellation token sources that are checked
 * between steps. Once its try block is entered, GetRepositoryChanges restores the context after
 * early failures and saves the context data in its finally block.
 */
namespace Continua.Modules.Builds.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using API.Common;
    using API.Repositories;
    using Caching;
    using Changesets;
    using Exceptions;
    using Shared;
    using Shared.Exceptions;
    using Shared.Extensions;
    using Shared.Logging;
    using Shared.Utils;
    using Constants = Shared.Constants.Constants;
    using IObjectExtensions = Shared.Extensions.ObjectExtensions;

    /// <summary>
    /// Each runner is bound to one repository, its cache, its context and a logger, and the
    /// constructor rejects a null for any of them. Every method works on those four objects and not
    /// on any state of its own.
    /// </summary>
    public sealed class RepositoryRunner
    {
        /// <summary>
        /// Shared with the plug-in calls: it carries the last-changeset values, the path patterns,
        /// the repository data to save and the two cancellation token sources.
        /// </summary>
        private readonly IRepositoryExecutionContext _context;
        private readonly Repository _repository;
        private readonly RepositoryCache _repositoryCache;
        private const string _logCategory = "Repository Runner";
        private readonly ILogger _log;

        public RepositoryRunner(ILogger logger, IRepositoryExecutionContext context, Repository repository, RepositoryCache cache)
        {
            _context = context ?? throw new ArgumentNullException(nameof (context), "Context is required");
            _repository = repository ?? throw new ArgumentNullException(nameof (repository), "Repository is required");
            _repositoryCache = cache ?? throw new ArgumentNullException(nameof (cache), "Repository cache is required");
            _log = logger ?? throw new ArgumentNullException(nameof (logger), "Logger is required");
        }

        /// <summary>
        /// With onlyWhenResetting true it looks only at ResetCancelTokenSource, otherwise only at
        /// CancelTokenSource. A null context or null source counts as not cancelled. The two
        /// sources are separate, so a plain stop request does not end steps guarded with true, and
        /// a reset request does not end steps guarded with false.
        /// </summary>
        private bool CheckForCancellation(bool onlyWhenResetting = false) => onlyWhenResetting ? _context?.ResetCancelTokenSource != null && _context.ResetCancelTokenSource.IsCancellationRequested : _context?.CancelTokenSource != null && _context.CancelTokenSource.IsCancellationRequested;

        private void SetState(RepositoryState state) => _repository.SetState(state);

        private RepositoryState GetState() => _repository.GetState();

        private void SetCurrentOperation(string operation) => _repository.SetCurrentOperation(operation);

        private void ResetCurrentOperation() => _repository.SetCurrentOperation(string.Empty);

        /// <summary>
        /// Returns the changesets to report for this poll, possibly empty. For plug-ins that commit
        /// locally, it also brings the cache up to date, and it updates the context's last branch
        /// and revision from the newest changeset. A reset cancellation at any checkpoint returns
        /// an empty list. Exceptions from the plug-in or the cache are not caught here, so they
        /// reach the catch in GetRepositoryChanges.
        /// </summary>
        private List<Changeset> GetNewChangesets()
        {
            var sw = Stopwatch.StartNew();
            var name = _repository.Name;
            var plugin = _repository.PlugIn;
            _context.LastChecked = DateTime.UtcNow;
            // The state on entry is kept so that a reset cancellation at the very end can put it
            // back.
            var state = GetState();
            _log.Debug("Repository Runner", "Getting new changesets for repository '{0}' which is in '{1}' state", name, state);
            SetState(RepositoryState.GettingChangesets);
            // The plug-in receives only the context and the cache, so the repository's path
            // patterns are copied onto the context before the call.
            _context.PathExcludePatterns = _repository.PathExcludePatterns;
            _context.PathIncludePatterns = _repository.PathIncludePatterns;
            // True once a previous changeset ID exists. After Initialise sets the ID to -1, this
            // is false, and UpdateCacheForAllNewChangesets then commits only the default branch of
            // a branch-aware plug-in.
            var isNotFirstChange = _context.LastChangeSetID > -1;
            // Local commits need CheckoutFiles and an ID that is not below -1. For example, IDs -1
            // and 5 both allow a commit, while -2 does not.
            var localCommit = _repository.CheckoutFiles && !(_context.LastChangeSetID < -1);
            SetCurrentOperation("Getting new changesets");
            // The results are materialised into a list so that the exclusion step and the ordering
            // filter can remove items from it.
            var changesets = plugin.GetNewChangesets(
                    _context, _repositoryCache)
                .Select(c => c as Changeset)
                .ToList();
            _log.Debug("Repository Runner", "Finished getting new changesets for repository '{0}'. Number of changesets returned is {1}",
                name, changesets.Count);
            if (CheckForCancellation(true)) return new List<Changeset>();
            if (changesets.Count > 0)
            {
                SetCurrentOperation("Removing excluded changesets");
                _log.Debug("Repository Runner", "Remove changesets which match exclude pattern '{0}' for repository '{1}'", _repository.ChangesetExcludePatterns, name);
                RemoveChangesetsMatchingExcludePattern(changesets);
                _log.Debug("Repository Runner", "Number of changesets for repository '{0}' is {1}",
                    name, changesets.Count);
                // If every changeset was excluded, the repository goes straight back to
                // Initialised. The method returns before LatestCachedUpdate is stamped and before
                // the last branch and revision are touched.
                if (changesets.Count == 0)
                {
                    _log.Debug("Repository Runner", "Repository '{0}' is initialised", name);
                    SetState(RepositoryState.Initialised);
                    return changesets;
                }
                // For this repository type, the VCS revision is used directly as the cache
                // revision, and no cache commit is made.
                if (plugin.GetRepoTypeName() == @"Mercurial")
                {
                    SetCurrentOperation("Updating changeset cache revisions");
                    _log.Debug("Repository Runner", "Updating cache revision on changesets for Mercurial repository '{0}'", name);
                    foreach (var changeset in changesets)
                    {
                        changeset.CacheRevision = changeset.VCSRevision;
                    }
                }
                else
                {
                    // Cache commits happen only when localCommit holds. Otherwise the changesets
                    // keep whatever CacheRevision the plug-in gave them.
                    if (localCommit)
                    {
                        _log.Debug("Repository Runner", "Updating cache for all new changesets for repository '{0}'", name);
                        SetCurrentOperation("Updating cache for new changesets");
                        UpdateCacheForAllNewChangesets(changesets, isNotFirstChange);
                    }
                    if (CheckForCancellation(true)) return new List<Changeset>();
                    // The ordered plug-in assigns OrderNumber values, and only changesets with a
                    // positive number are kept. For example, numbers 3, 0 and -1 leave just the
                    // first. A changeset that UpdateToChangeset marked with -1 after a missing git
                    // revision is also dropped here, because the cache update runs before this
                    // filter.
                    if (plugin is IOrderedChangesetRepositoryPlugIn orderedChangesetRepositoryPlugin)
                    {
                        _log.Debug("Repository Runner", "Re-ordering changesets for repository '{0}'", name);
                        SetCurrentOperation("Re-ordering changesets");
                        var convertedChangesets = changesets.Cast<IChangeset>().ToList();
                        orderedChangesetRepositoryPlugin.UpdateChangesetOrdering(_context, convertedChangesets,
                            _repositoryCache.Folder);
                        changesets = changesets.Where(c => c.OrderNumber > 0).ToList();
                    }
                }
                if (CheckForCancellation(true)) return new List<Changeset>();
                SetCurrentOperation("Setting last changeset details");
                // The newest changeset is the one with the highest OrderNumber, and among equal
                // numbers the latest Created. For example, (2, Monday), (2, Tuesday) and (1,
                // Wednesday) pick the Tuesday one. The query is deferred and runs once for the
                // branch and once for the revision.
                var orderedChangeset = changesets.OrderByDescending(x => x.OrderNumber).ThenByDescending(c => c.Created);
                var latestBranch = orderedChangeset
                    .Select(c => c.Branch).FirstOrDefault();
                // A null branch, an empty branch path or an empty revision leaves the previous
                // context value in place.
                if (latestBranch is object && !string.IsNullOrEmpty(latestBranch.Path))
                {
                    _context.LastChangeSetBranch = latestBranch.Path;
                }
                var latestRevision = orderedChangeset
                    .Select(c => c.VCSRevision).FirstOrDefault();
                if (!string.IsNullOrEmpty(latestRevision))
                {
                    _context.LastChangeSetRevision = latestRevision;
                }
            }
            // The stamp is written even when the plug-in returned no changesets, so it records the
            // last completed check.
            _repository.RepoData.LatestCachedUpdate = DateTime.UtcNow;
            // At this last checkpoint a reset cancellation also restores the state saved on entry.
            // The earlier checkpoints leave the state as it was set during the run.
            if (CheckForCancellation(true))
            {
                SetState(state);
                return new List<Changeset>();
            }
            var logMessage = $"Returning {changesets.Count} new changesets for repository '{name}'. " +
                             $"Time taken: {sw.Elapsed.ToHumanizedSummary(Shared.Extensions.TimeFormat.FullHumanized)}";
            _log.Debug("Repository Runner", logMessage);

            return changesets;
        }

        /// <summary>
        /// Patterns are read one per line, splitting on CR and LF and dropping empty lines. A
        /// single leading slash or backslash is stripped from each pattern so it matches the
        /// relative file paths. A changeset is removed only when every one of its files matches.
        /// </summary>
        private void RemoveChangesetsMatchingExcludePattern(List<Changeset> changesets)
        {
            if (string.IsNullOrEmpty(_repository.ChangesetExcludePatterns)) return;
            var patterns = new List<string>();
            foreach (var p in _repository.ChangesetExcludePatterns.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = p;
                if (value.StartsWith("/") || value.StartsWith("\\"))
                {
                    value = value.Substring(1);
                }
                patterns.Add(value);
            }
            changesets.RemoveAll(c =>
            {
                // A changeset that lists no files is always kept, since there is nothing to match.
                if (!c.Files.Any()) return false;
                IEnumerable<string> matches;
                using (var matcher = new FileMatcher(false, 1000))
                {
                    matches = matcher.GetMatches(patterns, c.Files.Select(x => x.RelativePathAndFile), "");
                }
                // Partial matches keep the changeset. For example, if one of a changeset's two
                // files matches, the count is 1 against 2, so it stays.
                return matches.Count() == c.Files.Count();
            });
        }

        /// <summary>
        /// There are three paths. With delayed commit on a branch-aware plug-in, there is one cache
        /// update per branch at that branch's latest changeset. With delayed commit otherwise,
        /// there is a single update at the overall latest changeset. Without delayed commit, each
        /// changeset is updated in list order. An update that fails throws RepositoryException
        /// unless a plain stop was requested, in which case the failure is ignored and the next
        /// cancellation check returns.
        /// </summary>
        private void UpdateCacheForAllNewChangesets(List<Changeset> changesets, bool updateLatestChangesetForAllBranches)
        {
            var name = _repository.Name;
            var plugin = _repository.PlugIn;
            _log.Debug("Repository Runner", "Updating repository cache for repository '{0}'", name);
            SetState(RepositoryState.UpdatingCache);
            if (plugin.SupportsDelayedCacheCommit)
            {
                _log.Debug("Repository Runner", "Repository '{0}' supports delayed cache commit", name);
                if (plugin is BranchAwareVersionControlPlugIn bavcPlugIn)
                {
                    _log.Debug("Repository Runner", "Repository '{0}' is branch-aware. Updating cache to latest changeset for each branch", name);
                    // Builds the list of branches to visit, one entry per path as DistinctCI
                    // yields them, taken from the changesets in OrderByLatest order.
                    var branches = changesets.OrderByLatest().Select(x => x.Branch).DistinctCI(b => b.Path);
                    foreach (var branch in branches)
                    {
                        // Changesets with no branch never join a branch group. Within a group, the
                        // last entry in OrderByLatestDescending order is the one used.
                        var branchChangesets = changesets.Where(x => x.Branch != null && x.Branch.Path == branch.Path).ToList();
                        var latestChangeset = branchChangesets.OrderByLatestDescending().FirstOrDefault();
                        if (latestChangeset == null) continue;
                        if (CheckForCancellation(false)) return;
                        // When updateLatestChangesetForAllBranches is false, only the branch whose
                        // path equals the plug-in's DefaultBranch, ignoring case, is committed.
                        // The other branches are still visited for the cache-revision copy below.
                        if (updateLatestChangesetForAllBranches || branch.Path.Equals(bavcPlugIn.DefaultBranch, StringComparison.OrdinalIgnoreCase))
                        {
                            _log.Debug("Repository Runner", "Repository '{0}' is branch-aware. Updating cache to latest changeset for branch '{1}' with revision '{2}'",
                                name, branch.Path, latestChangeset.VCSRevision);
                            if (!UpdateToChangeset(latestChangeset) && !CheckForCancellation())
                            {
                                // The error text comes from the ErrorMessage that
                                // UpdateToChangeset stored on the changeset. When that is empty, a
                                // fixed phrase is used instead.
                                var messageDetails = string.IsNullOrEmpty(latestChangeset.ErrorMessage) ? "No changes to commit" : " Details: " + latestChangeset.ErrorMessage;
                                throw new RepositoryException("Error updating to changeset revision " + latestChangeset.VCSRevision + "." + messageDetails);
                            }
                        }
                        if (CheckForCancellation(false)) return;
                        // Every changeset in the branch that shares the latest VCS revision gets
                        // that changeset's CacheRevision. If no update ran for the branch, the
                        // value copied is whatever the latest changeset already held.
                        foreach (var changeset in branchChangesets.Where(x => x.VCSRevision == latestChangeset.VCSRevision))
                        {
                            _log.Debug("Repository Runner", "Updating cache revision '{0}' for changeset on repository '{1}' with VCS revision '{2}' and comment '{3}' " +
                                    "to cache revision '{4}' from latest changeset with comment '{5}' for branch '{6}'", changeset.CacheRevision, name, changeset.VCSRevision, changeset.Comment,
                                latestChangeset.CacheRevision, latestChangeset.Comment, branch.Path);
                            changeset.CacheRevision = latestChangeset.CacheRevision;
                        }
                        if (CheckForCancellation(false)) return;
                    }
                }
                else
                {
                    // Uses the same ordering as GetNewChangesets, by OrderNumber and then Created.
                    // The list is not empty here, because GetNewChangesets returns early once
                    // exclusion leaves no changesets.
                    var latestChangeset = changesets.OrderByDescending(x => x.OrderNumber).ThenByDescending(c => c.Created).FirstOrDefault();
                    _log.Debug("Repository Runner", "Repository '{0}' is not branch-aware. Updating cache to latest changeset with revision '{1}'",
                        name, latestChangeset.VCSRevision);
                    if (!UpdateToChangeset(latestChangeset) && !CheckForCancellation())
                    {
                        var messageDetails = string.IsNullOrEmpty(latestChangeset.ErrorMessage) ? "No changes to commit" : " Details: " + latestChangeset.ErrorMessage;
                        throw new RepositoryException("Error updating to changeset revision " + latestChangeset.VCSRevision + "." + messageDetails);
                    }
                }
            }
            else
            {
                _log.Debug("Repository Runner", "Repository '{0}' does not support delayed cache commit. Updating cache for each changeset",
                     name);
                // Changesets are committed in the order the plug-in returned them, and each one
                // gets its own CacheRevision from UpdateToChangeset.
                foreach (var changeset in changesets)
                {
                    _log.Debug("Repository Runner", "Updating cache for repository '{0}' to changeset with revision '{1}'", name, changeset.VCSRevision);
                    if (!UpdateToChangeset(changeset) && !CheckForCancellation())
                    {
                        var messageDetails = string.IsNullOrEmpty(changeset.ErrorMessage) ? "No changes to commit" : " Details: " + changeset.ErrorMessage;
                        throw new RepositoryException("Error updating to changeset revision " + changeset.VCSRevision + "." + messageDetails);
                    }
                    // Between changesets, only a reset request stops the loop, so a plain stop
                    // lets the remaining commits run.
                    if (CheckForCancellation(true)) return;
                }
            }
        }

        /// <summary>
        /// A failed delete is only logged at debug level, so a timestamps file that cannot be
        /// removed never stops a cache update.
        /// </summary>
        private void TryDeleteTimestampsFile(string lastWriteTimeDictionaryFilePath)
        {
            try
            {
                FileUtilities.DeleteFile(lastWriteTimeDictionaryFilePath, 3, 10);
            }
            catch (Exception e)
            {
                _log.Debug("Repository Runner", "Could not delete the timestamps information file '{0}' from the repository cache for repository '{1}'. Details: {2}",
                    lastWriteTimeDictionaryFilePath, _repository.Name , e.ToDetailedString());
            }
        }

        /// <summary>
        /// Applies only to plug-ins that implement ICaseSensitiveRepositoryPlugIn. The plug-in
        /// lists the files modified since the pre-update revision, and the cache moves any
        /// case-renamed ones into a temporary folder. The returned pairs of original name and
        /// temporary full path are what RenameTemporaryFiles later uses to move them back. A null
        /// or empty file list gives an empty result.
        /// </summary>
        private List<(string fileName, string tempFullFileName)> FindAndMoveCaseRenamedFilesToTemporaryPath(string preUpdateWorkingRevision)
        {
            if (!(_repository.PlugIn is ICaseSensitiveRepositoryPlugIn caseSensitiveRepositoryPlugIn)) return new List<(string fileName, string tempFullFileName)>();
            var folder = _repositoryCache.Folder;
            _log.Debug("Repository Runner", "Getting list of modified files in repository at {0}", folder);
            var modifiedFiles = caseSensitiveRepositoryPlugIn.GetListOfModifiedFiles(_context, folder, preUpdateWorkingRevision);
            _log.Debug("Repository Runner", "Got list of {0} modified files for repository at {1}", modifiedFiles?.Count ?? 0, folder);
            return modifiedFiles != null && modifiedFiles.Count > 0 ? _repositoryCache.MoveAnyCaseRenamedFilesToTemporaryFolder(modifiedFiles) : new List<(string fileName, string tempFullFileName)>();
        }

        /// <summary>
        /// Decides whether the cache already holds a usable working copy. A missing folder is
        /// created, and an existing but empty one is cleaned; in both cases the copy is treated as
        /// invalid. Only an existing folder with content is checked by the plug-in. An invalid copy
        /// resets the context and is initialised afresh. Exceptions are caught, not rethrown: the
        /// state becomes ErroredInitialising and the message becomes the current operation.
        /// </summary>
        private void Initialise()
        {
            var name = _repository.Name;
            var id = _repository.Id;
            var plugIn = _repository.PlugIn;
            SetState(RepositoryState.Initialising);
            SetCurrentOperation("Initialising repository");
            var tagRepository = Link.Tag(2002, id, name);
            _log.Debug("Repository Runner", "Initialising repository {0}", tagRepository);
            try
            {
                var validWorkingFolder = false;
                if (_repositoryCache.RepositoryCacheExists())
                {
                    if (_repositoryCache.RepositoryCacheIsEmpty())
                    {
                        SetCurrentOperation("Cleaning repository cache");
                        _repositoryCache.Clean(false);
                    }
                    else
                    {
                        validWorkingFolder = plugIn.IsValidWorkingCopy(_context, _repositoryCache);
                    }
                }
                else
                {
                    _repositoryCache.CreateFolderIfMissing();
                }
                if (!validWorkingFolder)
                {
                    // These are the "no changeset yet" values. With an ID of -1, the next
                    // GetNewChangesets treats the poll as a first change but still allows local
                    // commits.
                    _context.LastChangeSetDateTime = null;
                    _context.LastChangeSetID = -1;
                    _context.LastChangeSetRevision = null;
                    _context.LatestCachedUpdate = Constants.MinSqlDateTimeUtc;
                    // A false result is turned into an exception so that it reaches the same catch
                    // as any other initialisation failure.
                    if (!plugIn.InitialiseRepository(_context, _repositoryCache))
                    {
                        throw new Exception("Failed to initialise repository " + tagRepository);
                    }
                    SetCurrentOperation("Initialising repository cache");
                    _repositoryCache.Init();
                }
                SetState(RepositoryState.Initialised);
                _log.Debug("Repository Runner", "Repository {0} is initialised", tagRepository);
                ResetCurrentOperation();
            }
            catch (Exception initEx)
            {
                _log.Error("Repository Runner", "Repository {0} cannot be initialised: {1}", tagRepository, initEx.ToDetailedString());
                SetState(RepositoryState.ErroredInitialising);
                SetCurrentOperation(initEx.Message);
            }
        }

        /// <summary>
        /// Returns false at once for an errored repository. Initialise runs only from the
        /// Uninitialised or Changed states. The result is simply whether the repository reports
        /// itself errored afterwards.
        /// </summary>
        public bool CheckInitialisation()
        {
            if (_repository.IsErrored)
                return false;
            if (GetState() is RepositoryState.Uninitialised or RepositoryState.Changed)
                Initialise();
            return !_repository.IsErrored;
        }

        /// <summary>
        /// Returns null when a guard stops the poll, when cancellation is requested, when
        /// initialisation fails, for manual polling and on any error. Otherwise it returns the new
        /// changesets, tags, ordering updates, open branches and the partial-initialisation flag.
        /// Errors are not thrown: they are logged and put the repository into the Errored state.
        /// </summary>
        public RepositoryChanges GetRepositoryChanges()
        {
            var name = _repository.Name;
            var id = _repository.Id;
            _log.Debug("Repository Runner", "Getting new changesets for repository '{0}'", name);
            var initialState = _repository.GetState();
            // Manual-polling repositories get through this guard only while Uninitialised, so that
            // they can be initialised once. They then stop at the manual-polling branch further
            // down without fetching changesets.
            if (_repository.PollingType == RepositoryPollingType.Manual && initialState != RepositoryState.Uninitialised)
            {
                _log.Debug("Repository Runner", "Cancelling getting new changesets for repository '{0}' as it is manual polling and has already been initialised", name);
                return null;
            }
            if (!_repository.Enabled)
            {
                _log.Debug("Repository Runner", "Cancelling getting new changesets for repository '{0}' as it is disabled", name);
                return null;
            }
            if (_repository.IsResetting)
            {
                _log.Debug("Repository Runner", "Cancelling getting new changesets for repository '{0}' as it is currently resetting", name);
                return null;
            }
            if (CheckForCancellation())
            {
                _log.Debug("Repository Runner", "Stop was requested while getting new changesets for repository {0}.", name);
                return null;
            }
            // Save the existing values if any issues with the plug-in call
            var initialLastChangesetBranch = _context.LastChangeSetBranch;
            var initialLastChangesetDateTime = _context.LastChangeSetDateTime;
            var initialLastChangesetID = _context.LastChangeSetID;
            var initialLastChangesetRevision = _context.LastChangeSetRevision;
            var initialOpenBranchListHashCode = _context.OpenBranchListHashCode;
            var repositoryChanges = new RepositoryChanges();
            try
            {
                var plugIn = _repository.PlugIn;
                // With no plug-in loaded, an already errored repository returns null quietly.
                // Otherwise an exception is thrown into the catch below, which sets the Errored
                // state.
                if (plugIn == null)
                {
                    if (GetState() == RepositoryState.Errored)
                        return null;
                    throw new Continua.API.PlugIns.PlugInLoadException("The repository settings could not be loaded. Check the event log for errors.");
                }
                SetCurrentOperation("Checking for valid working folder");
                // An invalid working copy moves an initialised repository back to Uninitialised,
                // so that CheckInitialisation below initialises it again.
                if (!plugIn.IsValidWorkingCopy(_context, _repositoryCache))
                {
                    _log.Debug("Repository Runner", "Repository '{0}' has not been initialised", name);
                    if (_repository.IsInitialised)
                    {
                        SetState(RepositoryState.Uninitialised);
                    }
                }
                SetCurrentOperation("Ensuring working folder is initialised");
                // CheckInitialisation runs only when the state is not Initialised. From states
                // other than Uninitialised and Changed, it reports the errored flag without
                // initialising.
                if (GetState() != RepositoryState.Initialised && !CheckInitialisation())
                {
                    _log.Debug("Repository Runner", "Cancelling getting new changesets for repository '{0}' which has failed to initialise", name);
                    ResetCurrentOperation();
                    return null;
                }
                else if (_repository.PollingType == RepositoryPollingType.Manual)
                {
                    _log.Debug("Repository Runner", "Not getting new changesets for repository '{0}' as it is manual polling", name);
                    SetState(RepositoryState.Initialised);
                    ResetCurrentOperation();
                    return null;
                }
                if (CheckForCancellation())
                {
                    _log.Debug("Repository Runner", "Stop was requested while checking initialisation for repository {0}.", name);
                    return null;
                }
                var changesets = GetNewChangesets();
                // A reset request after fetching discards the gathered changesets from the result
                // and returns the repository to Initialised, even though the cache may already
                // hold their commits.
                if (CheckForCancellation(true))
                {
                    _log.Debug("Repository Runner", "Stop was requested after getting new changesets for repository {0}.", name);
                    SetState(RepositoryState.Initialised);
                    ResetCurrentOperation();
                    return null;
                }
                var repositoryDirectory = _repositoryCache.Folder;
                // From this point the catch keeps the new context values rather than rolling them
                // back, because the changesets list is no longer empty.
                repositoryChanges.Changesets.AddRange(changesets);
                // Only get tags if there are new changesets
                // Tags for existing changesets will not be updated
                if (plugIn is ITagAwareRepositoryPlugIn tagAwarePlugIn && !tagAwarePlugIn.IgnoreTags && changesets.Count > 0)
                {
                    // Tags are fetched only when at least one new changeset is a tag change.
                    if (changesets.Any(c => c.IsTagChange))
                    {
                        SetCurrentOperation("Getting list of tags");
                        var tags = tagAwarePlugIn.GetTags(_context, new TagFactory(), repositoryDirectory);
                        if (tags != null)
                        {
                            repositoryChanges.Tags = tags.Select(x => x as RevisionTag).ToList();
                        }
                    }
                }
                var orderedPlugIn = plugIn as IOrderedChangesetRepositoryPlugIn;
                repositoryChanges.ChangesetOrderingUpdates = orderedPlugIn?.ChangesetOrderingUpdates;
                // A value of -1 marks a plug-in that does not order changesets.
                repositoryChanges.OrderingRevisionLength = orderedPlugIn?.OrderingRevisionLength ?? -1;
                // OpenBranches stays null unless a branch-aware plug-in that does not ignore
                // branches is asked below.
                repositoryChanges.OpenBranches = null;
                if (plugIn is BranchAwareVersionControlPlugIn branchAwarePlugIn && !branchAwarePlugIn.IgnoreBranches)
                {
                    // Only get branches if there are new changesets or no changeset is created on branch deletion
                    if ((changesets != null && changesets.Count > 0) || !branchAwarePlugIn.ChangsetIsCreatedOnBranchDeletion)
                    {
                        SetCurrentOperation("Getting list of open branches if changed");
                        repositoryChanges.OpenBranches = branchAwarePlugIn.GetOpenBranchesIfChanged(_context, repositoryDirectory);
                    }
                }
                if (CheckForCancellation(true))
                {
                    _log.Debug("Repository Runner", "Stop was requested while getting open branches for repository {0}.", name);
                    SetState(RepositoryState.Initialised);
                    ResetCurrentOperation();
                    return null;
                }
                // With changes to report, the state moves to SavingChangesets. Without changes,
                // only the transient polling states are reset to Initialised, and any other state
                // is left as it is.
                if (repositoryChanges.HasChanges)
                {
                    SetState(RepositoryState.SavingChangesets);
                }
                else if (GetState().In(RepositoryState.Uninitialised, RepositoryState.GettingChangesets, RepositoryState.SavingChangesets, RepositoryState.UpdatingCache))
                {
                    SetState(RepositoryState.Initialised);
                }
                // The flag is copied from the plug-in so the caller can tell that initialisation
                // is not complete.
                if (plugIn.PartiallyInitialised(_context))
                {
                    repositoryChanges.PartiallyInitialised = true;
                }
                ResetCurrentOperation();
                _log.Debug("Repository Runner", "Finished getting new changesets for repository '{0}'", name);
                return repositoryChanges;
            }
            catch (Exception e)
            {
                // Context values are rolled back only when no changesets were collected. For
                // example, a failure inside GetNewChangesets restores the previous branch, date,
                // ID, revision and branch-list hash. A failure while fetching tags or branches
                // keeps the new values and instead stamps LatestCachedUpdate.
                if (repositoryChanges.Changesets == null || repositoryChanges.Changesets.Count <= 0)
                {
                    _context.LastChangeSetBranch = initialLastChangesetBranch;
                    _context.LastChangeSetDateTime = initialLastChangesetDateTime;
                    _context.LastChangeSetID = initialLastChangesetID;
                    _context.LastChangeSetRevision = initialLastChangesetRevision;
                    _context.OpenBranchListHashCode = initialOpenBranchListHashCode;
                }
                else
                {
                    _context.LatestCachedUpdate = DateTime.UtcNow;
                }
                // ContinuaException messages are shown as they are, except for
                // RepositoryCacheLockedException. Every other exception is shown with its detailed
                // string, and command output is appended when the exception carries it.
                var message = e is ContinuaException && !(e is RepositoryCacheLockedException) ? e.Message : e.ToDetailedString();
                if (e is UnexpectedApplicationOutputException commandOutputException && message != null)
                {
                    message += ". Output = " + commandOutputException.Output;
                }
                // If a stop was requested while the error happened, the state from the start of
                // the call is restored instead of Errored, and nothing is logged as an error.
                if (CheckForCancellation())
                {
                    _log.Debug("Repository Runner", "Stop was requested while handling exception getting new changesets for repository {0}. Current error details: {1}", name, message);
                    SetState(initialState);
                    ResetCurrentOperation();
                    return null;
                }
                var fault = "Cannot get changes for repository " + Link.Tag(2002, id, name) + ": " + message;
                _log.Error("Repository Runner", fault);
                SetCurrentOperation(message);
                SetState(RepositoryState.Errored);
                return null;
            }
            finally
            {
                try
                {
                    // This runs on every exit from the try block, including the early returns. The
                    // Previous values always get the values captured at the start of the call,
                    // before SaveRepoData persists the context. A save failure is logged and
                    // swallowed, so it never replaces the method's result.
                    _context.PreviousLastChangeSetBranch = initialLastChangesetBranch;
                    _context.PreviousLastChangeSetDateTime = initialLastChangesetDateTime;
                    _context.PreviousLastChangeSetID = initialLastChangesetID;
                    _context.PreviousLastChangeSetRevision = initialLastChangesetRevision;
                    _context.SaveRepoData();
                    _log.Debug("Repository Runner", "Saved repo data for repository '" + name + "'");
                }
                catch (Exception e)
                {
                    _log.Error("Repository Runner", "An error occurred while saving repository data for repository '{0}'. Details: {1}", name, e.Message);
                }
            }
        }

        /// <summary>
        /// Returns true when the plug-in update and the cache commit produce a non-blank cache
        /// revision, and stores that revision on the changeset. It returns false on cancellation,
        /// on a plug-in update that reports false, on a blank revision and on most exceptions. A
        /// missing git revision is the one exception case that returns true. Branch deletions skip
        /// the plug-in and the commit but still read the latest cache revision.
        /// </summary>
        public bool UpdateToChangeset(Changeset changeset)
        {
            var sw = Stopwatch.StartNew();
            // Clearing the message first means UpdateCacheForAllNewChangesets reports only an
            // error from this attempt.
            changeset.ErrorMessage = null;
            var branch = changeset.Branch;
            var name = _repository.Name;
            var plugin = _repository.PlugIn;
            // A null branch is labelled "default" in commit messages and cache branch lookups.
            var branchText = branch == null ? "default" : branch.DisplayName;
            // A branch is prepared and committed to only when the repository uses branches, the
            // changeset has a branch and the changeset is not a branch deletion.
            var useBranch = _repository.UseBranch && branch != null && !changeset.IsBranchDeletion;
            // Plug-ins without delayed commit are checked only for reset requests here, matching
            // the per-changeset loop in UpdateCacheForAllNewChangesets. Plug-ins with delayed
            // commit also stop on a plain stop request.
            var cancelChecksOnlyWhileResetting = !plugin.SupportsDelayedCacheCommit;

            try
            {
                if (useBranch)
                {
                    SetCurrentOperation("Preparing branch '" + branchText + "' before updating changeset with revision '" + changeset.VCSRevision + "'");
                    _log.Debug("Repository Runner", "Preparing branch '{0}' for updating repository '{1}' to changeset with revision '{2}'", branchText, name, changeset.VCSRevision);
                    _repositoryCache.PrepareBranch(branch.DisplayName);
                }
                if (CheckForCancellation(cancelChecksOnlyWhileResetting)) return false;
                string preUpdateWorkingRevision = null;
                // The working revision is read before the plug-in update so that files changed by
                // the update can be listed afterwards for case-only rename detection.
                if (_repository.DetectCaseOnlyRenames)
                {
                    SetCurrentOperation("Getting current working directory revision before updating changeset with revision '" + changeset.VCSRevision + "'");
                    preUpdateWorkingRevision = _repositoryCache.GetWorkingVcsRevision();
                }
                _log.Debug("Repository Runner", "Calling plug-in to update repository '{0}' to changeset with revision '{1}'", name, changeset.VCSRevision);
                if (CheckForCancellation(cancelChecksOnlyWhileResetting)) return false;
                var updateSuccessful = false;
                // A branch deletion has no content to fetch, so it counts as a success and goes
                // straight to reading the cache revision.
                if (changeset.IsBranchDeletion)
                {
                    updateSuccessful = true;
                }
                else
                {
                    var pluginUpdated = plugin.UpdateToChangeset(_context, _repositoryCache, changeset);
                    if (CheckForCancellation(cancelChecksOnlyWhileResetting)) return false;
                    if (pluginUpdated)
                    {
                        // When case-renamed files were found, the cache gets one add-and-commit
                        // with those files at their temporary paths. They are then renamed to
                        // their final paths, and the main add-and-commit below records them there.
                        if (!string.IsNullOrEmpty(preUpdateWorkingRevision))
                        {
                            _log.Debug("Repository Runner", "Finding moving any case-renamed files to a temporary path for changeset with revision '" + changeset.VCSRevision + "' to cache for repository '" + name + "'");
                            SetCurrentOperation("Finding any case-renamed files and moving to temporary folder for changeset with revision '" + changeset.VCSRevision + "'");
                            var renamedFiles = FindAndMoveCaseRenamedFilesToTemporaryPath(preUpdateWorkingRevision);
                            if (renamedFiles.Count > 0)
                            {
                                if (CheckForCancellation(cancelChecksOnlyWhileResetting)) return false;
                                _log.Debug("Repository Runner", $"Adding and committing files (including {renamedFiles.Count} temporary renames) from changeset with revision '{changeset.VCSRevision}' to cache for repository '{name}'");
                                SetCurrentOperation($"Adding and committing files (including {renamedFiles.Count} temporary renames) from changeset with revision '{changeset.VCSRevision}' to cache");
                                _repositoryCache.AddAndCommitFiles(name, changeset.VCSRevision, branchText, changeset.Comment, false, true);
                                _log.Debug("Repository Runner", $"Renaming {renamedFiles.Count} temporary files to their correct destination paths for changeset with revision '{changeset.VCSRevision}' to cache for repository '{name}'");
                                SetCurrentOperation($"Renaming {renamedFiles.Count} temporary files to their correct destination paths for changeset with revision '{changeset.VCSRevision}'");
                                _repositoryCache.RenameTemporaryFiles(renamedFiles);
                            }
                        }
                        if (CheckForCancellation(cancelChecksOnlyWhileResetting)) return false;
                        var repositoryDirectory = _repositoryCache.Folder;
                        var preserveFileTimestamps = plugin.PreserveFileTimestamps;
                        // The timestamps dictionary lives in the cache folder. Any earlier copy is
                        // removed first, so the only dictionary that can be present at commit time
                        // is one written for this changeset. It is removed again after the commit.
                        var lastWriteTimeDictionaryFilePath = PathUtilities.Combine(repositoryDirectory, "._Continua_CI_timestamp_dictionary");
                        TryDeleteTimestampsFile(lastWriteTimeDictionaryFilePath);
                        if (preserveFileTimestamps)
                        {
                            SetCurrentOperation("Storing file timestamps for changeset with revision '" + changeset.VCSRevision + "'");
                            // A failure to read or store the timestamps is only a warning, and the
                            // commit goes ahead without the dictionary.
                            try
                            {
                                var dictionary = plugin.GetFileLastWriteTimeDictionary(_context, repositoryDirectory);
                                if (dictionary != null)
                                {
                                    FileUtilities.StoreDictionary(dictionary, lastWriteTimeDictionaryFilePath);
                                }
                            }
                            catch (Exception e)
                            {
                                _log.Warning("Repository Runner", "An error occurred while storing timestamps information for repository '{0}' before committing changeset with revision '{1}' to the repository cache . Details: {2}", name, changeset.VCSRevision, e.Message);
                            }
                        }
                        // When the plug-in requires it, a changeset details file is written into
                        // the folder before the commit and deleted after it.
                        var chngesetDetailsFileRequired = plugin.ChangesetDetailsFileRequired;
                        if (chngesetDetailsFileRequired)
                        {
                            SetCurrentOperation("Writing changeset details xml for changeset with revision '" + changeset.VCSRevision + "'");
                            var details = plugin.GetSpecificChangesetDetails(_context, changeset, repositoryDirectory);
                            ChangesetDetailsWriter.WriteChangesetDetailsToFile(repositoryDirectory, changeset, details, plugin.IncludeFileListInChangesetDetailsFile);
                        }
                        SetCurrentOperation("Adding and committing files from changeset with revision '" + changeset.VCSRevision + "' to cache");
                        _log.Debug("Repository Runner", "Adding and committing files from changeset with revision '{0}' to cache for repository '{1}'", changeset.VCSRevision, name);
                        // The main commit passes useBranch, whereas the commit for temporary
                        // renames passes false.
                        _repositoryCache.AddAndCommitFiles(name, changeset.VCSRevision, branchText, changeset.Comment, useBranch, false);
                        SetCurrentOperation("Cleaning up workspace for changeset with revision '" + changeset.VCSRevision + "'");
                        if (chngesetDetailsFileRequired)
                        {
                            ChangesetDetailsWriter.DeleteChangesetDetailsFile(repositoryDirectory);
                        }
                        TryDeleteTimestampsFile(lastWriteTimeDictionaryFilePath);
                        plugin.CleanScriptOutputs(_context, repositoryDirectory);
                        updateSuccessful = true;
                    }
                }
                _log.Debug("Repository Runner", "Time taken to update to changeset with revision '{0}' to cache for repository '{1}'is {2}ms", changeset.VCSRevision, name, sw.ElapsedMilliseconds);
                if (updateSuccessful)
                {
                    SetCurrentOperation("Storing latest cache revision");
                    _log.Debug("Repository Runner", "Checking most recent cache revision for repository '{0}'", name);
                    // The lookup uses the repository's UseBranch setting rather than useBranch, so
                    // for a branch deletion it still reads the branch's revision. A blank hash
                    // turns an otherwise successful update into false.
                    var mostRecentCacheRevision = _repositoryCache.MostRecentRevisionHash(_repository.UseBranch ? branchText : null);
                    _log.Debug("Repository Runner", "Most recent cache revision for repository '{0}' is '{1}'", name, mostRecentCacheRevision);
                    if (string.IsNullOrWhiteSpace(mostRecentCacheRevision))
                        return false;
                    changeset.CacheRevision = mostRecentCacheRevision;
                    ResetCurrentOperation();
                    return true;
                }
                else
                {
                    ResetCurrentOperation();
                }
            }
            catch (Exception e)
            {
                _log.Debug("Repository Runner", "An exception occurred while updating repository '{0}' to changeset with revision '{1}'. Details: {2}",
                    name, changeset.VCSRevision, e.ToDetailedString());
                if (changeset != null)
                {
                    changeset.ErrorMessage = e.Message;
                    // Applies only when the exception key names a missing git revision and its
                    // value equals this changeset's revision.
                    if (e is ResourceNotFoundException ex && ex.Key == "git revision not found" && ex.Value == changeset.VCSRevision)
                    {
                        // Was possible rewinding has occurred, reset changeset number
                        changeset.OrderNumber = -1;
                        // With OrderNumber at -1, an ordered plug-in's filter in GetNewChangesets
                        // drops the changeset after this update.
                        changeset.CacheRevision = null;
                        if (changeset.IsBranchHead)
                        {
                            // A branch head that points at the missing revision has its head
                            // revision cleared too.
                            changeset.Branch.HeadRevision = null;
                        }
                        // A missing git revision returns true, so callers go on. The failure is
                        // carried in changeset.ErrorMessage, OrderNumber -1 and a null CacheRevision.
                        return true;
                    }
                    // Any other caught failure returns false, with its details carried in
                    // changeset.ErrorMessage.
                }
                else
                {
                    SetCurrentOperation(e.Message);
                }
            }
            // Reached when the plug-in reports no update or when any exception other than a
            // missing git revision was caught.
            return false;
        }

        /// <summary>
        /// Returns null for plug-ins that do not handle tags. An empty comment is replaced by a
        /// generated one. For example, inserting tag "release" with no changeset gives "Inserted
        /// tag 'release'", and with a changeset the start of its revision is appended. The current
        /// operation is reset only when the plug-in call returns normally.
        /// </summary>
        public Changeset CreateTag(string name, string comment, Changeset changesetToTag, string username, bool updateExisting)
        {
            if (!(_repository.PlugIn is ITagAwareRepositoryPlugIn tagAwarePlugIn)) return null;
            if (string.IsNullOrEmpty(comment))
            {
                var operation = updateExisting ? "Updated" : "Inserted";
                var details = changesetToTag == null || changesetToTag.VCSRevision == null ? string.Empty : " for changeset " + changesetToTag.VCSRevision.SafeSubstring(0, 8);
                comment = operation + " tag '" + name + "'" + details;
            }
            var prefix = updateExisting ? "Updating" : "Creating";

            SetCurrentOperation(prefix + " tag '" + name + "'");
            var resultChangeset = tagAwarePlugIn.CreateTag(_context, _repositoryCache, name, comment, username, changesetToTag, updateExisting) as Changeset;
            ResetCurrentOperation();
            return resultChangeset;
        }

        /// <summary>
        /// Returns null for plug-ins that do not handle tags. An empty comment becomes "Deleted tag
        /// '" plus the name and a closing quote. As with CreateTag, an exception from the plug-in
        /// leaves the current operation text in place.
        /// </summary>
        public Changeset DeleteTag(string name, string comment, string username)
        {
            if (!(_repository.PlugIn is ITagAwareRepositoryPlugIn tagAwarePlugIn)) return null;
            if (string.IsNullOrEmpty(comment))
            {
                comment = "Deleted tag '" + name + "'";
            }
            SetCurrentOperation("Deleting tag '" + name + "'");
            var resultChangeset = tagAwarePlugIn.DeleteTag(_context, _repositoryCache, name, comment, username) as Changeset;
            ResetCurrentOperation();
            return resultChangeset;
        }
    }
}
