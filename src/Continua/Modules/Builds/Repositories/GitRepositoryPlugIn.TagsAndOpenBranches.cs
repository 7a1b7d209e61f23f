/*
 * Handles the Git side of branch listing, tagging, modified-file detection and credential upkeep
 * for the plug-in by building `ProcessArguments`, running `git` in a cache or working folder
 * through `RunGitProcess`, and interpreting output text or `ProcessException` output. `CreateTag`
 * and `DeleteTag` follow a fixed order: set the local user name, check out the branch of the last
 * changeset, run `git tag`, push tags to the remote, then return a changeset that carries the tag
 * change, or null when `IgnoreTags` is set. `GetListOfModifiedFiles` temporarily stages
 * intent-to-add entries, diffs the index against a revision, and always resets the index
 * afterwards. The methods share the plug-in's repository settings, such as the URLs, user names,
 * encrypted passwords and `DefaultBranch`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using LibGit2Sharp;
using Changeset = Continua.Modules.Builds.API.Common.IChangeset;
using Path = Alphaleonis.Win32.Filesystem.Path;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Modules.Builds.Repositories
{
	public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
	{
		/// <summary>
		/// Builds a map from remote branch name, without its `origin/` prefix, to its head commit
		/// hash and UTC committer date. It returns null when git output contains "error:", which
		/// callers can tell apart from an empty map when no remote branches exist.
		/// </summary>
		private Dictionary<string, OpenBranchInfo> GetOpenBranches(IRepositoryExecutionContext context, string cacheFolder)
		{
			Log.Write.Debug("Git", "GetOpenBranches -> Getting open branches for working directory '{0}'", cacheFolder);
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("branch");
			processArguments.Add("--remotes");
			// `%09` is a tab, so each output line holds three tab-separated fields: the short ref
			// name, the commit hash and the committer date in ISO 8601.
			processArguments.AddWithValue("--format", "%(refname:short)%09%(objectname)%09%(committerdate:iso8601)");
			Log.Write.Debug("Git", "GetOpenBranches -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cacheFolder);
			string output = RunGitProcess(context, processArguments, cacheFolder);
			if (output.Contains("error:"))
			{
				return null;
			}
			// Trimming each line also removes a trailing carriage return when the output uses CRLF
			// line endings.
			IEnumerable<string> lines = output.Split(new[] {"\n"}, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim());
			Dictionary<string, OpenBranchInfo> result = new Dictionary<string, OpenBranchInfo>();
			foreach (string line in lines)
			{
				String[] info = line.Split(new[] {"\t"}, StringSplitOptions.RemoveEmptyEntries);
				// Lines with fewer than three non-empty fields are skipped. Because of
				// RemoveEmptyEntries, an empty field also drops the line.
				if (info.Length < 3)
				{
					continue;
				}
				String branchName = info[0].Trim();
				// Only refs of the remote named origin are kept. The symbolic `origin/HEAD`
				// pointer is skipped so it is not reported as a branch.
				if (!branchName.StartsWith("origin/") || branchName.EndsWith("/HEAD"))
				{
					continue;
				}
				// For example, `origin/release/1.0` becomes the key `release/1.0`.
				String name = branchName.Substring("origin/".Length);
				DateTime modified;
				// A date that cannot be parsed falls back to DateTime.MinValue instead of failing
				// the whole listing.
				if (!DateTime.TryParse(info[2].Trim(), out modified))
				{
					modified = DateTime.MinValue;
				}
				// TryParse applies the ISO offset and yields a local time, so the value is
				// converted back to UTC here.
				DateTime changesetDateTime = modified.ToUniversalTime();
				String revision = info[1].Trim();
				// The indexer is used instead of Add, so a duplicate name overwrites the earlier
				// entry and does not throw.
				result[name] = new OpenBranchInfo(true, revision, changesetDateTime);
			}
			Log.Write.Debug("Git", "GetOpenBranches -> There are {0} open branches for working directory '{1}'", result.Count, cacheFolder);
			return result;
		}

		/// <summary>
		/// Wraps a tag change in a changeset on the named branch. The committer is the tagger name
		/// if it is present, otherwise the tagger email, otherwise "Unknown".
		/// </summary>
		private Changeset CreateChangesetForTag(IRepositoryExecutionContext context, String revision, String branchName, ITagInfo tag)
		{
			string committer = string.IsNullOrWhiteSpace(tag.TaggerName) ? string.IsNullOrWhiteSpace(tag.TaggerEmail) ? "Unknown" : tag.TaggerEmail : tag.TaggerName;
			IRepositoryBranch branch = context.BranchFactory.Create(branchName);
			Changeset changeset = context.ChangesetFactory.Create(branch, committer, tag.Modified, revision, tag.Message);
			// Attaching the tag info is what marks this changeset as a tag change rather than an
			// ordinary commit.
			changeset.TagChangeInfo = tag;
			return changeset;
		}

		/// <summary>
		/// Runs `git checkout` on the given branch in the cache folder. Any failure is rethrown as
		/// RepositoryPlugInExecutionException; a ContinuaException keeps its short message, and any
		/// other exception contributes its detailed string.
		/// </summary>
		private void CheckoutToBranch(IRepositoryExecutionContext context, IRepositoryCache cache, String branch)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("checkout");
			processArguments.Add(branch);
			try
			{
				RemoveAnyLockFiles(cache.Folder);
				Log.Write.Debug("Git", "CheckoutToBranch -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
				RunGitProcess(context, processArguments, cache.Folder);
			}
			catch (Exception ex)
			{
				String message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
				throw new RepositoryPlugInExecutionException("Error occurred while checking out the repository cache to branch " + branch + " : " + message, ex);
			}
		}

		/// <summary>
		/// `git show --quiet --format=%H` prints only the full hash of the revision. The result is
		/// true when that output contains the requested revision text, so a leading part of a hash
		/// also matches.
		/// </summary>
		private bool CheckRevisionExistsInRepo(IRepositoryExecutionContext context, IRepositoryCache cache, String changesetRevision)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("show");
			processArguments.Add("--quiet");
			processArguments.AddWithValue("--format", "%H");
			processArguments.Add(changesetRevision);
			String result;
			try
			{
				RemoveAnyLockFiles(cache.Folder);
				Log.Write.Debug("Git", "CheckRevisionExistsInRepo -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
				result = RunGitProcess(context, processArguments, cache.Folder);
				return result.Contains(changesetRevision);
			}
			catch (ProcessException ex)
			{
				// Process output is preferred for matching, and the exception message is used when
				// output is empty. Only "fatal: bad object" is read as a missing revision; any
				// other failure is rethrown.
				result = ex.Output;
				if (string.IsNullOrEmpty(result))
				{
					result = ex.Message;
				}
				if (result.Contains("fatal: bad object"))
				{
					return false;
				}
				throw;
			}
		}

		/// <summary>
		/// Tags an existing revision and pushes the tags. It throws ResourceNotFoundException if
		/// the revision is absent from the cache, and RepositoryPlugInExecutionException if the tag
		/// already exists and updateExisting is false.
		/// </summary>
		public Changeset CreateTag(IRepositoryExecutionContext context, IRepositoryCache cache, String tagName, String comment, String username, Changeset changesetToTag, bool updateExisting)
		{
			context.SetCurrentOperation("Preparing to create or update tag with name '" + tagName + "'");

			String revision = changesetToTag.VCSRevision;
			Log.Write.Debug("Tagging", "Tagging changeset with revision '{0}' in Git repository at '{1}' with the tag '{2}' and comment '{3}'", revision, RepositoryURL, tagName, comment);
			
			String message1;
			if (!CheckRevisionExistsInRepo(context, cache, revision))
			{
				message1 = "Could not tag the changeset with revision '" + revision + "' as it does not exist in Git repository at " + RepositoryURL;
				Log.Write.Error("Git Tagging", message1);
				throw new ResourceNotFoundException(message1);
			}

			SetDefaultUser(context, cache, username);
	        // The branch of the last changeset is checked out, or DefaultBranch when no such
	        // branch is set. The same branch is later used for the returned changeset.
	        String branch = context.LastChangeSetBranch ?? DefaultBranch;
			CheckoutToBranch(context, cache, branch);
			context.SetCurrentOperation("Creating or updating tag with name '" + tagName + "'");
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("tag");
			// Passing a message with `-m` makes an annotated tag. The comment is always quoted so
			// that spaces survive on the command line.
			processArguments.AddWithValue("-m", comment, QuoteType.Always);
			if (updateExisting)
			{
				// `-f` lets git replace an existing tag of the same name instead of failing.
				processArguments.Add("-f");
			}
			processArguments.Add(tagName, QuoteType.Always);
			processArguments.Add(revision);
			try
			{
				RemoveAnyLockFiles(cache.Folder);
				Log.Write.Debug("Git", "CreateTag -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
				RunGitProcess(context, processArguments, cache.Folder);
			}
			catch (ProcessException ex)
			{
				String output = ex.Output;
				if (string.IsNullOrEmpty(output))
				{
					output = ex.Message;
				}
				// Without `-f`, git reports "fatal: tag ... already exists". That case gets its
				// own message, and other failures only update the current operation before
				// rethrowing.
				if (output.Contains("fatal: tag") && output.Contains("already exists"))
				{
					message1 = "Could not create the tag with name '" + tagName + "' in Git repository at " + RepositoryURL + " as it already exists";
					Log.Write.Warning("Git Tagging", message1);
					context.SetCurrentOperation("Could not create the tag with name '" + tagName + "' as it already exists");
					throw new RepositoryPlugInExecutionException(message1);
				}
				context.SetCurrentOperation("Could not create the tag with name '" + tagName + "': " + ex.Message);
				throw;
			}
			context.SetCurrentOperation("Pushing tag changes");
			// The force flag follows updateExisting, so a moved tag can overwrite the remote copy.
			PushTags(context, cache, updateExisting);
			// The tag is already created and pushed at this point; IgnoreTags only suppresses the
			// database changeset.
			if (IgnoreTags)
			{
				return null;
			}
			context.SetCurrentOperation("Creating new database changeset for tag change");
			ChangesetTagChangeType changeType = updateExisting ? ChangesetTagChangeType.Update : ChangesetTagChangeType.Insert;
			ITagInfo tag;
			try
			{
				// If the new tag cannot be read back, a blank tag info is built instead so that a
				// changeset is still returned. The fields below are overwritten in either case.
				tag = GetTagInfo(context, cache.Folder, tagName, DateTime.UtcNow);
			}
			catch (Exception ex)
			{
				Log.Write.Warning("Git Tagging", "Could not find newly created tag with name '{0}' in Git repository. Error message: {1}", tagName, ex.Message);
				tag = context.TagInfoFactory.CreateTagInfo(tagName, changeType);
			}
			tag.ChangeType = changeType;
			tag.Message = comment;
			tag.Modified = DateTime.UtcNow;
			tag.TaggerName = username;
			tag.ReferenceHash = revision;
			// The changeset is recorded against the last changeset's revision and branch. The
			// tagged commit is kept only in ReferenceHash.
			return CreateChangesetForTag(context, context.LastChangeSetRevision, branch, tag);
		}

		/// <summary>
		/// Deletes a local tag and pushes, then returns a Delete tag-change changeset, or null when
		/// IgnoreTags is set. It throws ResourceNotFoundException when git reports that the tag was
		/// not found.
		/// </summary>
		public Changeset DeleteTag(IRepositoryExecutionContext context, IRepositoryCache cache, String tagName, String comment, String username)
		{
			Log.Write.Debug("Tagging", "Deleting tag '{0}' on Git repository at '{1}' with comment '{2}'", tagName, RepositoryURL, comment);
			context.SetCurrentOperation("Preparing to delete tag with name '" + tagName + "'");
			SetDefaultUser(context, cache, username);
			String branch = context.LastChangeSetBranch ?? DefaultBranch;
			CheckoutToBranch(context, cache, branch);
			context.SetCurrentOperation("Deleting tag with name '" + tagName + "'");
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("tag");
			processArguments.Add("-d");
			processArguments.Add(tagName, QuoteType.Always);
			try
			{
				RemoveAnyLockFiles(cache.Folder);
				Log.Write.Debug("Git", "DeleteTag -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
				RunGitProcess(context, processArguments, cache.Folder);
			}
			catch (ProcessException ex)
			{
				String output = ex.Output;
				if (string.IsNullOrEmpty(output))
				{
					output = ex.Message;
				}
				if ((output.Contains("error: tag") && output.Contains("not found")))
				{
					throw new ResourceNotFoundException("Could not delete the tag with name '" + tagName + "' in Git repository as it does not exist");
				}
				throw;
			}
			context.SetCurrentOperation("Pushing tag changes");
			// No force flag is passed here. With `--prune`, the push removes remote tags that no
			// longer exist locally, which is how the deletion reaches the remote.
			PushTags(context, cache);
			if (IgnoreTags)
			{
				return null;
			}
			context.SetCurrentOperation("Creating new database changeset for tag change");
			ITagInfo tag = context.TagInfoFactory.CreateTagInfo(tagName, ChangesetTagChangeType.Delete);
			tag.Message = comment;
			tag.Modified = DateTime.UtcNow;
			tag.TaggerName = username;
			return CreateChangesetForTag(context, context.LastChangeSetRevision, branch, tag);
		}

		/// <summary>
		/// Sets `user.name` in the repository config so that annotated tags record the requesting
		/// user. A failure is only logged as a warning, and tagging continues with whatever
		/// identity git already has.
		/// </summary>
		private void SetDefaultUser(IRepositoryExecutionContext context, IRepositoryCache cache, String username)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("config");
			processArguments.AddWithValue("user.name", username, QuoteType.Always);
			try
			{
				RemoveAnyLockFiles(cache.Folder);
				Log.Write.Debug("Git", "SetDefaultUser -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
				RunGitProcess(context, processArguments, cache.Folder, -1, -1, false, null, false, false);
			}
			catch (Exception ex)
			{
				Log.Write.Warning("Git Tagging", "Could not set the username in Git repository. Error message: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Supplies answers to git's interactive credential prompts: output lines beginning with
		/// "Username for" or "Password for" receive the configured user name or password. The
		/// password is decrypted before expression expansion, and empty values are passed as empty
		/// strings without being expanded.
		/// </summary>
		public override ProcessRunnerIOHandler[] GetIOHandlers(IRepositoryExecutionContext context)
		{
			String username = UserName ?? string.Empty;
			String password = Password ?? string.Empty;
			if (!string.IsNullOrEmpty(password))
			{
				password = password.Decrypt();
			}
			if (!string.IsNullOrEmpty(username))
			{
				username = context.ExpandQueryExpression(username);
			}
			if (!string.IsNullOrEmpty(password))
			{
				password = context.ExpandQueryExpression(password);
			}
			ProcessRunnerIOHandler usernameHandler = new ProcessRunnerIOHandler(new Regex("^Username for"), username);
			ProcessRunnerIOHandler passwordHandler = new ProcessRunnerIOHandler(new Regex("^Password for"), password);
			return new[] {usernameHandler, passwordHandler};
		}

		/// <summary>
		/// This will push all the current tags with the remote repository.
		/// </summary>
		private void PushTags(IRepositoryExecutionContext context, IRepositoryCache cache, bool updateExisting = false)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("push");
			processArguments.Add("--tags");
			processArguments.Add("--prune");
			processArguments.Add("--progress");
			if (updateExisting)
			{
				processArguments.Add("--force");
			}
			var url = BuildRepoURL(context, true);
			// The URL is flagged as secret whenever either password is set, so that an embedded
			// password can be masked as a URL password.
			processArguments.Add(url, QuoteType.None, Password != null || PushPassword != null, SecretType.UrlPassword);
	        try
	        {
		        RemoveAnyLockFiles(cache.Folder);
		        Log.Write.Debug("Git", "PushTags -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, cache.Folder);
		        // The 300-second limit is the "5 minutes" named in the timeout message below; the
		        // two values must change together.
		        RunGitProcess(context, processArguments, cache.Folder, 300, NoOutputTimeoutInSeconds, false, null, true, true);
	        }
			catch (ProcessException ex)
			{
				if (ex.ExitCode == 128 && ex.Output.Contains("forcibly terminated"))
				{
					// A timeout usually means git is waiting on a credential prompt, hence the
					// hint about the username and password fields.
					if (ex.Output.Contains("timed out"))
					{
						throw new ProcessException("Stopped waiting for Git to push tags for the repository '" + (string.IsNullOrWhiteSpace(this.PushRepositoryURL) ? this.RepositoryURL : this.PushRepositoryURL) + "' after 5 minutes. Please check your authentication method and, if authentication is required, ensure that you have entered values for the Username and Password (or Push Username and Push Password fields) in the repository settings", ex);
					}
					else
					{
						throw new ProcessException("Git failed to push tags for the repository '" + (string.IsNullOrWhiteSpace(this.PushRepositoryURL) ? this.RepositoryURL : this.PushRepositoryURL) + "'.", ex);
					}
				}
				else
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Accepts the name only when `tagNameRegex` matches it; otherwise it throws
		/// ValidationException, with text listing the characters git forbids in ref names.
		/// </summary>
		public void ValidateTagName(string tagName)
		{
			if (!tagNameRegex.IsMatch(tagName))
			{
				throw new ValidationException("Tag Name is not a valid format for Git. Prohibited characters include space, question-mark, asterisk, tilde, caret, back slash and colon. There are also some restricted character sequences. Please lookup <b>check-ref-format</b> in the Git manual for the full list of rules.");
			}
		}

		/// <summary>
		/// Deletes `.gitIgnore` in the folder. Any error is only logged at debug level, so callers
		/// never see a failure.
		/// </summary>
		public static void RemoveGitIgnore(String workingFolder)
		{
			String filePath = Path.Combine(workingFolder, ".gitIgnore");
			try
			{
				File.Delete(filePath);
			}
			catch (Exception e)
			{
				Log.Write.Debug("Git", "Error occurred while writing to {0} file : {1}", ".gitIgnore", e.ToDetailedString());
			}
		}

		/// <summary>
		/// Overwrites `.gitIgnore` with a single `.hg` entry so that a Mercurial metadata folder is
		/// not picked up by `git add --all`. Write errors are only logged.
		/// </summary>
		public static void EnsureGitIgnore(String workingFolder)
		{
			String filePath = Path.Combine(workingFolder, ".gitIgnore");
			try
			{
				File.WriteAllText(filePath, ".hg");
			}
			catch (Exception e)
			{
				Log.Write.Debug("Git", "Error occurred while writing to {0} file : {1}", ".gitIgnore", e.ToDetailedString());
			}
		}

		/// <summary>
		/// Returns the paths added, copied, modified or renamed in the working folder compared with
		/// preUpdateWorkingRevision, using backslash separators. If staging fails it returns an
		/// empty list, but the finally block still resets the index and removes the temporary
		/// ignore file.
		/// </summary>
		public List<String> GetListOfModifiedFiles(IRepositoryExecutionContext context, String workingFolder, String preUpdateWorkingRevision)
		{
			// Turning off case folding makes git treat paths that differ only in case as different
			// files.
			SetLocalConfigSetting(context, workingFolder, "core.ignorecase", "false");
			// If no ignore file exists, one is written here and removed again in the finally block.
			bool gitIgnoreExisted = File.Exists(Path.Combine(workingFolder, ".gitIgnore"));
			if (!gitIgnoreExisted)
			{
				EnsureGitIgnore(workingFolder);
			}
			List<String> result = new List<string>();
			ProcessArguments processArguments = new ProcessArguments();
			try
			{
				processArguments.Add("add");
				processArguments.Add("--all");
		        processArguments.Add("--intent-to-add"); // Records only the fact that the path will be added later. An entry for the path is placed in the index with no content.
				processArguments.Add(workingFolder, QuoteType.Always);

		        try
		        {
			        Log.Write.Debug("Git", "GetListOfModifiedFiles -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, workingFolder);
			        RunGitProcess(context, processArguments, workingFolder);
		        }
		        catch (ProcessException ex)
		        {
			        Log.Write.Debug("Git", "GetListOfModifiedFiles -> An error occurred while adding untracked files. Message: '{0}'", ex.Message);
			        // Returning here still runs the finally block, so the index reset and
			        // ignore-file cleanup are not skipped.
			        return result;
				}

				processArguments = new ProcessArguments();
				processArguments.Add("diff");
				processArguments.Add("--cached");
				processArguments.Add("--name-only");
				// ACMR keeps Added, Copied, Modified and Renamed entries, so deleted files never
				// appear in the result.
				processArguments.AddWithValue("--diff-filter", "ACMR");
				// Only identical content counts as a rename. A renamed file that was also edited
				// shows up as an added path.
				processArguments.AddWithValue("--find-renames", "100%");
				// With `--cached`, the index, which now includes the intent-to-add entries, is
				// compared against the pre-update revision.
				processArguments.Add(preUpdateWorkingRevision);
				
				try
				{
					Log.Write.Debug("Git", "GetListOfModifiedFiles -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, workingFolder);
					String modifiedFiles = RunGitProcess(context, processArguments, workingFolder);
					if (!string.IsNullOrEmpty(modifiedFiles))
					{
						// Lines starting with `.hg` or `.git` are dropped, duplicates are removed,
						// and separators are converted, so `src/a.cs` becomes `src\a.cs`.
						result = modifiedFiles.SplitWithYield(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries, l => !l.StartsWith(".hg") && !l.StartsWith(".git"))
							.Distinct()
							.Select(s => s.Trim().Replace("/", "\\"))
							.ToList();
					}
				}
				catch (ProcessException ex)
				{
					Log.Write.Debug("Git", "GetListOfModifiedFiles -> An error occurred while diffing changes. Message: '{0}'", ex.Message);
				}
			}
			finally
			{
				// A plain `git reset` removes the intent-to-add entries and leaves the index
				// matching HEAD again; the working files are untouched.
				processArguments = new ProcessArguments();
				processArguments.Add("reset");
				try
				{
					Log.Write.Debug("Git", "GetListOfModifiedFiles -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, workingFolder);
					RunGitProcess(context, processArguments, workingFolder);
				}
				catch (ProcessException ex)
				{
					Log.Write.Debug("Git", "GetListOfModifiedFiles -> An error occurred while resetting index. Message: '{0}'", ex.Message);
				}
				if (!gitIgnoreExisted)
				{
					RemoveGitIgnore(workingFolder);
				}
			}
			return result;
		}

		/// <summary>
		/// Escapes expression characters in the password, user name, push user name and push
		/// password. Changed passwords are stored back encrypted. Returns true if any of the four
		/// values changed.
		/// </summary>
		public override bool EscapeExpressionsInCredentialsFields()
		{
			bool changed = false;
			String curPassword = GetPassword();
			if (!String.IsNullOrWhiteSpace(curPassword))
			{
				String escapedpassword = curPassword.EscapeExpressionChars();
				if (escapedpassword != curPassword)
				{
					Password = escapedpassword.Encrypt();
					changed = true;
				}
			}
			String curUserName = UserName;
			if (!String.IsNullOrWhiteSpace(curUserName))
			{
				String escapeduserName = curUserName.EscapeExpressionChars();
				if (escapeduserName != curUserName)
				{
					UserName = escapeduserName;
					changed = true;
				}
			}
			String curPushUserName = PushUserName;
			if (!String.IsNullOrWhiteSpace(curPushUserName))
			{
				String escapedcurPushUserName = curPushUserName.EscapeExpressionChars();
				if (escapedcurPushUserName != curPushUserName)
				{
					PushUserName = escapedcurPushUserName;
					changed = true;
				}
			}
			String curPushPassword = GetCommitPassword();
			if (!String.IsNullOrWhiteSpace(curPushPassword))
			{
				String escapedpushpassword = curPushPassword.EscapeExpressionChars();
				if (escapedpushpassword != curPushPassword)
				{
					PushPassword = escapedpushpassword.Encrypt();
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>
		/// A password whose Decrypt call throws FormatException is taken to be stored in plain
		/// text, so it is encrypted in place and the result is set to true. Exceptions other than
		/// FormatException propagate.
		/// </summary>
		public override bool ReEncryptDecryptedRepositoryPasswordFields()
		{
			var changed = false;
			try
			{
				this.Password.Decrypt();
			}
			catch (FormatException)
			{
				Password = this.Password.Encrypt();
				changed = true;
			}
			
			try
			{
				this.PushPassword.Decrypt();
			}
			catch (FormatException)
			{
				PushPassword = this.PushPassword.Encrypt();
				changed = true;
			}

			return changed;
		}

        /// <summary>
		/// Fetches the tags of a submodule working directory, doing a dry run first.
		/// </summary>
		private void FetchSubmoduleTags(IRepositoryExecutionContext context, String submoduleDirectory)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("fetch");
			processArguments.Add("--tags");
			processArguments.Add("--prune");
			
			try
			{
				RemoveAnyLockFiles(submoduleDirectory);

				// The dry run uses a clone, so `--dry-run` never reaches the arguments of the real
				// fetch.
				ProcessArguments dryRunProcessArguments = processArguments.Clone();
				dryRunProcessArguments.Add("--dry-run");

				Log.Write.Debug("Git", "Fetch (dry run) -> RunGitProcess with arguments '{0}' and working directory '{1}'", dryRunProcessArguments, submoduleDirectory);
				RunGitProcess(context, dryRunProcessArguments, submoduleDirectory, -1, this.NoOutputTimeoutInSeconds);

				Log.Write.Debug("Git", "FetchSubmoduleTags -> RunGitProcess with arguments '{0}' and working directory '{1}'", processArguments, submoduleDirectory);
				RunGitProcess(context, processArguments, submoduleDirectory, -1, this.NoOutputTimeoutInSeconds);
			}
			catch (Exception ex)
			{
				var errorMessage = ex.Message;
				Log.Write.Debug("Git", "Fetch -> Caught exception while fetching submodule tag changes for working directory '{0}'. Ignoring. Message: {1}", submoduleDirectory, errorMessage);
				if (errorMessage.Contains("Couldn't find remote ref"))
				{
					return;
				}
				ProcessException processException = ex as ProcessException;
				if (processException == null)
				{
					throw new RepositoryPlugInExecutionException("An error occurred while fetching submodule tag changes for the working directory '" + submoduleDirectory + "' of repository '" + this.RepositoryURL + "': " + errorMessage, ex);
				}
				// Exit code 128 together with "forcibly terminated" and "timed out" is treated as
				// a stall on authentication. Other process failures are rethrown unchanged.
				if (processException.ExitCode == 128 && processException.Output.Contains("forcibly terminated") && processException.Output.Contains("timed out"))
				{
					String message = "Stopped waiting for Git to fetch submodule tag changes for working directory '" + submoduleDirectory + "' of repository '" + this.RepositoryURL + "'. Please check your authentication method and, if authentication is required, ensure that you have entered values for the Username and Password in the repository settings.";
					Log.Write.Error("Git", message);
					throw new RepositoryPlugInExecutionException(message);
				}
				
				throw;
			}
		}
	}
}
