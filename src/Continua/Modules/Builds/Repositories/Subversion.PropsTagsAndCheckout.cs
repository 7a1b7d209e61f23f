/*
 * Runs the svn command-line client for property reads and writes, tag existence checks, tag
 * creation and deletion, checkout, revision-by-date lookup and info. Each method builds a
 * ProcessArguments list, usually adds shared options through AppendCommonArguments, runs it with
 * RunProcess and turns a ProcessException into a typed error through HandleProcessException.
 * Several methods recover by upgrading or cleaning up the working copy and calling themselves
 * again with allowRetry false. On an authentication error they call themselves with retrying true,
 * which flips useCredentials for that attempt. Tag URLs are built as BuildRepoURL with a trailing
 * delimiter, then FullTagsPath without its leading delimiter, then the tag name.
 */
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Collections;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alex = Alphaleonis.Win32.Filesystem;
using IO = System.IO;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
    {
        #region Methods
        /// <summary>
        /// Runs propdel with the property name and then the working folder, and does not call
        /// AppendCommonArguments, so no credential options are added. It returns true once the
        /// process completes and false after logging any ProcessException, so callers never see the
        /// exception.
        /// </summary>
        public bool SVNRemoveProp(string workingFolder, string propertyName)
        {
			var args = new ProcessArguments();

			args.Add(string.Format("propdel"));
			args.Add(propertyName, QuoteType.Quote);
			args.Add(workingFolder, QuoteType.Quote);

			try
			{
				Log.Write.Debug("SVN", "SVNRemoveProp -> RunProcess with args {0}", args);
				var msg = RunProcess(args, workingFolder);
				Log.Write.Debug("SVN", "SVNRemoveProp -> output from RunProcess with args {0} is: {1}", args, msg);

				return true;
			}
			catch (ProcessException pe)
			{
				Log.Write.Error("SVN", "An error occurred while removing the property '{0}' from working folder '{1}'. Message: {2}", propertyName, workingFolder, pe.Message);
				return false;
			}
		}
        /// <summary>
        /// Only the newline and space characters are trimmed before the comparison. A property
        /// holding "foo\n.hg\n" trims to "foo\n.hg", which differs from ".hg", so the whole
        /// property is overwritten with just ".hg". Because SVNGetProp returns an empty string on
        /// failure, a failed read also leads to a write.
        /// </summary>
        public void SVNCheckAndSetIgnoreProp(string workingFolder)
        {
			if (SVNGetProp(workingFolder, "svn:ignore").Trim(new[] { '\n', ' ' }) != ".hg")
			{
				SVNSetProp(workingFolder, "svn:ignore", ".hg");
			}
		}
        /// <summary>
        /// Returns the property output, or an empty string on any handled failure; it does not
        /// throw a ProcessException. A given revision is always passed as the peg revision. With
        /// revProps set, the revision is also sent with --revprop and -r, so the revision property
        /// is read instead of a versioned one.
        /// </summary>
        public string SVNGetProp(string workingFolder, string propertyName, int? revision = null, bool revProps = false, bool allowRetry = true, bool useCredentials = true, bool retrying = false)
        {
			// Retry calls pass the caller's useCredentials unchanged, so flipping it here makes
			// the second attempt use the opposite setting. A first try with credentials is retried
			// without them, and the reverse.
			if (retrying)
			{
				useCredentials = !useCredentials;
			}

			var args = new ProcessArguments();

			args.Add("propget");
			args.Add(propertyName, QuoteType.Quote);
			args.Add(workingFolder, QuoteType.Quote);

			string revisionStr = null;

			if (revision.HasValue)
			{
				revisionStr = revision.Value.ToString();
			}

			AppendCommonArguments(args,
				useCredentials: useCredentials,
				pegRevision: revisionStr);

			// revProps has no effect without a revision, because --revprop needs -r to name the
			// revision.
			if (revProps && revision.HasValue)
			{
				args.Add("--revprop");
				args.AddWithValue("-r", revision.Value.ToString());
			}

			var msg = string.Empty;

			try
			{
				Log.Write.Debug("SVN", "SVNGetProp -> RunProcess with args {0}", args);
				msg = RunProcess(args, workingFolder);
				Log.Write.Debug("SVN", "SVNGetProp -> output from RunProcess with args {0} is: {1}", args, msg);
			}
			catch (ProcessException pe)
			{
				var svne = HandleProcessException(pe);

				// allowRetry is tested before SVNUpgrade, so an attempt that may not retry never
				// upgrades the working copy. The retry passes allowRetry false, so there is at
				// most one upgrade-or-cleanup retry.
				if (svne is SubversionUpgradeWorkingCopyException && allowRetry && SVNUpgrade(workingFolder, useCredentials))
				{
					return SVNGetProp(workingFolder, propertyName, revision, revProps, false, useCredentials);
				}

				if (svne is SubversionCleanupWorkingCopyException && allowRetry && SVNCleanup(workingFolder, true, useCredentials))
				{
					return SVNGetProp(workingFolder, propertyName, revision, revProps, false, useCredentials);
				}

				// The retry passes retrying true, which blocks a second authentication retry. It
				// keeps allowRetry true, so an upgrade or cleanup retry can still happen inside
				// it.
				if (svne is SubversionAuthenticationException && !retrying && allowRetry)
				{
					return SVNGetProp(workingFolder, propertyName, revision, revProps, true, useCredentials, true);
				}

				// Failures whose message contains "W200017" or "not found" return an empty string
				// without an error log, the same result as an empty property.
				if (!svne.Message.Contains("W200017") && !svne.Message.Contains("not found"))
				{
					Log.Write.Error("SVN", "An error occurred while getting the property '{0}' on working folder '{1}'. Message: {2}", propertyName, workingFolder, svne.Message);
				}

				return string.Empty;
			}

			return msg;
		}
        /// <summary>
        /// Lists the tag URL with --depth empty and treats empty output as the folder existing and
        /// any output as it not existing. A validation error with SVN code 200009 also counts as
        /// not existing. Every other failure is logged and rethrown. repositoryBaseUrl must already
        /// end with a path delimiter.
        /// </summary>
        public bool SVNTagFolderExists(string workingFolder, string repositoryBaseUrl, string tagName)
        {
            var args = new ProcessArguments();

            args.Add("ls");
            args.AddWithValue("--depth", "empty");

            AppendCommonArguments(args, useCredentials: true);

            Log.Write.Debug("SVN", "SVNTagFolderExists -> Repository URL is '{0}'", repositoryBaseUrl);

            // With a base of "repo/", a FullTagsPath of "/tags/" and the tag "v1", this gives
            // "repo/tags/v1", which is then sent as "repo/tags/v1/".
            var fullDestinationBranchUrl = repositoryBaseUrl + FullTagsPath.RemoveLeadingPathDelimiter() + tagName;

            Log.Write.Debug("SVN", "SVNTagFolderExists -> Destination branch URL is '{0}'", fullDestinationBranchUrl);

            args.Add(fullDestinationBranchUrl.AddTrailingPathDelimiter(), QuoteType.Quote);

            try
            {
                Log.Write.Debug("SVN", "SVNTagFolderExists -> RunProcess with args {0}", args);
                var output = RunProcess(args, workingFolder);

                if (string.IsNullOrEmpty(output))
                {
                    return true;
                }

                Log.Write.Debug("SVN", "SVNTagFolderExists -> End");

                return false;
            }
            catch (ProcessException pe)
            {
                var svne = HandleProcessException(pe);

                if (svne is SubversionValidationException && svne.SVNErrorCode == 200009)
                {
                    return false;
                }

                Log.Write.Error("SVN", "Error checking if tag {0} exists. Message: {1}", _repositoryURL, pe.Message);
                // A bare throw rethrows the original ProcessException rather than the mapped
                // exception from HandleProcessException.
                throw;
            }
        }
        /// <summary>
        /// Adds a trailing delimiter to the repository URL so the concatenation in
        /// SVNTagFolderExists forms a valid path. Errors other than code 200009 propagate from
        /// there.
        /// </summary>
        public bool TagFolderExists(string workingFolder, string tagName)
        {
			var repositoryBaseUrl = BuildRepoURL();

			repositoryBaseUrl = repositoryBaseUrl.AddTrailingPathDelimiter();

			return SVNTagFolderExists(workingFolder, repositoryBaseUrl, tagName);
		}
        /// <summary>
        /// Raises SubversionItemExistsException, after a warning log, when the tag folder is found.
        /// When it is absent, the method returns normally.
        /// </summary>
        public void ThrowIfTagFolderExists(string workingFolder, string tagName)
        {
			var repositoryBaseUrl = BuildRepoURL();

			repositoryBaseUrl = repositoryBaseUrl.AddTrailingPathDelimiter();

			if (SVNTagFolderExists(workingFolder, repositoryBaseUrl, tagName))
			{
				var message = "Could not create the tag with name '" + tagName + "' in Subversion repository at " + repositoryBaseUrl + " as it already exists";
				Log.Write.Warning("Subversion Tagging", message);
				throw new SubversionItemExistsException(message);
			}
		}
        /// <summary>
        /// Creates a tag by copying the working folder to the tag URL, which commits a new
        /// revision. It skips externals, uses an empty comment's "(no message provided)"
        /// placeholder, and sets a ContinuaCI:author revision property to the username, or to
        /// "ContinuaCI" when the username is null. It returns the revision number parsed from the
        /// client output.
        /// </summary>
        public string RunSVNCreateTag(string workingFolder, string tagName, string comment, string username, string changesetRevision)
        {
            var args = new ProcessArguments();

            args.Add("copy");
            args.Add("--ignore-externals");
            args.Add("--quiet");

            if (string.IsNullOrEmpty(comment))
            {
                comment = "(no message provided)";
            }

            args.AddWithValue("--message", comment, QuoteType.Quote);

			args.Add("--with-revprop");
			args.AddWithValue("ContinuaCI:author", username ?? "ContinuaCI", "=", QuoteType.Quote);

			AppendCommonArguments(args,
                useCredentials: true);

            // An empty value or "-1" means no specific revision, so --revision is left out and the
            // copy uses the working copy as it is.
            if (!string.IsNullOrEmpty(changesetRevision) && changesetRevision != "-1")
            {
                args.AddWithValue("--revision", changesetRevision);
            }

            var repositoryBaseUrl = BuildRepoURL();

            repositoryBaseUrl = repositoryBaseUrl.AddTrailingPathDelimiter();

            Log.Write.Debug("SVN", "SVNCreateTag -> Repository URL is '{0}'", repositoryBaseUrl);

            var fullDestinationBranchUrl = repositoryBaseUrl + FullTagsPath.RemoveLeadingPathDelimiter() + tagName;

            Log.Write.Debug("SVN", "SVNCreateTag -> Destination branch URL is '{0}'", fullDestinationBranchUrl);

            args.Add(workingFolder, QuoteType.Quote);
            args.Add(fullDestinationBranchUrl.AddTrailingPathDelimiter(), QuoteType.Quote);

            try
            {
				string newCommitRevision = null;

                Log.Write.Debug("SVN", "SVNCreateTag -> RunProcess with args {0}", args);
                var output = RunProcess(args, workingFolder);

				// The first run of digits in the output is taken as the new revision, so
				// "Committed revision 42." gives "42". Empty output gives null. Regex.Match
				// returns an empty match rather than null, so non-empty output without digits
				// gives an empty string.
				if (!string.IsNullOrEmpty(output))
				{
					var reg = new Regex(@"\d+");
					var match = reg.Match(output);
					if (match != null)
					{
						newCommitRevision = match.Value;
					}
				}

				Log.Write.Debug("SVN", "SVNCreateTag -> tag commit revision is {0}", newCommitRevision ?? "(null)");

				Log.Write.Debug("SVN", "SVNCreateTag -> End");

                return newCommitRevision;
            }
            catch (ProcessException pe)
            {
                var svne = HandleProcessException(pe);

                // An existing tag is reported as a plain ProcessException carrying a readable
                // message. Any other failure rethrows the original exception.
                if (svne is SubversionItemExistsException)
                {
                    var message = "Could not create the tag with name '" + tagName + "' in Subversion repository at " + repositoryBaseUrl + " as it already exists";
                    Log.Write.Warning("Subversion Tagging", message);
                    throw new ProcessException(message);
                }

                Log.Write.Error("SVN", "Error creating tag {0}. Message: {1}", _repositoryURL, pe.Message);
                throw;
            }
        }
        /// <summary>
        /// Deletes the tag URL directly in the repository with --force, committing with the same
        /// message default and author property as tag creation. Unlike creation, the URL gets no
        /// trailing delimiter. It returns the commit revision parsed the same way.
        /// </summary>
        public string RunSVNDeleteTag(string workingFolder, string tagName, string comment, string username)
        {
            var args = new ProcessArguments();

            args.Add("delete");
            args.Add("--quiet");
            args.Add("--force");

            if (string.IsNullOrEmpty(comment))
            {
                comment = "(no message provided)";
            }

            args.AddWithValue("--message", comment, QuoteType.Quote);

			args.Add("--with-revprop");
			args.AddWithValue("ContinuaCI:author", username ?? "ContinuaCI", "=", QuoteType.Quote);

			AppendCommonArguments(args,
                useCredentials: true);

            var repositoryBaseUrl = BuildRepoURL();

            repositoryBaseUrl = repositoryBaseUrl.AddTrailingPathDelimiter();

            Log.Write.Debug("SVN", "SVNDeleteTag -> Repository URL is '{0}'", repositoryBaseUrl);

            var fullDestinationBranchUrl = repositoryBaseUrl + FullTagsPath.RemoveLeadingPathDelimiter() + tagName;

            Log.Write.Debug("SVN", "SVNDeleteTag -> Destination branch URL is '{0}'", fullDestinationBranchUrl);

            args.Add(fullDestinationBranchUrl, QuoteType.Quote);

            try
            {
				string newCommitRevision = null;

                Log.Write.Debug("SVN", "SVNDeleteTag -> RunProcess with args {0}", args);
                var output = RunProcess(args, workingFolder);

				if (!string.IsNullOrEmpty(output))
				{
					var reg = new Regex(@"\d+");
					var match = reg.Match(output);
					if (match != null)
					{
						newCommitRevision = match.Value;
					}
				}

				Log.Write.Debug("SVN", "SVNDeleteTag -> tag commit revision is {0}", newCommitRevision ?? "(null)");

				Log.Write.Debug("SVN", "SVNDeleteTag -> End.");

				return newCommitRevision;
            }
            catch (ProcessException pe)
            {
                var svne = HandleProcessException(pe);

                // Both the directory-not-found and branch-not-found mappings become
                // ResourceNotFoundException, so callers can tell a missing tag apart from other
                // failures.
                if (svne is SubversionDirectoryNotFoundException || svne is SubversionBranchNotFoundException)
                {
                    var message = "Could not delete the tag with name '" + tagName + "' in SVN repository at " + repositoryBaseUrl + " as it does not exist";
                    Log.Write.Warning("SVN Tagging", message);
                    throw new ResourceNotFoundException(message);
                }

                Log.Write.Error("SVN", "Error deleting tag {0}. Message: {1}", _repositoryURL, pe.Message);
                throw;
            }
        }
        /// <summary>
        /// Checks out into "." with the working folder as the process directory, creating that
        /// folder first if it is missing. checkoutFiles false uses --depth empty, and
        /// checkoutExternals false adds --ignore-externals. It returns true on success and false
        /// once every retry path has failed; ProcessExceptions do not escape.
        /// </summary>
        private bool SVNCheckout(string repositoryBaseUrl, string relativeUrl, string workingFolder, string revision, bool checkoutExternals, bool useCredentials, bool checkoutFiles, bool allowRetry, bool retrying)
        {
			if (retrying)
			{
				useCredentials = !useCredentials;
			}

			var args = new ProcessArguments();

			args.Add("checkout");

			if (!checkoutExternals)
			{
				args.Add("--ignore-externals");
			}

			if (!checkoutFiles)
			{
				args.AddWithValue("--depth", "empty");
			}

			args.Add("--quiet");
			args.Add("--force");

			AppendCommonArguments(args,
				repositoryBaseUrl: repositoryBaseUrl,
				useCredentials: useCredentials,
				relativeUrl: relativeUrl,
				addRepositoryUrl: true,
				pegRevision: revision);

			// The revision is always given as the peg revision, but -r is added only when it is
			// set and not "-1".
			if (!string.IsNullOrEmpty(revision) && revision != "-1")
			{
				args.AddWithValue("-r", revision);
			}

			args.Add(".");

			var result = true;

			try
			{
				if (!Alex.Directory.Exists(workingFolder))
				{
					Log.Write.Debug("SVN", "DoCheckout -> working folder is missing. Creating '{0}'", workingFolder);
					Alex.Directory.CreateDirectory(workingFolder);
				}

				Log.Write.Debug("SVN", "DoCheckout -> RunProcess with args {0}", args);
				RunProcess(args, workingFolder);
				Log.Write.Debug("SVN", "DoCheckout -> End");

				result = true;
			}
			catch (ProcessException pe)
			{
				var svne = HandleProcessException(pe);

				// Unlike SVNGetProp, this tests SVNUpgrade and SVNCleanup before allowRetry, so
				// the working copy is upgraded or cleaned even when no retry follows. The retry
				// passes retrying true, so it also runs with useCredentials flipped.
				if (svne is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
				{
					SetCurrentOperation(string.Format("Retrying checking out '{0}' after upgrading working copy", revision), 1);
					result = SVNCheckout(repositoryBaseUrl, relativeUrl, workingFolder, revision, checkoutExternals, useCredentials, checkoutFiles, retrying: true, allowRetry: false);
				}
				else if (svne is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials) && allowRetry)
				{
					SetCurrentOperation(string.Format("Retrying checking out '{0}' after cleaning up working copy", revision), 1);
					result = SVNCheckout(repositoryBaseUrl, relativeUrl, workingFolder, revision, checkoutExternals, useCredentials, checkoutFiles, retrying: true, allowRetry: false);
				}
				else
				{
					if (svne is SubversionAuthenticationException)
					{
						try
						{
							// Any exception from the nested attempt is swallowed. If that attempt
							// throws or returns false, control falls through to the error log and
							// the method returns false.
							if (!retrying && allowRetry && SVNCheckout(repositoryBaseUrl, relativeUrl, workingFolder, revision, checkoutExternals, useCredentials, checkoutFiles, retrying: true, allowRetry: true))
							{
								return true;
							}
						}
						catch {
							// A failed retry is reported below
						}
					}
					else if (allowRetry)
					{
						SVNCleanup(workingFolder, false, useCredentials);
						return SVNCheckout(repositoryBaseUrl, relativeUrl, workingFolder, revision, checkoutExternals, useCredentials, checkoutFiles, allowRetry: false, retrying: false);
					}

					// useCredentials here already holds the flipped value when retrying, so the
					// message names the setting the failed attempt actually used.
					var retryMessage = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : "";
					Log.Write.Error("SVN", "An error occurred while checking out '{0}' to working folder '{1}'{2}. Message: {3}", _repositoryURL, workingFolder, retryMessage, svne.Message);
					result = false;
				}
			}
			
			return result;
		}
        /// <summary>
        /// Runs a quiet svn log with a date revision and returns the number from the first line
        /// starting with "r" and digits. It returns -1 when nothing matches and rethrows mapped
        /// exceptions when retries are exhausted.
        /// </summary>
        private int SVNGetRevisionAtDate(string workingFolder, DateTime revisionDatetime, string repositoryBaseUrl, bool useCredentials, bool retrying = false, bool allowRetry = true)
        {
            Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Start");

            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            // The doubled braces produce literal braces, giving "{yyyy-MM-ddTHH:mm:ss.ffffffZ}"
            // with six fractional digits. Z is appended whatever the DateTime kind, so the value
            // is read as UTC.
            var dateString = string.Format("{{{0:yyyy-MM-ddTHH:mm:ss.ffffff}Z}}", revisionDatetime);

            Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Getting revision at date '{0}' for url '{1}' {2} supplied credentials. {3}", dateString, repositoryBaseUrl, useCredentials ? "using" : "without", retrying ? "Retrying" : "First try");

            var args = new ProcessArguments();

            args.Add("log");
            AppendCommonArguments(args,
                repositoryBaseUrl: repositoryBaseUrl,
                useCredentials: useCredentials,
                addRepositoryUrl: true);
            args.Add("--quiet");
            args.AddWithValue("-r", dateString);

            int revisionAtDateTime;

            try
            {
                Log.Write.Debug("SVN", "DoGetRevisionAtDate -> RunProcess with args '{0}'", args);

                var output = RunProcess(args, workingFolder, encoding: Encoding.UTF8);

                // A quiet log line such as "r1234 | name | ..." matches, and group 1 gives 1234.
                // Multiline mode lets the match start on any line.
                var regEx = new Regex(@"^r(\d+)\s", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                var match = regEx.Match(output);

                if (match.Success)
                {
                    Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Log output matched reg ex '{0}'", regEx);

                    if (int.TryParse(match.Groups[1].Value, out revisionAtDateTime))
                    {
                        Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Returning {0}", revisionAtDateTime);
                        return revisionAtDateTime;
                    }
                }
            }
            catch (ProcessException pe)
            {
                var svne = HandleProcessException(pe);

                if (svne is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                {
                    return SVNGetRevisionAtDate(workingFolder, revisionDatetime, repositoryBaseUrl, useCredentials, allowRetry: false);
                }
                
				if (svne is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials) && allowRetry)
				{
					return SVNGetRevisionAtDate(workingFolder, revisionDatetime, repositoryBaseUrl, useCredentials, allowRetry: false);
				}
                
				// If the flipped retry also throws, that error is rethrown only when this attempt
				// already ran without credentials. Otherwise the catch falls through and the
				// mapped exception from the first attempt is thrown.
				if (svne is SubversionAuthenticationException && !retrying && allowRetry)
				{
					try
					{
						return SVNGetRevisionAtDate(workingFolder, revisionDatetime, repositoryBaseUrl, useCredentials, retrying: true);
					}
					catch
					{
						// Try with credentials first then without credentials
						if (!useCredentials)
						{
							throw;
						}
					}
				}

				Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Throwing exception: {0}", pe.Message);

				// The mapped exception is thrown, not the original ProcessException, so callers
				// must catch the typed Subversion exceptions.
				throw svne;
            }

            Log.Write.Debug("SVN", "DoGetRevisionAtDate -> Returning -1");
            // Return -1 (which is invalid) if we couldn't find it.
            return -1;
        }
        /// <summary>
        /// Returns the raw info output. Unlike the other methods, credentials default to off.
        /// Upgrade, cleanup and authentication retries follow the same pattern as
        /// SVNGetRevisionAtDate, and repositoryTimeout and pegRevision are carried into each retry.
        /// </summary>
        private string SVNInfo(string workingFolder, string relativeUrl = null, bool addRepositoryUrl = false, bool useCredentials = false, string repositoryBaseUrl = null, bool retrying = false, bool allowRetry = true, int repositoryTimeout = -1, string pegRevision = null)
        {
            if (retrying)
            {
                useCredentials = !useCredentials;
            }

            var args = new ProcessArguments();

            args.Add("info");

            AppendCommonArguments(args,
                repositoryBaseUrl: repositoryBaseUrl,
                useCredentials: useCredentials,
                relativeUrl: relativeUrl,
                addRepositoryUrl: addRepositoryUrl,
				pegRevision: pegRevision);

            string output;

            try
            {
                output = RunProcess(args, workingFolder, repositoryTimeout: repositoryTimeout, encoding: Encoding.UTF8);
            }
            catch (ProcessException pe)
            {
                var svne = HandleProcessException(pe);

                if (svne is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                {
                    // The peg revision is passed on the retry calls, so a repeated info runs
                    // with it.
                    return SVNInfo(workingFolder, relativeUrl, addRepositoryUrl, useCredentials, repositoryBaseUrl, retrying: false, allowRetry: false, repositoryTimeout: repositoryTimeout, pegRevision: pegRevision);
                }
                
				if (svne is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials) && allowRetry)
				{
					return SVNInfo(workingFolder, relativeUrl, addRepositoryUrl, useCredentials, repositoryBaseUrl, retrying: false, allowRetry: false, repositoryTimeout: repositoryTimeout, pegRevision: pegRevision);
				}
                
				if (svne is SubversionAuthenticationException && !retrying && allowRetry)
				{
					try
					{
						return SVNInfo(workingFolder, relativeUrl, addRepositoryUrl, useCredentials, repositoryBaseUrl, retrying: true, allowRetry: true, repositoryTimeout: repositoryTimeout, pegRevision: pegRevision);
					}
					catch
					{
						// Try with credentials first then without credentials
						if (!useCredentials)
						{
							throw;
						}
					}
				}
				Log.Write.Debug("SVN", "SVNInfo -> Throwing exception: {0}", pe.Message);

				throw svne;
            }

            return output;
        }
        /// <summary>
        /// Reads "Last Changed Rev: 1234" from the info output and returns 1234, or -1 when no such
        /// line exists. If the digits do not fit in an int, TryParse sets the result to 0 instead.
        /// </summary>
        private int SVNGetLatestRevision(string workingFolder, string relativeFolder, string pegRevision, bool useCredentials = true, string repositoryBaseUrl = null)
        {
            Log.Write.Debug("SVN", "SVNGetLatestRevision -> Start");

            var revision = -1;

            // Exceptions from SVNInfo are not caught here, so a failed info call propagates to the
            // caller instead of returning -1.
            var output = SVNInfo(workingFolder, relativeFolder, true, useCredentials, repositoryBaseUrl, pegRevision: pegRevision);

            var regEx = new Regex(@"^last changed rev:\s*(?<revision>\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            var match = regEx.Match(output);

            if (match.Success)
            {
                int.TryParse(match.Groups["revision"].Value, out revision);
                Log.Write.Debug("SVN", "SVNGetLatestRevision -> Last changed revision is {0}", revision);
            }
            else
            {
                Log.Write.Debug("SVN", "SVNGetLatestRevision -> Didn't find 'last changed rev'");
            }
            return revision;
        }
        #endregion Methods
    }
}
