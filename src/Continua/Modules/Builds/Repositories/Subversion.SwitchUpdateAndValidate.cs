using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Extensions;
using System.Diagnostics;
using Continua.Modules.Builds.Info;
using Continua.Shared.Exceptions;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Constants;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using ContinuaProcessArguments = Continua.Shared.Utils.ProcessArguments;
using Log = Continua.Shared.Logging.Log;
using FilesystemException = Continua.Shared.Exceptions.FilesystemException;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Continua.Modules.Builds.Repositories
{
  /// <summary> Class Subversion is an SCM implementation for Subversion. </summary>
  internal sealed partial class Subversion
  {
    #region Subversion command methods

    /// <summary>
    /// SVNs the switch.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <param name="revision">The revision.</param>
    /// <param name="repositoryBaseUrl">The repository base URL.</param>
    /// <param name="allowRetry">if set to <c>true</c> [allow retry].</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <param name="retrying">if set to <c>true</c> [retrying].</param>
    /// <param name="retryOnTimout"></param>
    /// <param name="logGeneralError"> </param>
    /// <returns><c>true</c> if the switch succeeded, <c>false</c> otherwise.</returns>
    private bool SVNSwitch(string workingFolder, string revision, string repositoryBaseUrl, bool allowRetry,
                    bool useCredentials, bool retrying, bool retryOnTimout = true,
                    bool logGeneralError = true)
    {
      Log.Write.Debug("SVN", "DoSwitch -> Start");
      //If we are retrying for whatever reason - it means that the first time switch failed - possibly because of a login error - use the credentials provided
      if (retrying)
        useCredentials = !useCredentials;
      Log.Write.Debug("SVN", "DoSwitch -> updating cache with url '{0}' {1} supplied credentials. Revision is '{2}'. Working folder is {3}. {4}. ", repositoryBaseUrl, useCredentials ? "using" : "without", revision, workingFolder, retrying ? "Retrying" : "First try");

      # region SVN command building
      var arguments = new ContinuaProcessArguments();

      //switch
      arguments.Add("switch");

      //--accept
      //Specify automatic conflict resolution action
      //ACTION is one of:
      // 'postpone','p'               : place conflict markers, postpone resolution
      // 'working','mine-conflict'    : select working copy text 
      // 'theirs-conflict'            : select repository version 
      // 'mine-full'                  : select all working copy text 
      // 'theirs-full'                : select all repository version 
      arguments.AddWithValue("--accept", "theirs-full");

      //--force
      //used to synchronise working copies with moved/removed folders from repositories
      arguments.Add("--force");

      //--quiet
      //print nothing, or only summary information
      arguments.Add("--quiet");

      //--ignore-externals
      //ignore external definitions 
      arguments.Add("--ignore-externals");
      
      //--ignore-ancestry
      arguments.Add("--ignore-ancestry");

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        repositoryBaseUrl, 
        useCredentials, 
        false, 
        null,
        true, 
        revision); //-r --username --password --non-interactive --config-dir

      #endregion

      try
      {
        //if the working folder is missing, create it!
        if (!Directory.Exists(workingFolder))
        {
          Log.Write.Debug("SVN", "DoSwitch -> working folder is missing. Creating '{0}'", workingFolder);
          // A missing working folder is created first because Subversion runs with it as the
          // process working directory.
          Directory.CreateDirectory(workingFolder);
        }

        Stopwatch stopwatch = Stopwatch.StartNew();

        //run it at the working folder
        Log.Write.Debug("SVN", "DoSwitch -> RunProcess with args {0}", arguments);
        RunProcess(arguments, workingFolder);

        var message = @"DoSwitch -> End. Time elapsed is " +
                      stopwatch.Elapsed.ToHumanizedSummary();

        Log.Write.Debug("SVN", message);

        return true;
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // The upgrade runs before allowRetry is tested because the && evaluates SVNUpgrade first.
        // A working copy can therefore be upgraded even when no retry follows.
        if (exception is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials))
          if (allowRetry)
            return SVNSwitch(workingFolder, revision, repositoryBaseUrl, false, useCredentials, false);

        // Cleanup runs before allowRetry is tested, so the working copy is cleaned even when no
        // retry follows.
        if (exception is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials))
          if (allowRetry)
            return SVNSwitch(workingFolder, revision, repositoryBaseUrl, false, useCredentials, false);

        if ((exception is SubversionServerTimeoutException || exception is SubversionCorruptWorkingCopyException) && retryOnTimout)
        {
          var message = @"A timeout occurred or corrupt working copy found while switching branches. Please check your SVN server timeout settings - retrying after cleanup : " + exception.Message;
          Log.Write.Error("SVN", message);
          if (SVNCleanup(workingFolder, false, useCredentials))
          {
            // Retries once more after cleanup with retryOnTimout false, so a second timeout or
            // corrupt copy cannot loop. allowRetry is also false, so upgrade and cleanup failures
            // on that pass are not retried either.
            return SVNSwitch(workingFolder, revision, repositoryBaseUrl, false, useCredentials, false, false);
          }
        }

        // A missing branch or directory is not retried. It returns false with the Subversion
        // output rather than the exception message.
        if (exception is SubversionBranchNotFoundException || exception is SubversionDirectoryNotFoundException)
        {
          Log.Write.Error("SVN",
                          "Branch '{0}' was not found while updating repository cache to revision '{1}'. Message from Subversion: {2}",
                          repositoryBaseUrl, revision, exception.Output);
          return false;
        }

        if (exception is SubversionAuthenticationException && !retrying)
          if (allowRetry)
            try
            {
              // Passes retrying as true, which makes the recursive call flip useCredentials back
              // to the opposite of this attempt. Because retrying is true there, a second
              // authentication failure is not retried again.
              if (SVNSwitch(workingFolder, revision, repositoryBaseUrl, true, useCredentials, true))
                return true;
            }
            catch { }
        // Empty on a first try. On a retry it adds whether credentials were used, for example "
        // (while retrying using credentials)".
        string retryInfo = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;
        // logGeneralError false lowers the final failure to a debug entry, for callers that treat
        // a failed switch as expected.
        if (logGeneralError)
        {
          Log.Write.Error("SVN",
                          "An error occurred while switching working folder '{0}' to revision '{1}'{2}. Message: {3}",
                          workingFolder, revision, retryInfo, exception.Message);
        }
        else
        {
          Log.Write.Debug("SVN",
                          "An error occurred while switching working folder '{0}' to revision '{1}'{2}. Message: {3}",
                          workingFolder, revision, retryInfo, exception.Message);
        }
        return false;
      }
    }

    /// <summary>
    /// SVNs the upgrade.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <returns><c>true</c> if the upgrade succeeded, <c>false</c> otherwise.</returns>
    private bool SVNUpgrade(string workingFolder, bool useCredentials)
    {
      SetCurrentOperation("Upgrading working copy");

      Log.Write.Debug("SVN", "SVNUpgrade -> Start");
      Log.Write.Debug("SVN", "SVNUpgrade -> updating working folder {0} {1} supplied credentials. ", workingFolder, useCredentials ? "using" : "without");

      # region SVN command building
      var arguments = new ContinuaProcessArguments();

      //upgrade
      arguments.Add("upgrade");

      //--quiet
      //print nothing, or only summary information
      arguments.Add("--quiet");

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments,
        null,
        useCredentials); //-r --username --password --non-interactive --config-dir

      #endregion

      try
      {
        //if the working folder is missing, create it!
        if (!Directory.Exists(workingFolder))
        {
          Log.Write.Debug("SVN", "SVNUpgrade -> working folder is missing. Creating '{0}'", workingFolder);
          Directory.CreateDirectory(workingFolder);
        }

        Log.Write.Debug("SVN", "SVNUpgrade -> RunProcess with args {0}", arguments);
        RunProcess(arguments, workingFolder);

        Log.Write.Debug("SVN", "SVNUpgrade -> End");

        return true;
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // The failure is reported as the current operation, and false is returned so callers fall
        // through to their own error handling instead of retrying.
        SetCurrentOperation("An error occurred while upgrading working folder '" + workingFolder + "': " + exception.Message);
        Log.Write.Error("SVN",
                        "An error occurred while upgrading working folder '{0}'. Message: {1}",
                        workingFolder, exception.Message);
        return false;
      }
    }

    /// <summary>
    /// SVNs the depth update.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <param name="depth">The depth.</param>
    /// <param name="allowRetry">if set to <c>true</c> [allow retry].</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <param name="retrying">if set to <c>true</c> [retrying].</param>
    /// <returns><c>true</c> if the update succeeded, <c>false</c> otherwise.</returns>
    private bool SVNDepthUpdate(string workingFolder, string depth, bool allowRetry, bool useCredentials, bool retrying)
    {
      Log.Write.Debug("SVN", "DoDepthUpdate -> Start");
      //If we are retrying for whatever reason - it means that the first time switch failed - possibly because of a login error - use the credentials provided
      if (retrying)
        useCredentials = !useCredentials;
      Log.Write.Debug("SVN", "DoDepthUpdate -> updating cache at '{0}' {1} supplied credentials. Depth is '{2}'. Working folder is {3}. {4}. ", workingFolder, useCredentials ? "using" : "without", depth, workingFolder, retrying ? "Retrying" : "First try");

      # region SVN command building
      var arguments = new ContinuaProcessArguments();

      //update
      arguments.Add("update");

      //--accept
      //Specify automatic conflict resolution action
      //ACTION is one of:
      // 'postpone','p'               : place conflict markers, postpone resolution
      // 'working','mine-conflict'    : select working copy text 
      // 'theirs-conflict'            : select repository version 
      // 'mine-full'                  : select all working copy text 
      // 'theirs-full'                : select all repository version 
      arguments.AddWithValue("--accept", "theirs-full");

      //--force
      //used to synchronise working copies with moved/removed folders from repositories
      arguments.Add("--force");

      //--quiet
      //print nothing, or only summary information
      arguments.Add("--quiet");
      
      //set depth
      arguments.AddWithValue("--set-depth", depth);

      // Externals are ignored unless _externalsOnExternals is set. In that case they are updated
      // along with the working copy.
      if (!_externalsOnExternals)
      {
        //--ignore-externals
        //ignore external definitions 
        arguments.Add("--ignore-externals");
      }

      //PATH
      arguments.Add(".");

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        null,
        useCredentials); //-r --username --password --non-interactive --config-dir

      #endregion

      try
      {
        //if the working folder is missing, create it!
        if (!Directory.Exists(workingFolder))
        {
          Log.Write.Debug("SVN", "DoDepthUpdate -> working folder is missing. Creating '{0}'", workingFolder);
          Directory.CreateDirectory(workingFolder);
        }

        Log.Write.Debug("SVN", "DoDepthUpdate -> RunProcess with args {0}", arguments);
        RunProcess(arguments, workingFolder);

        Log.Write.Debug("SVN", "DoDepthUpdate -> End");

        return true;
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // SVNUpgrade runs before allowRetry is checked, so the upgrade happens even when no retry
        // follows.
        if (exception is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials))
          if (allowRetry)
            return SVNDepthUpdate(workingFolder, depth, false, useCredentials, false);

        if (exception is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials))
          if (allowRetry)
            return SVNDepthUpdate(workingFolder, depth, false, useCredentials, false);

        if (exception is SubversionAuthenticationException && !retrying)
          if (allowRetry)
            try
            {
              // Passes retrying as true, so the credential choice is flipped and a second
              // authentication failure is not retried.
              if (SVNDepthUpdate(workingFolder, depth, true, useCredentials, true))
                return true;
            }
            catch { }

        string retryInfo = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;
        Log.Write.Error("SVN",
                        "An error occurred while updating working folder '{0}' to depth '{1}'{2}. Message: {3}",
                        workingFolder, depth, retryInfo, exception.Message);
        return false;
      }
    }

    /// <summary>
    /// SVNs the update.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <param name="revision">The revision.</param>
    /// <param name="repositoryBaseUrl">The repository base URL.</param>
    /// <param name="allowRetry">if set to <c>true</c> [allow retry].</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <param name="retrying">if set to <c>true</c> [retrying].</param>
    /// <returns><c>true</c> if the update succeeded, <c>false</c> otherwise.</returns>
    private bool SVNUpdate(string workingFolder, string revision, string repositoryBaseUrl, bool allowRetry, bool useCredentials, bool retrying)
    {
      Log.Write.Debug("SVN", "DoUpdate -> Start");
      //If we are retrying for whatever reason - it means that the first time switch failed - possibly because of a login error - use the credentials provided
      if (retrying)
        useCredentials = !useCredentials;
      Log.Write.Debug("SVN", "DoUpdate -> updating cache with url '{0}' {1} supplied credentials. Revision is '{2}'. Working folder is {3}. {4}. ", repositoryBaseUrl, useCredentials ? "using" : "without", revision, workingFolder, retrying ? "Retrying" : "First try");

      # region SVN command building
      var arguments = new ContinuaProcessArguments();

      //update
      arguments.Add("update");

      //--accept
      //Specify automatic conflict resolution action
      //ACTION is one of:
      // 'postpone','p'               : place conflict markers, postpone resolution
      // 'working','mine-conflict'    : select working copy text 
      // 'theirs-conflict'            : select repository version 
      // 'mine-full'                  : select all working copy text 
      // 'theirs-full'                : select all repository version 
      arguments.AddWithValue("--accept", "theirs-full");

      //--force
      //used to synchronise working copies with moved/removed folders from repositories
      arguments.Add("--force");

      //--quiet
      //print nothing, or only summary information
      arguments.Add("--quiet");

      if (!_externalsOnExternals)
      {
        //--ignore-externals
        //ignore external definitions 
        arguments.Add("--ignore-externals");
      }

      //-r
      //ARG (some commands also take 
      //REV1:REV2 or REV without '-r')
      //ARG (some commands also take REV1[:REV2] or
      //REV without '-r')
      arguments.AddWithValue("-r", revision);

      //PATH
      arguments.Add(".");

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        repositoryBaseUrl,
        useCredentials, 
        false,
        null,
        false, 
        revision); //-r --username --password --non-interactive --config-dir

      #endregion

      try
      {
        //if the working folder is missing, create it!
        if (!Directory.Exists(workingFolder))
        {
          Log.Write.Debug("SVN", "DoUpdate -> working folder is missing. Creating '{0}'", workingFolder);
          Directory.CreateDirectory(workingFolder);
        }

        Log.Write.Debug("SVN", "DoUpdate -> RunProcess with args {0}", arguments);
        RunProcess(arguments, workingFolder);

        Log.Write.Debug("SVN", "DoUpdate -> End");

        return true;
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // Upgrade or cleanup happens before the allowRetry test. The single retry sets allowRetry
        // false to stop recursion.
        if (exception is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials))
          if (allowRetry)
            return SVNUpdate(workingFolder, revision, repositoryBaseUrl, false, useCredentials, false);
        if (exception is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials))
          if (allowRetry)
            return SVNUpdate(workingFolder, revision, repositoryBaseUrl, false, useCredentials, false);

        if (exception is SubversionAuthenticationException && !retrying)
          if (allowRetry)
            try
            {
              // Passes retrying as true, so useCredentials is inverted on the retry and no further
              // authentication retry follows.
              if (SVNUpdate(workingFolder, revision, repositoryBaseUrl, true, useCredentials, true))
                return true;
            }
            catch { }

        string retryInfo = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;
        Log.Write.Error("SVN",
                        "An error occurred while updating working folder '{0}' to revision '{1}'{2}. Message: {3}",
                        workingFolder, revision, retryInfo, exception.Message);
        return false;
      }
    }

    /// <summary>
    /// SVNs the validate default branch.
    /// </summary>
    public void SVNValidateDefaultBranch()
    {
      Log.Write.Debug("SVN", "ValidateDefaultBranch -> Start");

      # region SVN command building
      var arguments = new ContinuaProcessArguments();

      //info
      arguments.Add("info");

      //Defaults

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        null,
        true, 
        false, 
        _defaultBranch,
        true); //-r --username --password --non-interactive --config-dir

      #endregion

      Log.Write.Debug("SVN", "ValidateDefaultBranch -> RunProcess with args {0}", arguments);
      try
      {
        // Uses a 30 second timeout here, while the list and status calls pass -1.
        RunProcess(arguments, null, null, 30, null, true);
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // Only a validation failure is turned into a ValidationException naming the branch. Any
        // other Subversion error is rethrown as the mapped exception.
        if (exception is SubversionValidationException)
        {
          string message = @"Cannot find the default branch: " + _defaultBranch;

          Log.Write.Debug("SVN", "ValidateDefaultBranch -> Validation exception: {0}", message);
          throw new ValidationException(message);
        }
        
        Log.Write.Debug("SVN", "ValidateDefaultBranch -> Throwing exception: {0}", exception.Message);
        throw exception;
      }

      Log.Write.Debug("SVN", "ValidateDefaultBranch -> End");
    }

    /// <summary>
    /// SVNs the validate repository URL.
    /// </summary>
    /// <param name="repositoryTimeout">The repository timeout.</param>
    public void SVNValidateRepositoryURL(int repositoryTimeout = -1)
    {
      string message;
      // The address is built before the try, so the catch block can use it in its messages.
      var repositoryURL = BuildRepoURL();
      try
      {
        string infoResult = 
          SVNInfo(
            null,
            null,
            true,
            true,
            null, 
            false,
            true,
            repositoryTimeout);

        // A null or empty info result counts as no response. The ValidationException it throws
        // passes through the catch below unchanged, because it is neither a process nor a
        // Subversion exception.
        if (string.IsNullOrEmpty(infoResult))
        {
          message = @"No response from the Repository URL '" + repositoryURL + "'.";

          Log.Write.Debug("SVN", "ValidateRepositoryURL -> Validation exception: {0}", message);
          throw new ValidationException(message);
        }

        // Looks for the repository-root line under any of the accepted label spellings, because
        // the label depends on the client's output language.
        var urlLine = infoResult.Split(new[] { '\n', '\r' })
          .FirstOrDefault(l => RepositoryRootInDifferentLanguages.Any(x => l.StartsWith(x)));

        string repositoryRootURL = string.IsNullOrEmpty(urlLine) ? string.Empty : urlLine.GetRestAfterFirst(":").Trim().TrimEnd('/');

        //Subversion escapes spaces in the urls it returns, but not when you put them into the info or list, so convert them back
        repositoryURL = repositoryURL.Trim().TrimEnd('/');
        if (repositoryRootURL.Equals(repositoryURL, StringComparison.OrdinalIgnoreCase))
          return;

        // The second comparison uses the escaped form, so a configured address with spaces matches
        // a root reported with %20.
        repositoryURL = Uri.EscapeUriString(repositoryURL);
        if (repositoryRootURL.Equals(repositoryURL, StringComparison.OrdinalIgnoreCase))
          return;
        
        string remainder;
        // Compares only the part before the first "//", which is the scheme. If the schemes differ
        // the check passes without error, because the addresses cannot be compared directly.
        var rootDomain = repositoryURL.SplitOnFirstMatch("//", out remainder);
        var otherDomain = repositoryRootURL.SplitOnFirstMatch("//", out remainder);
        if (!rootDomain.Equals(otherDomain, StringComparison.OrdinalIgnoreCase))
          return;

        message =
          @"The Repository URL '" + repositoryURL +
          @"' does not appear to point to the root of the repository. The repository reports that the root URL is: " +
          repositoryRootURL;

        Log.Write.Debug("SVN", "ValidateRepositoryURL -> Validation exception: {0}", message);
        throw new ValidationException(message);
      }
      catch (Exception exception)
      {
        // Process failures are mapped to Subversion exceptions. A Subversion exception thrown
        // directly is kept as it is. Anything else, including the ValidationExceptions thrown
        // above, is rethrown unchanged.
        SubversionException svnException = exception as ProcessException != null ? HandleProcessException(exception as ProcessException) : exception as SubversionException;

        if (svnException == null)
        {
          Log.Write.Debug("SVN", "ValidateRepositoryURL -> Throwing exception: {0}", exception.Message);
          throw;
        }

        if (svnException is SubversionValidationException)
        {
          message = @"The Repository URL points to an invalid path: " + repositoryURL;

          Log.Write.Debug("SVN", "ValidateRepositoryURL -> Validation exception: {0}", message);
          throw new ValidationException(message);
        }

        if (svnException is SubversionRepositoryConnectionException)
        {
          message = @"Cannot connect to the Repository URL '" + repositoryURL + @"'. Message from Subversion is: " + svnException.Output;

          Log.Write.Debug("SVN", "ValidateRepositoryURL -> Validation exception: {0}", message);
          throw new ValidationException(message);
        }

        Log.Write.Debug("SVN", "ValidateRepositoryURL -> Throwing exception: {0}", svnException.Message);
        throw svnException;
      }
    }

    /// <summary>
    /// SVNs the list.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <param name="relativeUrl">The relative URL.</param>
    /// <param name="recursive">if set to <c>true</c> [recursive].</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <param name="allowRetry">if set to <c>true</c> [allow retry].</param>
    /// <param name="retrying">if set to <c>true</c> [retrying].</param>
    /// <param name="lineIncludeRule">The line include rule.</param>
    /// <param name="revision">The revision.</param>
    /// <returns>The distinct lines of the listing.</returns>
    private IEnumerable<string> SVNList(string workingFolder = null, string relativeUrl = null, bool recursive = false,
                                        bool useCredentials = false, bool allowRetry = true, bool retrying = false, Func<string, bool> lineIncludeRule = null, int revision = -1)
    {
      Log.Write.Debug("SVN", "List -> Start. Repo folder = '{0}'", relativeUrl ?? "(null)");

      #region SVN command building
      var arguments = new ContinuaProcessArguments();

      //list
      arguments.Add("list");

      //Since revNumber is not passed by the "properties tag" do not pass it
      string revisionString = null;
      // Zero or a negative revision leaves revisionString null, so no revision is passed and the
      // listing uses the default revision.
      if (revision > 0)
      {
        revisionString = revision.ToString();
      }

      //Defaults

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        null, 
        true, 
        false, 
        relativeUrl,
        true,
        revisionString); //-r --username --password --non-interactive --config-dir

      //-R
      if (recursive)
        arguments.Add("-R");

      #endregion

      try
      {
        Log.Write.Debug("SVN", "List -> RunProcess with args '{0}'", arguments);
        // The line filter is applied inside RunProcess, so only the included lines reach the
        // split.
        var files = RunProcess(arguments, workingFolder, null, -1, Encoding.Default, true, lineIncludeRule);
        
        // remove duplicates
        return files.SplitWithYield(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Distinct();
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        if (exception is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, useCredentials))
          if (allowRetry)
            return SVNList(workingFolder, relativeUrl, recursive, useCredentials, false, false, lineIncludeRule, revision);

        if (exception is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, useCredentials))
          if (allowRetry)
            return SVNList(workingFolder, relativeUrl, recursive, useCredentials, false, false, lineIncludeRule, revision);

        if (exception is SubversionAuthenticationException && !retrying)
          if (allowRetry)
            try
            {
              // Passes retrying as true, but useCredentials is sent unchanged and SVNList does not
              // invert it. The retry therefore runs with the same credential setting.
              return SVNList(workingFolder, relativeUrl, recursive, useCredentials, true, true, lineIncludeRule, revision);
            }
            catch (Exception)
            {
              // When the original call used credentials, the retry's exception is swallowed and
              // the first exception is logged and thrown instead.
              if (!useCredentials)
                throw;
            }

        Log.Write.Error("SVN",
                        "An error occurred while listing working folder '{0}' and relative path '{1}'. Message: {2}",
                        workingFolder,
                        relativeUrl, exception.Message);
        throw exception;
      }
    }

    /// <summary>
    /// Does the SVN URL point to a file.
    /// </summary>
    /// <param name="url">The URL.</param>
    /// <param name="revision">The revision.</param>
    /// <param name="useCredentials">if set to <c>true</c> [use credentials].</param>
    /// <param name="retrying">if set to <c>true</c> [retrying].</param>
    /// <returns><c>true</c> if the URL points to a file, <c>false</c> otherwise.</returns>
    private bool DoesSVNURLPointToAFile(string url, string revision, bool useCredentials, bool retrying = false)
    {
      Log.Write.Debug("SVN", "DoesSVNURLPointToAFile -> Start. url = '{0}'", url ?? "(null)");

      #region SVN command building
      var arguments = new ContinuaProcessArguments();

      //list
      arguments.Add("list");

      //--depth
      //                                   : limit operation by depth
      //ARG is one of:
      // 'empty'                          : just the target itself
      // 'files'                          : target and any immediate file children
      // 'immediates'                     : target and any immediate children
      // 'infinity'                       : target and all descendants
      arguments.AddWithValue("--depth", "empty");

      //--revision
      //-r --revision ARG                : ARG (some commands also take REV1[:REV2] or REV without '-r')
      arguments.AddWithValue("--revision", revision);

      //--xml
      //machine-readable output
      arguments.Add("--xml");

      //append common arguments (--no-auth-cache;--username --password;--store-passwords --store-auth-creds)
      AppendCommonArguments(
        arguments, 
        url,
        useCredentials, 
        false, 
        null,
        true, 
        revision); //-r --username --password --non-interactive --config-dir

      #endregion

      try
      {
        Log.Write.Debug("SVN", "DoesSVNURLPointToAFile -> RunProcess with args '{0}'", arguments);
        var result = RunProcess(arguments, null, null, -1, Encoding.Default, true);


        var doc = new XmlDocument();
        try
        {
          // Output that is not valid XML becomes an UnexpectedApplicationOutputException carrying
          // the raw output.
          doc.Load(new StringReader(result));
        }
        catch (XmlException xmlException)
        {
          throw new UnexpectedApplicationOutputException(string.Format(@"Unexpected output received from Subversion when loading output with args {0}.", arguments), xmlException, result);
        }

        var listEntryNode = doc.SelectSingleNode("/lists/list/entry");
        // No entry node means nothing was listed at that address, and this is reported as not a
        // file.
        if (listEntryNode == null)
        {
          return false;
        }

        var kindAttribute = listEntryNode.Attributes["kind"];
        var kind = kindAttribute == null ? string.Empty : kindAttribute.Value;
        if (string.IsNullOrEmpty(kind))
        {
          // When the kind attribute is missing, a trailing slash is taken to mean a directory.
          // Otherwise a dot in the last segment is taken to mean a file. For example, build.xml
          // becomes a file and trunk becomes a directory.
          if (url.EndsWith("/"))
            kind = "dir";
          else
          {
            kind = PathUtilities.GetFileName(url).Contains(".") ? "file" : "dir";
            Log.Write.Debug("SVN", "DoesSVNURLPointToAFile -> kind information is missing for path '{0}' in list entry - guessing that it is of kind '{1}'", url, kind);
          }
        }
        return (kind.ToLower() == "file");
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        if (exception is SubversionAuthenticationException && !retrying)
        {
          try
          {
            // The credential choice is flipped here directly, because this method does not invert
            // it on retry.
            return DoesSVNURLPointToAFile(url, revision, !useCredentials, true);
          }
          catch (Exception)
          {
            // When the first attempt used credentials, a failure of the credential-less retry is
            // swallowed and the original mapped exception is thrown.
            if (!useCredentials)
              throw;
          }
        }
        throw exception;
      }
    }

    /// <summary>
    /// SVNs the status.
    /// </summary>
    /// <param name="workingFolder">The working folder.</param>
    /// <returns>The distinct lines of the status output.</returns>
    private IEnumerable<string> SVNStatus(string workingFolder, bool allowRetry = true)
    {
      Log.Write.Debug("SVN", "Status -> Start.");

      #region SVN command building
      var arguments = new ContinuaProcessArguments();

      //status
      arguments.Add("status");

      //--ignore-externals
      //disable processing of externals
      arguments.Add("--ignore-externals");

      #endregion

      string result;
      try
      {
        Log.Write.Debug("SVN", "Status -> RunProcess with args '{0}'", arguments);
        result = RunProcess(arguments, workingFolder, null, -1, Encoding.Default, true);
      }
      catch (ProcessException processException)
      {
        var exception = HandleProcessException(processException);
        // Status always uses credentials for the upgrade and cleanup, and allows one retry.
        if (exception is SubversionUpgradeWorkingCopyException && SVNUpgrade(workingFolder, true))
        {
          if (allowRetry)
            return SVNStatus(workingFolder, false);
        }
        if (exception is SubversionCleanupWorkingCopyException && SVNCleanup(workingFolder, true, true))
        {
          if (allowRetry)
            return SVNStatus(workingFolder, false);
        }
        Log.Write.Debug("SVN", "Status -> Throwing exception: {0}", processException.Message);
        // Rethrows the original ProcessException, not the mapped Subversion exception.
        throw;
      }

      // Split and Distinct are deferred, and Count enumerates the sequence once just for the log.
      // Callers enumerate it again.
      var returnValue = result.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Distinct();
      Log.Write.Debug("SVN", "Status -> RunProcess number of lines in output is {0}", returnValue.Count());

      return returnValue;
    }
    #endregion
  }
}
