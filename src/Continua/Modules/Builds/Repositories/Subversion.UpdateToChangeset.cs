/*
 * Brings a Subversion working folder to a given changeset and finds new changesets, both for the
 * monitored branches and tags and for the svn:externals they reference. UpdateToChangeset switches
 * the folder to the changeset's branch URL and revision. It reverts or deletes leftover local
 * changes, then rebuilds every external listed in the changeset's ChangesetState as a file export,
 * an update or a fresh checkout. GetNewChangesetsForRepositoryFolder runs the log and marks branch
 * deletions and new branches, keeping a branch list that ends up in RepositoryBranchCache.
 * GetNewChangesetsFromExternals later reads that cache to decide which branches' stored externals
 * to poll. Most steps check CheckForCancellation, and when cancelled the public methods return
 * false or an empty list instead of partial work.
 */
using Alphaleonis.Win32.Filesystem;

using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
	{
        /// <summary>
        /// Returns true once the folder is switched and every parseable external has been
        /// attempted. A failure on one external is logged and skipped rather than failing the call.
        /// Returns false on cancellation or when the second switch fails.
        /// </summary>
        public bool UpdateToChangeset(string workingFolder, IChangeset changeset, bool checkoutFiles)
		{
            // Local time taken here is compared with the end time by LogUpdateToChangesetEndTime.
            DateTime startedUpdating = DateTime.Now;

            Log.Write.Debug("SVN", "UpdateToChangeset -> Start ({3}). Exporting changeset with revision '{0}' and branch '{1}' to working folder '{2}'", changeset.VCSRevision, changeset.Branch?.Path, workingFolder, startedUpdating.ToLongTimeString());
            if (CheckForCancellation())
            {
                return false;
            }
            var branch = changeset.Branch;

            var branchFolder = branch.Path;

            var repositoryBaseUrl = this.BuildRepoURL();
			// The branch path is appended to the repository URL after its trailing "/" is removed,
			// so a base ending in "repo/" and branch "/trunk" give a URL ending in "repo/trunk".
			var urlToExportFrom = repositoryBaseUrl.RemoveTrailingPathDelimiter("/") + branchFolder;

			var externals = new List<SubversionExternal>();
			// Externals are parsed before any switching, so the list exists when the
			// uncommitted-change cleanup needs to leave external folders alone.
			if (_externals != SubversionExternalsMode.Ignore)
			{
				foreach (var kvp in changeset.ChangesetState)
				{
					// The branch path is URI-escaped, for example a space becomes "%20", because
					// ParseLine receives the branch folder in escaped form.
					var branchFolderEncoded = Uri.EscapeUriString(branch.Path);
                    Log.Write.Debug("SVN", "UpdateToChangeset -> Parsing external with definition: '{0}'.", kvp.Value);
                    // External format is: [local url] [remote url]@revision
                    SubversionExternal svnExternal = SubversionExternal.ParseLine(kvp.Value, repositoryBaseUrl, branchFolderEncoded, branchFolderEncoded, _repositoryName, out string errorMessage);
                    // A null result means the definition could not be parsed, and errorMessage
                    // says why; such entries are dropped, so only parsed externals are
                    // materialized below.
                    if (svnExternal == null)
                    {
                        // not a valid SVN external definition
                        Log.Write.Debug("SVN", "UpdateToChangeset -> Ignoring external with definition '{0}' due to parsing error: '{1}'.", kvp.Value, errorMessage);
                        continue;
                    }
                    externals.Add(svnExternal);
                }
			}

            if (CheckForCancellation())
            {
                return false;
            }

			// Runs before the first switch and is the only step that uses checkoutFiles.
			EnsureCorrectWorkingFolderDepth(workingFolder, checkoutFiles);

			// Update fromChangeset
            SetCurrentOperation("Switching workspace to changeset with revision '" + changeset.VCSRevision + "'");

			// Don't need to checkout the remote branch first, as we will switch to it shortly

            Log.Write.Debug("SVN", "UpdateToChangeset -> switching to revision {0} on url '{1}'.", changeset.VCSRevision, urlToExportFrom);

            // The result of this first switch is not used; the method goes on to cleanup and a
            // second switch whose result decides the outcome.
            RunSVNSwitch(workingFolder, changeset.VCSRevision, urlToExportFrom, true, true, false);
            
            if (CheckForCancellation())
            {
                return false;
            }

			// Must ignore externals, which are currently pointing to previous revision.

            SetCurrentOperation("Checking for uncommitted changes after switching to revision '" + changeset.VCSRevision + "'");

            Log.Write.Debug("SVN", "UpdateToChangeset -> Checking for uncommitted changes in working folder '{0}'.", workingFolder);

            // Passing the parsed externals keeps their local folders out of the uncommitted list,
            // so they are not deleted here. reportErrorIfStillUncommitted is false and the return
            // value is ignored, so leftover changes only stop the method through the second
            // switch.
            CheckForUncommittedChanges(workingFolder, changeset.VCSRevision, changeset.Branch?.Path, urlToExportFrom, externals, "switching", false);

            SetCurrentOperation("Switching workspace to changeset with revision '" + changeset.VCSRevision + "' (second time)");

            Log.Write.Debug("SVN", "UpdateToChangeset -> rerunning switch to revision {0} on url '{1}' after checking for uncommitted changes.", changeset.VCSRevision, urlToExportFrom);

            // Repeats the switch after the cleanup, and this is the switch whose failure makes the
            // method return false.
            if (!RunSVNSwitch(workingFolder, changeset.VCSRevision, urlToExportFrom, true, true, true))
            {
                return false;
            }

            Log.Write.Debug("SVN", "UpdateToChangeset -> Export done. Count of changeset state list is {0}", changeset.ChangesetState.Count);

            // With externals ignored, or an empty ChangesetState (which also leaves the externals
            // list empty), nothing is left to materialize after the switch.
            if(_externals == SubversionExternalsMode.Ignore || changeset.ChangesetState.Count == 0)
            {
                Log.Write.Debug("SVN", "UpdateToChangeset -> Returning. Externals mode is {0}.", _externals);
                LogUpdateToChangesetEndTime(startedUpdating);
                return true;
            }

            // Each external is placed independently, and most failures are logged and lead to the
            // next external via continue.
            foreach (var svnExternal in externals)
            {
                if (CheckForCancellation())
                {
                    return false;
                }

                // The local path is unescaped and the branch folder prefix removed, then '/'
                // becomes '\\'. For example "/branches/b1/lib%20a" with branch folder
                // "/branches/b1" becomes "\\lib a", which is then combined with workingFolder.
                var relativeLocalPathEscaped = Uri.UnescapeDataString(svnExternal.LocalPathRelativeToRepository);
                if (!string.IsNullOrWhiteSpace(branchFolder) && relativeLocalPathEscaped.StartsWith(branchFolder))
                {
                    relativeLocalPathEscaped = relativeLocalPathEscaped.Substring(branchFolder.Length);
                }
                relativeLocalPathEscaped = relativeLocalPathEscaped.Replace('/', '\\');
                var externalDestinationLocalPath = PathUtilities.Combine(workingFolder, relativeLocalPathEscaped);

                // A pinned revision such as 1234 becomes "1234", and -1 becomes "HEAD", which
                // every export, update and checkout below uses.
                var fileExternalRevision = svnExternal.Revision == -1 ? "HEAD" : svnExternal.Revision.ToString();   // -1 indicates revision HEAD for externals
                // Credentials are decided per external URL, since an external may live on another
                // server than the repository.
                var requiresCredentials = this.UseCredentialsForExternal(svnExternal.ExternalUrl);
                bool isFileExternal;
                // A probe failure skips only this external, because without knowing file versus
                // folder the right command cannot be chosen.
                try
                {
                    // ensure SVN command shell can connect to SVN Server so we can properly check whether the URL points to a file vs folder
                    isFileExternal = this.DoesSVNURLPointToAFile(svnExternal.ExternalUrl, fileExternalRevision, requiresCredentials, false);
                }
                catch (SubversionException ex)
                {
                    Log.Write.Error("SVN: UpdateToChangeset", "An error occurred while exporting the external with url '{0}' at revision '{1}' of repository at url '{2}' to local path '{3}'. Message: {4}", svnExternal.ExternalUrl, fileExternalRevision, urlToExportFrom, externalDestinationLocalPath, ex.Message);
                    continue;
                }
                Log.Write.Debug("SVN", "UpdateToChangeset -> Exporting out external with url '{0}' at revision '{1}' to local path '{2}', using credentials '{3}'.", svnExternal.ExternalUrl, fileExternalRevision, externalDestinationLocalPath, requiresCredentials);
                if (isFileExternal)
                {
                    //  treat file externals
                    SetCurrentOperation("Exporting file external with url " + svnExternal.ExternalUrl + " at revision '" + fileExternalRevision + "'", 1);
                    // Each file external is exported into its own uniquely named folder under
                    // workingFolder, so the exported file can then be moved to its destination by
                    // name.
                    var tempFolderNameForFile = Guid.NewGuid().ToShortString();
                    var tempFolderForFile = PathUtilities.Combine(workingFolder, tempFolderNameForFile);
                    RunSVNExport(tempFolderForFile, fileExternalRevision, svnExternal.ExternalUrl, null, true, requiresCredentials);
                    var externalFileName = PathUtilities.GetFileName(svnExternal.ExternalUrl);
                    // The export is expected to leave the file under its URL's file name inside
                    // the temporary folder.
                    var tempFileForFile = tempFolderForFile.AddTrailingPathDelimiter("\\") + externalFileName;
                    // If the export produced no file, this external is skipped and nothing at the
                    // destination is changed.
                    if (!Alphaleonis.Win32.Filesystem.File.Exists(tempFileForFile))
                    {
                        Log.Write.Error("SVN", "File external '{0}' was not found after running SVN export command on external url '{1}' at revision '{2}'.", tempFileForFile, svnExternal.ExternalUrl, fileExternalRevision);
                        continue;
                    }
                    try
                    {
                        if (Alphaleonis.Win32.Filesystem.File.Exists(externalDestinationLocalPath))
                        {
                            // delete file before we move the exported file for this external.
                            // This fixes "file already exists" error. The sleep possibly lets the file handle get released before we move/rename it.
                            Alphaleonis.Win32.Filesystem.File.Delete(externalDestinationLocalPath);
                            System.Threading.Thread.Sleep(1);
                        }
                        // The move happens only after any existing destination file is deleted,
                        // then the now-emptied temporary folder is removed.
                        Alphaleonis.Win32.Filesystem.File.Move(tempFileForFile, externalDestinationLocalPath);
                        System.Threading.Thread.Sleep(1);
                        Alphaleonis.Win32.Filesystem.Directory.Delete(tempFolderForFile);
                    }
                    catch (Exception ex)
                    {
                        Log.Write.Error("SVN", "An error occurred while moving file '{0}' exported from external '{1}' at revision '{2}' to local path '{3}'. Message: {4}", tempFileForFile, svnExternal.ExternalUrl, fileExternalRevision, externalDestinationLocalPath, ex.Message);
                        continue;
                    }
                    continue;
                }
                // The folder is created first so the working-copy checks and the later clean or
                // checkout always act on an existing path.
                if (!Alphaleonis.Win32.Filesystem.Directory.Exists(externalDestinationLocalPath))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(externalDestinationLocalPath);
                }
                // check if pre-existing folder is a valid working copy
                if (IsSVNWorkingCopy(externalDestinationLocalPath) && IsSVNCorrectWorkingCopy(externalDestinationLocalPath, svnExternal.ExternalUrl))
                {
                    // do an 'SVN update'

                    SetCurrentOperation("Checking for uncommitted changes before updating external with url " + svnExternal.ExternalUrl + " at revision '" + fileExternalRevision + "'", 1);

                    Log.Write.Debug("SVN", "UpdateToChangeset -> Valid working copy at '{0}' - checking for uncommitted changes before updating to revision {1} at url '{2}'.", externalDestinationLocalPath, changeset.VCSRevision, svnExternal.ExternalUrl);
                    // svn revert all files before doing an SVN update to the working folder            
                    CheckForUncommittedChanges(externalDestinationLocalPath, changeset.VCSRevision, changeset.Branch?.Path, urlToExportFrom, null, "updating", true, 2);

                    if (CheckForCancellation())
                    {
                        return false;
                    }

                    SetCurrentOperation("Updating external with url " + svnExternal.ExternalUrl + " at revision '" + fileExternalRevision + "'", 1);

                    Log.Write.Debug("SVN", "UpdateToChangeset -> Updating working folder at '{0}' to revision {1} at url '{2}', using credentials '{3}'.", externalDestinationLocalPath, changeset.VCSRevision , svnExternal.ExternalUrl, requiresCredentials);

                    // Updates to the revision pinned by the external definition, or HEAD, not to
                    // the changeset's own revision.
                    RunSVNUpdate(externalDestinationLocalPath, fileExternalRevision, svnExternal.ExternalUrl, true, requiresCredentials);
                    continue;
                }
                // do an SVN checkout
                SetCurrentOperation("Cleaning folder before checking out external with url " + svnExternal.ExternalUrl + " at revision '" + fileExternalRevision + "'", 1);

                // Wiping the folder first lets the checkout start from an empty directory whatever
                // was there before.
                Continua.Shared.Utils.DirectoryHelper.CleanFolder(externalDestinationLocalPath, null, null, false, 2000);

                Log.Write.Debug("SVN", "UpdateToChangeset -> Checking out revision {0} at url '{1}' to existing working folder at '{2}', using credentials '{3}'.", changeset.VCSRevision, svnExternal.ExternalUrl, externalDestinationLocalPath, requiresCredentials);
                SetCurrentOperation("Checking out external with url " + svnExternal.ExternalUrl + " at revision '" + fileExternalRevision + "'", 1);
                // Whether nested externals are fetched too is controlled by the repository-level
                // _externalsOnExternals setting.
                RunSVNCheckout(svnExternal.ExternalUrl, null, externalDestinationLocalPath, fileExternalRevision, _externalsOnExternals, requiresCredentials, true);
            }

            // Only reached after all externals were attempted; the early return above logs its own
            // end time.
            LogUpdateToChangesetEndTime(startedUpdating);
            
            return true;
        }

        /// <summary>
        /// Logs the elapsed time as fractional minutes, so a 90-second update is reported as 1.5.
        /// </summary>
        private static void LogUpdateToChangesetEndTime(DateTime startedUpdating)
        {
            DateTime finishedUpdating = DateTime.Now;
            TimeSpan updateTimeSpan = finishedUpdating - startedUpdating;
            var duration = updateTimeSpan.TotalMinutes;
            Log.Write.Debug("SVN", "UpdateToChangeset -> End ({0}) - duration = {1} minutes", finishedUpdating.ToLongTimeString(), duration);
        }

        /// <summary>
        /// Returns true when no uncommitted entries remain and false otherwise, logging an error
        /// only when reportErrorIfStillUncommitted is set. The order is: list the entries, revert,
        /// list again, then up to retryAttempts + 1 passes of deleting unversioned paths. Each pass
        /// reverts again when missing entries show up.
        /// </summary>
        private bool CheckForUncommittedChanges(string workingFolder, string vcsRevision, string branchPath, string repositoryBaseUrl, List<SubversionExternal> externalList, string action = "switching", bool reportErrorIfStillUncommitted = true, int retryAttempts = 1)
        {
            Log.Write.Debug("SVN", "Ensuring the svn:ignore is set to ignore .hg files and folders on working folder '{0}'", workingFolder);
            // The ignore property is applied before every listing so that .hg content does not
            // count as uncommitted.
            SVNCheckAndSetIgnoreProp(workingFolder);

            // Entries inside the given externals' folders are excluded by
            // GetListOfUncommittedChanges, so the deletes below never touch them.
            var unversioned = GetListOfUncommittedChanges(workingFolder, externalList, branchPath);
            var unversionedCount = unversioned.Count();
            if (unversionedCount > 0)
            {
                var unversionedDetailsForMessage = GetTruncatedListForMessage(unversioned);
                SetCurrentOperation("Reverting uncommitted changes before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'");
                Log.Write.Debug("SVN", "Reverting uncommitted changes from working folder '{0}' before {1} to revision {2} on url '{3}'. The following {4} paths are listed as uncommitted: \n{5}", workingFolder, action, vcsRevision, repositoryBaseUrl, unversionedCount, unversionedDetailsForMessage);
                // A first revert handles modified versioned files; unversioned leftovers are
                // removed afterwards in the delete loop.
                SVNRevert(workingFolder, false, true, false);

                SetCurrentOperation("Checking for further uncommitted changes before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'");

                SVNCheckAndSetIgnoreProp(workingFolder);

                unversioned = GetListOfUncommittedChanges(workingFolder, externalList, branchPath);
                unversionedCount = unversioned.Count();

                if (unversionedCount < 1)
                {
                    return true;
                }

                // attempt runs from 0 through retryAttempts, so retryAttempts of 1 gives two
                // passes and 2 gives three, with a one-second pause before every pass after the
                // first.
                var attempt = 0;
                // Without an externals list the deletion is told to ignore externals.
                var ignoreExternals = externalList == null;
                while (attempt <= retryAttempts)
                {
                    if (attempt > 0)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    attempt++;
                    
                    unversionedDetailsForMessage = GetTruncatedListForMessage(unversioned);
                    
                    Log.Write.Debug("SVN", "Deleting unversioned paths from working folder '{0}' before {1} to revision {2} on url '{3}'. The following {4} paths are listed as uncommitted: \n{5}", workingFolder, action, vcsRevision, repositoryBaseUrl, unversionedCount, unversionedDetailsForMessage);
                    SetCurrentOperation("Deleting unversioned paths before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'", attempt);

                    // The delete pass uses the most recent listing, which is refreshed after every
                    // delete and revert.
                    DeleteUnversionedPaths(workingFolder, unversioned, ignoreExternals);

                    SetCurrentOperation("Checking for further uncommitted changes before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'", attempt);

                    unversioned = GetListOfUncommittedChanges(workingFolder, externalList, branchPath);
                    unversionedCount = unversioned.Count();

                    if (unversionedCount < 1)
                    {
                        return true;
                    }

                    // An entry starting with "!" is svn status's mark for a missing versioned
                    // item, which deleting a folder can cause; reverting restores it so the next
                    // pass sees an accurate list.
                    if (unversioned.Where(p => p.StartsWith("!")).Any())
                    {
                        // some files must have reverted when folders were deleted

                        unversionedDetailsForMessage = GetTruncatedListForMessage(unversioned);

                        Log.Write.Debug("SVN", "Reverting uncommitted changes from working folder '{0}' before {1} to revision {2} on url '{3}'. The following {4} paths are listed as uncommitted: \n{5}", workingFolder, action, vcsRevision, repositoryBaseUrl, unversionedCount, unversionedDetailsForMessage);
                        SetCurrentOperation("Reverting uncommitted changes before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'", attempt);
                        SVNRevert(workingFolder, false, true, false);

                        SVNCheckAndSetIgnoreProp(workingFolder);

                        SetCurrentOperation("Checking for further uncommitted changes before " + action + " to revision " + vcsRevision + " on url '" + repositoryBaseUrl + "'", attempt);

                        unversioned = GetListOfUncommittedChanges(workingFolder, externalList, branchPath);
                        unversionedCount = unversioned.Count();

                        if (unversionedCount < 1)
                        {
                            return true;
                        }
                    }
                }

                // Callers that tolerate leftovers get false without an error being logged.
                if (!reportErrorIfStillUncommitted)
                {
                    return false;
                }

                unversionedDetailsForMessage = GetTruncatedListForMessage(unversioned);
                Log.Write.Error("SVN", "Uncommitted changes found after reverting working folder '{0}'. The following {1} paths are listed as uncommitted: \n{2}", workingFolder, unversionedCount, unversionedDetailsForMessage);
                return false;
            }

            // Also reached straight away when the first listing was already empty.
            return true;
        }

        /// <summary>
        /// Lists status lines for workingFolder and returns them whole, not just their paths. An
        /// empty result means no uncommitted changes remain.
        /// </summary>
        private IEnumerable<string> GetListOfUncommittedChanges(string workingFolder, List<SubversionExternal> externalList, string branchPath)
        {
            // List all unversioned files
            var unversionedItems = SVNStatus(workingFolder, true).Where(l => { var relPath = l.SafeSubstring(8).Trim(); return !relPath.StartsWith(".hg") && relPath != "."; }).ToList();

            // A null externals list means nothing is excluded.
            if (externalList == null)
            {
                return unversionedItems;
            }

            // Exclude those in externals folders
            foreach (var external in externalList)
            {
                // Each external's repository-relative path is turned into the same
                // branch-relative, backslash form as the status paths. For example "/trunk/libs/x"
                // with branch path "/trunk" becomes "\\libs\\x", and status paths starting with
                // that text are removed.
                var localRelativePath = Uri.UnescapeDataString(external.LocalPathRelativeToRepository);
                if (!string.IsNullOrWhiteSpace(branchPath) && localRelativePath.StartsWith(branchPath))
                {
                    localRelativePath = localRelativePath.Substring(branchPath.Length);
                }
                localRelativePath = localRelativePath.Replace('/', '\\');
                unversionedItems = unversionedItems.Where(l => !l.SafeSubstring(8).Trim().StartsWith(localRelativePath)).ToList();
            }

            return unversionedItems;
        }

        /// <summary>
        /// The decoded folder is what SVNGetExternals receives, while the externals are stored
        /// under branchRelativeFolder exactly as passed in. Lookups must therefore use that same
        /// form of the path.
        /// </summary>
        public void UpdateFolderExternals(string workingFolder, string branchRelativeFolder, int revision = -1, bool recursive = true)
		{
            var branchRelativeFolderDecoded = Uri.UnescapeDataString(branchRelativeFolder);
            var externals = SVNGetExternals(workingFolder, branchRelativeFolderDecoded, branchRelativeFolderDecoded, revision, recursive, true, true, false);
			
			SubversionExternalStore.StoreFolderExternals(_repositoryContext, branchRelativeFolder, externals);
		}	

		/// <summary>
		/// Reads the last seen revision for an external from the repository state, returning -1
		/// when there is none or it is not an integer.
		/// </summary>
		int GetExternalLastRevision(string fullBranchPath, string url)
		{
            Log.Write.Debug("SVN", "GetExternalLastRevision -> Getting last revision for external repository url '{0}'", url);
            // The current key uses the unescaped URL and branch path, so "%20" in the URL is
            // stored as a space.
            var lastRevisionKey = "Ext:" + Uri.UnescapeDataString(url) + ":" + Uri.UnescapeDataString(fullBranchPath);
			// The older key format keeps the URL escaped but lower-cased and the branch path raw,
			// and it is used only when the current key is absent.
			var oldRevisionKey = "External:" + url.ToLower() + ":" + fullBranchPath; // no escaping for the url

            var alreadyTriedNewKey = false;
            if (!_repositoryContext.RepositoryState.ContainsKey(lastRevisionKey))
			{
				lastRevisionKey = oldRevisionKey; // Try to get from old state setting
                alreadyTriedNewKey = true;
            }
            // -1 is returned only when neither the current key nor the older key is present.
            if (alreadyTriedNewKey && !_repositoryContext.RepositoryState.ContainsKey(lastRevisionKey))
			{
                Log.Write.Debug("SVN", "GetExternalLastRevision -> Returning last revision -1 for url '{0}'", url);
                return -1;
			}
			
			// A stored value that is not an integer is treated like a missing one and gives -1.
			var ok = int.TryParse(_repositoryContext.RepositoryState[lastRevisionKey], out int lastRevision);
			if (!ok)
			{
                Log.Write.Debug("SVN", "GetExternalLastRevision -> Returning last revision -1 for url '{0}'", url);
                return -1;
			}

            Log.Write.Debug("SVN", "GetExternalLastRevision -> Returning last revision {0} for url '{1}'", lastRevision, url);
            return lastRevision;
		}
		
		/// <summary>
		/// Returns the changesets found by the log for a branch, default branch or tag folder.
		/// highestRev is -1 until RunSVNLog sets it. When externals are monitored, each changeset
		/// gets its externals added to its state. Tolerated missing-folder errors yield an empty
		/// list, and cancellation also yields an empty result.
		/// </summary>
		public IEnumerable<IChangeset> GetNewChangesetsForRepositoryFolder(string workingFolder, out int highestRev, bool isDefaultBranch = false, bool isTag = false, int revisionToLogFrom = -1, string repoFolder = null, List<int> revisions = null)
		{
			Log.Write.Debug("SVN", "GetNewChangesetsForRepositoryFolder -> Getting new changesets for repository with working folder at '{0}' - repoFolder='{1}'; isDefaultBranch='{2}'; isTag='{3}'", workingFolder, repoFolder ?? "{null}", isDefaultBranch, isTag);

			List<string> repositoryBranches = null;
			IEnumerable<IChangeset> result = new List<IChangeset>();
			highestRev = -1;
            bool mustCheckExternals = _externals != SubversionExternalsMode.Ignore;
            if (CheckForCancellation())
            {
                return Array.Empty<IChangeset>();
            }

            if (!isTag)
            {
                // With more than one branch monitored, the current branch list is fetched up
                // front. It is then adjusted per changeset and finally stored in
                // RepositoryBranchCache.
                if (_branchMonitorType != BranchMonitorType.SingleBranch && _branchesPath != null)
                {
                    repositoryBranches = GetBranches(workingFolder, mustCheckExternals);
                }
                else if (mustCheckExternals && _repositoryContext.RepositoryState.Count == 0)
                {
                    // Force update of externals for default branch. This should only be done if the repository state is empty since this indicates the first sync. Otherwise it is updated when checking for new changesets below.
                    SetCurrentOperation("Updating externals for default branch: " + _defaultBranch);
                    Log.Write.Debug("SVN", "GetNewChangesetsForRepositoryFolder -> Updating externals for default branch '{0}' for repository with working folder at '{1}'", FullDefaultBranch, workingFolder);
                    UpdateFolderExternals(workingFolder, FullDefaultBranch);
                }
                if (CheckForCancellation())
                {
                    return Array.Empty<IChangeset>();
                }
            }

            try
			{
                // The status text is built from the arguments; for example the default arguments
                // with isDefaultBranch true give "Get latest changeset for default branch".
                string setBasicOpResult = revisionToLogFrom == -1 ? "Get latest changeset" : "Get list of new changesets";
                setBasicOpResult += isDefaultBranch ? " for default branch" : isTag ? " for tag" : " for branch";
                if (!string.IsNullOrWhiteSpace(repoFolder))
                {
                    setBasicOpResult += " with path " + repoFolder;
                }
                SetCurrentOperation(setBasicOpResult);

                result = RunSVNLog(workingFolder, revisionToLogFrom, -1, out highestRev, repoFolder, false, null, true, isDefaultBranch, false, isTag, revisions).ToList();
			}
			catch (SubversionException ex)
			{
				// These three exception types mean the folder does not exist at that revision,
				// which is expected for removed tags or branches; any other Subversion error is
				// rethrown.
				if (ex is SubversionBranchNotFoundException || ex is SubversionValidationException || ex is SubversionDirectoryNotFoundException)
				{
					Log.Write.Debug("SVN", "GetNewChangesetsForRepositoryFolder -> Ignoring error where tag or branch folder '{0}' is not found for repository with working folder at '{1}'. Details: {2} ", repoFolder, workingFolder, ex.Output);
				}
				else
				{					
					throw;
				}
			}
			
			if (CheckForCancellation())
            {
                return Array.Empty<IChangeset>();
            }

            // The external changeset cache is emptied before and after the per-changeset loop, so
            // its entries never outlive one call of this method.
            if (_externalChangesetCache == null)
            {
                _externalChangesetCache = new Dictionary<string, List<IChangeset>>();
            }
            else
            {
                _externalChangesetCache.Clear();
            }

            foreach (var changeset in result)
            {
                if (!isTag)
                {
                    // Runs before the externals are added, so a new branch's folder externals are
                    // stored before this changeset's externals are read.
                    RemoveDeletedBranchesAndExternals(workingFolder, highestRev, repositoryBranches, changeset, mustCheckExternals);
                }

                if (mustCheckExternals)
                {
                    // If we're monitoring svn:externals (for a branch or HEAD revision of a non-branch repository) we need to parse externals for each changeset and store in changeset.ChangesetState
                    AddExternalsToChangesetState(workingFolder, changeset, isTag);
                }
                if (CheckForCancellation())
                {
                    return Array.Empty<IChangeset>();
                }
            }

            if (repositoryBranches != null)
            {
                Log.Write.Debug("SVN", "GetNewChangesetsForRepositoryFolder -> Updating repository branch cache with {0} branches for repository with working folder at '{1}'", repositoryBranches.Count, workingFolder);
                // The list, including the removals and additions made per changeset, replaces any
                // cached list for this repository.
                RepositoryBranchCache.AddOrUpdate(_repositoryId, repositoryBranches, (key, existingList) =>
                {
                    return repositoryBranches;
                });
            }

            _externalChangesetCache.Clear();

            return result;
		}

        /// <summary>
        /// Marks a changeset that deletes its own branch so it triggers no build and drops the
        /// branch from the list. A branch seen for the first time is added to the list, and its
        /// folder externals are stored at that revision when updateFolderExternals is set.
        /// Changesets with no branch or on the default branch are left alone.
        /// </summary>
        private void RemoveDeletedBranchesAndExternals(string workingFolder, int highestRev, List<string> repositoryBranches, IChangeset changeset, bool updateFolderExternals)
        {
            var branchPath = changeset.Branch?.Path;
            if (string.IsNullOrWhiteSpace(branchPath) || branchPath == _defaultBranch)
            {
                // not a changeset committed to a branch
                return;
            }
            // The branch name is the path with the branches prefix removed, for example
            // "/branches/feat/" becomes "feat" once the trailing delimiter is also removed.
            var branchName = branchPath.StartsWith(FullBranchesPath) ? branchPath.Substring(FullBranchesPath.Length) : branchPath;
            branchName = branchName.RemoveTrailingPathDelimiter(null);
            // A deleted folder "/branches/feat" matches branch path "/branches/feat/" because "/"
            // is appended to the folder before the StartsWith test.
            if (changeset.DeletedFolders.Any(folder => branchPath.StartsWith(folder.AddTrailingPathDelimiter("/"))))
            {
                Log.Write.Debug("SVN", "RemoveDeletedBranchesAndExternals -> Found branch deletion changeset with revision '{0}' and branch '{1}' for repository with working folder at '{2}'. Removing branch from repository branch cache", changeset.VCSRevision, branchName, workingFolder);
                changeset.IsBranchDeletion = true;
                changeset.TriggerBuild = false;
                if (repositoryBranches != null && repositoryBranches.Contains(branchName))
                {
                    repositoryBranches.Remove(branchName);
                }
                return;
            }
            if (repositoryBranches == null)
            {
                repositoryBranches = new List<string>();
            }
            if (!repositoryBranches.Contains(branchName))
            {
                // New SVN branch - update the state/state of the new branch to ensure that we ignore any potential externals that might be committed in the same revision            
                Log.Write.Debug("SVN", "RemoveDeletedBranchesAndExternals -> Found changeset with revision '{0}' for new branch '{1}' for repository with working folder at '{2}'. Getting externals for branch and adding to repository branch cache", changeset.VCSRevision, branchName, workingFolder);
                // The update path is the branches path and branch name joined with "/" delimiters
                // and ending in "/".
                var branchPathForUpdate = FullBranchesPath.AddBothPathDelimiters("/") + branchName.RemoveLeadingPathDelimiter(null).AddTrailingPathDelimiter("/");
                // A revision that is not an integer falls back to the highest revision seen by the
                // log.
                if(!int.TryParse(changeset.VCSRevision, out int branchRevision))
                {
                    branchRevision = highestRev;
                }
                if (updateFolderExternals)
                {
                    UpdateFolderExternals(workingFolder, branchPathForUpdate, branchRevision);
                }
                repositoryBranches.Add(branchName);
            }
        }

        /// <summary>
        /// Collects changesets from the externals of the default branch and then of each branch in
        /// RepositoryBranchCache for this repository. The cache is filled by
        /// GetNewChangesetsForRepositoryFolder, so this gives branch results only after that has
        /// run. Cancellation at any check returns an empty list and drops what was gathered.
        /// </summary>
        public List<IChangeset> GetNewChangesetsFromExternals(string workingFolder)
        {

            var result = new List<IChangeset>();

            if (CheckForCancellation())
            {
                return new List<IChangeset>();
            }

            List<string> branches = null;
            if(_branchMonitorType != BranchMonitorType.SingleBranch && RepositoryBranchCache != null)
            {
                RepositoryBranchCache.TryGetValue(_repositoryId, out branches);
            }
            // Cached branch names are turned into full paths by joining them to the branches path
            // with "/" on both sides of the name.
            List<string> fullBranchPaths = branches == null ? new List<string>() : branches.Select(branch => FullBranchesPath.RemoveTrailingPathDelimiter(null) + branch.AddBothPathDelimiters("/")).ToList();

            // The default branch is always polled, even when no branches are monitored.
            var changesets = GetNewChangesetsFromExternalsForBranch(workingFolder, FullDefaultBranch, true);
            result.AddRange(changesets);

            if (CheckForCancellation())
            {
                return new List<IChangeset>();
            }

            foreach (var fullBranchPath in fullBranchPaths)
            {
                try
                {
                    changesets = GetNewChangesetsFromExternalsForBranch(workingFolder, fullBranchPath, false);
                }
                catch (SubversionValidationException ex)
                {
                    Log.Write.Debug("Subversion", "Error while checking branch{0} :{1}",fullBranchPath,ex.Message);
                    branches.Remove(fullBranchPath);
                    changesets = new List<IChangeset>();
                }
                result.AddRange(changesets);
                if (CheckForCancellation())
                {
                    return new List<IChangeset>();
                }
            }

            return result;
        }


        /// <summary>
        /// Combines the externals stored for the branch with the branch's latest revision. It then
        /// collects the changesets each external reports, working under workingFolder combined with
        /// the branch path.
        /// </summary>
        private List<IChangeset> GetNewChangesetsFromExternalsForBranch(string workingFolder, string fullBranchPath, bool isDefaultBranch)
        {
            var result = new List<IChangeset>();
            var repositoryBaseUrl = this.BuildRepoURL();

            // The escaped branch path is the form passed as the folder arguments when reading
            // stored externals.
            var branchPathEncoded = Uri.EscapeUriString(fullBranchPath);

            // Get the stored externals for the branch
            var externalsOnBranch = SubversionExternalStore.GetStoredFolderExternals(_repositoryContext, repositoryBaseUrl, branchPathEncoded, branchPathEncoded, _repositoryName, true);

            // The latest revision is read once per branch and shared by all of its externals.
            var latestRev = SVNGetLatestRevision(workingFolder, fullBranchPath, null, true, repositoryBaseUrl);

            // The externals can contain branches from any repo. Check last revision for them
            workingFolder = PathUtilities.Combine(workingFolder, fullBranchPath);
            foreach (var svnExternal in externalsOnBranch)
            {
                if (CheckForCancellation())
                {
                    return new List<IChangeset>();
                }
                SetCurrentOperation("Getting new changesets on branch '" + fullBranchPath + "' for external '" + svnExternal.ExternalUrl + "'");

                // The full externals list is passed along with the current external, so each call
                // can see every external on the branch.
                var changesetsFromExternal = GetNewChangesetsFromSingleExternal(workingFolder, latestRev, externalsOnBranch, svnExternal, fullBranchPath, isDefaultBranch);
                result.AddRange(changesetsFromExternal);
            }

            return result;
        }

    }
}
