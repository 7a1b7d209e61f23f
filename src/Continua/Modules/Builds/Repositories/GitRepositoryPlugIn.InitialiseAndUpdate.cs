/*
 * Prepares, checks and refreshes the local Git working copy that the plug-in builds from, by
 * running the git command line through RunGitProcess and TryRunGitProcess. Validate probes the
 * remote with ls-remote from a throwaway temp repository, and InitialiseRepository clears the
 * cache folder and clones into it. UpdateToChangeset then brings an existing clone to one revision
 * in a fixed order: config setup, hook script copy, submodule removal or authentication, checkout,
 * clean and post-checkout script. The submodule helpers read the .gitmodules list and act on each
 * entry, logging a failure for one submodule and moving on to the next. Failures in clean, sync
 * and URL updates are rethrown as RepositoryPlugInExecutionException, while failures in init,
 * status and version are only logged.
 */
#region References

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

#endregion

namespace Continua.Modules.Builds.Repositories
{
    public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn,
        IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        #region IVCSRepositoryPlugIn Members

        /// <summary>
        /// Checks the settings by reaching the remote. A temporary repository gives git a working
        /// directory and config to run in, and then ls-remote runs against the built URL. It
        /// returns false only when the base checks fail. A failed ls-remote or a missing branch
        /// comes back as a ValidationException, and a successful probe returns true.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            if (!base.Validate(context))
                return false;

            // Five seconds is the lowest prompt timeout allowed, and a lower value throws instead
            // of returning false.
            if (NoOutputTimeoutInSeconds < 5)
                throw new ValidationException("The Authentication Prompt Timeout value should be at least 5 seconds.");

