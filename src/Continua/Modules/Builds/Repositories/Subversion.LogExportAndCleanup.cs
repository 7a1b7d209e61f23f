/*
 * Runs Subversion command-line operations (log, tag log, externals, export, revert and cleanup)
 * through ProcessArguments and RunProcess, and maps process failures to Subversion exception types
 * with HandleProcessException. Each method builds its arguments, adds shared connection options
 * through AppendCommonArguments and, where asked, parses the XML output. A working copy that needs
 * an upgrade or cleanup triggers SVNUpgrade or SVNCleanup and then one retry with allowRetry
 * false. An authentication failure triggers one retry with retrying true, which flips
 * useCredentials in most methods. Log, tag log and export throw unresolved errors, while
 * externals, revert and cleanup mostly log them and return an empty list or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Continua.Shared.Logging;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Info;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
    {
		/// <summary>
		/// Reads changesets from svn log --verbose --xml and reports the highest revision through
		/// highestRevision. It selects revisions in one of three ways: the explicit revisions list;
		/// the single latest entry when revisionToLogFrom is -1; or a range from revisionToLogFrom
		/// to revisionToLogTo, or to HEAD when that is -1. The retrying and allowRetry flags drive
		/// the recovery in the catch blocks.
		/// </summary>
		private IEnumerable<IChangeset> SVNLog(string workingFolder, int revisionToLogFrom, int revisionToLogTo, IList<int> revisions, out int highestRevision, string relativeUrl, bool allowRetry, string repositoryBaseUrl, bool useCredentials, bool retrying, bool isDefaultBranch, bool isExternal, bool isTag)
        {
			var changesets = new List<IChangeset>();
            // A retry after an authentication failure inverts the credential choice, so the second
            // attempt runs with credentials if the first ran without them, and the reverse.
            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            // Used only for the debug line; it stays empty when no explicit revision list is
            // given.
            var revisionFilter = revisions == null ? string.Empty : " Revisions: " + revisions.Select(x => x.ToString()).ToCommaDelimitedEnglishSentance();

            Log.Write.Debug("SVN", "SVNLog -> Reading repository log for url '{0}' and folder '{1}' {2} supplied credentials. Last changeset id is '{3}'.{4} {5}. ", repositoryBaseUrl, relativeUrl, useCredentials ? "using" : "without", revisionToLogFrom, revisionFilter, retrying ? "Retrying" : "First try");

            // -1 means no upper bound: no peg revision is passed, and the range below ends at
            // HEAD.
            string revisionToLogToAsString = revisionToLogTo == -1 ? null : revisionToLogTo.ToString();
            
            // Default for the out parameter. It is replaced by the latest revision on the
            // no-change path or by ParseLogOutput after a successful run.
            highestRevision = -1;
            var args = new ProcessArguments();
            args.Add("log");
            AppendCommonArguments(args, repositoryBaseUrl, useCredentials, relativeUrl: relativeUrl, pegRevision: revisionToLogToAsString);
            args.Add("--verbose");
            args.Add("--xml");
            try
            {
                // Explicit revisions take priority over revisionToLogFrom, and each one adds its
                // own -r option; for example, [12, 15] gives -r 12 -r 15.
                if (revisions != null)
                {
                    Log.Write.Debug("SVNLog", "DoLog -> Reading a set of revisions from repository log");
                    foreach (var rev in revisions)
                    {
                        args.AddWithValue("-r", rev.ToString());
                    }
                }
                else if (revisionToLogFrom == -1)
                {
                    Log.Write.Debug("SVNLog", "DoLog -> Reading latest revision from repository log");
                    // With no starting revision, -l 1 limits output to one entry, and svn log
                    // lists entries newest first by default.
                    args.AddWithValue("-l", "1");
                }
                else
                {
                    // The latest revision is fetched first, so an already up-to-date start needs
                    // no log run. Example: from 120 with latest 120 returns no changesets and
                    // highestRevision 120; latest 125 with no upper bound builds -r 120:HEAD.
                    int latestRevision = this.SVNGetLatestRevision(workingFolder, relativeUrl, revisionToLogToAsString, useCredentials, repositoryBaseUrl);
                    if (latestRevision <= revisionToLogFrom)
                    {
                        highestRevision = latestRevision;
                        return changesets;
                    }

                    Log.Write.Debug("SVN", "SVNLog -> Reading all changesets from revision {0} to {1} revision from repository log", revisionToLogFrom, latestRevision);

                    // The range starts at revisionToLogFrom itself, so that revision is also in
                    // the output passed to ParseLogOutput.
                    var revisionString = string.Format("{0}:{1}", revisionToLogFrom, revisionToLogToAsString ?? "HEAD");
                    args.AddWithValue("-r", revisionString);
                }

                Log.Write.Debug("SVN", "SVNLog -> RunProcess with args {0} and working folder {1}", args.ToString(), workingFolder);
                var processOutput = RunProcess(args, workingFolder, null, -1, Encoding.UTF8, true, null);

                // ParseLogOutput turns the XML into changesets and sets highestRevision, receiving
                // the start revision and the branch, external and tag flags.
                changesets = ParseLogOutput(processOutput, workingFolder, revisionToLogFrom, out highestRevision, isDefaultBranch, isExternal, isTag, relativeUrl, repositoryBaseUrl);
				
				// Tags skip this filter. For other logs with a relative URL, changesets with no
				// branch, or whose branch path does not start with that URL, are dropped; for
				// example, "/trunk" keeps "/trunk/src" but drops "/branches/x".
				if (!isTag && !string.IsNullOrEmpty(relativeUrl))
				{
					Log.Write.Debug("SVN", "SVNLog -> Filtering out changesets where branch does not start with relative url: '{0}'", relativeUrl);
					changesets = changesets.Where(x => x.Branch != null && x.Branch.Path.StartsWith(relativeUrl)).ToList();
				}

                Log.Write.Debug("SVN", "SVNLog -> Returning {0} changesets from log", changesets.Count());

                return changesets;
            }
            catch (UnexpectedApplicationOutputException ex)
            {
                // Re-thrown with the arguments and working folder appended to the message, keeping
                // the inner exception and the raw output.
                throw new UnexpectedApplicationOutputException(string.Format("{0} after running process with args {1} and working folder {2}.", ex.Message, args, workingFolder), ex.InnerException, ex.Output);
            }
            catch (ProcessException ex)
            {
                // HandleProcessException maps the process failure to a Subversion exception type,
                // and that type selects the recovery below.
                var svnEx = HandleProcessException(ex);

                // SVNUpgrade runs even when allowRetry is false because it is evaluated first;
                // only the retry depends on allowRetry. The retry passes allowRetry false, so at
                // most one more attempt follows.
                if ((svnEx is SubversionUpgradeWorkingCopyException) && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                {
                    return this.SVNLog(workingFolder, revisionToLogFrom, revisionToLogTo, revisions, out highestRevision, relativeUrl, false, repositoryBaseUrl, useCredentials, false, isDefaultBranch, isExternal, isTag);
                }

                // Same pattern for a working copy that needs cleanup; SVNCleanup gets allowRetry
                // true and retrying false.
                if ((svnEx is SubversionCleanupWorkingCopyException) && SVNCleanup(workingFolder, true, useCredentials, false) && allowRetry)
                {
                    return this.SVNLog(workingFolder, revisionToLogFrom, revisionToLogTo, revisions, out highestRevision, relativeUrl, false, repositoryBaseUrl, useCredentials, false, isDefaultBranch, isExternal, isTag);
                }

                if (svnEx is SubversionAuthenticationException)
                {
                    Log.Write.Debug("SVN", "SVNLog -> Caught SubversionAuthenticationException");
                    // Only a first attempt retries. The retry passes retrying true, which flips
                    // useCredentials in the new call, and because retrying is set, that call
                    // cannot retry again.
                    if (!retrying && allowRetry)
                    {
                        try
                        {
                            return this.SVNLog(workingFolder, revisionToLogFrom, revisionToLogTo, revisions, out highestRevision, relativeUrl, true, repositoryBaseUrl, useCredentials, true, isDefaultBranch, isExternal, isTag);
                        }
                        catch
                        {
                            // If the first attempt ran without credentials, the error from the
                            // retry with credentials is thrown. Otherwise the retry's error is
                            // dropped and the original one is thrown below.
                            if (!useCredentials)
                            {
                                throw;
                            }
                        }
                    }
                }
                Log.Write.Debug("SVN", "SVNLog -> Caught SubversionException - message: {0} ", svnEx.Message);
                // Every failure not resolved by a retry ends here, including failed upgrades or
                // cleanups and retries that were not allowed.
                throw svnEx;
            }
        }

        /// <summary>
        /// Finds the source a tag was copied from and records that branch path and revision on the
        /// tag. --stop-on-copy with -r 0:HEAD and -l 1 returns only the oldest entry since the
        /// copy, which is the commit that created the tag. Returns the same tag object, whether or
        /// not it changed.
        /// </summary>
        private ITagInfo SVNUpdateTagInfoFromTagLog(ITagInfo tag, string workingFolder, bool allowRetry = true, bool useCredentials = true, bool retrying = false)
        {
            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            // No separator is inserted between FullTagsPath and the tag name.
            var tagPath = this.FullTagsPath + tag.Name;
            var args = new ProcessArguments();
            args.Add("log");
            AppendCommonArguments(args, null, useCredentials, relativeUrl: tagPath);
            args.Add("--verbose");
            args.Add("--xml");
            args.Add("--stop-on-copy");
            args.AddWithValue("-r", "0:HEAD");
            args.AddWithValue("-l", "1");
            try
            {
                Log.Write.Debug("SVN", "SVNUpdateTagInfoFromTagLog -> RunProcess with args {0} and working folder {1}", args.ToString(), workingFolder);
                var processOutput = RunProcess(args, workingFolder, null, -1, Encoding.UTF8, true, null);
                var xmlDocument = new XmlDocument();
                XmlNodeList xmlNodeList;
                try
                {
                    xmlDocument.Load(new StringReader(processOutput));
                }
                catch (XmlException exception)
                {
                    // Output that is not valid XML becomes UnexpectedApplicationOutputException,
                    // which carries the raw output.
                    throw new UnexpectedApplicationOutputException(string.Format("Unexpected output received from Subversion when loading output with args {0} and working folder {1}.", args, workingFolder), exception, processOutput);
                }
                xmlNodeList = xmlDocument.SelectNodes("log/logentry");
                // With no log entry, the tag is returned unchanged.
                if (xmlNodeList.Count == 0)
                {
                    return tag;
                }
                // Only the changed paths of the first entry are examined, and file paths are
                // skipped.
                foreach (XmlNode xmlNode in xmlNodeList[0].SelectNodes("paths/path"))
                {
                    if (!xmlNode.Attributes["kind"].Value.Equals("file", StringComparison.OrdinalIgnoreCase))
                    {
                        var copyFromRevAttribute = xmlNode.Attributes["copyfrom-rev"];
                        var copyFromPathAttribute = xmlNode.Attributes["copyfrom-path"];
                        // A missing copy attribute becomes an empty string.
                        var copyfromrev = copyFromRevAttribute == null ? string.Empty : copyFromRevAttribute.InnerText;
                        var copyfrompath = copyFromPathAttribute == null ? string.Empty : copyFromPathAttribute.InnerText;
                        // Copies whose source is itself under the tags path are ignored, so a tag
                        // copied from another tag keeps its current reference values. If several
                        // directory paths qualify, the last one processed wins.
                        if (!copyfrompath.StartsWith(this.FullTagsPath))
                        {
                            var referenceBranchPath = this.CheckTagReferenceBranchPath(copyfrompath);
                            tag.ReferenceBranchPath = referenceBranchPath;
                            tag.ReferenceHash = copyfromrev;
                        }
                    }
                }
                return tag;
            }
            catch (ProcessException ex)
            {
                // A process that exits with code 1 and reports error E160013 returns the tag
                // unchanged instead of failing.
                if (ex.ExitCode == 1 && ex.Message.Contains("E160013"))
                {
                    return tag;
                }
                var svnEx = HandleProcessException(ex);
                if (svnEx is SubversionAuthenticationException)
                {
                    Log.Write.Debug("SVN", "SVNUpdateTagInfoFromTagLog -> Caught SubversionAuthenticationException");
                    // Same single credential-flipping retry as in SVNLog; the retry passes
                    // retrying true, so it cannot retry further. This method has no upgrade or
                    // cleanup recovery.
                    if (!retrying && allowRetry)
                    {
                        try
                        {
                            return this.SVNUpdateTagInfoFromTagLog(tag, workingFolder, true, useCredentials, true);
                        }
                        catch
                        {
                            if (!useCredentials)
                            {
                                throw;
                            }
                        }
                    }
                }

                Log.Write.Debug("SVN", "SVNUpdateTagInfoFromTagLog -> Caught SubversionException - message: {0} ", svnEx.Message);
                throw svnEx;
            }
        }

        /// <summary>
        /// Reads svn:externals through propget --xml and parses the result into SubversionExternal
        /// entries. Unlike SVNLog, most failures are logged as errors and end with an empty list.
        /// Only malformed output, and an authentication failure inside a retrying call, are thrown.
        /// </summary>
        public List<SubversionExternal> SVNGetExternals(string workingFolder, string repoBranchUrl, string relativeUrl, int revision = -1, bool recursive = false, bool useCredentials = true, bool allowRetry = true, bool retrying = false)
        {
            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            Log.Write.Debug("SVN", "GetExternals -> Start. Getting list of externals at revision {0} for relative url '{1}' and working folder '{2}'", revision, relativeUrl, workingFolder);

            var args = new ProcessArguments();
            args.AddWithValue("propget", "svn:externals");

            string revisionAsString = null;
            // -1 means no peg revision is passed to the property read.
            if (revision != -1)
            {
                revisionAsString = revision.ToString();
            }
            AppendCommonArguments(args, null, useCredentials, relativeUrl: relativeUrl, pegRevision: revisionAsString);
            // -R also reads the property on every folder below relativeUrl.
            if (recursive)
                args.Add("-R");
            args.Add("--xml");
            var subversionExternals = new List<SubversionExternal>();
            try
            {
                Log.Write.Debug("SVN", "GetExternals -> RunProcess with args {0}", args.ToString());
                var processOutput = RunProcess(args, workingFolder, null, -1, Encoding.UTF8, true, null);
                // Empty output means no externals are set, and the list stays empty.
                if (!string.IsNullOrEmpty(processOutput))
                {
                    var repositoryUrl = this.BuildRepoURL();
                    Log.Write.Debug("SVN", "GetExternals -> Parsing output. Repository Url = {0}", repositoryUrl);
                    // Parsing combines the repository URL from BuildRepoURL with the branch URL
                    // and the relative URL, and receives the repository id and name.
                    subversionExternals = SubversionExternal.ParseXml(processOutput, repositoryUrl, repoBranchUrl, relativeUrl, this._repositoryId, this._repositoryName);
                }
            }
            catch (UnexpectedApplicationOutputException ex)
            {
                throw new UnexpectedApplicationOutputException(string.Format("{0} after running process with args {1} and working folder {2}.", ex.Message, args, workingFolder), ex.InnerException, ex.Output);
            }
            catch (ProcessException ex)
            {
                var svnEx = HandleProcessException(ex);

                // A validation failure counts as no externals and returns the empty list without
                // logging an error.
                if (svnEx is SubversionValidationException)
                {
                    return subversionExternals;
                }

                if ((svnEx is SubversionUpgradeWorkingCopyException) && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                {
                    // allowRetry is passed as false and retrying keeps its default of false, so
                    // the upgraded working copy gets exactly one more attempt.
                    return this.SVNGetExternals(workingFolder, repoBranchUrl, relativeUrl, revision, recursive, useCredentials, false);
                }

                if ((svnEx is SubversionCleanupWorkingCopyException) && SVNCleanup(workingFolder, true, useCredentials, false) && allowRetry)
                {
                    return this.SVNGetExternals(workingFolder, repoBranchUrl, relativeUrl, revision, recursive, useCredentials, false);
                }

                string description = svnEx.Message;
                if (svnEx is SubversionAuthenticationException)
                {
                    Log.Write.Debug("SVN", "GetExternals -> Caught SubversionAuthenticationException");

                    // A retrying call throws the authentication error, so the first call's catch
                    // below can decide which message to report.
                    if (retrying)
                    {
                        throw svnEx;
                    }

                    try
                    {
                        if (allowRetry)
                        {
                            return SVNGetExternals(workingFolder, repoBranchUrl, relativeUrl, revision, recursive, useCredentials, true, true);
                        }
                    }
                    catch (Exception ex2)
                    {
                        // When the first call ran without credentials, the message from the retry
                        // with credentials replaces the original one in the report.
                        if (!useCredentials)
                        {
                            description = ex2.Message;
                        }
                    }
                }

                // Reached for unresolved errors, including failed upgrade or cleanup recoveries
                // and authentication retries that were not allowed. The error is logged and the
                // empty list is returned.
                string message = "An error occurred while getting externals on relative folder '" + relativeUrl + "' for repository " + Link.Tag(2002, this._repositoryId, this._repositoryName) + ". Details: " + description + " ";

                Log.Write.Debug("SVN", "GetExternals -> {0}", message);

                Log.Write.Error("Subversion", message);
            }

            return subversionExternals;
		}

        /// <summary>
        /// Exports the given revision of relativeUrl into workingFolder. --force lets the export
        /// write into an existing folder and overwrite files there. Externals are skipped unless
        /// _externalsOnExternals is set. Throws the mapped Subversion exception when recovery does
        /// not succeed.
        /// </summary>
        private void SVNExport(string workingFolder, string revision, string repositoryBaseUrl, string relativeUrl, bool useCredentials, bool allowRetry, bool retrying)
        {
            Log.Write.Debug("SVN", "DoExport -> Start");

            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            Log.Write.Debug("SVN", "DoExport -> Exporting repository at url '{0}' {1} supplied credentials. Revision is '{2}'. Relative Url is '{3}'. Working folder is {4}. {5}. ", repositoryBaseUrl, useCredentials ? "using" : "without", revision, relativeUrl, workingFolder, retrying ? "Retrying" : "First try");

            var args = new ProcessArguments();
            args.Add("export");
            args.Add("--force");
            args.Add("--quiet");
            if (!_externalsOnExternals)
            {
                args.Add("--ignore-externals");
            }
            args.AddWithValue("-r", revision);
            AppendCommonArguments(args, repositoryBaseUrl, useCredentials, relativeUrl: relativeUrl);
            args.Add(workingFolder, QuoteType.Double);
            try
            {
                // The target folder is created first because it also serves as the working folder
                // of the process.
                if (!Directory.Exists(workingFolder))
                {
                    Log.Write.Debug("SVN", "DoExport -> working folder is missing. Creating '{0}'", workingFolder);
                    Directory.CreateDirectory(workingFolder);
                }
                Log.Write.Debug("SVN", "DoExport -> RunProcess with args {0}", args.ToString());
                RunProcess(args, workingFolder, null, -1, null, false, null);
                Log.Write.Debug("SVN", "DoExport -> End");
            }
            catch (ProcessException ex)
            {
                var svnEx = HandleProcessException(ex);

                // Upgrade and cleanup retries both pass allowRetry false, so each gives one more
                // attempt. If the upgrade or cleanup fails, or retrying is not allowed, control
                // reaches the throw at the end.
                if (svnEx is SubversionUpgradeWorkingCopyException)
                {
                    if (SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                    {
                        this.SVNExport(workingFolder, revision, repositoryBaseUrl, relativeUrl, useCredentials, false, false);
                        return;
                    }
                }
                else if (svnEx is SubversionCleanupWorkingCopyException)
                {
                    if (SVNCleanup(workingFolder, true, useCredentials, false) && allowRetry)
                    {
                        this.SVNExport(workingFolder, revision, repositoryBaseUrl, relativeUrl, useCredentials, false, false);
                        return;
                    }
                }
                else if (svnEx is SubversionAuthenticationException)
                {
                    // Same credential-flipping retry as in SVNLog: when the first attempt used
                    // credentials, a failed retry is swallowed and the original error is thrown.
                    if (!retrying && allowRetry)
                    {
                        try
                        {
                            this.SVNExport(workingFolder, revision, repositoryBaseUrl, relativeUrl, useCredentials, true, true);
                            return;
                        }
                        catch (Exception retryEx)
                        {
                            if (!useCredentials)
                            {
                                Log.Write.Debug("SVN", "DoExport -> throwing exception {0}", retryEx.Message);
                                throw;
                            }
                        }
                    }
                }

                Log.Write.Debug("SVN", "DoExport -> throwing exception {0}", svnEx.Message);
                throw svnEx;
            }
        }

        /// <summary>
        /// Reverts all local changes under workingFolder recursively and reports success as a bool
        /// instead of throwing. Credentials default to off here. In this method, retrying does not
        /// toggle useCredentials; it only prevents further retries and labels the error message.
        /// </summary>
        private bool SVNRevert(string workingFolder, bool useCredentials = false, bool allowRetry = true, bool retrying = false)
        {
            Log.Write.Debug("SVN", "SVNRevert -> Start");

            Log.Write.Debug("SVN", "SVNRevert -> revert any changes in cache working folder '{0}'.", workingFolder);

            var args = new ProcessArguments();
            args.Add("revert");
            args.Add("--quiet");
            args.Add("--recursive");
            args.Add(workingFolder, QuoteType.Double);

            AppendCommonArguments(args, null, useCredentials);
            
            try
            {
                // The folder is created if missing so the process has a working directory.
                if (!Directory.Exists(workingFolder))
                {
                    Log.Write.Debug("SVN", "SVNRevert -> working folder is missing. Creating '{0}'", workingFolder);
                    Directory.CreateDirectory(workingFolder);
                }
                Log.Write.Debug("SVN", "SVNRevert -> RunProcess with args {0}", args.ToString());
                RunProcess(args, workingFolder, null, -1, null, false, null);
                Log.Write.Debug("SVN", "SVNRevert -> End");
                return true;
            }
            catch (ProcessException ex)
            {
                var svnEx = HandleProcessException(ex);

                if (svnEx is SubversionUpgradeWorkingCopyException)
                {
                    if (SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                    {
                        return this.SVNRevert(workingFolder, useCredentials, false, false);
                    }
                }
                else if (svnEx is SubversionCleanupWorkingCopyException)
                {
                    if (SVNCleanup(workingFolder, true, useCredentials, false) && allowRetry)
                    {
                        return this.SVNRevert(workingFolder, useCredentials, false, false);
                    }
                }
                else if (svnEx is SubversionAuthenticationException)
                {
                    // A retry that returns false or throws is ignored, and the original error is
                    // logged below.
                    if (!retrying && allowRetry)
                    {
                        try
                        {
                            if (this.SVNRevert(workingFolder, useCredentials, true, true))
                            {
                                return true;
                            }
                        }
                        catch
                        { }
                    }
                }

                // Example: retrying with useCredentials false gives " (while retrying without
                // credentials)", while a first attempt adds nothing.
                var retryInformation = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;

                Log.Write.Error("SVN", "An error occurred while  reverting changes to working folder '{0}'{1}. Message: {2}", workingFolder, retryInformation, svnEx.Message);

                return false;
            }
        }

        /// <summary>
        /// Runs svn cleanup on workingFolder, reports progress through SetCurrentOperation, and
        /// returns false after logging instead of throwing. The other methods call it with
        /// allowRetry true and retrying false when a working copy needs cleanup. A cleanup error
        /// has no recovery branch here, so the method never loops back into cleanup.
        /// </summary>
        private bool SVNCleanup(string workingFolder, bool allowRetry, bool useCredentials, bool retrying = false)
        {
            SetCurrentOperation("Cleaning up working copy", 1);

            Log.Write.Debug("SVN", "DoCleanup -> Start");

            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            Log.Write.Debug("SVN", "DoCleanup -> updating cache with url '{0}' {1} supplied credentials. Working folder is {2}. ", useCredentials ? "using" : "without", workingFolder, retrying ? "Retrying" : "First try");

            var args = new ProcessArguments();
            args.Add("cleanup");
            args.Add(workingFolder, QuoteType.Double);
            AppendCommonArguments(args, null, useCredentials);

            try
            {
                if (!Directory.Exists(workingFolder))
                {
                    Log.Write.Debug("SVN", "DoCleanup -> working folder is missing. Creating '{0}'", workingFolder);
                    Directory.CreateDirectory(workingFolder);
                }

                Log.Write.Debug("SVN", "DoCleanup -> RunProcess with args {0}", args.ToString());
                RunProcess(args, workingFolder, null, -1, null, false, null);
                Log.Write.Debug("SVN", "DoCleanup -> End");
                return true;
            }
            catch (ProcessException ex)
            {
                var svnEx = HandleProcessException(ex);
                
                // Upgrade recovery retries once with allowRetry false.
                if (svnEx is SubversionUpgradeWorkingCopyException)
                {
                    if (SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                    {
                        SetCurrentOperation("Retrying cleaning up after upgrading working copy", 1);
                        return this.SVNCleanup(workingFolder, false, useCredentials, false);
                    }
                }
                else if (svnEx is SubversionAuthenticationException)
                {
                    // The authentication retry flips credentials through retrying true. If it
                    // returns false or throws, the original error is reported below.
                    if (!retrying && allowRetry)
                    {
                        try
                        {
                            SetCurrentOperation("Retrying cleaning upp working copy", 1);
                            if (this.SVNCleanup(workingFolder, true, useCredentials, true))
                            {
                                return true;
                            }
                        }
                        catch
                        { }
                    }
                }

                var retryInformation = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;
                // The failure text is published through SetCurrentOperation as well as through the
                // error log.
                SetCurrentOperation("An error occurred while cleaning up working folder '" + workingFolder + "'" + retryInformation + ". Message: " + svnEx.Message, 1);

                Log.Write.Error("SVN", "An error occurred while cleaning up working folder '{0}'{1}. Message: {2}", workingFolder, retryInformation, svnEx.Message);
                return false;
            }
        }
	}
}
