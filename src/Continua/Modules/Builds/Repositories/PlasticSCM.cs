using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Alphaleonis.Win32.Filesystem;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace Continua.Modules.Builds.Repositories
{
    internal class PlasticSCM
    {
        const string csFormat = "<revision>" +
                                "{newline}" +
                                "{tab}<cs>{changesetid}</cs>" +
                                "{newline}" +
                                "{tab}<branch>{branch}</branch>" +
                                "{newline}" +
                                "{tab}<owner>{owner}</owner>" +
                                "{newline}" +
                                "{tab}<datetime>{date}</datetime>" +
                                "{newline}" +
                                "{tab}<comment><![CDATA[{comment}]]></comment>" +
                                "{newline}" +
                                "{tab}<items>" +
                                "{newline}" +
                                "{tab}{items}" +
                                "{newline}" +
                                "{tab}</items>" +
                                "{newline}" +
                                "</revision>";

        const string itemFormat = "{tab}<item>" +
                                  "{newline}" +
                                  "{tab}{tab}{tab}<type>{shortstatus}</type>" +
                                  "{newline}" +
                                  "{tab}{tab}{tab}<path><![CDATA[{path}]]></path>" +
                                  "{newline}" +
                                  "{tab}{tab}</item>";

        /// <summary>
        /// Matches a line of the older lrep output and captures the first word after the leading
        /// number as the repository name.
        /// </summary>
        private static readonly Regex _repoRegex = new Regex(@"\s*\d+\s*(\w+)\s*\w+:\d+", RegexOptions.IgnoreCase);

        private readonly CancellationTokenSource? _cancellationTokenSource;
        private readonly string _executablePath;
        private readonly string _server;
        private readonly string _repositoryName;
        private readonly int _repositoryTimeout;

        public string? WorkspaceName { get; set; }

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PlasticSCM" /> class.
        /// </summary>
        /// <param name="executablePath">The plastic executable path.</param>
        /// <param name="server">The server.</param>
        /// <param name="repo">The repository.</param>
        /// <param name="repoTimeout">The repository command timeout.</param>
        /// <param name="workspaceName">The plastic workspace name.</param>
        /// <param name="cancellationTokenSource">The cancellation token source.</param>
        public PlasticSCM(string? executablePath, string? server, string? repo, int repoTimeout, string? workspaceName = "", CancellationTokenSource? cancellationTokenSource = null)
        {
            _cancellationTokenSource = cancellationTokenSource;
            _executablePath = executablePath;
            _server = server;
            _repositoryName = repo;
            _repositoryTimeout = repoTimeout;

            WorkspaceName = workspaceName;
        }
        #endregion

        private string EscapeOutputForLog(string? output)
        {
            return output;
        }

        private string RunProcess(ProcessArguments args, string workingDir, Func<int, bool>? checkResult = null,
            int repositoryTimeout = -1, System.Text.Encoding? encoding = null, bool allowTermination = true)
        {
            bool succeeded = false;

            Log.Write.Debug("PlasticSCM", "RunProcess -> Start");
            try
            {
                // -1 means "use the timeout given to the constructor".
                if (repositoryTimeout == -1)
                {
                    repositoryTimeout = _repositoryTimeout;
                }

                int exitCode = 0;
                string output;
                try
                {
                    WaitHandle? cancelHandle = null;
                    if (allowTermination && _cancellationTokenSource != null)
                    {
                        CancellationToken token = _cancellationTokenSource.Token;
                        cancelHandle = token.WaitHandle;
                    }

                    // A cancel handle is passed only when termination is allowed.
                    // Workspace-changing commands pass false so they cannot be stopped partway
                    // through.
                    exitCode = ProcessRunner.RunProcess(_executablePath, args, cancelHandle, null, out output, workingDir,
                        timeoutInSeconds: repositoryTimeout, encoding: encoding);
                }
                catch (Exception ex)
                {
#pragma warning disable CS8604
                    throw new ProcessException($"Running {_executablePath} with arguments \"{args}\" failed and threw exception: \"{ex.Message}\"", ex);
#pragma warning restore CS8604
                }

                if (exitCode == 0)
                {
                    succeeded = true;
                }

                // When a checker is given, it alone decides success, so it can accept non-zero
                // exit codes or reject zero.
                if (checkResult != null)
                {
                    succeeded = checkResult(exitCode);
                }

                if (succeeded)
                {
                    Log.Write.Debug("PlasticSCM", "RunProcess -> Returning : exitCode is {0}, output is '{1}'", exitCode, output.Snip(500));
                    return output;
                }

                output = EscapeOutputForLog(output);
                var errMessage = $"Running {_executablePath} with arguments \"{args}\" failed with return code {exitCode} and error output: \"{output.Snip(2000)}\"";
                Log.Write.Debug("PlasticSCM", "RunProcess -> Throwing exception ({0})", errMessage);

                // A changeset that does not exist is raised as ResourceNotFoundException so the
                // log methods can step back one revision and retry.
                if (output.Contains("specified changeset") && output.Contains("does not exist"))
                {
                    throw new ResourceNotFoundException(errMessage);
                }
                throw new ProcessException(errMessage, exitCode, output);
            }
            finally
            {
                Log.Write.Debug("PlasticSCM", "RunProcess -> End");
            }
        }


        /// <summary>
        /// Lists the repositories from the PlasticSCM server using an old syntax that does not include
        /// filtering.  This runs if cm repack not installed or below version 5.1.
        /// </summary>
        /// <param name="workingfolder">The working folder.</param>
        /// <returns>IEnumerable&lt;System.String&gt;.</returns>
        /// <exception cref="PlasticSCMException">Error getting repository list or repository does not exist: {0}</exception>
        private IEnumerable<string> PSCMListRepositoriesOldMethod(string? workingfolder = "")
        {
            Log.Write.Debug("PlasticSCM", "PSCMListRepositoriesOldMethod");

            List<string> repositories = new List<string>();
            ProcessArguments pa = new ProcessArguments();
            pa.Add("lrep");
            pa.Add(_server);
            try
            {
                var res = RunProcess(pa, workingfolder);
                foreach (var s in res.Split('\n', '\r'))
                {
                    var m = _repoRegex.Match(s);
                    if (m.Success)
                    {
                        repositories.Add(m.Groups[1].Value);
                    }
                }
            }
            catch (ProcessException e)
            {
                Log.Write.Debug("PlasticSCM", $"PSCMListRepositoriesOldMethod failed : {e}");
                throw new PlasticSCMException($"Error getting repository list. Details: {e.Message}", e);
            }
            return repositories;
        }


        /// <summary>
        /// Lists the repositories from the PlasticSCM server.
        /// </summary>
        /// <param name="workingfolder">The working folder.</param>
        /// <returns>IEnumerable&lt;System.String&gt;.</returns>
        /// <exception cref="PlasticSCMException">Error getting repository list or repository does not exist: {0}</exception>
        public IEnumerable<string> PSCMListRepositories(string? workingfolder = "")
        {
            Log.Write.Debug("PlasticSCM", "PSCMListRepositories");

            ProcessArguments pa = new ProcessArguments();
            pa.Add("lrep");
            pa.Add(_server);
            pa.AddWithValue("--format", "{1}");
            try
            {
                var res = RunProcess(pa, workingfolder);
                return res.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (ProcessException pe)
            {
                // If the --format call fails, the older unfiltered lrep output is parsed instead.
                // If that also fails, its error is dropped and the first failure is reported.
                try
                {
                    return PSCMListRepositoriesOldMethod(workingfolder);
                }
                catch
                { }
                Log.Write.Debug("PlasticSCM", $"PSCMListRepositories failed : {pe}");
                throw new PlasticSCMException($"Error getting repository list. Details: {pe.Message}", pe);
            }
        }

        /// <summary>
        /// Pscm the version.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public int PSCMVersion()
        {
            string retStr = "4.0.0.0"; // default to a low version

            ProcessArguments pa = new ProcessArguments();
            pa.Add("version");
            try
            {
                retStr = RunProcess(pa, string.Empty);
            }
            catch (Exception e)
            {
                Log.Write.Debug("PlasticSCM", $"Ignoring exception when getting Plastic SCM version : {e}");
            }
            // Only the major version is used. Output that fails to parse, or a failed call, falls
            // back to 4, which selects the older log format.
            var verSplit = retStr.Split('.');
            int ver = 4; // default to a low version
            if (!int.TryParse(verSplit[0], out ver))
            {
                ver = 4;
            }

            return ver;
        }

        /// <summary>
        /// Updates the specified working folder.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="changeset">The changeset to update the workspace with</param>
        /// <exception cref="PlasticSCMException">Error updating working folder {0}</exception>
        public void PSCMUpdate(string? workingFolder, int changeset = -1)
        {
            Log.Write.Debug("PlasticSCM", "PSCMUpdate - start");

            // Pending changes are undone and private files are removed first, so the forced update
            // starts from a clean workspace.
            PSCMUndo(workingFolder);

            PSCMCleanUp(workingFolder);

            ProcessArguments pa = new ProcessArguments();
            // The update always targets the workspace root. A changeset is added only when the
            // value is not -1.
            pa.Add("update .");
            if (changeset != -1)
            {
                pa.Add(string.Format("--changeset={0}", changeset));
            }
            pa.Add("--ignorechanges");
            pa.Add("--forced");
            pa.Add("--override");
            RunProcess(pa, workingFolder, null, -1, null, false);

            Log.Write.Debug("PlasticSCM", "PSCMUpdate done");
        }


        /// <summary>
        /// PSCM the check for changes.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <returns>True if changes found else false / unknown</returns>
        private bool PSCMCheckForChanges(string? workingFolder)
        {
            Log.Write.Debug("PlasticSCM", "PSCMCheckForChanges - start");

            // This stays true if findchanges fails, so callers go on to undo rather than skip it.
            bool change = true; // default to true (change exists)

            try
            {
                ProcessArguments pa = new ProcessArguments();
                pa.Add("fc -R");
                var res = RunProcess(pa, workingFolder);
                Log.Write.Debug("PlasticSCM", "PSCMCheckForChanges - output from findchanges command for working folder '{0}' is {1}",
                    workingFolder, res);
                // Any non-blank output from findchanges counts as a local change.
                change = (!string.IsNullOrWhiteSpace(res));
            }
            catch (Exception e)
            {
                Log.Write.Error("PlasticSCM", "PSCMCheckForChanges - there was an error when calling findchanges command for working folder '{0}': {1}",
                    workingFolder, e.Message);
            }
            Log.Write.Debug("PlasticSCM", "PSCMCheckForChanges - returning " + change.ToString());
            return change;
        }

        /// <summary>
        /// PSCM undo - undoes 'changed files' first and then calls 'undo' on any checked out files.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="allowRecurse">If true, a recursive call may be made (max 1) to clean up moved files</param>
        /// <param name="checkForChangesFirst">If true, changes are checked first and we return immediately if none found</param>
        /// <exception cref="PlasticSCMException">Error undoing any changes in working folder</exception>
        public void PSCMUndo(string? workingFolder, bool allowRecurse = true, bool checkForChangesFirst = true)
        {
            Log.Write.Debug("PlasticSCM", "PSCMUndo - start");

            // Checkouts are undone first, then plain changes. Changes are checked again between
            // steps so that unneeded commands are skipped.
            if (checkForChangesFirst && !PSCMCheckForChanges(workingFolder))
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - no changes found - undo not required");
                return;
            }

            // undo any checkouts
            Log.Write.Debug("PlasticSCM", "PSCMUndo - undoing all checkouts");
            ProcessArguments pa = new ProcessArguments();
            pa.Add("unco --all");
            try
            {
                RunProcess(pa, workingFolder, null, -1, null, false);
                // pa is reset here when unco succeeds, and again before "unc . -R" is added.
                pa = new ProcessArguments();
            }
            catch (Exception e)
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - ignoring error output from unco command: {0}", e.Message);
            }

            if (!PSCMCheckForChanges(workingFolder))
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - no changes found - no further undo required");
                return;
            }

            Log.Write.Debug("PlasticSCM", "PSCMUndo - undoing all changes");
            try
            {
                pa = new ProcessArguments();
                pa.Add("unc . -R");
                RunProcess(pa, workingFolder, null, -1, null, false);
            }
            catch (Exception e)
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - ignoring error output from unc command: {0}", e.Message);
            }

            if (!allowRecurse)
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - done");
                return;
            }

            if (!PSCMCheckForChanges(workingFolder))
            {
                Log.Write.Debug("PlasticSCM", "PSCMUndo - no changes found - no further undo required");
                return;
            }

            // if there are still changes as per check, it may be becasue some of the 
            // undone modifications are in the form of renaming
            //  => we repeat the Undo to take care of this before giving up
            Log.Write.Debug("PlasticSCM", "PSCMUndo - retrying once to deal with moved files");
            // This recursive call runs at most once, because it passes allowRecurse false, and it
            // skips the first change check.
            PSCMUndo(workingFolder, false, false);

            Log.Write.Debug("PlasticSCM", "PSCMUndo - done");
            return;
        }

        /// <summary>
        /// PSCMs the clean up - will only remove files if private
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        public void PSCMCleanUp(string? workingFolder)
        {
            Log.Write.Debug("PlasticSCM", "PSCMCleanUp - start");
            ProcessArguments pa = new ProcessArguments();
            // Lists private files recursively, along with items matched by the exclusions, so the
            // listed paths can be deleted.
            pa.Add("fp");
            pa.Add("-R");
            pa.Add("--exclusions");

            // Cleanup errors are only logged, so a failed cleanup never stops an update or a
            // branch switch.
            try
            {
                string response = RunProcess(pa, workingFolder, null, -1, null, false);
                if (!string.IsNullOrWhiteSpace(response))
                {
#pragma warning disable CS8604
                    // Private files under the workspace's .hg folder are excluded from deletion.
                    string hgPath = PathUtilities.Combine(workingFolder, new string[] { ".hg" });
#pragma warning restore CS8604
                    var itemsToDelete = response.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(f => !f.StartsWith(hgPath, StringComparison.OrdinalIgnoreCase));

                    if (itemsToDelete.Any())
                    {
                        // exclude anything in .hg folder!
                        DirectoryHelper.DeletePathList(itemsToDelete.ToList());
                    }
                }
                Log.Write.Debug("PlasticSCM", "PSCMCleanUp - done");
            }
            catch (Exception e)
            {
                Log.Write.Debug("PlasticSCM", $"Error cleaning up private files : {e.Message}");
            }
        }

        /// <summary>
        /// PSCM switch to a different branch.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="branch">The branch.</param>
        /// <exception cref="PlasticSCMException">Error switching to branch {0}</exception>
        public void PSCMSwitchToBranch(string? workingFolder, string branch)
        {
            Log.Write.Debug("PlasticSCM", "PSCMSwitchToBranch - start");

            PSCMUndo(workingFolder);

            PSCMCleanUp(workingFolder);

            ProcessArguments pa = new ProcessArguments();
            pa.Add("stb");
            // The branch is qualified with the repository as branch@repo and passed in double
            // quotes.
            pa.Add($"{branch}@{_repositoryName}", QuoteType.Double);
            RunProcess(pa, workingFolder, null, -1, null, false);

            Log.Write.Debug("PlasticSCM", "PSCMSwitchToBranch - done");
        }

        /// <summary>
        /// Creates a plastic workspace.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        public void PSCMMakeWorkspace(string? workingFolder)
        {
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMMakeWorkspace start");
            ProcessArguments pa = new ProcessArguments();
            pa.Add("mkwk");
            // The name and "." go in as one argument, so the workspace is created in the working
            // folder.
            pa.Add($"{WorkspaceName} .");
            RunProcess(pa, workingFolder, null, -1, null, false);
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMMakeWorkspace end");
        }

        /// <summary>
        /// List the branches on the repository
        /// </summary>
        /// <returns>List&lt;System.String&gt;.</returns>
        public List<string> PSCMListBranches(bool withRevision)
        {
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMListBranches start");
            ProcessArguments pa = new ProcessArguments();
            pa.Add($"find branches on repository '{_repositoryName}@{_server}'");

            string formatString = withRevision ? "--format=\"{name}={changeset}\"" : "--format=\"{name}\"";
            pa.Add(formatString);
            pa.Add("--nototal");

            // No working folder is needed because the query names the repository and server
            // explicitly.
            string response = RunProcess(pa, null);
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMListBranches end");
            return response.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Logs from PlasticVersion 5 and above.
        /// </summary>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="branch">The branch.</param>
        /// <param name="lastRevision">The starting / ending revision.</param>
        /// <param name="highestRevisionFound">If revision was determined to be incorrect, this is returned with the highest revision value that could be retrieved.</param>
        ///  <param name="since">If true, start at revision</param>
        /// <returns>System.String.</returns>
        /// <exception cref="PlasticSCMException">Error getting changeset log</exception>
        public string PSCMLog5(string? workingFolder, string? branch, int lastRevision, out int highestRevisionFound, bool since = true)
        {
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMLog5 start");
            highestRevisionFound = -1;

            // With no branch, the workspace stays where it is and "-a" is passed instead of
            // switching branches.
            bool emptyBranch = string.IsNullOrEmpty(branch);
            if (!emptyBranch)
            {
                PSCMSwitchToBranch(workingFolder, branch);
            }

            ProcessArguments pa = new ProcessArguments();
            pa.Add("log");
            string strSince = since ? "--from=cs:{0}" : "cs:{0}";
            pa.Add(string.Format(strSince, lastRevision));
            if (emptyBranch)
            {
                pa.Add("-a");
            }
            pa.Add("--xml");
            pa.Add(string.Format("--encoding=\"{0}\"", "utf-8"));

            string? response = null;
            try
            {
                response = RunProcess(pa, workingFolder, null, -1, null, true);
            }
            catch (ResourceNotFoundException ex)
            {
                // Only a "from" query with a revision of 1 or more is retried, one revision lower
                // each time. This recursion ends when the revision drops below 1.
                if (!since || lastRevision < 1)
                {
                    throw new ProcessException(ex.Message); // rethrow as ProcessException so it is passed out of repository undamaged
                }
                else
                {
                    Log.Write.Warning("Plastic SCM", "Changeset with revision {0} was not found when getting new changesets. Retrying from previous revision...",
                        lastRevision);
                    response = PSCMLog5(workingFolder, branch, --lastRevision, out highestRevisionFound, since);
                    // On a retry, this holds the revision that was actually found, overwriting the
                    // value from the inner call.
                    highestRevisionFound = lastRevision;
                }
            }

            Log.Write.Debug("PlasticSCM", "{0}", "PSCMLog5 end");

            return response;
        }

        /// <summary>
        /// Lists the PlasticSCM changeset logs.
        /// </summary>
        /// <param name="plasticVersion">The plastic version.</param>
        /// <param name="workingFolder">The working folder.</param>
        /// <param name="branch">The branch.</param>
        /// <param name="lastRevision">The starting / ending revision.</param>
        /// <param name="highestRevisionFound">If revision was determined to be incorrect, this is returned with the highest revision value that could be retrieved.</param>
        ///  <param name="since">If true, start at revision</param>
        /// <returns>System.String.</returns>
        public string PSCMLog(int plasticVersion, string? workingFolder, string? branch, int lastRevision, out int highestRevisionFound, bool since = true)
        {
            Log.Write.Debug("PlasticSCM", "{0}", "PSCMLog start");
            if (plasticVersion >= 5)
            {
                return PSCMLog5(workingFolder, branch, lastRevision, out highestRevisionFound, since);
            }
            highestRevisionFound = -1;

            bool emptyBranch = string.IsNullOrEmpty(branch);
            if (!emptyBranch)
            {
                PSCMSwitchToBranch(workingFolder, branch);
            }

            ProcessArguments pa = new ProcessArguments();
            pa.Add("log");
            string strSince = since ? "--from=cs:{0}" : "cs:{0}";
            pa.Add(string.Format(strSince, lastRevision));
            if (emptyBranch)
            {
                pa.Add("-a");
            }
            // The older clients get their XML shape from these custom formats instead of --xml.
            pa.Add($"--csFormat=\"{csFormat}\"");
            pa.Add($"--itemFormat=\"{itemFormat}\"");

            string? response = null;

            try
            {
                response = RunProcess(pa, workingFolder, null, -1, null, true);
            }
            catch (ResourceNotFoundException ex)
            {
                if (!since || lastRevision < 1)
                {
                    throw new ProcessException(ex.Message); // rethrow as ProcessException so it is passed out of repository undamaged
                }
                else
                {
                    Log.Write.Warning("Plastic SCM", "Changeset with revision {0} was not found when getting new changesets. Retrying from previous revision...",
                        lastRevision);
                    response = PSCMLog(plasticVersion, workingFolder, branch, --lastRevision, out var higherRevision, since);
                    // The highest revision from the inner call is discarded and replaced by the
                    // decremented revision used here.
                    highestRevisionFound = lastRevision;
                }
            }

            if (!string.IsNullOrEmpty(response))
            {
                // The per-changeset revision elements are wrapped in a single root element so the
                // output parses as one XML document. Empty output is returned as it is.
                response = "<revisions>\n" + response + "\n</revisions>";
            }

            Log.Write.Debug("PlasticSCM", "{0}", "PSCMLog end");

            return response;
        }

        /// <summary>
        /// Determines whether the workspace specified exists in the repository provided
        /// </summary>
        /// <param name="workspaceFolder">The workspace folder.</param>
        /// <param name="workspaceName">The workspace name.</param>
        /// <returns><c>true</c> if the specified workspace folder is workspace; otherwise, <c>false</c>.</returns>
        public bool IsWorkspace(string? workspaceFolder, string? workspaceName)
        {
            Log.Write.Debug("PlasticSCM", "{0}", "IsWorkspace");
            string workspaceMarkerFile = Path.Combine(workspaceFolder, ".plastic\\plastic.workspace");

            if (!File.Exists(workspaceMarkerFile))
            {
                return false;
            }

            // file has the workspace name on the first line
            using (var fs = File.Open(workspaceMarkerFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            using (var sr = new System.IO.StreamReader(fs))
            {
                // Only the first line of the marker file is compared, ignoring case. An empty file
                // gives null and does not match.
                var name = sr.ReadLine();
                if (workspaceName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find the branch revision number.
        /// </summary>
        /// <param name="branch">The branch.</param>
        /// <returns>System.Int32.</returns>
        public int FindBranchRevision(string branch)
        {
            Log.Write.Debug("PlasticSCM", "{0} : {1}", "FindBranchRevision", branch);
            var branches = PSCMListBranches(true);
            foreach (var bi in branches)
            {
                // Each entry has the form name=changeset, as requested by the withRevision format.
                // The first entry whose name matches and whose number parses wins, and -1 means
                // none was found.
                var nameRev = bi.Split(new char[] { '=' });
                int rev;
                if (string.Equals(branch, nameRev[0], StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(nameRev[1], out rev))
                {
                    return rev;
                }
            }

            return -1;
        }
    }
}