            // A GUID-named folder gives each validation its own scratch repository, so two
            // validations running together do not share one. The finally block removes it.
            string workingFolder = PathUtilities.Combine(Path.GetTempPath(), Guid.NewGuid().ToShortString());
            try
            {
                // Init logs its failures instead of throwing, so a failed git init still falls
                // through to the ls-remote attempt.
                Init(context, workingFolder);
                SetupConfigSettings(context, workingFolder);

                var repoUrl = BuildRepoURL(context, false);
                var args = new ProcessArguments();
                // The URL argument is marked as holding a URL password only when a password is
                // set.
                args.AddWithValue("ls-remote", repoUrl, QuoteType.Double, Password != null, SecretType.UrlPassword);
                // specificBranchSearch decides whether an empty ls-remote output counts as an
                // error below.
                bool specificBranchSearch = false;
                // The branch filter applies only when monitoring a single branch and a branch
                // name is given; otherwise any reachable remote passes.
                if (BranchMonitorType == BranchMonitorType.SingleBranch && !string.IsNullOrEmpty(Branch))
                {
                    // if we have a branch then search specifically for the branch and match your result
                    args.AddWithValue("-b", Branch, QuoteType.Double, false);
                    specificBranchSearch = true;
                }

                // The first timeout is 30 seconds. The second is NoOutputTimeoutInSeconds capped
                // at 10, so with the minimum of 5 checked above it always lies between 5 and 10.
                // For example, a setting of 60 passes 10 and a setting of 7 passes 7. The message
                // holds the git output or error text used below.
                var success = TryRunGitProcess(context, args, workingFolder, out string message, 30, 
                    Math.Min(10, NoOutputTimeoutInSeconds), true, true);
                if (!success)
                {
                    string errMessage;
                    // A failure whose text contains 'timed out' gets the longer hint about the URL
                    // and the credentials, built with <br /> breaks for display as HTML. Any other
                    // failure text is passed on as it stands.
                    if (message.Contains("timed out"))
                    {
                        errMessage = "Stopped waiting for Git to connect to the repository '" + this.RepositoryURL + "'." + "<br /><br />" +
                                     "If the URL is correct, please check your authentication method and, if authentication is required, " +
                                     "ensure that you have entered values for the Username and Password in the repository settings." + "<br /><br />" +
                                     "Process runner response:<i>" + message + "</i>";
                    }
                    else
                    {
                        errMessage = "An error occurred while contacting the Git repository:\r\n " + message;
                    }
                    // Password hints are added only when an authentication mode other than None is
                    // set.
                    if (Authentication != GitAuthenticationMode.None)
                        errMessage = AddPasswordValidation(context, errMessage);

                    throw new ValidationException(errMessage);
                }

                // When -b was given and ls-remote succeeds but prints nothing, no ref matched, and
                // that is reported as a missing branch. For example, Branch 'release' with no such
                // ref on the remote gives 'Branch release does not exist.'
                if (specificBranchSearch && string.IsNullOrEmpty(message))
                {
                    throw new ValidationException("Branch " + this.Branch + " does not exist.");
                }

                // success is always true here, because the false case has already thrown.
                return success;
            }
            finally
            {
                // Cleanup errors are swallowed so that a temp file that cannot be deleted does not
                // replace the validation result or its exception.
                try
                {
                    if (Directory.Exists(workingFolder))
                        DirectoryHelper.DeleteTree(workingFolder);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds a hint to the error text about a likely cause of an authentication failure: an
        /// empty stored password, an expression that expands to blank, or a GitHub URL whose
        /// password does not start with 'gh'. The branches exclude each other, so at most one hint
        /// is added. Each hint starts with '. ' so it reads as a new sentence after the git
        /// message.
        /// </summary>
        private string AddPasswordValidation(IRepositoryExecutionContext context, string message)
        {
            // The stored password is encrypted. A null or empty value is treated as empty, and
            // Decrypt is not called for it.
            string password = string.IsNullOrEmpty(Password) ? string.Empty : Password.Decrypt();
            if (string.IsNullOrWhiteSpace(password))
            {
                message += ". Note that the password provided is an empty string.";
            }
            else
            {
                try
                {
                    // Expansion runs after the blank check, so a stored expression that evaluates
                    // to nothing is reported apart from a password that is literally empty.
                    password = context.ExpandQueryExpression(password, true);
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        message += ". Note that the password expression provided expands to an empty string.";
                    }
                    else if (_repositoryURL.IndexOf("github", StringComparison.OrdinalIgnoreCase) > -1 &&
                             !password.StartsWith("gh", StringComparison.OrdinalIgnoreCase))
                    {
                        message += ". Note that the github requires a personal access token for authentication and these generally start with 'ghp_' or 'github_pat_'.";
                    }
                }
                catch (Exception ex)
                {
                    // A failed expansion is reported inside the message instead of being thrown,
                    // so the original git error still reaches the user.
                    message += ". An error occurred when attempting to expand the password as an expression: " + ex.Message + ".";
                }
            }

            return message;
        }

        #region Operations

        /// <summary>
        /// Initialises a new git repository 
        /// </summary>
        private void Init(IRepositoryExecutionContext context, string workingFolder)
        {
            // An existing folder is emptied so that git init starts in an empty directory, and a
            // missing folder is created.
            if (Directory.Exists(workingFolder))
            {
                // clean it
                DirectoryHelper.CleanFolder(workingFolder);
            }
            else
            {
                Directory.CreateDirectory(workingFolder);
            }
                
                
            var args = new ProcessArguments();
            args.Add("init");
            try
            {
                Log.Write.Debug("Git", "Init -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, workingFolder);
                // A failure here is only logged as a warning. The caller gets no signal, so the
                // next git command in the same folder is the one that reports the problem.
                RunGitProcess(context, args, workingFolder, -1, -1, true, null, false, false);
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Warning("Git", "An error occurred while initialising a git repository in working directory '{0}'." +
                                               " Details: {1}", workingFolder, message);
            }
        }
        
        /// <inheritdoc />
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            // An existing cache folder is cleaned first, because git clone refuses a target
            // directory that is not empty. The method returns true whenever Clone returns without
            // throwing.
            if (Directory.Exists(cache.Folder))
            {
                context.SetCurrentOperation("Cleaning working folder");
                cache.Clean(false);
            }
            // This runs in both cases, so Clone always has a folder to target, whether it was just
            // cleaned or never existed.
            cache.CreateFolderIfMissing();
            Clone(context, cache.Folder);
            return true;
        }
        
        /// <summary>
        /// Counts the cache as a working copy when both the folder and its .git subfolder exist.
        /// What is inside .git is not checked, so a damaged repository still passes.
        /// </summary>
        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (!Directory.Exists(cache.Folder))
                return false;
            if (!Directory.Exists(Path.Combine(cache.Folder, ".git")))
                return false;

            return true;
        }

