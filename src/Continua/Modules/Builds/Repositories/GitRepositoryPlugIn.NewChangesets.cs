/*
 * Polls a Git repository for changesets that have not been reported yet. It uses a staged first
 * load and then incremental fetches. GetNewChangesets reads the stage from
 * context.LastChangeSetID, does one stage of work per call and stores the next stage back. The
 * first few polls therefore return the default branch head, then branch heads, then pull requests
 * and, optionally, tags, all marked not to trigger builds. Once it reaches normal load it calls
 * FetchNewChangesets, which turns fetched Brash entries into changesets through
 * GetChangesetsFromBrashes and saves any unprocessed Brash list in context.RepositoryState so the
 * next poll can resume from it.
 */
namespace Continua.Modules.Builds.Repositories
{
    using Continua.Modules.Builds.API.Common;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Modules.Builds.Enums;
    using Continua.Shared.Collections;
    using Continua.Shared.Configuration;
    using Continua.Shared.Constants;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Shared.Utils;
    using LibGit2Sharp;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    using Formatting = System.Xml.Formatting;

    public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        /// <summary>
        /// Entry point for each poll. The switch below runs exactly one load stage, then writes the
        /// following stage into context.LastChangeSetID so the next call continues from there.
        /// Whatever it collects is passed through DedupChangesets before it is returned.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            context.SetCurrentOperation("Getting git version");

            var folder = cache.Folder;

            // The Git version is queried once per plugin instance and reused by every later poll.
            if (_gitVersion == null)
                _gitVersion = GetVersion(context, folder);

            Log.Write.Debug("Git", $"GetNewChangesets -> Getting changesets for working directory '{folder}'. Last changeset id = {context.LastChangeSetID}. " +
                $"Git version (major.minor) is {_gitVersion.Value.major}.{_gitVersion.Value.minor}");

            // Cleared on every poll so that ordering updates left by an earlier poll do not carry
            // over into this one.
            ChangesetOrderingUpdates = null;

            context.SetCurrentOperation("Restoring backed up Git config");

            // A failed restore is only logged; the poll carries on with the config as it is.
            if (!RestoreBackedUpConfig(folder))
                Log.Write.Debug("Git", "FetchNewChangesets -> Could not restore the backed up Git config file for working directory '{0}'", folder);

            context.SetCurrentOperation("Setting up Git config settings");

            SetupConfigSettings(context, folder);

            if (CheckForCancellation(context))
                return Array.Empty<IChangeset>();

            List<IChangeset> changesets = new List<IChangeset>();

            if (CheckForCancellation(context, true))
                return Array.Empty<IChangeset>();

            // Tags are loaded only when LoadOldTaggedChangesets is set and tags are not ignored.
            // This decides whether the branch stages move to GotChangesetsForAllBranches or skip
            // straight to NormalLoad.
            var loadOldChangesets = LoadOldTaggedChangesets && TagMonitoringMode != TagsMode.Ignore;

            // The load stage is kept as an int in LastChangeSetID and is cast back to the enum
            // here.
            var firstLoadState = (GitInitialChangesetLoadStatus)context.LastChangeSetID;

