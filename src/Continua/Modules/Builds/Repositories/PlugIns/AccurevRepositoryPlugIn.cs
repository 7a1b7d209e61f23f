/*
 * Connects builds to an AccuRev depot and stream by running the accurev executable. Every argument
 * list begins with the command name and, when Server is set, the -H host. Each repository entry
 * point logs in first. After that, InitialiseRepository clears the cache folder, UpdateToChangeset
 * pops the stream into it, and GetNewChangesets runs hist with XML output from the context's last
 * changeset time. ParseOutput turns each hist transaction into one changeset whose files come from
 * its version elements, all sharing the transaction's action. The password is kept encrypted and
 * is only ever shown masked.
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
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Continua.Modules.Builds.Repositories.PlugIns
{
  public class AccurevRepositoryPlugIn : VersionControlPlugIn
  {
    #region Constructors

    public AccurevRepositoryPlugIn()
    {
    }

    #endregion

    #region Plugin Properties

    /// <summary>
    /// Server also serves as the repository URL and as the -H value for every command; the
    /// placeholder shows the host:port form.
    /// </summary>
    [PlugInProperty("Server", "Server", Description = "Accurev server name must include port",
                   PlaceHolderText = "servername:1234", Validation = PluginValidationType.AccurevServer, IsRequired = true,
                   IsIdentifying = true,
                   Protected = "Changing the Server name will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
    public string Server { get; set; }

    [PlugInProperty("Server", Description = "The username to connect to the Accurev server.", CustomValidationRegex = @"^[A-Za-z][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = " must start with a letter and can only contain letters, numbers and the following special characters: - _ . + @ and [space].", MaxLength = 96)]
    public string UserName { get; set; }

    /// <summary>
    /// Holds encrypted text once set through SetPropertyValue; GetPassword decrypts it.
    /// </summary>
    [PlugInProperty("Server", Description = "The password to connect to the Accurev server.", Type = PlugInPropertyType.Password, MaxLength = 19)]
    public string Password { get; set; }

    [PlugInProperty("Location", "Depot", CustomValidationRegex = @"^[^0-9.][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = @"^[^0-9.][A-Za-z0-9-_.+@ ]*$", MaxLength = 79, IsIdentifying = true,
                   Protected = "Changing the Depot will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
    public string Depot { get; set; }

    [PlugInProperty("Location", "Stream", CustomValidationRegex = @"^[^0-9.][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = @"^[^0-9.][A-Za-z0-9-_.+@ ]*$", MaxLength = 79, IsIdentifying = true,
                   Protected = "Changing the Stream will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
    public string Stream { get; set; }
    #endregion

    #region Properties

    /// <summary>
    /// This is also the executable the default property collectors search for.
    /// </summary>
    public override string ExecutableFileName
    {
      get { return "accurev.exe"; }
    }

    public override string PropertyCollectorPattern
    {
      get { return "^accurev\\..*"; }
    }

    #endregion

    #region Methods

    public override string GetRepoUrl()
    {
      return Server;
    }

    public override string GetDescription()
    {
      return "Accurev plugin";
    }

    public override string GetRepoTypeName()
    {
      return "Accurev";
    }

    /// <summary>
    /// Runs the login arguments through TryRunProcess with a limit of 30. On failure the standard
    /// error text becomes a ValidationException, so a normal return is always true.
    /// </summary>
    public override bool Validate(IRepositoryExecutionContext context)
    {
      ProcessArguments arguments = loginArgs();

      string standardErrorOutput;
      bool success = TryRunProcess(context, arguments, out standardErrorOutput, 30);
      if (!success) {
        throw new ValidationException(standardErrorOutput);
      }

      return success;
    }

    /// <summary>
    /// Each public repository operation calls this before any other accurev command, so a failed
    /// login stops the operation with whatever RunProcess raises.
    /// </summary>
    private void Login(IRepositoryExecutionContext context, RepositoryCache cache)
    {
      RunProcess(context, loginArgs());
    }

    public override bool InitialiseRepository(IRepositoryExecutionContext context, RepositoryCache cache)
    {

      //Clean up the cache folder
      //Accurev doesn't like having an existing folder
      if (Directory.Exists(cache.Folder)) {
        // Clean(true) runs only when the folder already exists; the folder is not recreated here,
        // and login follows whether or not anything was cleaned.
        cache.Clean(true);
      }
      Login(context, cache);
      return true;
    }

    public override bool UpdateToChangeset(IRepositoryExecutionContext context, RepositoryCache cache, Changeset changeset)
    {
      Login(context, cache);

      //This will delete and re-populate the folder
      //so we're putting the latest from accurev
      pop(context, cache.Folder);
      return true;
    }

    public override IEnumerable<Changeset> GetNewChangesets(IRepositoryExecutionContext context,
                                                            RepositoryCache cache, IChangesetFactory factory)
    {
      Login(context, cache);

      List<Changeset> changesets = new List<Changeset>();

      // On the first poll no previous time is recorded, so the window starts one minute before
      // now, converted to UTC, and LastChangeSetID is set to 1. Only transactions from that point
      // on are then requested by hist.
      if (!context.LastChangeSetDateTime.HasBeenSet()) {
        context.LastChangeSetDateTime = DateTime.Now.AddMinutes(-1).ToUniversalTime();
        context.LastChangeSetID = 1;
      }

      // hist reads LastChangeSetDateTime from the context, so the defaulting above must run first.
      // The cache folder is passed on as each parsed file's working directory.
      string standardOutput = hist(context);
      changesets = ParseOutput(standardOutput, factory, cache.Folder);

      return changesets;
    }

    public override IEnumerable<PropertyCollector> GetDefaultCollectors()
    {
      // Returns two collectors with the same name, executable and search order: %PATH% first, then
      // the AccuRev bin folders under both Program Files roots. They differ only in GUID and in
      // the run-on setting, Any versus Windows. The location found is stored in the Path property.
      return new[] {
        new PropertyCollector(
          new Guid("{2DBE2112-7799-4A94-87EC-518357D98614}"),
          "AccuRev.Default",
          "Default property collector for AccuRev VCS.",
          new PathFinderPlugIn {
            Executable = ExecutableFileName,
            PropertyName = "Path",
            SearchPaths = new[] {
              "%PATH%",
              @"%PROGRAMFILES%\AccuRev\bin",
              @"%PROGRAMFILES(x86)%\AccuRev\bin"
            }
          }, PropertyCollectorRunOn.Any
          ), new PropertyCollector(
          new Guid("{393C5975-773A-493B-B734-EB031C778846}"),
          "AccuRev.Default",
          "Default property collector for AccuRev VCS.",
          new PathFinderPlugIn {
            Executable = ExecutableFileName,
            PropertyName = "Path",
            SearchPaths = new[] {
              "%PATH%",
              @"%PROGRAMFILES%\AccuRev\bin",
              @"%PROGRAMFILES(x86)%\AccuRev\bin"
            }
          }, PropertyCollectorRunOn.Windows
          )
      };
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Applies the files in the named stream to the named workspace.  
    /// Files in the workspace will be overwritten with the depot version!
    /// </summary>
    private string pop(IRepositoryExecutionContext context, string workingDirectory)
    {
      // Starts from baseArgs, so the command word and optional -H host come first. Stream and the
      // target folder are quoted only when they need it.
      ProcessArguments arguments = baseArgs("pop");
    

      arguments.Add("-R");
      arguments.Add("-O");
      arguments.AddWithValue("-v", Stream, QuoteType.SingleAndDoubleIfNeeded);
      arguments.AddWithValue("-L", workingDirectory, QuoteType.SingleAndDoubleIfNeeded);
      arguments.Add("-fx");

      //this all doesnt exist in the working folder, so pop it all
      arguments.Add(@"\.\");
      return RunProcess(context, arguments);
    }

    private string hist(IRepositoryExecutionContext context)
    {
      ProcessArguments arguments = baseArgs("hist");

      arguments.AddWithValue("-p", Depot, QuoteType.SingleAndDoubleIfNeeded);
      arguments.AddWithValue("-s", Stream, QuoteType.SingleAndDoubleIfNeeded);
      // The range runs from LastChangeSetDateTime up to now, written as year/month/day and 24-hour
      // time. The invariant culture keeps the format independent of the machine's locale. The
      // value is written as stored, which is UTC when GetNewChangesets set it.
      arguments.AddWithValue("-t", string.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss}-now", context.LastChangeSetDateTime), QuoteType.SingleAndDoubleIfNeeded);
      arguments.Add("-fx");
      return RunProcess(context, arguments);
    }

    #region Arguments

    /// <summary>
    /// The command word always comes first, then -H with Server only when Server is non-empty, so
    /// an empty Server adds no host option at all.
    /// </summary>
    private ProcessArguments baseArgs(string command)
    {
      ProcessArguments arguments = new ProcessArguments();

      arguments.Add(command);
      if (!string.IsNullOrEmpty(Server)) {
        arguments.AddWithValue("-H", Server, QuoteType.SingleAndDoubleIfNeeded);
      }
      return arguments;
    }

    #endregion

    #endregion

    #region Private Methods

    private List<Changeset> ParseOutput(string output, IChangesetFactory factory, string workingDirectory)
    {
      List<Changeset> changesets = new List<Changeset>();

      XmlDocument xmlDoc = new XmlDocument();
      // LoadXml throws an XmlException for empty or malformed output; nothing here catches it, so
      // it reaches the caller of GetNewChangesets.
      xmlDoc.LoadXml(output);

      // The path is relative to the document, so only transaction elements directly under the
      // AcResponse root are read; no matches yields an empty list.
      XmlNodeList changesetNodes = xmlDoc.SelectNodes("AcResponse/transaction");

      // Each transaction must carry user, time, id and type attributes. A missing one makes the
      // attribute indexer return null, and the InnerText access then throws.
      foreach (XmlNode changesetNode in changesetNodes) {

        //Parse out the stuff common to all 'files' in a changeset
        string user = changesetNode.Attributes["user"].InnerText;
        DateTime dateTime = UnixTimeToDateTime(changesetNode.Attributes["time"].InnerText);
        string revision = changesetNode.Attributes["id"].InnerText;

        //Changeset type mapped to parseaction
        string changesetType = changesetNode.Attributes["type"].InnerText;
        // One action is derived from the transaction type and given to every file in the
        // transaction, while the raw type text is kept on each file too.
        RepositoryAction action = ParseActionName(changesetType);

        string comment = "";
        // The comment element is optional; without it the changeset gets an empty string.
        if (changesetNode.SelectSingleNode("comment") != null) {
          comment = changesetNode.SelectSingleNode("comment").InnerText;
        }

        //Files can have become children of existing dirs, or have created new dirs. 
        //Directories are also tracked as individual 'files' in the changeset XML, so we just use
        //Path <name> elements

        Changeset c = factory.Create(Stream, user, dateTime, revision, comment, null, true);

        // Each version element becomes one SourceFile. Its virtual attribute is the file version,
        // its path is split by PathUtilities into directory and name, and the transaction's time
        // and user are reused.
        XmlNodeList versionNodes = changesetNode.SelectNodes("version");
        foreach (XmlNode versionNode in versionNodes) {
          string virtualVersion = (versionNode.Attributes["virtual"].InnerText);
          string path = (versionNode.Attributes["path"].InnerText);
          string fileName = PathUtilities.GetFileName(path);
          string dir = PathUtilities.GetDirectoryName(path);
          c.Files.Add(new SourceFile(c, workingDirectory, dir, fileName, dateTime, virtualVersion, action, changesetType, user));
        }
        changesets.Add(c);
      }
      return changesets;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: add, keep and defunct map to Add, Modify and Delete.
    /// Any other type, including a differently cased one, gives Unknown.
    /// </summary>
    private RepositoryAction ParseActionName(string name)
    {
      switch (name) {
        case "add":
          return RepositoryAction.Add;
        case "keep":
          return RepositoryAction.Modify;
        case "defunct":
          return RepositoryAction.Delete;
        default:
          return RepositoryAction.Unknown;
      }
    }

    /// <summary>
    /// Utility method to convert a Unix time (seconds since 01/Jan/1970) into a datetime
    /// </summary>
    /// <param name="text">The unix timestamp as a string</param>
    private static DateTime UnixTimeToDateTime(string text)
    {
      // Unix timestamp is seconds past epoch  
      DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      // Parsing uses the invariant culture and accepts fractions. For example, text of 90 yields
      // the epoch plus 90 seconds in UTC, while non-numeric text throws a FormatException.
      double unix = double.Parse(text, CultureInfo.InvariantCulture);
      return epoch.AddSeconds(unix);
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
      // The name match ignores case, and the real value is never returned. A set password reads as
      // ten asterisks, an unset one as empty, and true reports that the name was handled.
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
      // This comparison is case-sensitive, so only the exact name Password is encrypted before
      // storing; every other name goes to the base setter.
      if (propertyName.Equals("Password")) {
        Password = value.Encrypt();
        return true;
      }

      return base.SetPropertyValue(propertyName, value);
    }

    #endregion
  }

}