        /// <summary>
        /// Remove any git lock files left in the working folder and in its submodule folders
        /// </summary>
        /// <param name="workingFolder">The working folder which holds the .git folder with the lock files,
        /// eg) .git/index.lock and .git/HEAD.lock
        ///
        /// For submodules we go down the .git/modules folders for any lock files
        /// eg) .git/modules/0/index.lock and .git/modules/0/HEAD.lock
        /// </param>
        private void RemoveAnyLockFiles(string workingFolder)
        {
            // The top-level index and HEAD lock files are checked directly. A lock file left
            // behind by an interrupted git process makes later git commands in this folder fail.
            IfLockFileExistsRemove(workingFolder, ".git/index.lock");
            IfLockFileExistsRemove(workingFolder, ".git/HEAD.lock");
            
            // Check recursively for different.git folders deep in this repo.
            // We only want .git folders and index.lock or HEAD.lock  (Don't try to delete other files on a deep copy)
            // eg) Repository/Cache/0/.git/modules/0/index.lock
            string modulesFolder = PathUtilities.Combine(workingFolder, ".git/modules");
            // Without a .git/modules folder there are no submodule git directories to scan.
            if (!Directory.Exists(modulesFolder))
                return;

            try
            {
                // The search covers every depth, because nested submodules keep their git
                // directories under further modules folders.
                var lockFiles = Directory.GetFiles(modulesFolder, "*.lock", System.IO.SearchOption.AllDirectories);
                foreach (var lockFile in lockFiles)
                {
                    var fileName = Path.GetFileName(lockFile);
                    if (fileName != "index.lock" && fileName != "HEAD.lock") // only try to delete the two files we know of
                        continue;

                    // GetFiles returns paths under modulesFolder, which starts with workingFolder,
                    // so removing that prefix and the leading separator gives a relative path. For
                    // example, 'C:\cache\0\.git\modules\lib\index.lock' with working folder
                    // 'C:\cache\0' becomes '.git\modules\lib\index.lock'.
                    var relativeLockFilePath = lockFile.Substring(workingFolder.Length).TrimStart('\\', '/');
                    IfLockFileExistsRemove(workingFolder, relativeLockFilePath);
                }
                    
            }
            catch (Exception ex)
            {
                // A failed scan is logged at debug level only, so lock removal is best effort and
                // does not stop the caller here.
                Log.Write.Debug("Git", "Error while searching for submodule lock files in '{0}': {1}",
                    modulesFolder, ex.Message);
            }
        }

