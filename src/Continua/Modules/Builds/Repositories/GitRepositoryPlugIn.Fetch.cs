using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared;
using Continua.Shared.Collections;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Linq;
using System.Collections;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Repositories
{
    public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        private ITagInfo ParseTagInfo(IRepositoryExecutionContext context, string output, string tagName, DateTime defaultModifiedDateTime)
        {
            // Line endings are normalised first so that a single "\n" split works on both CRLF and
            // LF output.
            output = output.Replace(Environment.NewLine, "\n");

            var outputParts = output.Split(new[] { "\n" }, StringSplitOptions.None);
            if (outputParts.Count() < 6)
            {
                // The count check only guarantees indexes 0 to 5. For a lightweight tag index 4 is
                // the hash. For an annotated tag the tail loop reads from index 6 on, and a
                // missing terminator shows up there as a ParseException.
                throw new ParseException("Error parsing output from Git command. Output has less than seven lines: '" + output + "'", outputParts.Count());
            }

            // The first line is the object type. Only "tag" counts as annotated, and any other
            // value puts the hash one line earlier, at index 4 instead of 5.
            bool isAnnotated = (outputParts[0] == "tag");
            string name = isAnnotated ? outputParts[1] : "Unknown";
            string modifiedDateStr = outputParts[2];
            DateTime modifiedDate;
            try
            {
                // Lightweight tags do not have a date
                modifiedDate = isAnnotated && !string.IsNullOrWhiteSpace(modifiedDateStr) ? DateTime.Parse(modifiedDateStr).ToUniversalTime() : defaultModifiedDateTime;
            }
            catch
            {
                throw new ParseException("Error parsing output from Git command. Date of annotated tag cannot be parsed: '" + output + "'", 2);
            }
            // Only angle brackets at the two ends are trimmed, so a value like "<name email>"
            // keeps its inner text as it is.
            string by = outputParts[3].Trim(new[] { '<', '>' });
            string message = isAnnotated ? outputParts[4] : string.Empty;
            int hashIndex = isAnnotated ? 5 : 4;
            string hash = outputParts[hashIndex];
            if (string.IsNullOrWhiteSpace(hash))
            {
                throw new ParseException("Error parsing output from Git command. Commit revision hash was not found: '" + output + "'", hashIndex);
            }
            string tail = string.Empty;
            if (isAnnotated)
            {
                int i = 6;
                try
                {
                    // The tail lines are joined with no separator until the "--]>" marker. Running
                    // past the end of the array throws IndexOutOfRange, which the catch turns into
                    // a ParseException carrying the failing index.
                    while (outputParts[i] != "--]>")
                    {
                        tail += outputParts[i++];
                    }
                }
                catch
                {
                    throw new ParseException("Error parsing output from Git command. Output is not terminated correctly: '" + output + "'", i);
                }
            }

            return context.TagInfoFactory.CreateTagInfo(tagName, message, name, by, modifiedDate, tail, hash);
        }

        /// <summary>
        /// Gets any tag changes in the specified git working directory.
        /// </summary>
        /// <param name="context">The execution context.</param>
        /// <param name="workingDirectory">The working directory</param>
        private List<Brash> FetchTagChanges(IRepositoryExecutionContext context, string workingDirectory, string previousBrashBranch = null, bool ignoreOutput = false)
        {
            var result = new List<Brash>();

            //If the specified working directory is not a valid git repository, just return
            if (!Directory.Exists(Path.Combine(workingDirectory, ".git")))
            {
                return result;
            }

            var arguments = new ProcessArguments();
            arguments.Add("fetch");
            arguments.Add("--tags");
            arguments.Add("--prune");
            arguments.Add("--force");
            string repoURL = BuildRepoURL(context, false);
            // The URL is added as a secret argument only when a password is set, so a URL with
            // embedded credentials is not written out in plain text.
            arguments.Add(repoURL, QuoteType.AlwaysQuote, Password != null, SecretType.UrlPassword);

            //Specify which tags to pull from the repository
            arguments.Add("+refs/tags/*:refs/tags/*");

            //Fetch any changes
            try
            {
                string lastTagChangesFetchOutput = null; 

                // When output from an earlier attempt was left in repository state, it is reused
                // and git is not run again. The entry is removed only after every line has been
                // parsed, so an exception partway through leaves it in place for the next call.
                if (context.RepositoryState.ContainsKey("lastTagChangesFetchOutput"))
                {
                    lastTagChangesFetchOutput = context.RepositoryState["lastTagChangesFetchOutput"];

                    Log.Write.Debug("Git", "FetchTagChanges -> Using previous tag changes fetch output for working directory '{0}': {1}", workingDirectory, lastTagChangesFetchOutput);
                }

                if (string.IsNullOrEmpty(lastTagChangesFetchOutput))
                {
                    // Lock files left behind by an interrupted git run would make the fetch fail,
                    // so they are cleared before git runs.
                    RemoveAnyLockFiles(workingDirectory);

                    var dryRunArguments = arguments.Clone();
                    dryRunArguments.Add("--dry-run");

                    Log.Write.Debug("Git", "FetchTagChanges (dry run) -> RunGitProcess with arguments '{0}' and working directory '{1}'", dryRunArguments, workingDirectory);
                    // The dry-run output is discarded. If the run is cancelled after it, nothing
                    // has been fetched yet.
                    RunGitProcess(context, dryRunArguments, workingDirectory, no_output_timeout_sec: NoOutputTimeoutInSeconds);

                    //A dry-run is done as there is no way to detect whether to call checkout to update all open branches
                    //as a "Previously Known As" message (-->) is written to output if local branches were renamed,
                    //yet there is nothing to fetch. We only want to do the a full fetch (as a new branch was found),
                    //so that the fetch is as fast as possible and the current ref is not checked out.
                    if (CheckForCancellation(context))
                    {
                        //Return empty collection
                        return new List<Brash>();
                    }

                    Log.Write.Debug("Git", "FetchTagChanges -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
                    lastTagChangesFetchOutput = RunGitProcess(context, arguments, workingDirectory, no_output_timeout_sec: NoOutputTimeoutInSeconds);
                }

                // A fetch that only prints "Fetching origin" has no ref updates to parse. With
                // ignoreOutput set, the fetch still happens but nothing is reported.
                if (string.IsNullOrWhiteSpace(lastTagChangesFetchOutput) || lastTagChangesFetchOutput == "Fetching origin\n" || ignoreOutput)
                {
                    return result;
                }

                // The output is saved before parsing so that if parsing throws, a retry can parse
                // the same output instead of fetching again.
                context.RepositoryState["lastTagChangesFetchOutput"] = lastTagChangesFetchOutput;

                var lines = lastTagChangesFetchOutput.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                bool mainRepositoryPathFound = false;

                // The index is advanced inside the loop because a "From " header uses up two
                // lines, the header and the first ref line after it.
                for (int i = 0; i < lines.Count();)
                {
                    if (CheckForCancellation(context))
                    {
                        //Return empty collection
                        return new List<Brash>();
                    }

                    var line = lines[i];
                    ++i;

                    //Skip header for main repository url
                    if (line.StartsWith("From "))
                    {
                        mainRepositoryPathFound = ContainsMainRepositoryPath(line);

                        // If a "From " header is the last line, this reads past the end and the
                        // catch below rethrows the exception wrapped.
                        line = lines[i];
                        ++i;
                    }

                    // Ref lines are only kept after a header that matches this repository's URL.
                    // Lines under another remote's header, such as a submodule, are skipped until
                    // the next matching header.
                    if (!mainRepositoryPathFound)
                    {
                        continue;
                    }

                    //Parse output by matching fetch output line with regular expression and advance to next line
                    var match = _fetchTagChanges.Match(line);

                    if (!match.Success)
                    {
                        continue;
                    }

                    Log.Write.Debug("Git", "FetchTagChanges -> Line '{0}' matches fetch regular expression", line);

                    var hash = match.Groups["h"].Value;
                    var branch = match.Groups["l"].Value;

                    Log.Write.Debug("Git", "FetchTagChanges -> Hash match is '{0}', Branch match is '{1}'", hash, branch);

                    ITagInfo info = null;

                    if (hash == _DeletedTagLabel || hash == _DeletedTagLabel2)
                    {
                        info = context.TagInfoFactory.CreateTagInfo(branch, DateTime.UtcNow, "Deleted tag '" + branch + "'", ChangesetTagChangeType.Delete);
                        // A deleted tag no longer points at a commit, so it is credited to the
                        // branch of the previous entry, or to no branch when there has been none
                        // yet.
                        branch = string.IsNullOrEmpty(previousBrashBranch) ? string.Empty : previousBrashBranch;
                    }
                    else if (hash == _UpdatedTagLabel || hash == _UpdatedTagLabel2 || hash == _UpdatedTagLabel3 || hash == _NewTagLabel)
                    {
                        var tagName = branch;
                        info = GetTagInfo(context, workingDirectory, tagName, DateTime.UtcNow);
                        if (info == null)
                        {
                            throw new NullReferenceException("Null was returned from GetTagInfo");
                        }

                        // The branch lookup uses the branch of the previous entry as a tie-break
                        // when the tag is on several branches.
                        branch = GetBranchForTagOrCommit(context, workingDirectory, previousBrashBranch, tagName);

                        info.ChangeType = (hash == _UpdatedTagLabel || hash == _UpdatedTagLabel2 || hash == _UpdatedTagLabel3) ?
                            ChangesetTagChangeType.Update : ChangesetTagChangeType.Insert;
                        if (string.IsNullOrEmpty(info.Message))
                        {
                            // The default message says "lightweight" when the tag info has no hash
                            // of its own. Its hash range then falls back to ReferenceHash.
                            info.Message = ((hash == _UpdatedTagLabel || hash == _UpdatedTagLabel2 || hash == _UpdatedTagLabel3) ? "Updated" : "Inserted")
                                + (string.IsNullOrEmpty(info.Hash) ? " lightweight" : string.Empty)
                                + " tag '" + info.Name + "'";
                        }
                    }
                    else if (hash == _NewBranchLabel || hash == _NewRefLabel)
                    {
                        hash = GetHashForBranch(context, workingDirectory, branch);
                        if (hash == null)
                        {
                            //The checkout/fetch was done in the wrong order, so just continue
                            continue;
                        }
                    }

                    // Only one leading "origin/" is removed, so nested names such as "feature/x"
                    // keep their other slashes.
                    if (branch.StartsWith("origin/"))
                    {
                        branch = branch.Substring("origin/".Length);
                    }
                    // Tag entries take the tag's own hash, or the referenced commit hash when
                    // there is none. Branch entries take the "<hash>^!" range built by
                    // GetHashForBranch.
                    var brash = new Brash { Branch = branch, HashRange = info != null ? info.Hash ?? info.ReferenceHash : hash, Tag = info };
                    if (!string.IsNullOrEmpty(brash.Branch))
                    {
                        previousBrashBranch = brash.Branch;
                    }
                    Log.Write.Debug("Git", "FetchTagChanges -> Adding Brash with branch '{0}', hash range '{1}', tag name '{2}' for working directory '{3}' to result list", branch, hash, info == null ? "not a tag" : info.Name, workingDirectory);
                    result.Add(brash);
                    if (!string.IsNullOrEmpty(brash.Branch))
                    {
                        previousBrashBranch = brash.Branch;
                    }
                }

                // The cached output has been used up, so it is cleared to make the next call run a
                // real fetch.
                if (context.RepositoryState.ContainsKey("lastTagChangesFetchOutput"))
                {
                    context.RepositoryState.Remove("lastTagChangesFetchOutput");
                }

                return result;
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                Log.Write.Debug("Git", "Fetch -> Caught exception while fetching tag changes for working directory '{0}'. Ignoring. Message: {1}", workingDirectory, message);

                // A missing remote ref is treated as no changes, and whatever was gathered before
                // the exception is discarded in favour of the empty list.
                if (message.Contains("Couldn't find remote ref"))
                {
                    //This is just giving us tip-toe messages about being unable to checkout a missing remote ref.
                    //This happens when a branch has been deleted on the remote, but Git is still aware of it.
                    //Therefore, do nothing.

                    return result;
                }

                if (!(ex is ProcessException processEx))
                {
                    throw new RepositoryPlugInExecutionException("An error occurred while fetching tag changes for the working directory '" + workingDirectory + "' of repository '" + RepositoryURL + "': " + message, ex);
                }

                // Exit code 128 together with both timeout phrases is read as git waiting for
                // credentials. The raw process error is replaced with a hint about the
                // repository's authentication settings.
                if (processEx.ExitCode == 128 && processEx.Output.Contains("forcibly terminated") && processEx.Output.Contains("timed out"))
                {
                    string msgForRoot = "Stopped waiting for Git to fetch tag changes for working directory '" + workingDirectory + "' of repository '" + RepositoryURL + "'. Please check your authentication method and," +
                                          " if authentication is required, ensure that you have entered values for the " +
                                          "Username and Password in the repository settings.";
                    Log.Write.Error("Git", msgForRoot);
                    throw new RepositoryPlugInExecutionException(msgForRoot);
                }

                //Re-throw the original ProcessException
                throw;
            }
        }

        /// <summary>
        /// Runs a 'git fetch' command on the specified repository working folder.
        /// </summary>
        /// <param name="workingDirectory">The repository working directory</param>
        /// <param name="ignoreOutput">Ignore the fetch output and return with empty collection.</param>
        private List<Brash> Fetch(IRepositoryExecutionContext context, string workingDirectory, bool ignoreOutput = false)
        {
            Log.Write.Debug("Git", "Fetch -> Running fetch to get branch commit hashs for working directory '{0}'.", workingDirectory);

            var result = new List<Brash>();

            //If the specified working directory is not a valid git repository, just return
            if (!Directory.Exists(Path.Combine(workingDirectory, ".git")))
            {
                return result;
            }

            var arguments = new ProcessArguments();
            arguments.Add("fetch");
            arguments.Add("--prune");
            arguments.Add("--force");
            // --progress makes git write its progress and ref-update lines even when its output is
            // not a terminal. Without it there would be nothing for ParseFetchOutput to read.
            arguments.Add("--progress");

            // When credentials go in the URL, fetching from the URL instead of a remote name needs
            // an explicit refspec to keep updating refs/remotes/origin. Otherwise every configured
            // remote is fetched with --all.
            if (GetAuthenticationMode(null) == GitAuthenticationMode.EmbedUsernameAndPasswordInUrl)
            {
                string repoURL = BuildRepoURL(context, false);
                arguments.Add(repoURL, QuoteType.AlwaysQuote, Password != null, SecretType.UrlPassword);
                arguments.Add("+refs/heads/*:refs/remotes/origin/*");
            }
            else
            {
                arguments.Add("--all");
            }

            //Fetch any changes
            try
            {
                string lastFetchOutput = null; 

                if (context.RepositoryState.ContainsKey("lastFetchOutput"))
                {
                    lastFetchOutput = context.RepositoryState["lastFetchOutput"];

                    Log.Write.Debug("Git", "Fetch -> Using previous fetch output for working directory '{0}': {1}", workingDirectory, lastFetchOutput);
                }

                if (string.IsNullOrEmpty(lastFetchOutput))
                {
                    RemoveAnyLockFiles(workingDirectory);

                    var dryRunArguments = arguments.Clone();
                    dryRunArguments.Add("--dry-run");

                    Log.Write.Debug("Git", "Fetch (dry run) -> RunGitProcess with arguments '{0}' and working directory '{1}'", dryRunArguments, workingDirectory);
                    RunGitProcess(context, dryRunArguments, workingDirectory, no_output_timeout_sec: NoOutputTimeoutInSeconds);

                    //A dry-run is done as there is no way to detect whether to call checkout to update all open branches
                    //as a "Previously Known As" message (-->) is written to output if local branches were renamed,
                    //yet there is nothing to fetch. We only want to do the a full fetch (as a new branch was found),
                    //so that the fetch is as fast as possible and the current ref is not checked out.

                    Log.Write.Debug("Git", "Fetch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
                    lastFetchOutput = RunGitProcess(context, arguments, workingDirectory, no_output_timeout_sec: NoOutputTimeoutInSeconds);
                }

                if (string.IsNullOrWhiteSpace(lastFetchOutput) || lastFetchOutput == "Fetching origin\n" || ignoreOutput)
                {
                    return result;
                }

                // The output is saved before parsing so that if parsing throws, a retry can parse
                // the same output instead of fetching again. A second fetch would report nothing,
                // since the refs are already up to date.
                context.RepositoryState["lastFetchOutput"] = lastFetchOutput;

                result = ParseFetchOutput(context, workingDirectory, lastFetchOutput);

                if (context.RepositoryState.ContainsKey("lastFetchOutput"))
                {
                    context.RepositoryState.Remove("lastFetchOutput");
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                Log.Write.Debug("Git", "Fetch -> Caught exception while fetching changes for working directory '{0}'. Ignoring. Message: {1}", workingDirectory, message);

                if (message.Contains("Couldn't find remote ref"))
                {
                    //This is just giving us tip-toe messages about being unable to checkout a missing remote ref.
                    //This happens when a branch has been deleted on the remote, but Git is still aware of it.
                    //Therefore, do nothing.

                    return result;
                }

                if (!(ex is ProcessException processEx))
                {
                    throw new RepositoryPlugInExecutionException("An error occurred while fetching changes for the working directory '" + workingDirectory + "' of repository '" + RepositoryURL + "': " + ex.ToDetailedString(), ex);
                }

                // "not our ref" usually comes from a submodule pointing at a commit that was never
                // pushed, so the message tells the user to check submodule pushes.
                if (processEx.Output.Contains("not our ref"))
                {
                    //"fatal: git upload-pack: not our ref [...]
                    var msgForRoot = "A ref was not found while fetching changes for working directory '" + workingDirectory + "' of repository '" + RepositoryURL + "'. Please check that you have pushed any changes to any referenced submodules. Details: " + processEx.Output;
                    Log.Write.Error("Git", msgForRoot);
                    throw new RepositoryPlugInExecutionException(msgForRoot);
                }

                if (processEx.ExitCode == 128 && processEx.Output.Contains("forcibly terminated") && processEx.Output.Contains("timed out"))
                {
                    string msgForRoot = "Stopped waiting for Git to fetch changes for working directory '" + workingDirectory + "' of repository '" + RepositoryURL + "'. Please check your authentication method and," +
                                          " if authentication is required, ensure that you have entered values for the " +
                                          "Username and Password in the repository settings.";
                    Log.Write.Error("Git", msgForRoot);
                    throw new RepositoryPlugInExecutionException(msgForRoot);
                }

                //Re-throw the original ProcessException
                throw;
            }

            Log.Write.Debug("Git", "Fetch -> Returning {0} Brash results from fetch on working directory '{1}'", result.Count, workingDirectory);
            return result;
        }

        private List<Brash> ParseFetchOutput(IRepositoryExecutionContext context, string workingDirectory, string output)
        {
            var result = new List<Brash>();

            var lines = output.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            Log.Write.Debug("Git", "Fetch -> Fetch returned {0} lines for working directory '{1}'", lines.Count(), workingDirectory);
                    
            string previousChangesetBranch = null;
            bool mainRepositoryPathFound = false;

            for (int i = 0; i < lines.Count();)
            {
                var line = lines[i];
                ++i;

                //Skip header for main repository url
                if (line.StartsWith("From "))
                {
                    mainRepositoryPathFound = ContainsMainRepositoryPath(line);

                    line = lines[i];
                    ++i;
                }

                if (!mainRepositoryPathFound)
                {
                    continue;
                }

                Log.Write.Debug("Git", "Fetch -> Repository url match found. Matching line '{0}' against fetch regular expression", line);

                //Parse output by matching fetch output line with regular expression and advance to next line
                var match = _fetchRegEx.Match(line);

                if (!match.Success)
                {
                    continue;
                }

                Log.Write.Debug("Git", "Fetch -> Line '{0}' matches fetch regular expression", line);

                var hash = match.Groups["h"].Value;
                var branch = match.Groups["l"].Value;

                Log.Write.Debug("Git", "Fetch -> Hash match is '{0}', Branch match is '{1}'", hash, branch);

                ITagInfo tag = null;

                if (hash == _NewBranchLabel || hash == _NewRefLabel)
                {
                    hash = GetHashForBranch(context, workingDirectory, branch);
                }
                else if (hash == _NewTagLabel)
                {
                    var tagName = branch;
                    tag = GetTagInfo(context, workingDirectory, tagName, DateTime.UtcNow);

                    // This assumes GetTagInfo never returns null here. FetchTagChanges checks for
                    // null explicitly.
                    if (string.IsNullOrEmpty(tag.Message))
                    {
                        tag.Message = "Inserted"
                            + (string.IsNullOrEmpty(tag.Hash) ? " lightweight" : string.Empty)
                            + " tag '" + tag.Name + "'";
                    }

                    branch = GetBranchForTagOrCommit(context, workingDirectory, previousChangesetBranch, tagName);
                }

                // With IgnoreTags set, tag lines are still looked up but then dropped, so branch
                // lookups run and the results are thrown away.
                if (tag != null && IgnoreTags)
                {
                    Log.Write.Debug("Git", "Fetch -> Line '{0}' has an unknown hash part", line);
                    continue;
                }

                if (branch.StartsWith("origin/"))
                {
                    branch = branch.Substring("origin/".Length);
                }
                var brash = new Brash { Branch = branch, HashRange = tag != null ? tag.Hash ?? tag.ReferenceHash : hash, Tag = tag };
                // Only branch entries update the tie-break branch. A tag that was credited to the
                // previous branch does not carry its own branch guess forward.
                if (tag == null)
                {
                    previousChangesetBranch = brash.Branch;
                }
                Log.Write.Debug("Git", "Fetch -> Adding Brash with branch '{0}' and hash range '{1}' for working directory '{2}' to result list", branch, hash, workingDirectory);
                result.Add(brash);
            }

            return result;
        }

        private bool ContainsMainRepositoryPath(string line)
        {
            //  5 characters: "From "

            string path = line.Substring(5).Trim().RemoveTrailingPathDelimiter();
            string url = RepositoryURL.RemoveTrailingPathDelimiter();

            // Remove '.git' extension
            if (url.EndsWith(".git"))
            {
                // For example, "git@host:org/repo.git" becomes "host:org/repo", which is the form
                // git prints in the "From " header of the fetch output.
                url = url.Substring(0, url.Length - 4);
            }

            if (url.ToLower().StartsWith("git@"))
            {
                url = url.Substring(4);
            }
            else if (url.ToLower().StartsWith("ssh://git@"))
            {
                url = "ssh://" + url.Substring(10);
            }

            Log.Write.Debug("Git", "Fetch -> Checking url in line '{0}' matches current repository url: {1}", line, url);

            bool found = path.Equals(url, StringComparison.OrdinalIgnoreCase);

            if (!found && url.Contains("@"))
            {
                // Try without username
                string scheme = url.SplitOnFirstMatch("//", out string userPath);
                userPath.SplitOnFirstMatch("@", out string hostPath);
                url = scheme + "//" + hostPath;
                found = path.Equals(url, StringComparison.OrdinalIgnoreCase);
            }

            return found;
        }

        /// <summary>
        /// The version is compared as major then minor. For example, 3.0 passes for (2, 43) because
        /// 3 &gt; 2, while 2.42 fails because 42 &lt; 43.
        /// </summary>
        private bool IsGitVersionAtLeast(int major, int minor) => _gitVersion.Value.Item1 > major || (_gitVersion.Value.Item1 == major && _gitVersion.Value.Item2 >= minor);

        private string GetBranchForTagOrCommit(IRepositoryExecutionContext context, string workingDirectory, string previousChangesetBranch, string tagName)
        {
            string result = null;

            // The git version is looked up once per plug-in instance and then reused for later
            // tags.
            if (!_gitVersion.HasValue)
            {
                _gitVersion = GetVersion(context, workingDirectory);
            }

            // PointedAt could be a branch name or another tag name
            IList<string> branchInfos = new List<string>();

            // When --points-at finds nothing, or is not used, the wider --contains search runs
            // next.
            if (IsGitVersionAtLeast(2, 43))
            {
                //The "--points-at" flag was introduced in Git 2.43
                branchInfos = GetBranchesForTagOrCommit(context, workingDirectory, tagName, usePointsAt: true);
            }
            
            if (branchInfos.Count == 0)
            {
                //If no branch is found, try the "--contains" flag
                branchInfos = GetBranchesForTagOrCommit(context, workingDirectory, tagName, usePointsAt: false);
            }

            // When several branches are found and none matches the previous branch, the previous
            // branch is still chosen below if there is one. Otherwise the first candidate is used,
            // or an empty string when there are none.
            if (branchInfos.Count == 1)
            {
                result = branchInfos.First();
            }
            else if (!string.IsNullOrEmpty(previousChangesetBranch))
            {
                //If more than one branch is found, use the one matching the previous changeset branch
                foreach (var branch in branchInfos)
                {
                    // The result keeps the raw entry, including any "*" marker that branch
                    // listings add. That marker is removed at the end.
                    if (branch.Trim() == previousChangesetBranch)
                    {
                        result = branch;
                    }
                }
            }

            if (string.IsNullOrEmpty(result))
            {
                //If the tag is detached at this point, then just use the first branchInfo
                result = string.IsNullOrEmpty(previousChangesetBranch) ? branchInfos.FirstOrDefault() : previousChangesetBranch;
            }

            // The current-branch marker "*" and the padding are removed, and a null result becomes
            // an empty string so callers can use StartsWith safely.
            result = string.IsNullOrEmpty(result) ? string.Empty : result.StartsWith("*") ? result.Substring(1).Trim() : result.Trim();

            return result;
        }

        private string GetHashForBranch(IRepositoryExecutionContext context, string workingDirectory, string branch)
        {
            Log.Write.Debug("Git", "GetHashForBranch -> Getting commit hash for branch '{0}' and working directory '{1}'", branch, workingDirectory);

            var arguments = new ProcessArguments();
            arguments.Add("rev-parse");
            arguments.Add("--short");

            // Names already starting with "origin" (case ignored) are passed through, so a local
            // branch named like "origin-x" would not be prefixed.
            if (!branch.StartsWith("origin", StringComparison.OrdinalIgnoreCase))
            {
                arguments.Add("origin/" + branch);
            }
            else
            {
                arguments.Add(branch);
            }

            Log.Write.Debug("Git", "GetHashForBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            try
            {
                var result = RunGitProcess(context, arguments, workingDirectory);
                // Adding "^!" turns the short hash into a range that selects only that single
                // commit.
                result = result.Trim() + "^!";

                Log.Write.Debug("Git", "GetHashForBranch -> Returning commit hash '{0}' for branch '{1}' and working directory '{2}'", result, branch, workingDirectory);

                return result;
            }
            catch (ProcessException ex)
            {
                Log.Write.Debug("Git", "GetHashForBranch -> An error occurred while getting commit for branch '{0}' and working directory '{1}': {2}", branch, workingDirectory, ex.Message);

                //Ignore 'Needed a single revision' error
                if (ex.Output?.IndexOf("fatal: Needed a single revision", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return null;
                }

                //Re-throw the original ProcessException
                throw;
            }
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <returns>The password.</returns>
        public override string GetPassword()
        {
            return Password.Decrypt();
        }

        /// <summary>
        /// Gets the configured push password.
        /// </summary>
        public string GetCommitPassword()
        {
            return PushPassword.Decrypt();
        }
        /// <summary>
        /// Gets the associated encrypted property value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="value">Property value.</param>
        /// <returns>True if the property with the specified name is an encrypted property, or false otherwise.</returns>
        /// <remarks>The property value returned in the out parameter is the encrypted string value of the property.</remarks>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            // These three names are stored encrypted. The value returned through value is the
            // encrypted form, not plain text. Names are matched case-insensitively.
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }
            if (propertyName.Equals("PushPassword", StringComparison.OrdinalIgnoreCase))
            {
                value = PushPassword;
                return true;
            }
            if (propertyName.Equals("ProxyPassword", StringComparison.OrdinalIgnoreCase))
            {
                value = ProxyPassword;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }
        /// <summary>
        /// Sets the associated protected property value.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="value">Property value.</param>
        /// <returns>True if the property with the specified name is an protected property, or false otherwise.</returns>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                // Values are trimmed before they are encrypted, so leading and trailing spaces in
                // a password are dropped. A null value clears the property.
                Password = value?.Trim().Encrypt();
                return true;
            }
            if (propertyName.Equals("PushPassword", StringComparison.OrdinalIgnoreCase))
            {
                PushPassword = value?.Trim().Encrypt();
                return true;
            }
            if (propertyName.Equals("ProxyPassword", StringComparison.OrdinalIgnoreCase))
            {
                ProxyPassword = value?.Trim().Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }
        /// <summary>
        /// Gets the repository tags or an empty collection if no tags exist.
        /// </summary>
        /// <param name="context">Repository execution context.</param>
        /// <param name="factory">Tag factory.</param>
        /// <param name="cacheFolder">The repository cache folder.</param>
        /// <returns>Collection of tag objects, or an empty collection if no tags exist.</returns>
        public List<IRevisionTag> GetTags(IRepositoryExecutionContext context, ITagFactory factory, string cacheFolder)
        {
            // Tags are not listed here. Tag changes are reported from the fetch output instead.
            return new List<IRevisionTag>();
        }

        /// <inheritdoc />
        public override Dictionary<string, OpenBranchInfo> GetOpenBranchesIfChanged(IRepositoryExecutionContext context, string cacheFolder)
        {
            var result = GetOpenBranches(context, cacheFolder);
           
            var result_HashCode = result.GetSequenceHashCode();

            Log.Write.Debug("Git", "GetOpenBranchesIfChanged -> Hashcode is {0} for working directory '{1}'", result_HashCode, cacheFolder);

            // Null means the branch list is unchanged. The new hash code is stored only when the
            // list has changed, so the change is reported once.
            if (result_HashCode == context.OpenBranchListHashCode)
            {
                Log.Write.Debug("Git", "GetOpenBranchesIfChanged -> Hashcode code is same as before - not returning {0} open branches for working directory '{1}'", result.Count, cacheFolder);
                return null;
            }

            context.OpenBranchListHashCode = result_HashCode;

            Log.Write.Debug("Git", "GetOpenBranchesIfChanged -> Returning {0} open branches for working directory '{1}'", result.Count, cacheFolder);

            return result;
        }
    }
}
