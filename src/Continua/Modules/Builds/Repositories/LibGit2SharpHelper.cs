/*
 * Reads a local Git working folder through LibGit2Sharp and turns its commits into changesets
 * built by factories from the execution context. Two public entry points choose commits
 * differently: the tip of each branch, or the commit each tag peels to. Both pass those commits to
 * a shared private builder that creates the changeset and fills it with the files changed against
 * the first parent. A third entry point walks every commit reachable from any branch and numbers
 * them oldest first, keyed by a shortened hash. Each public method opens and disposes its own
 * Repository, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using LibGit2Sharp;

namespace Continua.Modules.Builds.Repositories
{
    public class LibGit2SharpHelper
    {
        /// <summary>
        /// Returns one changeset per branch that has a tip. A branch whose tip is a root commit is
        /// dropped, because the builder returns null for commits without a parent.
        /// </summary>
        public static List<IChangeset> GetLatestChangesetForEachBranch(GitRepositoryPlugIn gitRepositoryPlugIn, IRepositoryExecutionContext context, string workingDirectory)
        {
            var changesets = new List<IChangeset>();

            using (var repository = new LibGit2Sharp.Repository(workingDirectory))
            {
                Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetLatestChangesetForEachBranch) + " -> Getting latest changeset for default branch for working folder '{0}'", workingDirectory);

                var changesetFactory = context.ChangesetFactory;

                // The total counts every branch, including tipless ones, while i advances only for
                // branches that reach SetCurrentOperation. The progress text can therefore finish
                // below the total.
                var count = repository.Branches.Count();
                var i = 0;
                // Newest branch tips come first; a branch without a tip sorts last and is
                // skipped by the null check below.
                foreach (var branch in repository.Branches.OrderByDescending(b => b.Tip?.Committer.When))
                {
                    var commit = branch.Tip;
                    var branchName = branch.FriendlyName;
                    if (branchName.StartsWith("origin/"))
                    {
                        // 7 is the length of "origin/", so "origin/main" becomes "main". A local
                        // and a remote branch with the same name then each produce a changeset
                        // with an identical branch name.
                        branchName = branchName.Substring(7);
                    }

                    // Check that the commit has a tip
                    if (commit == null)
                    {
                        Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetLatestChangesetForEachBranch) + " -> Branch {0} has no tip for working folder '{1}'", branchName, workingDirectory);
                        continue;
                    }

                    // Set the current operation
                    context.SetCurrentOperation($"Getting changeset for branch {branchName} ({++i} of {count})");

                    // create a new changeset
                    var changeset = GetChangesetForCommit(context, workingDirectory, repository, changesetFactory, commit, branchName, gitRepositoryPlugIn.UseAuthorName);
                    if (changeset != null)
                    {
                        changesets.Add(changeset);
                    }
                }

                return changesets;
            }
        }

        /// <summary>
        /// Returns one changeset per distinct tagged commit, with every tag on that commit attached
        /// to it. Tags whose peeled target is not a commit, such as a tree or blob, are dropped by
        /// the Where filter.
        /// </summary>
        public static List<IChangeset> GetChangesetForEachTag(GitRepositoryPlugIn gitRepositoryPlugIn, IRepositoryExecutionContext context, string workingDirectory)
        {
            var changesets = new Dictionary<string, IChangeset>();

            using (var repository = new LibGit2Sharp.Repository(workingDirectory))
            {
                Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetChangesetForEachTag) + " -> Getting latest changeset for default branch for working folder '{0}'", workingDirectory);

                var changesetFactory = context.ChangesetFactory;

                // Maps each tip SHA to the branches sitting on that commit. The ancestor walk
                // below can then test each commit with a single lookup.
                var branchTips = repository.Branches.GroupBy(t => t.Tip.Sha)
                    .ToDictionary(k => k.Key, v => v.ToList());

                var tagCommits = repository.Tags.Select(tag => new {Commit = tag.PeeledTarget as Commit, Tag = tag})
                    .Where(x => x.Commit != null)
                    .OrderByDescending(t => t.Commit.Committer.When);

                // Count enumerates the tag query once, and the foreach enumerates it again.
                var count = tagCommits.Count();
                var i = 0;

                foreach (var iterator in tagCommits)
                {
                    var commit = iterator.Commit;
                    var tag = iterator.Tag;
                    var tagName = tag.FriendlyName;

                    context.SetCurrentOperation($"Getting changeset for tag {tagName} ({++i} of {count})");

                    // Walks the commits reachable from the tagged commit, and the first one in the
                    // walk that is a branch tip supplies the branch name. All branches in a group
                    // share one tip, so the ordering leaves them tied and the first in group order
                    // wins. If no reachable commit is a tip, the name stays empty.
                    var commitLog = repository.Commits.QueryBy(new CommitFilter {IncludeReachableFrom = commit});
                    var branchName = string.Empty;

                    foreach (var c in commitLog)
                    {
                        if (branchTips.TryGetValue(c.Id.Sha, out var list))
                        {
                            var branch = list.OrderByDescending(b => b.Tip.Committer.When).FirstOrDefault();
                            if (branch != null)
                            {
                                branchName = branch.FriendlyName;
                                break;
                            }
                        }
                    }

                    if (branchName.StartsWith("origin/"))
                    {
                        branchName = branchName.Substring(7);
                    }

                    // Changesets are cached by commit SHA, so only the first tag seen for a commit
                    // decides its branch name, and later tags on that commit are added to the same
                    // changeset. When the builder returns null for a root commit, nothing is
                    // cached and the tag is skipped. Each further tag on that commit repeats the
                    // attempt.
                    if (!changesets.TryGetValue(commit.Sha, out var changeset))
                    {
                        changeset = GetChangesetForCommit(context, workingDirectory, repository, changesetFactory, commit,
                            branchName, gitRepositoryPlugIn.UseAuthorName);
                        if (changeset == null) continue;

                        changesets.Add(commit.Sha, changeset);
                    }

                    // A lightweight tag has no Annotation. Its hash stays null, its author, email
                    // and message are empty, and its date falls back to the commit's committer
                    // time.
                    var commitHash = tag.Annotation?.Sha;
                    var author = tag.Annotation?.Tagger?.Name ?? string.Empty;
                    var emailAddress = tag.Annotation?.Tagger?.Email ?? string.Empty;
                    var date = tag.Annotation?.Tagger?.When.UtcDateTime ?? commit?.Committer.When.UtcDateTime ?? DateTime.UtcNow;
                    var comment = tag.Annotation?.Message ?? string.Empty;
                    var changesetHash = commit.Sha;

                    var tagInfo = context.TagInfoFactory.CreateTagInfo(tag.FriendlyName, commitHash, author, emailAddress, date, comment, changesetHash);
                    changeset.AddOrUpdateTag(tagInfo);
                }

                return changesets.Values.ToList();
            }
        }

        /// <summary>
        /// Creates the changeset before looking at parents, so a root commit still reaches the
        /// factory but the result is discarded. Merge commits are diffed only against their first
        /// parent.
        /// </summary>
        private static IChangeset GetChangesetForCommit(IRepositoryExecutionContext context, string workingDirectory, LibGit2Sharp.Repository repository, IChangesetFactory changesetFactory, Commit commit, string branchName, bool useAuthorName)
        {
            var repositoryBranch = context.BranchFactory.Create(branchName);
            // Joins the parent SHAs with a single apostrophe between them, so a merge with parents
            // P1 and P2 yields "P1'P2".
            var parentHashes = string.Join("'", commit.Parents.Select(x => x.Sha));
            var creator = useAuthorName ? commit.Author.Name : commit.Committer.Name;
            var changeset = changesetFactory.Create(repositoryBranch, creator, commit.Committer.When.UtcDateTime, commit.Id.Sha, commit.Message, parentHashes, true);

            // Get the one parent of the commit
            var parent = commit.Parents.FirstOrDefault();
            if (parent == null)
            {
                Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetChangesetForEachTag) + " -> Commit {0} has no parent for working folder '{1}'", commit.Id.Sha, workingDirectory);
                return null;
            }

            // Any exception while diffing is logged as a warning and the changeset is still
            // returned. It may then hold only the files added before the failure.
            try
            {
                // Get the list of files associated with this changeset
                foreach (var change in repository.Diff.Compare<TreeChanges>(parent.Tree, commit.Tree))
                {
                    var c = change.Status;
                    // Added, Deleted and Modified map directly; every other ChangeKind, such as
                    // Renamed, Copied or TypeChanged, becomes Unknown.
                    var repositoryAction = c == ChangeKind.Added
                        ? RepositoryAction.Added
                        : (c == ChangeKind.Deleted
                            ? RepositoryAction.Deleted
                            : (c == ChangeKind.Modified
                                ? RepositoryAction.Modified
                                : RepositoryAction.Unknown));
                    // The change type is the first letter of the ChangeKind name, e.g. Renamed
                    // gives "R" while its action maps to Unknown.
                    var changeType = c.ToString().Substring(0, 1).ToUpperInvariant();

                    // LibGit2Sharp reports the path relative to the repository root. It is split
                    // here into a directory part and a file name for the file record.
                    var fullPath = change.Path;
                    var fileName = PathUtilities.GetFileName(fullPath);
                    var serverPath = PathUtilities.GetDirectoryName(fullPath);

                    var file = changesetFactory.CreateFile(changeset, workingDirectory, serverPath, fileName, commit.Committer.When.UtcDateTime, commit.Id.Sha, repositoryAction, changeType, creator);
                    changeset.AddFile(file);
                    // Set only when at least one tree change exists, so a commit whose tree
                    // matches its parent's leaves the flag untouched.
                    changeset.HasFileCommits = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write.Warning(nameof(LibGit2SharpHelper), "Error when getting list of files for commit {0} working folder '{1}'. Details: {2}", commit.Id.Sha, workingDirectory, ex.Message);
            }

            return changeset;
        }

        /// <summary>
        /// Numbers every commit reachable from any branch, starting at 1. Reverse topological order
        /// puts parents before children, so a larger number never belongs to an ancestor of a
        /// smaller one. For a history A→B→C with D branching from B, A gets 1, B gets 2, and C and
        /// D take 3 and 4.
        /// </summary>
        public static Dictionary<string, int> GetCommitOrdering(GitRepositoryPlugIn gitRepositoryPlugIn, string workingFolder)
        {
            var stopwatch = Stopwatch.StartNew();
            var commitOrdering = new Dictionary<string, int>();

            using (var repository = new LibGit2Sharp.Repository(workingFolder))
            {
                Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetCommitOrdering) + " -> Getting commit ordering for working folder '{0}'", workingFolder);

                var filter = new CommitFilter
                {
                    // This is all of the branches.
                    SortBy = CommitSortStrategies.Reverse | CommitSortStrategies.Topological,
                    IncludeReachableFrom = repository.Branches
                };
                var commitLog = repository.Commits.QueryBy(filter);
                // The key is the first OrderingRevisionLength characters of each SHA. Keys must be
                // unique across the walk, since two commits sharing that prefix make
                // Dictionary.Add throw.
                var length = gitRepositoryPlugIn.OrderingRevisionLength;

                // Go through each revision and build the ordering (the key is a substring of the revision)
                var revisionCount = 0;
                foreach (var commit in commitLog)
                {
                    var revision = commit.Sha.Substring(0, length);
                    commitOrdering.Add(revision, ++revisionCount);
                }

                // Reports the number of commits numbered and the elapsed time of the walk.
                Log.Write.Debug(nameof(LibGit2SharpHelper), nameof(GetCommitOrdering) + " -> Returning {0} commits in {1}ms or {2}", commitOrdering.Count, stopwatch.ElapsedMilliseconds, stopwatch.Elapsed.ToHumanizedSummary());

                return commitOrdering;
            }
        }
    }
}