        /// <summary>
        /// short hand version of removing any lock file
        /// </summary>
        /// <param name="workingFolder"> this is the path to the working folder where we expect a folder called .git</param>
        /// <param name="lockFilePath">this is the path of the file to see if it exists and remove. can be relative or full path</param>
        private void IfLockFileExistsRemove(string workingFolder, string lockFilePath)
        {
            // Trim removes stray whitespace from the combined path before the existence check.
            string fullLockFilePath = PathUtilities.Combine(workingFolder, lockFilePath).Trim();
            if (!File.Exists(fullLockFilePath))
                return;
            
            Log.Write.Debug("Git", "Removing  Git lock file found at '{0}'", fullLockFilePath);
            // The list collects the problems that DeleteFile reports. An empty list after the call
            // is taken as success.
            var exceptions = new List<(string folder, Exception exception, List<string> innerMessages)>();
            FileUtilities.DeleteFile(fullLockFilePath, exceptions);
            if (exceptions.Count < 1)
                return;
            // retry if needs be once (this may not be needed) and log the final error
            string exceptionsMessage = "Could not delete Git lock file " +
                                       fullLockFilePath + ", the following exceptions occurred: \r\n";
            exceptionsMessage = DirectoryHelper.GetExceptionsMessage(exceptions, exceptionsMessage);
            exceptionsMessage += " Waiting 100ms before trying again.";
            Log.Write.Debug("Git", exceptionsMessage);
                    
            // One retry after 100ms covers a lock file that another process holds briefly. The
            // first failure is logged at debug level and only a second failure is logged as an
            // error. This method raises no exception for either.
            Thread.Sleep(100);
            exceptions.Clear();

            Log.Write.Debug("Git", "Retrying removal of Git lock file found at '{0}'", fullLockFilePath);
            FileUtilities.DeleteFile(fullLockFilePath, exceptions);
            if (exceptions.Count < 1)
                return;
                    
            exceptionsMessage = "Could not delete Git lock file " +
                                fullLockFilePath + ", the following exceptions occurred: \r\n";
            exceptionsMessage = DirectoryHelper.GetExceptionsMessage(exceptions, exceptionsMessage);
            Log.Write.Error("Git", exceptionsMessage);
        }

        /// <summary>
        /// Clean any script outputs
        /// </summary>
        public override void CleanScriptOutputs(IRepositoryExecutionContext context, string cacheFolder)
        {
            // Cleaning is needed only when a post-checkout script is set. When the script runs as
            // a git hook but lists no output paths, there is nothing to clean. Otherwise the whole
            // working folder is cleaned with no excluded paths.
            if (string.IsNullOrWhiteSpace(PostCheckoutScript))
                return;

            if (RunAsGitHook)
            {
                // All returns true both for an empty list and for a list of blank entries, so
                // either case skips the clean.
                if (PostCheckoutOutputPaths.All(string.IsNullOrWhiteSpace))
                    return;
            }

            // then try to clean the output file with the content we just acquired.
            Clean(context, cacheFolder);
        }

