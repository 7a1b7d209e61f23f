/*
 * Keeps a bzr checkout of one Bazaar branch in the repository cache folder and reads its history
 * through the bzr executable. InitialiseRepository empties the folder and checks out.
 * GetNewChangesets pulls, then asks log for XML from the revision after the context's
 * LastChangeSetID. ParseLogXML builds the changesets and raises LastChangeSetID to the highest
 * numeric revno seen, which sets where the next poll starts. UpdateToChangeset moves the checkout
 * to one changeset's revision. Checkout, pull and update each break a held lock and retry once,
 * and buildRepoURL puts the credentials into the URL.
 */
using Continua.Common;
using Continua.Common.Exceptions;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.SourceFiles;
using Continua.Modules.Builds.Repositories.Caching;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Common;
using Continua.Properties;
using Continua.Properties.PlugIns;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Continua.Modules.Builds.Repositories.PlugIns
{
  [Serializable]
  [PlugIn("Version Control", "Bazaar", HelpUrlKey = "BazaarRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
  public class BazaarRepositoryPlugIn : VersionControlPlugIn
  {
    #region Constructors

    public BazaarRepositoryPlugIn()
    {
    }

    #endregion

    #region Plugin Properties
    /// <summary>
    /// Only a value containing // gets credentials inserted by buildRepoURL; any other value, such
    /// as a local path, is passed to bzr unchanged.
    /// </summary>
    [PlugInProperty("Location", "Repository URL", Description = "URL or path to Bazaar repository", PlaceHolderText = "http://bzr-project.example.com/foo.dev/", MaxLength = 1024, IsRequired = true, IsIdentifying = true,
                                 Protected = "Changing the Repository URL will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
    public string RepositoryURL { get; set; }

    [PlugInProperty("Credentials", "Username", Description = "The username to connect to the remote Bazaar repository.")]
    public string UserName { get; set; }

    /// <summary>
    /// Holds the encrypted value after SetPropertyValue; buildRepoURL and GetPassword decrypt it
    /// when needed.
    /// </summary>
    [PlugInProperty("Credentials", Description = "The password to connect to the remote Bazaar repository.", Type = PlugInPropertyType.Password)]
    public string Password { get; set; }
    #endregion

    #region Properties

    /// <summary>
    /// This is also the executable the default property collectors search for.
    /// </summary>
    public override string ExecutableFileName
    {
      get { return "bzr.exe"; }
    }

    public override string PropertyCollectorPattern
    {
      get { return "^bazaar\\..*"; }
    }

    #endregion

    #region Methods

    public override string GetRepoUrl()
    {
      return RepositoryURL;
    }

    public override string GetDescription()
    {
      return "Bazaar plugin";
    }

    public override string GetRepoTypeName()
    {
      return "Bazaar";
    }

    /// <summary>
    /// Runs bzr info against the URL with credentials, with a limit of 30 passed to TryRunProcess.
    /// On failure, the standard error has every bzr: prefix removed and becomes a
    /// ValidationException. A Win32Exception from starting the process is reported as the
    /// executable not being found.
    /// </summary>
    public override bool Validate(IRepositoryExecutionContext context)
    {
      string url = buildRepoURL();

      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("info");
      arguments.Add(url, Password != null);
      string standardErrorOutput;
      bool success = false;

      try {
        success = TryRunProcess(context, arguments, out standardErrorOutput, 30);
        if (!success) {
          standardErrorOutput = standardErrorOutput.Replace("bzr: ", "");
          throw new ValidationException(standardErrorOutput);
        }
      } catch (Win32Exception) {
        throw new ValidationException("Windows cannot find the executable: " + ExecutableFileName);
      }

      return success;
    }

    /// <summary>
    /// At most two attempts are made. The first lock failure breaks the lock and recurses with
    /// retrying set; any other error, or a lock failure on the retry, is rethrown.
    /// </summary>
    private void Checkout(IRepositoryExecutionContext context, String workingDirectory, bool retrying = false)
    {

      // A folder that already holds .bzr counts as checked out and is left alone, so a repeated
      // call does nothing.
      if (Directory.Exists(Path.Combine(workingDirectory, ".bzr"))) {
        //if we don't throw the error, the loop calls Checkout again immediately, causing an empty
        //log repo to be detected and back into this. I have no idea why this occurs randomly, hence whack-a-mole.
        return;
      }

      if (!Directory.Exists(workingDirectory)) {
        Directory.CreateDirectory(workingDirectory);
      }

      string url = buildRepoURL();

      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("checkout");
      arguments.Add("-q");
      arguments.Add(url, Password != null);
      arguments.Add(workingDirectory, QuoteType.SingleAndDoubleIfNeeded, false);
      try {
        RunProcess(context, arguments);
      } catch (ProcessException e) {
        if (!retrying && e.Message.Contains("ERROR: Could not acquire lock")) {
          BreakLock(context, workingDirectory);
          Checkout(context, workingDirectory, true);
        } else {
          throw;
        }
      }
    }

    /// <summary>
    /// CreateFolderIfMissing runs after cleaning, so Checkout always gets an existing folder
    /// whether or not one was there before.
    /// </summary>
    public override bool InitialiseRepository(IRepositoryExecutionContext context, RepositoryCache cache)
    {
      //Clean up the cache folder
      //Bazaar doesn't like having an existing folder
      if (Directory.Exists(cache.Folder)) {
        cache.Clean(true);
      }

      cache.CreateFolderIfMissing();

      //Checkout the source code
      Checkout(context, cache.Folder, false);
      return true;
    }

    /// <summary>
    /// True only when both the cache folder and its .bzr subfolder exist; the folder's contents are
    /// not otherwise checked.
    /// </summary>
    public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, RepositoryCache cache)
    {

      if (!Directory.Exists(cache.Folder)) {
        return false;
      }

      if (!Directory.Exists(Path.Combine(cache.Folder, ".bzr"))) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Moves the cached checkout to the changeset's VCSRevision with update -r; the folder is
    /// quoted only when needed.
    /// </summary>
    public override bool UpdateToChangeset(IRepositoryExecutionContext context, RepositoryCache cache, Changeset changeset)
    {
      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("update");
      arguments.Add(cache.Folder, QuoteType.SingleAndDoubleIfNeeded, false);
      arguments.Add("-r");
      arguments.Add(changeset.VCSRevision);

      try {
        RunProcess(context, arguments);
      } catch (ProcessException e) {
        // After breaking the lock the update is retried once; a second failure is thrown.
        if (e.Message.Contains("ERROR: Could not acquire lock")) {
          BreakLock(context, cache.Folder);
          RunProcess(context, arguments);
        } else {
          throw;
        }
      }
      return true;
    }

    /// <summary>
    /// Both patterns carry a re: prefix and match names beginning with .bzr, marking Bazaar's
    /// metadata folder and ignore file as ignored in the cache.
    /// </summary>
    public override List<string> GetCacheIgnorePatterns()
    {
      return new List<string> {"re:^\\.bzr", "re:^\\.bzrignore"};
    }

    #region VCS Prep

    /// <summary>
    /// No branch location appears in the arguments; only the folder handed to RunProcess identifies
    /// whose lock is broken.
    /// </summary>
    private void BreakLock(IRepositoryExecutionContext context, string cacheFolder)
    {
      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("break-lock");
      arguments.Add("--force");
      arguments.Add("-q");
      RunProcess(context, arguments, cacheFolder);
    }

    /// <summary>
    /// Pulls from the URL with credentials into the cache folder named by -d. A lock failure is
    /// handled as in Checkout: break the lock, retry once, then rethrow.
    /// </summary>
    private void Pull(IRepositoryExecutionContext context, RepositoryCache cache, bool retrying = false)
    {
      string url = buildRepoURL();
      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("pull");
      arguments.Add("-q");
      arguments.AddWithValue("-d", cache.Folder, QuoteType.SingleAndDoubleIfNeeded);
      arguments.Add(url, Password != null);

      try {
        RunProcess(context, arguments, cache.Folder);
      } catch (ProcessException e) {
        if (!retrying && e.Message.Contains("ERROR: Could not acquire lock")) {
          BreakLock(context, cache.Folder);
          Pull(context, cache, true);
        } else {
          throw;
        }
      }
    }

    #endregion

    public override IEnumerable<Changeset> GetNewChangesets(IRepositoryExecutionContext context, RepositoryCache cache, IChangesetFactory factory)
    {

      var changesets = new List<Changeset>();

      // Pull runs first so the log below covers revisions that reached the remote since the last
      // poll.
      Pull(context, cache); //ensures bzr never fails this
      ProcessArguments arguments = new ProcessArguments();
      arguments.Add("log");
      // The log is read from the local cache folder, not from the remote URL.
      arguments.Add(cache.Folder, QuoteType.AutoSingle, Password != null);
      //output changed files
      arguments.Add("-v");
      arguments.Add("-q");
      arguments.Add("--xml");

      //Get the latest log starting from the last changeset we logged
      //there is a magic changesetid of -1 to just get the latest
      if (context.LastChangeSetID == -1) {
        arguments.AddWithValue("-r", "-1", QuoteType.None);
      } else {
        // Otherwise the range is open-ended from the next revision. For example, a LastChangeSetID
        // of 41 gives -r 42.., which is every revision from 42 to the tip.
        string revDescription = String.Format("{0}..", context.LastChangeSetID+1);
        arguments.AddWithValue("-r", revDescription, QuoteType.None);
      }

      // A failure whose message contains does not exist in branch is swallowed, and the poll
      // returns the empty list. Anything else, including the parser's
      // UnexpectedApplicationOutputException, is rethrown.
      try {
        string standardOutput = RunProcess(context, arguments);
        changesets = ParseLogXML(context, cache.Folder, standardOutput, factory);
      } catch(Exception e){
        if(!e.Message.Contains("does not exist in branch")){
          throw;
        }
      }
      return changesets;
    }

    public override IEnumerable<PropertyCollector> GetDefaultCollectors()
    {
      return new[] {
        new PropertyCollector(
          new Guid("{85B91DDD-09E4-4E71-9A78-4D0F1BF674A8}"),
          "Bazaar.Default",
          "Default property collector for Bazaar DVCS.",
          new PathFinderPlugIn {
            Executable = ExecutableFileName,
            PropertyName = "Path",
            SearchPaths = new[] {
              "%PATH%",
              @"%PROGRAMFILES%\Bazaar",
              @"%PROGRAMFILES(x86)%\Bazaar",
              @"%PROGRAMFILES%\Bazaar\bin",
              @"%PROGRAMFILES(x86)%\Bazaar\bin"
            }
          }, PropertyCollectorRunOn.Any
          ), new PropertyCollector(
          new Guid("{7C8E1EAD-27EE-4D80-8384-9AC886D912DB}"),
          "Bazaar.Default",
          "Default property collector for Bazaar DVCS.",
          new PathFinderPlugIn {
            Executable = ExecutableFileName,
            PropertyName = "Path",
            SearchPaths = new[] {
              "%PATH%",
              @"%PROGRAMFILES%\Bazaar",
              @"%PROGRAMFILES(x86)%\Bazaar",
              @"%PROGRAMFILES%\Bazaar\bin",
              @"%PROGRAMFILES(x86)%\Bazaar\bin"
            }
          }, PropertyCollectorRunOn.Windows
          )
      };
    }

    #endregion

    #region Private Methods

    private List<Changeset> ParseLogXML(IRepositoryExecutionContext context, string workingDirectory, string xml, IChangesetFactory factory)
    {
      List<Changeset> changesets = new List<Changeset>();

      // Any failure inside, empty or malformed XML included, is wrapped in
      // UnexpectedApplicationOutputException with the original as the inner exception.
      try {

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xml);

        XmlNodeList changesetNodes = xmlDoc.SelectNodes("/logs/log");

        foreach (XmlNode changesetNode in changesetNodes) {
          // Every child of a log is optional. A missing revno, committer, message or branch-nick
          // stays empty, and a missing timestamp stays at SqlDateTime.MinValue, the earliest SQL
          // datetime.
          string revision = String.Empty;
          string committer = String.Empty;
          string message = String.Empty;
          DateTime timestamp = (DateTime)SqlDateTime.MinValue;
          string branchName = String.Empty;

          if (changesetNode.SelectSingleNode("revno") != null) {
            revision = changesetNode.SelectSingleNode("revno").InnerText;
          }
          if (changesetNode.SelectSingleNode("committer") != null) {
            committer = changesetNode.SelectSingleNode("committer").InnerText;
          }
          if (changesetNode.SelectSingleNode("message") != null) {
            message = changesetNode.SelectSingleNode("message").InnerText;
            // InnerText is already unescaped, so angle brackets are turned back into entities
            // before storing; for example, a<b becomes a&lt;b.
            message = message.Replace("<", "&lt;");
            message = message.Replace(">", "&gt;");
          }
          if (changesetNode.SelectSingleNode("timestamp") != null) {
            // DateTime.Parse uses the current culture. ToUniversalTime then converts the result,
            // treating a value without an offset as local time.
            timestamp = DateTime.Parse(changesetNode.SelectSingleNode("timestamp").InnerText).ToUniversalTime();
          }
          if (changesetNode.SelectSingleNode("branch-nick") != null) {
            branchName = changesetNode.SelectSingleNode("branch-nick").InnerText;
          }

          // The branch nick, not the repository URL, becomes the changeset's branch name.
          var c = factory.Create(branchName, committer, timestamp, revision, message, null, true);

          // The // step finds file elements at any depth under affected-files. Each file's parent
          // element name, such as added or modified, is its action, and every file gets the log's
          // revno as its version.
          XmlNodeList fileNodes = changesetNode.SelectNodes("affected-files//file");
          foreach (XmlNode fileNode in fileNodes) {
            var rawFile = fileNode.InnerText;
            var rawAction = fileNode.ParentNode.LocalName;
            var parsedAction = ParseActionName(rawAction);
            string file = PathUtilities.GetFileName(rawFile);
            string dir = PathUtilities.GetDirectoryName(rawFile);
            c.Files.Add(new SourceFile(c, workingDirectory, dir, file, timestamp, revision, parsedAction, rawAction, committer));
          }

          changesets.Add(c);
          //hack to ensure bzr is never at 0 or -1 
          int changesetId;
          // Dotted revnos such as 3.1.2 fail TryParse and leave LastChangeSetID unchanged.
          // Otherwise it only grows; for example, revnos 42 then 43 leave it at 43.
          if (Int32.TryParse(revision, out changesetId) && changesetId > context.LastChangeSetID) {
            context.LastChangeSetID = changesetId;
          }
        }

      } catch (Exception e) {
        throw new UnexpectedApplicationOutputException("The output from Bazaar was not in the expected format.", e);
      }
      return changesets;
    }

    /// <summary>
    /// Matching is case-sensitive; null, empty and any name other than added, modified or removed
    /// give Unknown.
    /// </summary>
    private RepositoryAction ParseActionName(string rawAction)
    {

      if (!String.IsNullOrEmpty(rawAction)) {
        switch (rawAction) {
          case "added":
            return RepositoryAction.Add;
          case "modified":
            return RepositoryAction.Modify;
          case "removed":
            return RepositoryAction.Delete;
          default:
            return RepositoryAction.Unknown;
        }
      }
      return RepositoryAction.Unknown;

    }

    private string buildRepoURL()
    {
      string url = "";
      if (RepositoryURL.Contains("//")) {
        //This is a pretty rubbish way of generating the url, but I don't think there's a standard way to do this type of thing
        //I'm sure password is optional
        Match matches = Regex.Match(RepositoryURL, @"(.+)://(.+)");
        string protocol = matches.Groups[1].ToString();
        string nakedUrl = matches.Groups[2].ToString();

        string passwordPart = Password == null ? "" : ":" + Uri.EscapeDataString(Password.Decrypt());
        //I'm sure username is optional
        string usernamePart = UserName == null ? "" : String.Format("{0}{1}@", Uri.EscapeDataString(UserName), passwordPart);

        url = String.Format("{0}://{1}{2}", protocol, usernamePart, nakedUrl);
      } else {
        url = RepositoryURL;
      }
      return url;
    }

    #endregion

    #region Passwords

    /// <summary>
    /// Decrypts the value that SetPropertyValue encrypted.
    /// </summary>
    public override string GetPassword()
    {
      return Password.Decrypt();
    }

    public override bool GetPropertyValue(string propertyName, out string value)
    {
      // Case-insensitive match that never returns the real value: ten asterisks when a password is
      // set, empty otherwise.
      if (propertyName.Equals("Password", StringComparison.InvariantCultureIgnoreCase)) {
        if (!string.IsNullOrEmpty(Password)) {
          value = "**********";
        } else {
          value = string.Empty;
        }
        return true;
      }

      return base.GetPropertyValue(propertyName, out value);
    }

    public override bool SetPropertyValue(string propertyName, string value)
    {
      // Case-sensitive match; the incoming text is encrypted before it is stored, and every other
      // name goes to the base setter.
      if (propertyName.Equals("Password")) {
        Password = value.Encrypt();
        return true;
      }

      return base.SetPropertyValue(propertyName, value);
    }

    #endregion
  }
}
