/*
 * Collects Git changesets for a repository and gives them a topological order. The branch and tag
 * scans each list refs with git branch or git tag, then run a single-commit git log per ref and
 * pass the output to ParseGitLog to get changesets. On a full clone the branch scan first tries
 * LibGit2SharpHelper and runs the git commands only when that returns null. DedupChangesets merges
 * duplicates across scans, and AddMissingChangesetInfo fills gaps in revision and branch.
 * UpdateChangesetOrdering maps abbreviated hashes to their positions in a reversed topo-order log,
 * copies those numbers onto changesets, fills gaps from neighbouring changesets and publishes the
 * map through ChangesetOrderingUpdates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using LibGit2Sharp;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Shared.Configuration;

namespace Continua.Modules.Builds.Repositories
{
    public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        #region GIT Changeset List Getter
        /// <summary>
        /// Returns the tip changesets of the monitored remote branches. gitBranchType can limit
        /// them to pull-request refs (names under pr/) or to all other refs. Results follow the
        /// branch listing order, newest committer date first. If cancellation is detected part way,
        /// the method returns an empty list.
        /// </summary>
        private List<IChangeset> GetLatestChangesetForEachBranch(IRepositoryExecutionContext context, string workingDirectory, GitBranchType gitBranchType = GitBranchType.All)
        {
            // A full clone uses the LibGit2Sharp path. A null result from it means fall back to
            // running git, while an empty list is returned as it is.
            if (IsFullClone(context, workingDirectory))
            {
                var latestChangesets = LibGit2SharpHelper.GetLatestChangesetForEachBranch(this, context, workingDirectory);

                if (latestChangesets != null)
                {
                    return latestChangesets;
                }
            }

            var changesetsFound = new List<IChangeset>();
            Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> Getting latest changeset for each branch for working folder '{0}'", workingDirectory);

            context.SetCurrentOperation("Getting list of branches");

            var arguments = new ProcessArguments();
            arguments.Add("branch", QuoteType.None);
            arguments.Add("--remotes", QuoteType.None);
            arguments.AddWithValue("--sort", "-committerdate", QuoteType.None);
            // Each output line is the short remote ref name and its committer date joined by a
            // pipe, which the loop below splits on the pipe.
            arguments.AddWithValue("--format", "%(refname:short)|%(committerdate:iso)", QuoteType.Double, false);
            arguments.Add("--list", QuoteType.None);
            // For pull requests the list pattern narrows git's output to refs with a pr segment.
            // The prefix check below still filters each name.
            if (gitBranchType == GitBranchType.PullRequest)
            {
                arguments.Add("*/pr/*", QuoteType.None, false, SecretType.None);
            }

            Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            // Unlike the per-branch log below, this call is not wrapped in a try, so any exception
            // it throws ends the whole scan.
            string output = RunGitProcess(context, arguments, workingDirectory);

            // Strips the current-branch marker and the detached-head entry from the output. It
            // also normalises line endings so that the split on \n works on every platform.
            output = output.Replace("* (no branch)", string.Empty);
            output = output.Replace("*", string.Empty);
            output = output.Replace(Environment.NewLine, "\n");

            if (string.IsNullOrEmpty(output))
            {
                return changesetsFound;
            }

            // Lines containing HEAD, such as the origin/HEAD symbolic ref, are dropped. This also
            // drops any branch whose name contains HEAD.
            var branches = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(b => !b.Contains("HEAD")).Select(x => x.Trim());
            Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> Found {0} branches for working directory '{1}'", branches.Count(), workingDirectory);

            var matchingBranches = new List<string>();
            foreach (var branch in branches)
            {
                var values = branch.Split('|');
                if (values.Length >= 2)
                {
                    var branchName = values[0].Trim();
                    var dateValue = values[1].Trim();

                    // A line whose date doesn't parse is logged and skipped. The parsed date isn't
                    // used further, so this only acts as a validity check.
                    if (!DateTime.TryParse(dateValue, out var date))
                    {
                        Log.Write.Error("ParseGitLog", "Invalid date found in '" + dateValue + "' when parsing Git branches for repository " + context.RepositoryName);
                        continue;
                    }

                    // Only the origin/ prefix is removed for matching, so origin/pr/42 becomes
                    // pr/42 and counts as a pull request. Remotes with other names keep their
                    // prefix.
                    var branchNameReplaced = branchName.StartsWith("origin/") ? branchName.Substring(7) : branchName;

                    var hasPr = branchNameReplaced.StartsWith("pr/");
                    if (gitBranchType == GitBranchType.Branch && hasPr)
                    {
                        continue;
                    }
                    if (gitBranchType == GitBranchType.PullRequest && !hasPr)
                    {
                        continue;
                    }

                    // Branch monitor filtering works on the stripped name, but the full remote ref
                    // is stored because git log below needs it as a revision.
                    if (IsMatchingBranchByBranchMonitorType(branchNameReplaced))
                    {
                        matchingBranches.Add(branchName);
                    }
                }
            }
            var branchCount = matchingBranches.Count;

            var type = gitBranchType == GitBranchType.Branch ? "main " : gitBranchType == GitBranchType.PullRequest ? "pull request " : string.Empty;
            Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> Getting latest changeset for {0} branches for working directory '{1}'",
                branchCount, workingDirectory);
            context.SetCurrentOperation(string.Format("Getting latest changeset for {0} branches", matchingBranches.Count));

            var current = 0;
            foreach (var branch in matchingBranches)
            {
                // Cancellation discards everything gathered so far rather than returning a partial
                // list.
                if (CheckForCancellation(context))
                {
                    return new List<IChangeset>();
                }

                context.SetCurrentOperation(string.Format("Getting latest changeset for branch '{0}' ({1} of {2} {3}branches)", branch, ++current, branchCount, type));

                arguments = new ProcessArguments();
                // With singleCommit set, -n 1 is added, so each log returns only the branch tip.
                AddLogArguments(arguments, true);

                arguments.Add(branch, QuoteType.None);
                // The trailing -- tells git that the preceding argument is a revision, not a path.
                arguments.Add("--", QuoteType.None);

                string gitLogOutput;
                try
                {
                    var sw = Stopwatch.StartNew();

                    Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);

                    gitLogOutput = RunGitProcess(context, arguments, workingDirectory);

                    Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> RunGitProcess took {0}ms", sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    // A failure on one branch doesn't abort the scan. A bad default revision error
                    // is skipped silently, any other error is logged, and in both cases the branch
                    // is ignored.
                    Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> Caught exception while running Git log. Message: {0}", ex.Message);

                    if (!ex.Message.Contains("bad default revision"))
                    {
                        Log.Write.Error("Git Log", "An error occurred while retrieving details of branch with name '" + branch + "' for repository '" + RepositoryURL + "': " + ex.Message + ". Ignoring branch!");
                    }

                    gitLogOutput = string.Empty;
                    continue;
                }

                // All changesets ParseGitLog returns for the tip are kept, parsed with the full
                // remote ref name as their branch.
                var changesets = ParseGitLog(gitLogOutput, branch, workingDirectory, context);

                Log.Write.Debug("Git", "GetLatestChangesetForEachBranch -> Adding {0} changesets for branch '{1}' and working directory '{2}'", changesets.Count, branch, workingDirectory);

                changesetsFound.AddRange(changesets);
            }

            return changesetsFound;
        }

        /// <summary>
        /// Merges changesets that share revision, branch path, tagger name and tag change type. The
        /// first instance seen is kept, and the tags of later duplicates are copied onto it. For
        /// example, one commit found by both the branch and tag scans with equal keys yields one
        /// changeset carrying both sets of tags. A different tagger or change type keeps them
        /// separate. Null branch or tag info adds empty segments to the key.
        /// </summary>
        private static List<IChangeset> DedupChangesets(List<IChangeset> changesets)
        {
            var dictionary = new Dictionary<string, IChangeset>();
            foreach (var changeset in changesets)
            {
                var key = $"{changeset.VCSRevision}:{changeset.Branch?.Path}:{changeset.TagChangeInfo?.TaggerName}:{changeset.TagChangeInfo?.ChangeType}";
                if (dictionary.ContainsKey(key))
                {
                    var mainChangeset = dictionary[key];
                    foreach (var tag in changeset.GetTags())
                    {
                        mainChangeset.AddOrUpdateTag(tag);
                    }
                }
                else
                {
                    dictionary[key] = changeset;
                }
            }
            return dictionary.Values.ToList();
        }

        /// <summary>
        /// Returns the changeset each tag points to, with that tag's info attached, labelled with
        /// the branch that GetBranchForTagOrCommit reports. Tags with no branch found, or whose log
        /// fails, are skipped. Cancellation returns an empty list.
        /// </summary>
        private List<IChangeset> GetTaggedChangesets(IRepositoryExecutionContext context, string workingDirectory)
        {
            var changesetsFound = new List<IChangeset>();
            Log.Write.Debug("Git", "GetTaggedChangesets -> Getting tags for working folder '{0}'", workingDirectory);

            context.SetCurrentOperation("Getting list of tags");

            var arguments = new ProcessArguments();

            arguments.Add("tag", QuoteType.None);
            arguments.Add("--list", QuoteType.None);

            Log.Write.Debug("Git", "GetTaggedChangesets -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            string output = RunGitProcess(context, arguments, workingDirectory);

            if (string.IsNullOrEmpty(output))
            {
                return changesetsFound;
            }

            // Output is split on \n only, and Trim removes any trailing \r left by Windows line
            // endings.
            var tags = output.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
            var dictionary = new Dictionary<string, ITagInfo>();
            Log.Write.Debug("Git", "GetTaggedChangesets -> Found {0} tags for working directory '{1}'", tags.Count(), workingDirectory);

            var tagCount = tags.Count();
            var current = 0;
            foreach (var tag in tags)
            {
                if (CheckForCancellation(context))
                {
                    return new List<IChangeset>();
                }

                // get branch for tag
                context.SetCurrentOperation(string.Format("Getting branch for tag '{0}' ({1} of {2} tags)", tag, ++current, tagCount));
                // The branch is resolved before the log so that ParseGitLog can label the
                // changeset with it.
                var branch = GetBranchForTagOrCommit(context, workingDirectory, null, tag);

                if (string.IsNullOrEmpty(branch))
                {
                    Log.Write.Debug("Git", "GetTaggedChangesets -> Could not find branch for tag '{0}' for working directory '{1}'. Ignoring tag!", tag, workingDirectory);
                    continue;
                }

                context.SetCurrentOperation(string.Format("Getting changeset for tag '{0}' ({1} of {2} tags)", tag, current, tagCount));

                arguments = new ProcessArguments();
                AddLogArguments(arguments, true);

                arguments.Add(tag, QuoteType.None);
                arguments.Add("--", QuoteType.None);

                string gitLogOutput;

                try
                {
                    Log.Write.Debug("Git", "GetTaggedChangesets -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);

                    gitLogOutput = RunGitProcess(context, arguments, workingDirectory);
                }
                catch (Exception ex)
                {
                    Log.Write.Debug("Git", "GetTaggedChangesets -> Caught exception while running Git log. Message: {0}", ex.Message);

                    if (!ex.Message.Contains("bad default revision"))
                    {
                        Log.Write.Error("Git Log", "An error occurred while retrieving details of tag with name '" + tag +
                                                   "' for repository '" + RepositoryURL + "': " + ex.Message + ". Ignoring tag!");
                    }

                    gitLogOutput = string.Empty;

                    continue;
                }

                var changesets = ParseGitLog(gitLogOutput, branch, workingDirectory, context);
                if (changesets != null)
                {
                    foreach (var changeset in changesets)
                    {
                        ITagInfo tagInfo;

                        // Tag info is fetched once per tag and cached. GetTagInfo receives the
                        // creation time of the first changeset parsed for that tag.
                        if (dictionary.ContainsKey(tag))
                        {
                            tagInfo = dictionary[tag];
                        }
                        else
                        {
                            // Cancellation is checked again before each uncached tag lookup, not
                            // only once per tag loop.
                            if (CheckForCancellation(context))
                            {
                                return new List<IChangeset>();
                            }

                            tagInfo = GetTagInfo(context, workingDirectory, tag, changeset.Created);
                            dictionary[tag] = tagInfo;
                        }
                        changeset.AddOrUpdateTag(tagInfo);
                    }

                    Log.Write.Debug("Git", "GetTaggedChangesets -> Adding {0} tagged changesets for tag '{1}' on branch '{2}' and working directory '{3}'", changesets.Count, tag, branch, workingDirectory);

                    changesetsFound.AddRange(changesets);
                }
            }

            Log.Write.Debug("Git", "GetTaggedChangesets -> Returning {0} tagged changesets for working directory '{1}'", changesetsFound.Count, workingDirectory);

            return changesetsFound;
        }

        /// <summary>
        /// Builds the git log command whose output ParseGitLog reads. --source records the ref each
        /// commit was reached from, --name-status lists changed paths with status letters, and
        /// --parents adds parent hashes. -m reports a merge commit's changes against each parent.
        /// The format prints hash, parent hashes, committer name, author name, committer date and
        /// raw message between start and end marker lines. With singleCommit the topo-order and
        /// reverse flags are left out, and -n 1 keeps only the newest commit of the revision.
        /// Otherwise commits come oldest first in topological order.
        /// </summary>
        private static void AddLogArguments(ProcessArguments arguments, bool singleCommit = false)
        {
            // "log --source --name-status --topo-order --reverse --parents --date=iso -m --format=\"<[ɕ---COMMIT-START---ɔ]>%n%H%n%P%n%cn%n%an%n%ci%n%B%n<[ʩ---MSG-END---ɱ]>\""
            arguments.Add("log", QuoteType.None);
            arguments.Add("--source", QuoteType.None);
            arguments.Add("--name-status", QuoteType.None);
            if (!singleCommit)
            {
                arguments.Add("--topo-order", QuoteType.None);
                arguments.Add("--reverse", QuoteType.None);
            }
            arguments.Add("--parents", QuoteType.None);
            arguments.Add("--date=iso", QuoteType.None);
            arguments.Add("-m", QuoteType.None);
            arguments.AddWithValue("--format", "<[ɕ---COMMIT-START---ɔ]>%n%H%n%P%n%cn%n%an%n%ci%n%B%n<[ʩ---MSG-END---ɱ]>", "=", QuoteType.Double, false); // remember to update Parse method if this changes
            if (singleCommit)
            {
                arguments.AddWithValue("-n", "1", QuoteType.None);
            }
        }

        /// <summary>
        /// Maps each commit reachable from any ref to its 1-based position in git log --all
        /// --topo-order --reverse, so parents come before their children. For example, a history
        /// printed as A, B, C gives A=1, B=2, C=3. Keys are hashes abbreviated with --abbrev set to
        /// _orderingRevisionLength, the same length UpdateChangesetOrdering cuts revisions to.
        /// Empty output gives an empty map.
        /// </summary>
        private Dictionary<string, int> GetCommitOrdering(IRepositoryExecutionContext context, string workingDirectory)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new Dictionary<string, int>();

            var arguments = new ProcessArguments();
            arguments.Add("log", QuoteType.None);
            arguments.Add("--topo-order", QuoteType.None);
            arguments.Add("--reverse", QuoteType.None);
            arguments.Add("--all", QuoteType.None);
            arguments.AddWithValue("--format", "%h", "=", QuoteType.Double, false);
            arguments.AddWithValue("--abbrev", _orderingRevisionLength.ToString(), "=", QuoteType.None, false);

            Log.Write.Debug("Git", "GetCommitOrdering -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            var output = RunGitProcess(context, arguments, workingDirectory);
            if (string.IsNullOrWhiteSpace(output))
            {
                return result;
            }
            Log.Write.Debug("Git", "GetCommitOrdering -> Git log command took {1}ms or {2}", result.Count, stopwatch.ElapsedMilliseconds, stopwatch.Elapsed.ToHumanizedSummary());

            var splitWithYield = output.SplitWithYield(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            var counter = 0;
            foreach (var line in splitWithYield)
            {
                var commit = line.Trim();
                // Only lines that match _commitRegEx get a number, and the counter advances only
                // for them, so stray lines leave no gaps. A repeated key keeps its last position.
                if (_commitRegEx.Match(commit).Success)
                {
                    counter++;
                    result[commit] = counter;
                }
            }

            Log.Write.Debug("Git", "GetCommitOrdering -> Returning {0} commits in {1}ms or {2}", result.Count, stopwatch.ElapsedMilliseconds, stopwatch.Elapsed.ToHumanizedSummary());

            return result;
        }

        /// <summary>
        /// Returns abbreviated hashes along the first-parent chain of hashRange, oldest first, so
        /// commits merged in from side branches are left out. A bad default revision error yields
        /// an empty list. Any other failure is rethrown to the caller, unlike the branch and tag
        /// scans, which swallow errors per ref.
        /// </summary>
        private List<string> GetBranchCommitList(IRepositoryExecutionContext context, string hashRange, string workingDirectory)
        {
            var result = new List<string>();

            var arguments = new ProcessArguments();
            arguments.Add("log", QuoteType.None);
            arguments.Add("--topo-order", QuoteType.None);
            arguments.Add("--reverse", QuoteType.None);
            arguments.Add("--first-parent", QuoteType.None);
            arguments.AddWithValue("--format", "%h", "=", QuoteType.Double, false);
            arguments.AddWithValue("--abbrev", _orderingRevisionLength.ToString(), "=", QuoteType.None, false);
            arguments.Add(hashRange, QuoteType.None);

            Log.Write.Debug("Git", "GetBranchCommitList -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            string output;
            try
            {
                output = RunGitProcess(context, arguments, workingDirectory);
            }
            catch (Exception ex)
            {
                Log.Write.Debug("Git", "GetBranchCommitList -> Caught exception while running Git log. Message: {0}", ex.Message);

                if (ex.Message.Contains("bad default revision"))
                {
                    output = string.Empty;
                }
                else
                {
                    throw;
                }
            }
            if (string.IsNullOrWhiteSpace(output))
            {
                return result;
            }

            foreach (var line in output.Split(new[]{'\n','\r'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var commit = line.Trim();
                if (_commitRegEx.Match(commit).Success)
                {
                    result.Add(commit);
                }
            }

            return result;
        }

        /// <summary>
        /// Fills empty revisions and branches by carrying forward the values of the latest complete
        /// changeset before each gap. The values are seeded from the context's last changeset
        /// branch and revision, or from the first complete changeset in the list if either of those
        /// is empty. For example, with an empty context and [r1 on main, empty, r2 on dev, r3 with
        /// no branch], the second gets r1 and main, and the fourth keeps r3 and gets dev.
        /// </summary>
        private void AddMissingChangesetInfo(IRepositoryExecutionContext context, List<IChangeset> changesets)
        {
            var changesetBranch = context.LastChangeSetBranch;
            var changesetRevision = context.LastChangeSetRevision;
            if (string.IsNullOrEmpty(changesetBranch) || string.IsNullOrEmpty(changesetRevision))
            {
                var changeset = changesets.FirstOrDefault(c => !string.IsNullOrEmpty(c.VCSRevision) && c.Branch != null && !string.IsNullOrEmpty(c.Branch.Path));
                if (changeset != null)
                {
                    changesetRevision = changeset.VCSRevision;
                    changesetBranch = changeset.Branch.Path;
                }
            }

            foreach (var changeset in changesets)
            {
                // fill in missing revision/branch info
                if (string.IsNullOrEmpty(changeset.VCSRevision) || changeset.Branch == null || string.IsNullOrEmpty(changeset.Branch.Path))
                {
                    // List order matters here: a gap only sees the seed and the complete
                    // changesets that come before it.
                    if (string.IsNullOrEmpty(changeset.VCSRevision))
                    {
                        changeset.VCSRevision = changesetRevision;
                    }
                    if (changeset.Branch == null || string.IsNullOrEmpty(changeset.Branch.Path))
                    {
                        // A new branch object is created from the carried path for each gap, so
                        // changesets don't share one branch instance.
                        var newBranch = context.BranchFactory.Create(changesetBranch);
                        changeset.Branch = newBranch;
                    }
                }
                else // a real changeset
                {
                    // Each complete changeset becomes the source for the gaps that follow it.
                    changesetBranch = changeset.Branch?.Path;
                    changesetRevision = changeset.VCSRevision;
                }
            }
        }
        #endregion

        #region Changeset Ordering
        /// <summary>
        /// Sets OrderNumber on each changeset from the commit ordering map, then stores the map in
        /// ChangesetOrderingUpdates, extended with assigned revisions it lacked. A null or empty
        /// list returns without touching ChangesetOrderingUpdates. Older commits get lower numbers.
        /// A changeset keeps 0 only when no number could be found or filled, or when its revision
        /// is too short to look up and it already held 0.
        /// </summary>
        public void UpdateChangesetOrdering(IRepositoryExecutionContext context, List<IChangeset> changesets, string workingFolder)
        {
            if (changesets.IsNullOrEmpty())
            {
                return;
            }

            Dictionary<string, int> result;
            // Full clones build the map with LibGit2Sharp; other clones run GetCommitOrdering.
            if (IsFullClone(context, workingFolder))
            {
                result = LibGit2SharpHelper.GetCommitOrdering(this, workingFolder);
            }
            else
            {
                result = GetCommitOrdering(context, workingFolder);
            }

            foreach (var changeset in changesets)
            {
                var revision = changeset.VCSRevision;
                // A revision shorter than the key length can't be looked up, so it is skipped and
                // keeps whatever OrderNumber it already had. The fill step below treats zero or
                // less as missing.
                if (string.IsNullOrWhiteSpace(revision) || revision.Length < _orderingRevisionLength)
                {
                    Log.Write.Debug("Git", "No valid revision found for changeset: {0}", changeset.ToDetailedString());
                    continue;
                }
                // Lookups use the first _orderingRevisionLength characters to match the
                // abbreviated keys. An absent key gives 0, meaning unknown.
                var hash = revision.Substring(0, _orderingRevisionLength);
                var order = result.ContainsKey(hash) ? result[hash] : 0;
                // When a commit is tagged with an annotated tag, the tag has its own SHA/hash but its not cataloged or referenced in the log output.
                // So we need to check the tag info hash/reference hashes
                if (order < 1 && changeset.TagChangeInfo != null)
                {
                    Log.Write.Debug("Git", "Checking tag hash as no order was found in log for changeset: {0}", changeset.ToDetailedString());

                    revision = changeset.TagChangeInfo.Hash;
                    if (!string.IsNullOrWhiteSpace(revision) && revision.Length >= OrderingRevisionLength)
                    {
                        hash = revision.Substring(0, _orderingRevisionLength);
                        order = result.ContainsKey(hash) ? result[hash] : 0;
                    }

                    if (order < 1)
                    {
                        Log.Write.Debug("Git", "Checking tag reference hash as no order was found in log for changeset tag change hash: {0}", changeset.ToDetailedString());

                        // The reference hash is the last fallback. If it also misses, the order
                        // stays 0.
                        revision = changeset.TagChangeInfo.ReferenceHash;
                        if (!string.IsNullOrWhiteSpace(revision) && revision.Length >= _orderingRevisionLength)
                        {
                            hash = revision.Substring(0, _orderingRevisionLength);
                            order = result.ContainsKey(hash) ? result[hash] : 0;
                        }
                    }
                }

                if (order < 1)
                {
                    Log.Write.Debug("Git", "No order found for changeset: {0}", changeset.ToDetailedString());
                }

                // A 0 stored here marks the changeset for FillMissingChangesetOrderNumbers.
                changeset.OrderNumber = order;
            }

            // The largest order number is the fallback for changesets with no neighbour to borrow
            // from. With an empty map it is 0.
            var highestOrder = result.Count > 0 ? result.Values.Max() : 0;
            FillMissingChangesetOrderNumbers(changesets, highestOrder);

            // Revisions missing from the map are added with their filled order, so
            // ChangesetOrderingUpdates also covers changesets that only got a number from a
            // neighbour. Existing keys are never overwritten, and changesets left at 0 are not
            // added.
            foreach (var changeset in changesets)
            {
                if (changeset.OrderNumber == 0)
                {
                    continue;
                }
                var revision = changeset.VCSRevision;
                if (!string.IsNullOrEmpty(revision) && revision.Length >= _orderingRevisionLength)
                {
                    var hash = revision.Substring(0, _orderingRevisionLength);
                    if (!result.ContainsKey(hash))
                    {
                        result[hash] = changeset.OrderNumber;
                    }
                }
            }

            ChangesetOrderingUpdates = result;
        }

        /// <summary>
        /// Gives each changeset whose OrderNumber is zero or less the nearest positive number
        /// before it in the list. If there is none, it takes the nearest positive number after it,
        /// and failing that, highestOrder. Because earlier entries are filled first, a run of gaps
        /// copies the same value. For example, [0, 5, 0, 0, 9] becomes [5, 5, 5, 5, 9], and [0, 0]
        /// with highestOrder 12 becomes [12, 12].
        /// </summary>
        private static void FillMissingChangesetOrderNumbers(List<IChangeset> changesets, int highestOrder)
        {
            var count = changesets.Count;
            // A single changeset has no neighbours, so it takes highestOrder only when its order
            // is 0.
            if (count < 2)
            {
                if (count == 1)
                {
                    var changeset = changesets[0];
                    if (changeset.OrderNumber == 0)
                    {
                        Log.Write.Debug("Git", "Could not fill order number for changeset: {0}. Setting to highest order.", changesets[0].ToDetailedString());
                        changeset.OrderNumber = highestOrder;
                    }
                }
                return;
            }

            for (var index = 0; index < count; index++)
            {
                var changeset = changesets[index];
                if (changeset.OrderNumber <= 0)
                {
                    var prev = index;
                    while (prev > 0)
                    {
                        var order = changesets[--prev].OrderNumber;
                        if (order > 0)
                        {
                            changeset.OrderNumber = order;
                            break;
                        }
                    }
                    if (changeset.OrderNumber <= 0)
                    {
                        var next = index + 1;
                        while (next < count)
                        {
                            var order = changesets[next++].OrderNumber;
                            if (order > 0)
                            {
                                changeset.OrderNumber = order;
                                break;
                            }
                        }
                        if (changeset.OrderNumber == 0)
                        {
                            Log.Write.Debug("Git", "Could not fill order number for changeset: {0}. Setting to highest order.", changeset.ToDetailedString());
                            changeset.OrderNumber = highestOrder;
                        }
                    }
                }
            }
        }
        #endregion
    }
}