            switch (firstLoadState)
            {
                // First poll: configure refs, fetch everything and return at most the head of the
                // default (or single monitored) branch.
                case GitInitialChangesetLoadStatus.NoChangesets:
                    context.SetCurrentOperation("Getting initial changeset of default branch");

                    Log.Write.Debug("Git", "GetNewChangesets -> Fetching remote changesets for working directory '{0}'", folder);

                    RunInitialFetch(context, folder);

                    Log.Write.Debug("Git", "GetNewChangesets -> Getting changeset for default branch for working directory '{0}'", folder);
                    var changeset = GetLatestChangesetForDefaultBranch(context, folder);

                    if (changeset != null)
                        changesets = new List<IChangeset>(1) { changeset };

                    // The stage advances even when no changeset was found, so an empty or
                    // unreadable default branch does not stall the load on this stage.
                    context.LastChangeSetID = (int)GitInitialChangesetLoadStatus.GotChangesetForDefaultBranchOnly;
                    break;
                case GitInitialChangesetLoadStatus.GotChangesetForDefaultBranchOnly:
                    context.SetCurrentOperation("Getting latest changesets for each branch");

                    // A full clone gets every branch head in one pass through the LibGit2Sharp
                    // helper. A partial clone runs git instead, and when all branches are
                    // monitored it splits the work over two polls.
                    if (IsFullClone(context, folder))
                    {
                        changesets = LibGit2SharpHelper.GetLatestChangesetForEachBranch(this, context, folder);

                        // With tag loading off, the full-clone path goes directly to NormalLoad,
                        // so the next poll already does incremental fetches.
                        context.LastChangeSetID = loadOldChangesets ? (int)GitInitialChangesetLoadStatus.GotChangesetsForAllBranches :
                            (int)GitInitialChangesetLoadStatus.NormalLoad;
                    }
                    else
                    {
                      // The trailing space is deliberate, so the messages read "each main branch"
                      // here and "each branch" when the string is empty.
                      const string MAIN_BRANCH_STRING = "main ";

                      // With AllBranches, this poll takes the main branches and the next poll
                      // takes the pull requests. Otherwise only pull-request branches are read,
                      // and the stage jumps past GotChangesetsForMainBranches.
                      var gitBranchType = BranchMonitorType == BranchMonitorType.AllBranches ? GitBranchType.All : GitBranchType.PullRequest;

                        string branchTypeString = gitBranchType == GitBranchType.All ? MAIN_BRANCH_STRING : string.Empty;

                             context.SetCurrentOperation($"Getting latest changeset for each {branchTypeString}branch");

                        Log.Write.Debug("Git", "GetNewChangesets -> Getting latest changeset for each {0}branch for working directory '{1}'", branchTypeString, folder);

                        changesets = GetLatestChangesetForEachBranch(context, folder, gitBranchType);

                        // When all branches are monitored, the next poll runs the
                        // GotChangesetsForMainBranches stage to pick up the pull requests.
                        if (gitBranchType == GitBranchType.All)
                            context.LastChangeSetID =(int)GitInitialChangesetLoadStatus.GotChangesetsForMainBranches;
                        else
                            context.LastChangeSetID = loadOldChangesets ? (int)GitInitialChangesetLoadStatus.GotChangesetsForAllBranches :
                                (int)GitInitialChangesetLoadStatus.NormalLoad;
                    }

                    // Changesets from the initial load record the current branch heads as a
                    // baseline and must not start builds.
                    foreach (var item in changesets)
                        item.TriggerBuild = false;

                    break;

                // Second half of the partial-clone load for AllBranches: pull-request heads, also
                // marked as non-triggering.
                case GitInitialChangesetLoadStatus.GotChangesetsForMainBranches:
                    context.SetCurrentOperation("Getting latest changeset for each pull request");

                    Log.Write.Debug("Git", "GetNewChangesets -> Getting latest changeset for each pull request for working directory '{0}'", folder);

                    changesets = GetLatestChangesetForEachBranch(context, folder, GitBranchType.PullRequest);

                    foreach (var item in changesets)
                        item.TriggerBuild = false;

                    context.LastChangeSetID = loadOldChangesets ? (int)GitInitialChangesetLoadStatus.GotChangesetsForAllBranches :
                        (int)GitInitialChangesetLoadStatus.NormalLoad;
                    break;

                // Optional tag stage. It always ends in NormalLoad, even when tags are not loaded,
                // so it runs at most once.
                case GitInitialChangesetLoadStatus.GotChangesetsForAllBranches:

                    if (loadOldChangesets)
                    {
                        context.SetCurrentOperation("Getting latest changesets for each tag");

                        Log.Write.Debug("Git", "GetNewChangesets -> Getting changeset for each tag for working directory '{0}'", folder);

                        if (IsFullClone(context, folder))
                        {
                            changesets = LibGit2SharpHelper.GetChangesetForEachTag(this, context, folder);

                            foreach (var item in changesets)
                            {
                                // Tag changesets from the helper can come back with an empty
                                // branch path. The branch that contains the tagged revision is
                                // then looked up through git.
                                if (item.Branch != null && string.IsNullOrWhiteSpace(item.Branch.Path))
                                {
                                    var branch = GetBranchForTagOrCommit(context, folder, null, item.VCSRevision);
                                    item.Branch.Path = branch;
                                }
                            }
                        }
                        else
                        {
                            changesets = GetTaggedChangesets(context, folder);
                        }

                        // Tagged changesets from the first load also form a baseline and do not
                        // trigger builds.
                        foreach (var item in changesets)
                            item.TriggerBuild = false;
                    }

                    context.LastChangeSetID = (int)GitInitialChangesetLoadStatus.NormalLoad;
                    break;

                // NormalLoad and any other stored value, including Uninitialized, which
                // FetchNewChangesets checks itself, go through the incremental fetch.
                default:
                    context.SetCurrentOperation("Getting new changesets");

                    Log.Write.Debug("Git", "GetNewChangesets -> Fetching and getting all new changesets for working directory '{0}'", folder);

                    changesets = FetchNewChangesets(context, folder);
                    break;
            }