        /// <summary>
        /// cleans working directories by removing all changes made (even the most recent revision)
        /// and also removing any untracked files in a working directory, such as unbuilt outputs etc.
        /// </summary>
        private void Clean(IRepositoryExecutionContext context, string workingFolder, string[] excludePaths = null)
        {
            // A missing folder makes this a silent no-op, so callers can pass submodule paths that
            // were never checked out.
            if (!Directory.Exists(workingFolder))
                return;

            var args = new ProcessArguments();
            args.Add("clean");
            // Giving --force twice lets git also remove untracked nested repositories, which a
            // single -f leaves alone. -d removes untracked directories, and -x also removes files
            // matched by ignore rules.
            args.Add("--force");
            args.Add("--force");
            args.Add("-d");
            args.Add("-x");
            // The .hg folder is always kept, whatever excludePaths holds.
            args.AddWithValue("--exclude", ".hg");
            if (excludePaths != null)
            {
                foreach (var excludePath in excludePaths.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    // Blank entries are skipped, and each remaining path becomes its own
                    // single-quoted --exclude pattern. This is how hook outputs survive the clean
                    // in UpdateToChangeset.
                    args.AddWithValue("--exclude", excludePath, QuoteType.Single);
                }
            }

            try
            {
                Log.Write.Debug("Git", "Clean -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, workingFolder);
                RunGitProcess(context, args, workingFolder, -1, -1, false, null, false, false);
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Debug("Git", "Clean -> Caught an exception while cleaning working directory '{0}'." +
                                              " Details: {1}", workingFolder, message);

                // Unlike Init, a failed clean is rethrown as RepositoryPlugInExecutionException
                // wrapping the original exception. It is not caught in UpdateToChangeset, so it
                // ends the update.
                throw new RepositoryPlugInExecutionException(
                    "Error occurred while cleaning working directory '" + workingFolder + "' : " + message, ex);
            }
        }

        /// <summary>
        /// Empties the folder of every submodule listed in .gitmodules, and UpdateToChangeset uses
        /// it when Recursive is off. Entries with a blank path are skipped. A failure on one
        /// submodule is logged as an error and the rest are still processed.
        /// </summary>
        private void DeleteSubmodules(IRepositoryExecutionContext context, string workingFolder)
        {
            var submodules = GetListOfSubModulesFromGitModulesFile(workingFolder);
            foreach (var submodule in submodules)
            {
                if (string.IsNullOrWhiteSpace(submodule?.Path))
                    continue;

                var submoduleFolder = PathUtilities.Combine(workingFolder, submodule.Path);

                try
                {
                    DirectoryHelper.CleanFolder(submoduleFolder);
                }
                catch (Exception e)
                {
                    var message = e is ContinuaException ? e.Message : e.ToDetailedString();
                    Log.Write.Error("Git", "An error occurred while removing repository '{0}' submodules '{1}': {2}",
                        context.RepositoryName, submodule?.Path, message);
                }
            }
        }

        /// <summary>
        /// Writes the given URL into the submodule.&lt;path&gt;.url key of .gitmodules through git
        /// config --file. The file name is relative, so it resolves against workingFolder, where
        /// git runs. The URL may carry credentials, so it is added as a UrlPassword secret
        /// argument.
        /// </summary>
        private void UpdateSubmoduleUrl(IRepositoryExecutionContext context, string workingFolder, string path, string uriWithCredentials)
        {
            if (!Directory.Exists(workingFolder))
                return;

            var args = new ProcessArguments();
            args.Add("config");
            args.AddWithValue("--file", ".gitmodules", "=");
            args.Add("submodule." + path + ".url");
            args.Add(uriWithCredentials, QuoteType.None, true, SecretType.UrlPassword);
            try
            {
                Log.Write.Debug("Git", "UpdateSubmoduleUrl -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, workingFolder);
                RunGitProcess(context, args, workingFolder, -1, -1, false, null, false, false);
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Debug("Git", "UpdateSubmoduleUrl -> Caught an exception while updating git submodule url in working directory '{0}'." +
                                              " Details: {1}", workingFolder, message);
                throw new RepositoryPlugInExecutionException(
                    "Error occurred while updating git submodule url in working directory '" + workingFolder + "' : " + message, ex);
            }
        }

        /// <summary>
        /// git submodule sync copies each submodule URL from .gitmodules into the repository
        /// config, so the URLs written by UpdateSubmoduleUrl are used by later submodule commands.
        /// </summary>
        private void SubmoduleSync(IRepositoryExecutionContext context, string workingFolder)
        {
            if (!Directory.Exists(workingFolder))
                return;

            var args = new ProcessArguments();
            args.Add("submodule");
            args.Add("sync");
            try
            {
                Log.Write.Debug("Git", "SubmoduleSync -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, workingFolder);
                RunGitProcess(context, args, workingFolder, -1, -1, false, null, true, false);
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Debug("Git", "SubmoduleSync -> Caught an exception while syncing submodules in working directory '{0}'." +
                                              " Details: {1}", workingFolder, message);
                throw new RepositoryPlugInExecutionException(
                    "Error occurred while cleaning working directory '" + workingFolder + "' : " + message, ex);
            }
        }

        /// <summary>
        /// Only the EmbedUsernameAndPasswordInUrl mode rewrites submodule URLs. Any other mode only
        /// runs a sync and returns.
        /// </summary>
        private void EnsureSubmoduleAuthentication(IRepositoryExecutionContext context, string workingFolder)
        {
            if (GetAuthenticationMode(null) != GitAuthenticationMode.EmbedUsernameAndPasswordInUrl)
            {
                // do a sync to ensure we don't pass in any new credentials accidentally for any dependencies
                SubmoduleSync(context, workingFolder);
                return;
            }

            // Any missing piece (a blank user name, a blank decrypted password or a blank expanded
            // user name) leaves the URLs untouched and skips the sync as well.
            if (string.IsNullOrWhiteSpace(UserName))
                return;

            var password = Password;
            if (!string.IsNullOrEmpty(password))
                password = password.Decrypt();
            
            if (string.IsNullOrWhiteSpace(password))
                return;

            // expand any expression for the password & username
            password = context.ExpandQueryExpression(password, true);
            var userName = context.ExpandQueryExpression(UserName, true);

            if (string.IsNullOrWhiteSpace(userName))
                return;

            bool update = false;
            var submodules = GetListOfSubModulesFromGitModulesFile(workingFolder);
            foreach (var submodule in submodules)
            {
                if (string.IsNullOrWhiteSpace(submodule?.Path))
                    continue;

                if (string.IsNullOrWhiteSpace(submodule?.Url))
                    continue;

                // if this is '@' format then convert it to standard URI format
                // eg) git@
                var urlToParse = submodule.Url.Trim();
                if (urlToParse.StartsWith("git@", StringComparison.InvariantCultureIgnoreCase))
                    urlToParse = "ssh://" + urlToParse.Replace(":", "/");

                // URLs that still do not parse as absolute URIs are left unchanged. Relative
                // entries such as '../lib.git' are among them.
                if (!Uri.TryCreate(urlToParse, UriKind.Absolute, out var uri))
                    continue;

                // if it already has a username then it was likely added which takes precedence over setting on plugin
                var existingUserInfo = uri.UserInfo?.Split(':')[0].Trim();
                // Only the part of the user info before ':' is compared, ignoring case. A
                // converted scp-style URL has the user 'git', so it is skipped unless the expanded
                // user name is also 'git'.
                if (!string.IsNullOrEmpty(existingUserInfo) && !existingUserInfo.Equals(userName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var builder = new UriBuilder(uri)
                {
                    UserName = userName, Password = password
                };
                var withCredentials = builder.Uri?.ToString();
                if (string.IsNullOrEmpty(withCredentials))
                    continue;
                try
                {
                    // A failure for one submodule is logged and the loop continues. update records
                    // that at least one URL was rewritten.
                    UpdateSubmoduleUrl(context, workingFolder, submodule.Path, withCredentials);
                    update = true;
                }
                catch (RepositoryPlugInExecutionException ex)
                {
                    var message = ex.Message;
                    Log.Write.Error("Git", "An error occurred while updating url for repository '{0}' submodule '{1}': {2}",
                        context.RepositoryName, submodule?.Path, message);
                }
            }

            // The sync runs once, after all the rewrites and only if something changed, to copy
            // the new URLs into the repository config.
            if (update)
            {
                SubmoduleSync(context, workingFolder);
            }
        }

        /// <summary>
        /// Runs Clean inside each listed submodule folder. A folder that does not exist is skipped
        /// by Clean itself, and an error in one submodule is logged so the others are still
        /// cleaned.
        /// </summary>
        private void CleanSubmodules(IRepositoryExecutionContext context, string workingFolder)
        {
            var submodules = GetListOfSubModulesFromGitModulesFile(workingFolder);
            foreach (var submodule in submodules)
            {
                if (string.IsNullOrWhiteSpace(submodule?.Path))
                    continue;

                var submoduleFolder = PathUtilities.Combine(workingFolder, submodule.Path);
                try
                {
                    Clean(context, submoduleFolder);
                }
                catch (RepositoryPlugInExecutionException ex)
                {
                    var message = ex.Message;
                    Log.Write.Error("Git", "An error occurred while checking out repository '{0}' submodule '{1}': {2}",
                        context.RepositoryName, submodule?.Path, message);
                }
            }
        }

        /// <summary>
        ///     Updates a repository to a specific changeset.
        /// </summary>
        /// <param name="context">The current execution context.</param>
        /// <param name="cache">The folder to use for the repository's cached copy.</param>
        /// <param name="changeset">The changeset to update to.</param>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            // Each stage sets the operation text, logs its elapsed time and then checks for
            // cancellation, returning false as soon as one is found. True means every stage ran.
            // Exceptions from clean, sync or URL updates pass out to the caller.
            context.SetCurrentOperation("Updating workspace to changeset with revision '" + changeset.VCSRevision + "'");

            string cacheFolder = cache.Folder;
            var revision = changeset.VCSRevision;
            Log.Write.Debug("Git", "UpdateToChangeset -> Checking out changeset with VCS revision '" + revision + "' to working directory '" + cacheFolder + "'");
            
            var stopwatch = Stopwatch.StartNew();
            // Config settings are applied first so that every later git command in the cache
            // folder runs with them.
            SetupConfigSettings(context, cacheFolder);
                
            CopyPostCheckoutScriptToHooksFolder(context, cacheFolder, revision); // do this first to ensure we don't remove on cleanup
            
            if (CheckForCancellation(context, true))
                return false;
            Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to copy post checkout scripts for changeset with VCS revision '{revision}' to hooks folder under working directory '{cacheFolder}' was {stopwatch.ElapsedMilliseconds}ms");
            stopwatch.Restart();

            // Check if we need to remote any submodule as well.
            if (!Recursive)
            {
                context.SetCurrentOperation("Deleting submodules for changeset with revision '" + changeset.VCSRevision + "'");
                // With submodules turned off, their folders are emptied before checkout.
                DeleteSubmodules(context, cacheFolder);
                Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to delete submodules under working directory '{cacheFolder}' for changeset with VCS revision '{revision}' was {stopwatch.ElapsedMilliseconds}ms");
                stopwatch.Restart();

                if (CheckForCancellation(context, true))
                    return false;
            }

            // Perform a checkout to specific revision
            context.SetCurrentOperation("Checking out changeset with revision '" + changeset.VCSRevision + "'");
            Checkout(context, cacheFolder, revision, false);
            Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to check out changeset with VCS revision '{revision}' to working directory '{cacheFolder}' was {stopwatch.ElapsedMilliseconds}ms");
            stopwatch.Restart();

            if (CheckForCancellation(context, true))
                return false;

            // Perform a submodule update to specific revision only when recursive option is selected
            if (Recursive)
            {
                // git submodule sync --recursive ensures credentials are updated on any remote submodules
                context.SetCurrentOperation("Syncing and updating submodules for changeset with revision '" + changeset.VCSRevision + "'");
                // Authentication is set up before the submodule update, so the rewritten URLs are
                // already in the config when the submodules are fetched.
                EnsureSubmoduleAuthentication(context, cacheFolder);
                UpdateSubmodules(context, cacheFolder, revision);
                Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to update submodules for changeset with VCS revision '{revision}' to working directory '{cacheFolder}' was {stopwatch.ElapsedMilliseconds}ms");
                stopwatch.Restart();

                if (CheckForCancellation(context, true))
                    return false;
            }
            
            // A post-checkout hook runs during Checkout, so its outputs already exist here.
            // Excluding those paths keeps them through the clean. Without the hook option nothing
            // extra is excluded.
            var excludeCleanPaths = RunAsGitHook ? PostCheckoutOutputPaths : null;
                
            // Cleanup the working folder
            context.SetCurrentOperation("Cleaning working folder for changeset with revision '" + changeset.VCSRevision + "'");
            Clean(context, cacheFolder, excludeCleanPaths);
            Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to clean working folder '{cacheFolder}' for changeset with VCS revision '{revision}' was {stopwatch.ElapsedMilliseconds}ms");
            stopwatch.Restart();

            if (CheckForCancellation(context, true))
                return false;

            if (Recursive)
            {
                // Cleanup the submodules as well
                context.SetCurrentOperation("Cleaning submodules for changeset with revision '" + changeset.VCSRevision + "'");
                CleanSubmodules(context, cacheFolder);
                Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to clean submodule working folders under '{cacheFolder}' for changeset with VCS revision '{revision}' was {stopwatch.ElapsedMilliseconds}ms");
                stopwatch.Restart();
                
                if (CheckForCancellation(context, true))
                    return false;
            }

            // The script runs last, after all cleaning, so nothing it produces is removed by this
            // update.
            RunPostCheckoutScript(context, cacheFolder, revision);
            Log.Write.Debug("Git", $"UpdateToChangeset -> Time taken to run post checkout scripts for changeset with VCS revision '{revision}' with working directory '{cacheFolder}' was {stopwatch.ElapsedMilliseconds}ms");

            Log.Write.Debug("Git", "UpdateToChangeset -> Returning success after updating working directory '" + cacheFolder + "' to changeset with VCS revision '" + revision + "'");
            return true;
        }

        /// <summary>
        /// Check if there are any missing items in the working folder. If there are then perhaps the repository needs a fresh check out
        /// </summary>
        private bool CheckForMissingPaths(IRepositoryExecutionContext context, string cacheFolder)
        {
            var args = new ProcessArguments();
            args.Add("status");
            args.Add("--porcelain");
            try
            {
                Log.Write.Debug("Git", "CheckForMissingPaths -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, cacheFolder);
                var output = RunGitProcess(context, args, cacheFolder, -1, -1, false, null, true, false);
                // Porcelain lines have the form 'XY path', with X for the index and Y for the work
                // tree, so ' D ' marks a tracked file deleted from the work tree but not staged.
                // For example, ' D src/a.cs' makes the result true, while a staged 'D  src/a.cs'
                // or an untracked '?? x' does not. Empty output means nothing changed.
                if (string.IsNullOrWhiteSpace(output))
                    return false;
                
                // not all findings for '-u' are necessary, as they can cosmetically occur due to deleted submodules after build.
                // filer to just the missing folders for now
                // D = Deleted
                return output.SplitWithYield(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries, l => l.StartsWith(" D ")).Any();
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false, the same result as no missing paths.
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Debug("Git", "CheckForMissingPaths -> Caught an exception while checking for missing paths in working directory '{0}'." +
                                             " Details: {1}", cacheFolder, message);
            }
            return false;
        }
        
        /// <summary>
        /// Gets the version of the git client.
        /// </summary>
        /// <param name="context">The current execution context.</param>
        /// <param name="cacheFolder">The working directory to run git in.</param>
        /// <returns>Returns the major and minor as a tuple where valid or expected values, otherwise returns as default values (0, 0)</returns>
        private (int major, int minor) GetVersion(IRepositoryExecutionContext context, string cacheFolder)
        {
            // Both parts start at 0, and each is replaced only when its named group parses as an
            // int. A match whose minor group does not parse therefore still gives, for example,
            // (2, 0).
            var result = (major: 0, minor: 0);
            var args = new ProcessArguments();
            args.Add("version");
            try
            {
                Log.Write.Debug("Git", "Checkout -> RunGitProcess with arguments '{0}' and working directory '{1}'", args, cacheFolder);
                var output = RunGitProcess(context, args, cacheFolder, -1, -1, true, null, false, false);
                
                // Returns a response such as:
                // "git version 2.18.0"
                var match = _gitVersionRegex.Match(output);
                if (match.Success)
                {
                    var major = match.Groups["major"].Value;
                    if (!string.IsNullOrWhiteSpace(major))
                    {
                        if (int.TryParse(major, out var parsedMajor))
                        {
                            result.major = parsedMajor;
                        }
                    }
                    
                    var minor = match.Groups["minor"].Value;
                    if (!string.IsNullOrWhiteSpace(minor))
                    {
                        if (int.TryParse(minor, out var parsedMinor))
                        {
                            result.minor = parsedMinor;
                        }
                    }
                }
                    
                return result;
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Debug("Git", "GetVersion -> An error occurred while getting git version. Details: {0}", message);
            }
            // Any exception gives (0, 0), the same value as output that does not match.
            return (0, 0);
        }
        
        #endregion //Operations

        #endregion //IVCSRepositoryPlugIn Members
    }
}
