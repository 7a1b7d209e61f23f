/*
 * Brings a Git repository cache to a given revision and runs the git and sh.exe processes this
 * work needs. Checkout forces the working tree to a revision. UpdateSubmodules retries a failed
 * submodule update once, after deleting the submodules and checking out again. A configured
 * post-checkout script either goes into .git\hooks as a Git hook or is run directly through the
 * Git shell, but only if the ExecuteRepositoryServerSideScripts setting allows its location. Most
 * git calls go through RunGitProcess, which can first add a credential helper and pass encrypted
 * credentials to it in an environment variable.
 */
namespace Continua.Modules.Builds.Repositories
{
    #region Using Directives

    using Continua.API.PlugIns;
    using Continua.Common.Enums;
    using Continua.Modules.Builds.Enums;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Shared;
    using Continua.Shared.Collections;
    using Continua.Shared.Configuration;
    using Continua.Shared.Constants;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Shared.PropertyCollectors;
    using Continua.Shared.Utils;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Serialization;

    using API = Continua.Modules.Builds.API.Repositories.IRepositoryExecutionContext;
    using IO = Alphaleonis.Win32.Filesystem;

    #endregion Using Directives

    public sealed partial class GitRepositoryPlugIn : BranchAwareVersionControlPlugIn, ITagAwareRepositoryPlugIn, IOrderedChangesetRepositoryPlugIn, ICaseSensitiveRepositoryPlugIn, IFileAwareRepositoryPlugIn
    {
        /// <summary>
        /// Runs a forced "git checkout" of revision in cacheFolder and turns failures into plugin
        /// exceptions. Callers run it before submodule updates, and again while checking or running
        /// the post-checkout script. Submodules are checked out only when recurseSubmodules is
        /// true.
        /// </summary>
        private void Checkout(API context, string cacheFolder, string revision, bool recurseSubmodules = false)
        {
            var arguments = new ProcessArguments();
            arguments.Add("checkout");
            arguments.Add("--force");

            if (recurseSubmodules)
            {
                arguments.Add("--recurse-submodules");
            }
            arguments.Add(revision);

            try
            {
                // Clears any leftover git lock files first, so an earlier interrupted process does
                // not block this checkout.
                RemoveAnyLockFiles(cacheFolder);
                Log.Write.Debug("Git", "Checkout -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, cacheFolder);
                try
                {
                    RunGitProcess(context, arguments, cacheFolder, allowTermination: false);
                }
                catch (Exception ex)
                {
                    // A "permission denied" failure is retried once with the same arguments. If
                    // that second run also fails, its exception reaches the outer catch. Any other
                    // failure is rethrown unchanged.
                    if (ex.Message.ToLowerInvariant().Contains("permission denied"))
                    {
                        RunGitProcess(context, arguments, cacheFolder, allowTermination: false); // 2nd attempt
                    }
                    else
                    {
                        throw;
                    }

                }
                // If CheckForMissingPaths returns true, the existing post-checkout hook is deleted
                // and the same checkout is run once more, so that second run no longer triggers
                // the hook.
                var missingPaths = CheckForMissingPaths(context, cacheFolder);
                if (missingPaths)
                {
                    var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
                    DeleteExistingPostCheckoutHook(cacheFolder, repoLink);

                    Log.Write.Debug("Git", "Checkout -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, cacheFolder);
                    RunGitProcess(context, arguments, cacheFolder, allowTermination: false);
                }

            }
            catch (Exception ex)
            {
                // ContinuaException messages are used as they are. Other exceptions are expanded
                // with ToDetailedString, so the text matched below includes their full details.
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString(); ;
                Log.Write.Debug("Git", "Checkout -> Caught an exception while checking out changeset '{0}' to working directory '{1}'. Details: {2}",
                        revision, cacheFolder, message);
                // The message is compared, ignoring case, with localized git texts for an unknown
                // reference, a pathspec that matches nothing, or a tree that cannot be read. A hit
                // is reported as a missing changeset, and the ResourceNotFoundException carries
                // GitRevisionNotFoundKey and the revision for the caller.
                if (_referenceIsNotTreeInDifferentLanguages.Any(x => message.IndexOf(x, StringComparison.InvariantCultureIgnoreCase) > -1) ||
                    _pathspecInDifferentLanguages.Any(x => message.IndexOf(x, StringComparison.InvariantCultureIgnoreCase) > -1) ||
                    _unabletoReadTreeInDifferentLanguages.Any(x => message.IndexOf(x, StringComparison.InvariantCultureIgnoreCase) > -1))
                {
                    throw new ResourceNotFoundException("The latest changeset " + revision + " in the database cannot be found in repository " + this.RepositoryURL + ". This could be because the changeset was deleted. Next time you run a build for this configuration the previous changeset will be selected. Alternatively you can add a new changeset or reset the repository to ensure the latest changeset is built. Message from Git was: " + message, ex) { Key = GitRevisionNotFoundKey, Value = revision };
                }

                // Every other failure, including the retried permission error and the
                // missing-paths rerun, is wrapped with the revision and the message.
                throw new RepositoryPlugInExecutionException("Error occurred while updating repository cache to changeset " + revision + " : " + message, ex);
            }
        }

        /// <summary>
        /// Runs "git submodule update --init --recursive --force" when Recursive is set, with at
        /// most two attempts. After the first failure it resets the submodules and tries again.
        /// After the second failure it throws an error chosen from the kind of failure.
        /// </summary>
        private void UpdateSubmodules(API context, string cacheFolder, string revision)
        {
            if (!this.Recursive)
            {
                return;
            }
            // The loop stops when updated is true or tries reaches 2, so the update command runs
            // at most twice.
            int tries = 0;
            bool updated = false;
            while (!updated && tries < 2)
            {
                tries++;
                var arguments = new ProcessArguments();
                arguments.Add("submodule");
                arguments.Add("update");
                arguments.Add("--init");
                arguments.Add("--recursive");
                arguments.Add("--force");
                arguments.Add("--progress");
                try
                {
                    RemoveAnyLockFiles(cacheFolder);

                    Log.Write.Debug("Git", "UpdateToChangeset -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, cacheFolder);
                    // NoOutputTimeoutInSeconds is passed so that a submodule fetch that stops
                    // producing output can be ended.
                    RunGitProcess(context, arguments, cacheFolder, no_output_timeout_sec: NoOutputTimeoutInSeconds, allowTermination: false);
                    updated = true;
                }
                catch (Exception ex)
                {
                    var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString(); ;
                    Log.Write.Debug("Git", "UpdateToChangeset -> Caught an exception while updating submodules for changeset '{0}' and working directory '{1}'. Details: {2}",
                        revision, cacheFolder, message);
                    // Only the first failure gets this recovery. Exceptions thrown by
                    // DeleteSubmodules, Checkout or EnsureSubmoduleAuthentication are not caught
                    // here and end the method.
                    if (tries < 2)
                    {
                        Log.Write.Debug("Git", "UpdateToChangeset -> Deleting submodules and re-checking out for changeset '{0}' and working directory '{1}' before retrying submodule update.",
                        revision, cacheFolder);
                        DeleteSubmodules(context, cacheFolder);
                        // The re-checkout passes recurseSubmodules false, so the next loop
                        // iteration fetches the submodules itself.
                        Checkout(context, cacheFolder, revision, false);
                        EnsureSubmoduleAuthentication(context, cacheFolder);
                    }
                    else
                    {
                        // Only a ProcessException has the exit code and output that the more
                        // specific messages below need. Any other exception gets the generic
                        // message.
                        var processEx = ex as ProcessException;
                        if (processEx == null)
                        {
                            var genericError = "Error occurred while updating submodules in Git repository cache related to changeset '" + revision + "': " + message;
                            throw new RepositoryPlugInExecutionException(genericError, ex);
                        }
                        // Exit code 128 together with "forcibly terminated" and "timed out" in the
                        // output is read as git stalling while waiting for credentials, so the
                        // error points to the Username and Password settings. This exception
                        // carries no inner exception.
                        if (processEx.ExitCode == 128 && processEx.Output.Contains("forcibly terminated") && processEx.Output.Contains("timed out"))
                        {
                            var githuberror = "Stopped waiting for Git to update submodules to Git repository cache related to changeset '" + revision + "'. Please check your authentication method and, if authentication is required, ensure that you have entered values for the Username and Password in the repository settings.";
                            Log.Write.Error("Git", githuberror);
                            throw new RepositoryPlugInExecutionException(githuberror);
                        }
                        // Any other process failure is logged with the raw git output. It is then
                        // thrown with an HTML message that puts the output inside a pre block.
                        var logMessage = "An error occurred while updating submodules to Git repository cache related to changeset '" + revision + "'. Did you forget to push changes to the submodule? Git message: " + processEx.Output;
                        Log.Write.Error("Git", logMessage);
                        var errorMessage = "An error occurred while updating Git repository submodules. Did you forget to push changes to the submodule? <a href=\"https://docs.example/ci/1.0/x/3RXP4Q\" target=\"_blank\">Further info</a><br /><br /><i>Git message:</i> <pre>" + processEx.Output + "</pre>";
                        throw new RepositoryPlugInExecutionException(errorMessage, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Installs PostCheckoutScript as .git\hooks\post-checkout when RunAsGitHook is set. It is
        /// the counterpart of RunPostCheckoutScript, which handles the non-hook case.
        /// </summary>
        private void CopyPostCheckoutScriptToHooksFolder(API context, string cacheFolder, string revision)
        {
            var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
            // The old hook is deleted before the settings are checked. So when RunAsGitHook is off
            // or no script is set, the cache ends up with no post-checkout hook.
            var postCheckoutScriptPath = DeleteExistingPostCheckoutHook(cacheFolder, repoLink);

            if (!this.RunAsGitHook || string.IsNullOrWhiteSpace(this.PostCheckoutScript))
            {
                return;
            }

            // A null or blank result means the script was refused by the server setting or does
            // not exist; both cases are already logged.
            var fullPath = ExpandAndValidatePostCheckoutScript(context, cacheFolder, repoLink, revision);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            context.SetCurrentOperation("Copying post checkout script to hooks folder for changeset with revision '" + revision + "'");
            // A copy that fails with IOException is tried once more after 1 ms. A second failure,
            // or any other error, is only logged, so a missing hook does not stop the build.
            try
            {
                try
                {
                    IO.File.Copy(fullPath, postCheckoutScriptPath, true);
                }
                catch (IOException)
                {
                    Thread.Sleep(1);
                    IO.File.Copy(fullPath, postCheckoutScriptPath, true);
                }
            }
            catch (Exception ex)
            {
                Log.Write.Error("Git", "An error occurred while copying the post-checkout server-side script '{0}' for repository {1} to the hooks folder '{2}'. Details: {3}",
                    fullPath, repoLink, postCheckoutScriptPath, ex.Message);
            }
        }

        /// <summary>
        /// Deletes .git\hooks\post-checkout under cacheFolder if it exists. It returns that path
        /// whether or not the delete worked, because the caller copies the new hook to the same
        /// place.
        /// </summary>
        private static string DeleteExistingPostCheckoutHook(string cacheFolder, string repoLink)
        {
            var postCheckoutScriptPath = PathUtilities.Combine(cacheFolder, @"\.git\hooks\post-checkout");
            if (IO.File.Exists(postCheckoutScriptPath))
            {
                try
                {
                    // As with the copy, an IOException gets a single retry after 1 ms. A failure
                    // after that is logged as a warning and not thrown.
                    try
                    {
                        IO.File.Delete(postCheckoutScriptPath);
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1);
                        IO.File.Delete(postCheckoutScriptPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write.Warning("Git", "An error occurred while deleting existing post-checkout server-side script '{0}' for repository {1} from the hooks folder. Details: {2}",
                        postCheckoutScriptPath, repoLink, ex.Message);
                }
            }

            return postCheckoutScriptPath;
        }

        /// <summary>
        /// Runs PostCheckoutScript directly through the Git shell when it is not set up as a hook.
        /// Unlike the hook copy, a failure here is thrown and so stops the operation.
        /// </summary>
        private void RunPostCheckoutScript(API context, string cacheFolder, string revision)
        {
            // The opposite test to CopyPostCheckoutScriptToHooksFolder: with RunAsGitHook set, git
            // runs the script as a hook, so running it here would run it twice.
            if (this.RunAsGitHook || string.IsNullOrWhiteSpace(this.PostCheckoutScript))
            {
                return;
            }
            var repoLink = Link.Tag(2002, context.RepositoryId, context.RepositoryName);
            var fullPath = ExpandAndValidatePostCheckoutScript(context, cacheFolder, repoLink, revision);
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }
            context.SetCurrentOperation("Running post checkout script for changeset with revision '" + revision + "'");
            var arguments = new ProcessArguments();
            // Each shell flag is added only when its repository option is set. Example: with login
            // files and POSIX mode on, the command becomes sh.exe --login --posix -- "<script>"
            // plus ScriptArguments.
            if (this.RunShellLoginFiles)
            {
                arguments.Add("--login");
            }
            if (this.RestrictedShell)
            {
                arguments.Add("--restricted");
            }
            if (this.UserPosixStandard)
            {
                arguments.Add("--posix");
            }
            // The "--" ends the shell's options, so the script path and its arguments follow it.
            arguments.Add("--");
            // AutoDouble quoting is used for the script path, so a path with spaces stays one
            // argument.
            arguments.Add(fullPath, QuoteType.AutoDouble);
            if (!string.IsNullOrWhiteSpace(this.ScriptArguments))
            {
                // ScriptArguments is passed as one argument.
                arguments.Add(this.ScriptArguments);
            }
            try
            {
                RemoveAnyLockFiles(cacheFolder);
                Log.Write.Debug("Git", "RunPostCheckoutScript -> RunGitProcess running sh.exe with arguments '{0}' and working directory '{1}'", arguments, cacheFolder);
                RunShellProcess(context, arguments, cacheFolder, allowTermination: false);
            }
            catch (Exception ex)
            {
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                Log.Write.Warning("Git", "An exception occurred while running post-checkout script '{0}' after updating working directory '{1}' to changeset {2} for repository {3} : {4}",
                    fullPath, cacheFolder, revision, repoLink, message);

                throw new RepositoryPlugInExecutionException("Error occurred while running post-checkout script '" + fullPath + "' after updating working directory '" + cacheFolder + "' to changeset " + revision + " for repository " + repoLink + " : " + message, ex);
            }
        }

        /// <summary>
        /// Expands PostCheckoutScript to a full path and checks it against the
        /// ExecuteRepositoryServerSideScripts setting. It returns null when the script must not run
        /// or does not exist. When the script is inside this repository's cache folder, it also
        /// checks out revision and cleans, so the file matches that revision.
        /// </summary>
        private string ExpandAndValidatePostCheckoutScript(API context, string cacheFolder, string repoLink, string revision)
        {
            var postCheckoutScriptExecutionOption = AppConfig.ExecuteRepositoryServerSideScripts;
            if (postCheckoutScriptExecutionOption == RepositoryServerSideScriptExecutionOption.Never)
            {
                Log.Write.Warning("Git", "Cannot run the post-checkout server-side script '{0}' for repository {1} because the server is not configured to allow server-side scripts. Ensure that the Continua.ExecuteRepositoryServerSideScripts appSetting is set to allow script execution.",
                    this.PostCheckoutScript, repoLink);
                return null;
            }

            // Query expressions in the setting are expanded and forward slashes become backslashes
            // before the path is tested.
            var expandedScriptPath = context.ExpandQueryExpression(this.PostCheckoutScript, true);
            expandedScriptPath = PathUtilities.ChangeForwardSlashesToBackSlashes(expandedScriptPath);

            // A relative path is taken as relative to the cache folder. Example: "scripts/post.sh"
            // with cache "C:\Cache\Repo1" becomes "C:\Cache\Repo1\scripts\post.sh".
            if (!PathUtilities.IsRooted(expandedScriptPath))
            {
                expandedScriptPath = PathUtilities.Combine(cacheFolder, expandedScriptPath);
            }

            // The parent of cacheFolder is the base for the cache-folder rules. Example: with
            // cache "C:\Cache\Repo1", any script under "C:\Cache" counts as inside the cache
            // folders.
            var repoCacheFolderParent = IO.Directory.GetParent(cacheFolder)?.FullName;
            var scriptBelongsToRepoCacheFolders = PathUtilities.PathIsSubPathOf(expandedScriptPath, repoCacheFolderParent);
            if (scriptBelongsToRepoCacheFolders && postCheckoutScriptExecutionOption == RepositoryServerSideScriptExecutionOption.NeverInRepositoryCacheFolders)
            {
                Log.Write.Warning("Git", "Cannot run the post-checkout server-side script '{0}' for repository {1} because the server is configured to disallow the execution of server-side scripts located in the repository cache folders. Change the Continua.ExecuteRepositoryServerSideScripts appSetting in the server configuration file to allow execution of this script.",
                    expandedScriptPath, repoLink);
                return null;
            }

            // Example: with cache "C:\Cache\Repo1", "C:\Cache\Repo2\x.sh" is inside the cache
            // folders but not inside this repository's folder, so the next check refuses it under
            // AlwaysExceptRepositoryCacheFolders.
            var scriptBelongsToCurrentRepoCacheFolder = scriptBelongsToRepoCacheFolders && PathUtilities.PathIsSubPathOf(expandedScriptPath, cacheFolder);

            // In this mode a script in the cache folders may run only from this repository's own cache folder.
            if (scriptBelongsToRepoCacheFolders && !scriptBelongsToCurrentRepoCacheFolder && postCheckoutScriptExecutionOption == RepositoryServerSideScriptExecutionOption.AlwaysExceptRepositoryCacheFolders)
            {
                Log.Write.Warning("Git", "Cannot run the post-checkout server-side script '{0}' for repository {1} because the server is configured to disallow the execution of server-side scripts which are not located outside the repository cache folder for this repository. Change the Continua.ExecuteRepositoryServerSideScripts appSetting in the server configuration to allow execution of this script.",
                    expandedScriptPath, repoLink);
                return null;
            }

            // A script inside this repository's cache is part of the checked-out tree, so the tree
            // is checked out and cleaned first. The existence test below then looks at that
            // revision's copy of the script.
            if (scriptBelongsToCurrentRepoCacheFolder)
            {
                // Update the working folder so we can execute the repo post-checkout script if required
                Checkout(context, cacheFolder, revision);
                Clean(context, cacheFolder);
            }

            // The existence check comes after the checkout, because a script held in the
            // repository may only appear once the revision is checked out.
            if (!IO.File.Exists(expandedScriptPath))
            {
                Log.Write.Warning("Git", "Post-checkout server-side script '{0}' for repository {1} does not exist.",
                    expandedScriptPath, repoLink);
                return null;
            }
            return expandedScriptPath;
        }

        /// <summary>
        /// Finds sh.exe next to the configured git executable and runs it through RunGitProcess
        /// with no credential helper. The caller's arguments go straight to the shell.
        /// </summary>
        private string RunShellProcess(API context, ProcessArguments arguments, string workingdirectory = null, int timeout_sec = -1, bool allowTermination = true)
        {
            var executablePath = this.GetExePathFromProperty(context);
            if (String.IsNullOrEmpty(executablePath))
                throw new ToolNotFoundException("The property '" + this.PropertyNamespace + "' does not have a value. '" + this.ExecutableFileName + "' might not be installed.");

            var shellExecutablePath = PathUtilities.Combine(executablePath, "sh.exe");

            // Some installations point the git property at a "cmd" folder. In that case the
            // matching "bin" folder next to it is tried.
            if (!IO.File.Exists(shellExecutablePath))
            {
                //We may be looking at an installation where cmd has been added to the target location. Look in the location above that.
                var foundShell = false;
                var cleanPath = executablePath.Trim().RemoveTrailingPathDelimiter();
                if (cleanPath.EndsWith(@"\cmd", StringComparison.OrdinalIgnoreCase) || cleanPath.EndsWith(@"/cmd", StringComparison.OrdinalIgnoreCase))
                {
                    // The last four characters ("\cmd" or "/cmd") are removed and "\bin" is added.
                    // Example: "C:\Git\cmd" becomes "C:\Git\bin\sh.exe".
                    shellExecutablePath = PathUtilities.Combine(cleanPath.Substring(0, cleanPath.Length - 4) + @"\bin", "sh.exe");
                    foundShell = true;
                }
                // The exception is thrown if the path did not end in cmd, or if the bin folder has
                // no sh.exe either.
                if (!foundShell || !IO.File.Exists(shellExecutablePath))
                {
                    throw new ToolNotFoundException("Git shell executable '" + shellExecutablePath + "' cannot be found.");
                }
            }

            return RunGitProcess(context,
                                arguments,
                                workingdirectory,
                                timeout_sec,
                                allowTermination: allowTermination,
                                executablePath: shellExecutablePath,
                                addCredentials: false);
        }

        /// <summary>
        /// Makes the local git config entry name equal value, and writes only when the current
        /// value differs. It returns the earlier trimmed value, or empty if the read failed. Any
        /// error is logged at debug level and not thrown.
        /// </summary>
        private string SetLocalConfigSetting(API context, string workingFolder, string name, string value, bool unsetIfBlank=true)
        {
            var output = string.Empty;
            var arguments = new ProcessArguments();
            arguments.Add("config");
            arguments.AddWithValue("--get", name);
            try
            {
                // A failed "git config --get" is treated as an empty current value. So setting an
                // empty value when nothing could be read causes no write.
                if (!TryRunGitProcess(context, arguments, workingFolder, out output))
                {
                    output = string.Empty;
                }
                else
                {
                    output = output.Trim();
                }
                if (!output.Equals(value))
                {
                    arguments = new ProcessArguments();
                    arguments.Add("config");
                    // When unsetIfBlank is true, an empty value removes the entry. Otherwise the
                    // empty value is written as a quoted string.
                    if (unsetIfBlank && string.IsNullOrEmpty(value))
                    {
                        arguments.AddWithValue("--unset", name);
                    }
                    else
                    {
                        arguments.AddWithValue(name, value, QuoteType.Double);
                    }
                    RemoveAnyLockFiles(workingFolder);
                    RunGitProcess(context, arguments, workingFolder, allowTermination: false, addCredentials: false);
                }
            }
            catch (Exception ex)
            {
                Log.Write.Debug("Git", "An error occurred while setting local config setting '{0}': {1}", name, ex.Message);
            }
            return output;

        }

        /// <summary>
        /// Runs git without throwing and reports success through its return value, with UTF-8
        /// output. Unlike RunGitProcess, it adds the credential helper only when asked to.
        /// </summary>
        private bool TryRunGitProcess(API context, ProcessArguments arguments, string workingdirectory, out string output, int timeout_sec = -1, int no_output_timeout_sec = -1, bool credentialsRequired = false, bool allowTermination = true)
        {
            // The credential variable, if any, is added to the dictionary from EnvironmentVars, or
            // to a new one when that property is null.
            var environmentVars = this.EnvironmentVars ?? new Dictionary<string, string>();
            if (credentialsRequired)
            {
                this.PrependCredentialsHelperToArguments(context, arguments, workingdirectory, false, environmentVars);
            }

            return TryRunProcess(context, arguments, out output, timeout_sec: timeout_sec, no_output_timeout_sec: no_output_timeout_sec, encoding: Encoding.UTF8, workingdirectory: workingdirectory, environmentVars: environmentVars, allowTermination: allowTermination);
        }

        /// <summary>
        /// Main entry for running git, or another executable given in executablePath, with UTF-8
        /// encoding. By default it adds the credential helper. pushRequired is passed on to the
        /// credential setup.
        /// </summary>
        private string RunGitProcess(IRepositoryExecutionContext context, ProcessArguments arguments, string workingdirectory, int timeout_sec=-1, int no_output_timeout_sec=-1, bool allowTermination = true, string executablePath = null, bool addCredentials = true, bool pushRequired = false)
        {
            var environmentVars = this.EnvironmentVars ?? new Dictionary<string, string>();
            if (addCredentials)
            {
                this.PrependCredentialsHelperToArguments(context, arguments, workingdirectory, pushRequired, environmentVars);
            }

            return this.RunProcess(context, arguments, workingdirectory, timeout_sec: timeout_sec, no_output_timeout_sec: no_output_timeout_sec, encoding: Encoding.UTF8, environmentVars: environmentVars, allowTermination: allowTermination, executablePath: executablePath);
        }

        /// <summary>
        /// Does anything only for the BuiltInCredentialHelper mode. It adds a credential.helper
        /// override that starts the bundled helper, and puts the encrypted credentials for that
        /// call into environmentVars.
        /// </summary>
        private void PrependCredentialsHelperToArguments(IRepositoryExecutionContext context, ProcessArguments arguments, string workingdirectory, bool pushRequired, Dictionary<string, string> environmentVars)
        {
            var mode = this.GetAuthenticationMode(null);
            if (mode == GitAuthenticationMode.BuiltInCredentialHelper)
            {
                // A new short GUID is made on each call. It is given to the helper as --key and
                // also goes into the key used to encrypt the credentials.
                var uniqueIdentifier = GuidExtensions.ToShortString(Guid.NewGuid());
                var logFile = string.Empty;
                var logEnabled = true;

                string logRepositoriesRegex;
                // When a filter pattern is set, the compiled regex is cached in a field and
                // rebuilt only when the pattern text changes. A repository whose name does not
                // match gets no helper log file.
                if (context.ServerProperties.TryGetValue("git.credentialsmanager.logrepositoryfilterpattern", out logRepositoriesRegex) && !string.IsNullOrWhiteSpace(logRepositoriesRegex))
                {
                    if (_logRepositoryFilterPatternRegEx == null || _logRepositoryFilterPatternRegEx.ToString() != logRepositoriesRegex)
                    {
                        _logRepositoryFilterPatternRegEx = new Regex(logRepositoriesRegex, RegexOptions.Compiled);
                    }

                    if (!_logRepositoryFilterPatternRegEx.IsMatch(context.RepositoryName)) logEnabled = false;
                }

                var logFilePath = string.Empty;
                string defaultLogFilepath;
                if (logEnabled && context.ServerProperties.TryGetValue("git.credentialsmanager.logfilepath", out defaultLogFilepath))
                {
                    logFilePath = EnvironmentVariableUtilities.ExpandEnvironmentVariables(defaultLogFilepath);
                }
                if (!string.IsNullOrWhiteSpace(logFilePath))
                {
                    // The escaped quotes keep the log path as one argument once git hands the
                    // command line to the shell.
                    logFile = " --logfile \\\"" + logFilePath + "\\\"";
                }

                // The leading "!" makes git run the value as a shell command. Backslashes in the
                // helper path are doubled, and the quotes are escaped, so they survive both the -c
                // value and the shell.
                var credentialHelperCommand =
                    "!\\\"" +
                    PathUtilities.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ixdarel.Git.CredentialsHelper.exe").Replace("\\", "\\\\") +
                    "\\\" --key " + uniqueIdentifier +
                    logFile +
                    " --workdir \\\"" + workingdirectory + "\\\"" +
                    " --repoName \\\"" + context.RepositoryName + "\\\"";

                arguments.AddWithValue("-c", "credential.helper=\"" + credentialHelperCommand + "\"", default(QuoteType), false, default(SecretType), null, true);
                //prevent inheritance from system-wide config
                arguments.AddWithValue("-c", "credential.helper=", default(QuoteType), false, default(SecretType), null, true);

                // The user name and password come from BuildUserNamePassword, which also gets
                // pushRequired.
                var credentials = this.BuildUserNamePassword(context, pushRequired);

                this.AddGitDetailsEnvironmentVariable(environmentVars, workingdirectory, uniqueIdentifier, credentials);
            }
        }

        /// <summary>
        /// Encrypts credentials into the "*%ci_git_details%*" environment variable. The key
        /// material comes from the machine name, uniqueId and the reversed working directory.
        /// </summary>
        private void AddGitDetailsEnvironmentVariable(Dictionary<string, string> environmentVars, string workingdirectory, string uniqueId, string credentials)
        {
            var firstPartText = Environment.MachineName + uniqueId + workingdirectory.StringReverse();
            var otherPartsText = firstPartText;
            int j = 0;
            // The text is repeated until it is at least 272 characters long, which gives at least
            // 272 UTF-8 bytes for a 256-byte key and a 16-byte IV. Example: a 100-character first
            // part grows to 203 and then 306 characters.
            while (otherPartsText.Length < 256 + 16)
            {
                otherPartsText += $":{j++}:{firstPartText}";
            }
            var otherPartsBytes = Encoding.UTF8.GetBytes(otherPartsText);
            // The key is the first 256 bytes and the IV is the next 16 bytes.
            var key = otherPartsBytes.Take(256).ToArray();
            var iv = otherPartsBytes.Skip(256).Take(16).ToArray();

            var randomString = Continua.Shared.Utils.Random.GetRandomString(8);
            var creationDateTimeUtc = DateTime.UtcNow;
            var creationDateString = creationDateTimeUtc.ToString("yyyyddMM");
            var creationTimeString = creationDateTimeUtc.ToString("HHmmss");
            // Payload layout: 2 random characters, the 8-character date, 2 random, the
            // credentials, 2 random, the 6-character time, and 2 random. Substring(6, 2) needs
            // GetRandomString to return at least 8 characters.
            var encryptedString = (randomString.Substring(0, 2) + creationDateString + randomString.Substring(2, 2) + credentials + randomString.Substring(4, 2) + creationTimeString + randomString.Substring(6, 2))
                .Encrypt(key, iv);

            environmentVars["*%ci_git_details%*"] = encryptedString;
        }

        /// <summary>
        /// A repository counts as partly initialised while its LastChangeSetID is below the
        /// NormalLoad value of GitInitialChangesetLoadStatus.
        /// </summary>
        public override bool PartiallyInitialised(IRepositoryExecutionContext context)
        {
            return context.LastChangeSetID < (int)GitInitialChangesetLoadStatus.NormalLoad;
        }
    }
}