            // Both a null list and an empty list return an empty array, and deduplication is
            // skipped.
            if (changesets.IsNullOrEmpty())
            {
                Log.Write.Debug("Git", "GetNewChangesets -> Returning 0 changesets for working directory '{0}'", folder);
                return Array.Empty<IChangeset>();
            }

            Log.Write.Debug("Git", "GetNewChangesets -> Removing any duplicates from {0} changesets for working directory '{1}'",
                changesets.Count, folder);

            context.SetCurrentOperation("Dedupping new changesets");
            // Several stages and branches can report the same commit, so duplicates are removed
            // before the list is returned.
            var result = DedupChangesets(changesets);

            Log.Write.Debug("Git", "GetNewChangesets -> Returning {0} changesets for working directory '{1}'", result.Count, folder);

            return result;
        }

        /// <summary>
        /// Runs the first full fetch. Extra refspecs and submodule authentication are set up before
        /// the fetch, so the fetch already uses them. Tag refs are fetched last.
        /// </summary>
        private void RunInitialFetch(IRepositoryExecutionContext context, string workingDirectory)
        {
            if (FetchOtherRefs)
            {
                context.SetCurrentOperation("Adding other refs to configuration");

                Log.Write.Debug("Git", "FetchNewChangesets -> adding other refs for working directory '{0}'", workingDirectory);
                AddOtherRefSpecToConfig(context, workingDirectory);
            }

            if (Recursive)
            {
                context.SetCurrentOperation("Ensuring submodules are authenticated and synced");

                EnsureSubmoduleAuthentication(context, workingDirectory);
            }

            context.SetCurrentOperation("Fetching objects and refs");
            Fetch(context, workingDirectory, true);

            context.SetCurrentOperation("Fetching tag refs");
            FetchTagChanges(context, workingDirectory, null, true);
        }

        /// <summary>
        /// Incremental fetch used once the initial load is over. It works on a list of Brash
        /// entries that comes either from a saved, unfinished list or from a fresh fetch, and it
        /// turns them into filtered changesets. Whatever is still in the list when the method exits
        /// is saved for the next poll.
        /// </summary>
        private List<IChangeset> FetchNewChangesets(IRepositoryExecutionContext context, string workingDirectory)
        {
            if (FetchOtherRefs)
            {
                context.SetCurrentOperation("Adding other refs to configuration");

                Log.Write.Debug("Git", "FetchNewChangesets -> adding other refs for working directory '{0}'", workingDirectory);
                AddOtherRefSpecToConfig(context, workingDirectory);
            }

            if (Recursive)
            {
                context.SetCurrentOperation("Ensuring submodules are authenticated and synced");

                EnsureSubmoduleAuthentication(context, workingDirectory);
            }

            context.SetCurrentOperation("Loading any saved branch hashs");
            // A list saved by an interrupted earlier poll is resumed instead of fetching again.
            // GetAnySavedBrashes returns null when there is none or it cannot be parsed.
            var brashes = GetAnySavedBrashes(context, workingDirectory);

            if (CheckForCancellation(context))
                return new List<IChangeset>();

            try
            {
                // Tag changes are processed after a fresh fetch, or when a resumed poll finds a
                // non-empty lastTagChangesFetchOutput still in the repository state.
                bool gotTags = false;

                // No saved list, so fetch from the remote. The Brash entries describe the branch
                // changes that the fetch brought in.
                if (brashes == null)
                {
                    context.SetCurrentOperation("Fetching any new branch changes");
                    brashes = Fetch(context, workingDirectory);
                    gotTags = true;
                }
                else if (context.RepositoryState.ContainsKey("lastTagChangesFetchOutput") &&
                        !string.IsNullOrEmpty(context.RepositoryState["lastTagChangesFetchOutput"]))
                    gotTags = true;

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                if (gotTags)
                {
                    context.SetCurrentOperation("Fetching any new tag changes");

                    // The branch of the last Brash is passed to the tag fetch. When the list is
                    // empty an empty string is passed.
                    var brash = brashes.LastOrDefault();
                    var branch = brash == null ? string.Empty : brash.Branch;
                    var fetchedBrashes = FetchTagChanges(context, workingDirectory, branch);

                    // Tag changes are still fetched when IgnoreTags is set, but their Brash
                    // entries are only queued when tags are not ignored.
                    if (!IgnoreTags)
                        brashes.AddRange(fetchedBrashes);
                }

                // Reads as (Uninitialized and nothing fetched) or cancelled, because && binds
                // tighter than ||.
                if (context.LastChangeSetID == (int)GitInitialChangesetLoadStatus.Uninitialized && brashes.IsNullOrEmpty() ||
                    CheckForCancellation(context, true))
                {
                    Log.Write.Debug("Git", "FetchNewChangesets -> Returning 0 changesets for working directory '{0}'", workingDirectory);

                    return new List<IChangeset>();
                }

                Log.Write.Debug("Git", "FetchNewChangesets -> Running log for {0} Brashes for working directory '{1}'", brashes.Count, workingDirectory);
                context.SetCurrentOperation("Fetching list of new changesets for new branch and tag refs");

                // GetChangesetsFromBrashes removes each Brash from this same list as it handles
                // it. On an early exit the list holds only the entries that were not processed.
                var changesets = GetChangesetsFromBrashes(context, workingDirectory, brashes);

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                Log.Write.Debug("Git", "FetchNewChangesets -> Adding missing changeset info for {0} changesets found for working directory '{1}'",
                    changesets.Count(), workingDirectory);

                context.SetCurrentOperation("Adding any missing info to new changesets");
                AddMissingChangesetInfo(context, changesets);

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                Log.Write.Debug("Git", "FetchNewChangesets -> Filtering {0} changesets found for working directory '{1}'",
                    changesets.Count(), workingDirectory);

                context.SetCurrentOperation("Filtering changesets");
                // Changesets for branches the plugin does not monitor are dropped here.
                var filteredChangesets = FilterChangesetsByBranchMonitorType(changesets);

                Log.Write.Debug("Git", "FetchNewChangesets -> Returning {0} changesets for working directory '{1}'", changesets.Count(), workingDirectory);
                return filteredChangesets.ToList();
            }
            finally
            {
                // Runs on every exit path, including cancellation and exceptions. Any Brash
                // entries left unprocessed are stored as JSON under lastBrashList, and the next
                // poll picks them up through GetAnySavedBrashes. A fully consumed list writes
                // nothing.
                if (!brashes.IsNullOrEmpty())
                {
                    context.SetCurrentOperation("Saving unprocessed branch hashes for next fetch");
                    var brashesString = brashes.ToJson();
                    context.RepositoryState["lastBrashList"] = brashesString;
                }
            }
        }

        /// <summary>
        /// Takes Brash entries from the front of the list and runs git log for each one. The parsed
        /// changesets are merged into a map keyed by revision and branch path, so one commit seen
        /// on the same branch through several Brash entries ends up as one entry. Positions from
        /// the branch commit list decide which duplicates are kept.
        /// </summary>
        private List<IChangeset> GetChangesetsFromBrashes(IRepositoryExecutionContext context,
            string workingDirectory, List<Brash> brashes)
        {
            // The key is revision plus ":" plus branch path. For example, revision a1b2 on branch
            // path main gives "a1b2:main", and a changeset with no branch gives "a1b2:".
            var changesetsByHash = new Dictionary<string, List<ChangesetBranchPosition>>();
            // The count is captured before the loop empties the list. It selects the single-entry
            // fast path further down.
            int initialSetCount = brashes.Count;

            while (brashes.IsNullOrEmpty() == false)
            {
                // Always the front entry. Every branch of the code removes it before git log runs,
                // so an entry that fails is not retried in this loop.
                var brash = brashes.First();

                string hashRange = null;
                string branch = null;

                IChangeset newChangeset = null;

                bool brashChanges = true;

                if (brash.Tag != null)
                {
                    if (!IgnoreTags)
                    {
                        // Tag Brash: builds a changeset describing the tag change itself.
                        newChangeset = CreateChangesetForTag(context, brash.HashRange, brash.Branch, brash.Tag);

                        List<ChangesetBranchPosition> branchChangesets = null;
                        string branchKey = newChangeset.VCSRevision + ":" + newChangeset.Branch?.Path;

                        if (changesetsByHash.ContainsKey(branchKey))
                            branchChangesets = changesetsByHash[branchKey];

                        if (branchChangesets == null)
                        {
                            branchChangesets = new List<ChangesetBranchPosition>();
                            changesetsByHash[branchKey] = branchChangesets;
                        }

                        // Tag changesets get position 0, so the duplicate handling below, which
                        // removes negative positions, keeps them.
                        branchChangesets.Add(new ChangesetBranchPosition(newChangeset, 0));
                        
                        // For a tag that is not being deleted and points at a commit not yet in
                        // the map, that commit is logged as well, on the branch found to contain
                        // it.
                        if (newChangeset.TagChangeInfo != null && newChangeset.TagChangeInfo.ChangeType != ChangesetTagChangeType.Delete &&
                            !string.IsNullOrWhiteSpace(newChangeset.TagChangeInfo.ReferenceHash) && !changesetsByHash.ContainsKey(
                            newChangeset.TagChangeInfo.ReferenceHash + ":" + newChangeset.TagChangeInfo.ReferenceBranchPath))
                        {
                            // The git revision suffix ^! selects only that one commit, without its
                            // ancestors.
                            hashRange = newChangeset.TagChangeInfo.ReferenceHash + "^!";
                            
                            branch = GetBranchForTagOrCommit(context, workingDirectory, null, newChangeset.TagChangeInfo.ReferenceHash);

                            // Commits pulled in only because a tag points at them do not trigger
                            // builds. Commits from branch Brash entries do.
                            brashChanges = false;
                        }
                    }

                    brashes.RemoveAt(0);

                    // A tag with no referenced commit to log has already produced its changeset,
                    // so the loop moves to the next entry.
                    if (string.IsNullOrWhiteSpace(hashRange))
                        continue;
                }
                else
                {
                    hashRange = brash.HashRange;
                    branch = brash.Branch;

                    brashes.RemoveAt(0);
                }

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                var arguments = new ProcessArguments();
                AddLogArguments(arguments, false);
                arguments.Add(hashRange);

                string output;

                try
                {
                    Log.Write.Debug("Git", "GetChangesetsFromBrashes -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
                    output = RunGitProcess(context, arguments, workingDirectory);
                }
                catch (Exception ex)
                {
                    Log.Write.Debug("Git", "GetChangesetsFromBrashes -> Caught exception while running Git log. Message: {0}", ex.Message);

                    // A "bad default revision" error skips this Brash, which has already been
                    // removed. Any other error propagates to the caller, whose finally block saves
                    // the entries that remain.
                    if (ex.Message.Contains("bad default revision"))
                    {
                        output = string.Empty;
                        continue;
                    }
                    else
                        throw;
                }

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                var changesets = ParseGitLog(output, branch, workingDirectory, context);

                foreach (var item in changesets)
                    item.TriggerBuild = brashChanges;

                Log.Write.Debug("Git", "GetChangesetsFromBrashes -> Adding {0} changesets for branch '{1}' for working directory '{2}'",
                    changesets.Count(), branch, workingDirectory);

                // With only one Brash there is nothing to merge, so its changesets, plus the tag
                // changeset if there is one, are returned directly. They skip the map and the
                // ordering lookup.
                if (initialSetCount == 1)
                {
                    if (newChangeset != null)
                        changesets.Add(newChangeset);

                    return changesets;
                }

                // Holds the commits of the range as hashes shortened to _orderingRevisionLength. A
                // changeset's position is the index of its shortened hash in this list.
                var branchCommitList = GetBranchCommitList(context, hashRange, workingDirectory);

                if (CheckForCancellation(context, true))
                    return new List<IChangeset>();

                foreach (var branchChangeset in changesets)
                {
                    var fullHash = branchChangeset.VCSRevision;
                    // Position is -1 when the list or the revision is missing or the hash is not
                    // found. For example, with a length of 7, revision abcdef012345 is searched
                    // for as abcdef0.
                    var position = branchCommitList == null || fullHash == null ? -1 : branchCommitList.IndexOf(fullHash.SafeSubstring(0, _orderingRevisionLength));
                    List<ChangesetBranchPosition> branchChangesets = null;
                    string branchKey = branchChangeset.VCSRevision + ":" + branchChangeset.Branch?.Path;

                    if (changesetsByHash.ContainsKey(branchKey))
                        branchChangesets = changesetsByHash[branchKey];

                    if (branchChangesets == null)
                    {
                        branchChangesets = new List<ChangesetBranchPosition>();
                        branchChangesets.Add(new ChangesetBranchPosition(branchChangeset, position));

                        changesetsByHash[branchKey] = branchChangesets;
                    }
                    else if (branchChangesets.Count < 1 || position >= 0)
                    {
                        // Handle duplicates with different triggers...
                        if (branchChangeset.Branch != null)
                        {
                            // A duplicate takes on TriggerBuild when any entry already stored for
                            // the key triggers a build.
                            if (branchChangesets.Any(c => c.Changeset.TriggerBuild))
                                branchChangeset.TriggerBuild = true;

                            // Entries whose position could not be found are dropped in favour of
                            // this positioned one.
                            branchChangesets.RemoveAll(c => c.Position < 0);

                            // A changeset is added only when no entry with the same branch path is
                            // left, so each key keeps at most one entry per branch.
                            if (!branchChangesets.Any(c => c.Changeset.Branch != null && c.Changeset.Branch.Path == branchChangeset.Branch.Path))
                                branchChangesets.Add(new ChangesetBranchPosition(branchChangeset, position));
                        }
                    }
                }
            }

            // Flattens the map into one list. No ordering is applied here.
            return changesetsByHash.Values.SelectMany(x => x).Select(x => x.Changeset).ToList();
        }

        /// <summary>
        /// Returns the Brash list saved by the previous poll, or null. The key is removed whether
        /// or not parsing works, so a saved list is offered only once and a corrupt one cannot
        /// block later polls.
        /// </summary>
        private static List<Brash> GetAnySavedBrashes(IRepositoryExecutionContext context, string workingDirectory)
        {
            List<Brash> brashes = null;

            if (context.RepositoryState.ContainsKey("lastBrashList"))
            {
                try
                {
                    var brashesString = context.RepositoryState["lastBrashList"];

                    if (!string.IsNullOrEmpty(brashesString))
                    {
                        Log.Write.Debug("Git", "FetchNewChangesets -> Loading list of unfinished brashes for working directory '{0}': {1}", workingDirectory,
                            brashesString);
                        brashes = brashesString.FromJson<List<Brash>>();
                    }
                }
                catch
                {
                    brashes = null;
                }
                finally
                {
                    // Runs after both success and failure, so the next FetchNewChangesets either
                    // saves a new list or leaves the key absent.
                    context.RepositoryState.Remove("lastBrashList");
                }
            }

            return brashes;
        }

        /// <summary>
        /// Picks the monitored branch in SingleBranch mode and the default branch otherwise. It
        /// prefers the remote-tracking name origin/&lt;branch&gt; when git lists that ref, and
        /// falls back to the currently checked-out branch.
        /// </summary>
        private string GetDefaultOrCurrentBranch(IRepositoryExecutionContext context, string workingDirectory)
        {
            var branch = BranchMonitorType == BranchMonitorType.SingleBranch ? Branch : DefaultBranch;

            var remoteBranch = "origin/" + branch;

            Log.Write.Debug("Git", "GetDefaultOrCurrentBranch -> Getting latest changeset for default branch for working folder '{0}'", workingDirectory);

            var arguments = new ProcessArguments();
            arguments.Add("branch");
            arguments.Add("--remotes");
            arguments.Add("--list");
            arguments.Add(remoteBranch, QuoteType.Double);

            Log.Write.Debug("Git", "GetDefaultOrCurrentBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            // Any non-blank output means the remote-tracking branch exists, so its
            // origin-qualified name is used.
            if (!string.IsNullOrWhiteSpace(RunGitProcess(context, arguments, workingDirectory)))
                branch = remoteBranch;
            else
            {
                arguments = new ProcessArguments();
                arguments.Add("branch");
                arguments.Add("--show-current");

                Log.Write.Debug("Git", "GetDefaultOrCurrentBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
                // git prints nothing for --show-current on a detached HEAD, so this can be empty.
                // The caller then returns null.
                branch = RunGitProcess(context, arguments, workingDirectory)?.Trim();
            }

            return branch;
        }

        /// <summary>
        /// Decides whether the clone is full or partial by reading
        /// remote.origin.partialclonefilter. The answer is cached in context.IsFullClone, so git
        /// runs only once per context.
        /// </summary>
        private bool IsFullClone(IRepositoryExecutionContext context, string workingDirectory)
        {
            if (!context.IsFullClone.HasValue)
            {
                var arguments = new ProcessArguments();
                arguments.Add("config");
                arguments.Add("--local");
                arguments.AddWithValue("--get", "remote.origin.partialclonefilter");

                Log.Write.Debug("Git", "IsFullClone -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);

                // When the key doesn't exist exit code is one so we can't just use RunGitProcess.
                if (!TryRunGitProcess(context, arguments, workingDirectory, out var output))
                    output = string.Empty;

                // A set filter such as blob:none means a partial clone. No output, or a failed
                // lookup, counts as a full clone.
                context.IsFullClone = string.IsNullOrWhiteSpace(output);
            }

            return context.IsFullClone.Value;
        }

        /// <summary>
        /// Returns the newest commit of the default or single monitored branch as a non-triggering
        /// changeset. It returns null when the branch cannot be resolved, the poll is cancelled, or
        /// git log fails.
        /// </summary>
        private IChangeset GetLatestChangesetForDefaultBranch(IRepositoryExecutionContext context, string workingDirectory)
        {
            Log.Write.Debug("Git", "GetLatestChangesetForDefaultBranch -> Getting latest changeset for default branch for working folder '{0}'", workingDirectory);

            context.SetCurrentOperation("Checking default branch exists");
            var branch = GetDefaultOrCurrentBranch(context, workingDirectory);

            if (string.IsNullOrWhiteSpace(branch))
                return null;

            if (CheckForCancellation(context, true))
                return null;

            context.SetCurrentOperation("Getting latest changeset for default branch");

            var arguments = new ProcessArguments();
            AddLogArguments(arguments, true);
            arguments.Add(branch);
            // The -- ends the revision list, so git does not treat the branch name as a file path.
            arguments.Add("--");

            string output;

            try
            {
                var stopWatch = Stopwatch.StartNew();
                Log.Write.Debug("Git", "GetLatestChangesetForDefaultBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
                output = RunGitProcess(context, arguments, workingDirectory);
                Log.Write.Debug("Git", "GetLatestChangesetForDefaultBranch -> RunGitProcess took {0}ms", stopWatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                Log.Write.Debug("Git", "GetLatestChangesetForDefaultBranch -> Caught exception while running Git log. Message: {0}", ex.Message);

                // A "bad default revision" failure returns null with only a debug message. Any
                // other failure is also logged as an error, and the branch is ignored.
                if (!ex.Message.Contains("bad default revision"))
                    Log.Write.Error("Git Log", "An error occurred while retrieving details of changeset for branch head with name '" + branch +
                        "' for repository '" + RepositoryURL + "': " + ex.Message + ". Ignoring branch!");

                return null;
            }

            var changeset = ParseGitLog(output, branch, workingDirectory, context).FirstOrDefault();

            // Only the newest commit is kept, as a baseline that does not start a build.
            if (changeset != null)
                changeset.TriggerBuild = false;

            Log.Write.Debug("Git", "GetLatestChangesetForDefaultBranch -> Returning changeset for working directory '{0}'", workingDirectory);

            return changeset;
        }
    }
}
