/*
 * Connects AccuRev version control to the build system by running the accurev executable with
 * argument lists built from the configured server, credentials, depot and stream. Each repository
 * operation first runs a login command built by LoginArgs. Updates then run pop into the cache
 * folder, and polling runs hist with XML output and turns each transaction into a changeset with
 * its files. Polling needs a start time in the context, and the first poll uses one minute before
 * now. The password property holds encrypted text, which is decrypted when login arguments are
 * built and when GetPassword is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Continua.Modules.Builds.Repositories
{
    public class AccurevRepositoryPlugIn : VersionControlPlugIn, IFileAwareRepositoryPlugIn
    {
        public AccurevRepositoryPlugIn()
        {
        }
        #region Properties

        /// <summary>
        /// IsIdentifying ties the repository's identity to this value. It is also returned as the
        /// repository URL and passed with -H on every command when it is not empty.
        /// </summary>
        [PlugInProperty("Server", "Server",
            Description = "Accurev server name must include port",
            PlaceHolderText = "servername:1234",
            Validation = PluginValidationType.ServerAndPort,
            IsRequired = true, IsIdentifying = true, Protected = "Changing the Server name will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Server { get; set; }

        [PlugInProperty("Server", Description = "The username to connect to the Accurev server.", IsUserNameField = true, CustomValidationRegex = "^[A-Za-z][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = " must start with a letter and can only contain letters, numbers and the following special characters: - _ . + @ and [space].", MaxLength = 96)]
        public string UserName { get; set; }

        /// <summary>
        /// Holds the encrypted form set through SetProtectedPropertyValue, so code that needs the
        /// real password must call Decrypt, as LoginArgs and GetPassword do.
        /// </summary>
        [PlugInProperty("Server", Description = "The password to connect to the Accurev server.", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, MaxLength = 19)]
        public string Password { get; set; }

        /// <summary>
        /// The pattern rejects a leading digit or dot, and the validation message shown to users is
        /// the pattern text itself.
        /// </summary>
        [PlugInProperty("Location", "Depot", CustomValidationRegex = "^[^0-9.][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = "^[^0-9.][A-Za-z0-9-_.+@ ]*$", MaxLength = 79, IsIdentifying = true,
            Protected = "Changing the Depot will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Depot { get; set; }

        [PlugInProperty("Location", "Stream", CustomValidationRegex = "^[^0-9.][A-Za-z0-9-_.+@ ]*$", CustomValidationMessage = "^[^0-9.][A-Za-z0-9-_.+@ ]*$", MaxLength = 79, IsIdentifying = true,
            Protected = "Changing the Stream will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Stream { get; set; }

        public override string ExecutableFileName => "accurev.exe";

        /// <summary>
        /// Regex matching property names that begin with "accurev.", such as "accurev.Path".
        /// </summary>
        public override string PropertyCollectorPattern => "^accurev\\..*";

        #endregion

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

        #region Repository methods

        /// <summary>
        /// Validation runs only the login command. A failed run throws ValidationException carrying
        /// the process output, so the method returns true or throws and never returns false.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            var loginArgs = LoginArgs();
            string output;
            var result = TryRunProcess(context, loginArgs, out output);
            if (!result)
            {
                throw new ValidationException(output);
            }
            return result;
        }

        private void Login(IRepositoryExecutionContext context)
        {
            var loginArgs = LoginArgs();

            //Can't use TryRunProcess as it will end up with the password being repeated in the log
            RunProcess(context, loginArgs);
        }

        /// <summary>
        /// The cache folder is cleaned before login only if it already exists, so a first run with
        /// no folder goes straight to logging in.
        /// </summary>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (Directory.Exists(cache.Folder))
            {
                context.SetCurrentOperation("Cleaning working folder");
                cache.Clean(true);
            }

            context.SetCurrentOperation("Logging into Accurev");
            Login(context);

            return true;
        }

        /// <summary>
        /// The changeset supplies only the revision shown in the status text. The workspace
        /// contents come from pop on the configured stream.
        /// </summary>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            context.SetCurrentOperation(String.Format("Updating workspace to changeset with revision '{0}'",
                changeset.VCSRevision));

            var loginArgs = LoginArgs();

            //Can't use TryRunProcess as it will end up with the password being repeated in the log
            RunProcess(context, loginArgs, null, null, -1, -1, null, null, null, false);

            // Pop must follow the login above, because it runs as a separate process that relies
            // on the session that login created.
            Pop(context, cache.Folder);

            return true;
        }

        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context,
            IRepositoryCache cache)
        {
            context.SetCurrentOperation("Logging into Accurev");
            
            var loginArgs = LoginArgs();

            //Can't use TryRunProcess as it will end up with the password being repeated in the log

            RunProcess(context, loginArgs);

            // On the first poll there is no previous time, so the history window starts one minute
            // before now in UTC and the last ID is set to 1. Only transactions from that last
            // minute are returned.
            if (!context.LastChangeSetDateTime.HasBeenSet())
            {
                context.LastChangeSetDateTime = DateTime.Now.AddMinutes(-1).ToUniversalTime();
                context.LastChangeSetID = 1;
            }

            context.SetCurrentOperation("Getting changesets from transaction history");
            // The hist output is XML because Hist passes -fx, and ParseOutput depends on that
            // format.
            var output = Hist(context);

            return ParseOutput(output, context, cache.Folder);
        }
        #endregion

        /// <summary>
        /// Two definitions share a name but have distinct GUIDs: one runs on agents and one on the
        /// server. Both look for accurev.exe on PATH first, then in the AccuRev bin folder under
        /// both Program Files locations.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{2DBE2112-7799-4A94-87EC-518357D98614}"), "AccuRev.Default",
                    "Default property collector for AccuRev VCS.",
                    new PathFinderPlugIn
                    {
                        Executable = "accurev.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PATH%",
                            "%PROGRAMFILES%\\AccuRev\\bin",
                            "%PROGRAMFILES(x86)%\\AccuRev\\bin"}
                    },
                    PropertyCollectorRunOn.Agent),
                new PropertyCollectorDefinition(new Guid("{393C5975-773A-493B-B734-EB031C778846}"), "AccuRev.Default",
                    "Default property collector for AccuRev VCS.",
                    new PathFinderPlugIn
                    {
                        Executable = "accurev.exe",
                        PropertyName = "Path",
                        SearchPaths = new[] { "%PATH%",
                            "%PROGRAMFILES%\\AccuRev\\bin",
                            "%PROGRAMFILES(x86)%\\AccuRev\\bin"}
                    },
                    PropertyCollectorRunOn.Server)
            };
        }

        /// <summary>
        /// Arguments are built in order, for example: pop -H "server" -R -O -v "stream" -L "folder"
        /// -fx \.\ where -H is omitted when Server is empty. The returned output is not used by
        /// UpdateToChangeset.
        /// </summary>
        private string Pop(IRepositoryExecutionContext context, string workingDirectory)
        {
            var popArgs = BaseArgs("pop");
            popArgs.Add("-R");
            popArgs.Add("-O");
            popArgs.AddWithValue("-v", Stream, QuoteType.EncapsulateAndCleanEmbedded);
            popArgs.AddWithValue("-L", workingDirectory, QuoteType.EncapsulateAndCleanEmbedded);
            popArgs.Add("-fx");
            popArgs.Add("\\.\\"); //this is the cwd root '\.\' - keeps on windows & linux
            return RunProcess(context, popArgs);
        }

        /// <summary>
        /// The -t value has the form "yyyy/MM/dd HH:mm:ss-now", taken from the context's last
        /// changeset time. With invariant culture the separators stay "/" and ":" whatever the
        /// machine's locale is.
        /// </summary>
        private string Hist(IRepositoryExecutionContext context)
        {
            var histArgs = BaseArgs("hist");
            histArgs.AddWithValue("-p", Depot, QuoteType.EncapsulateAndCleanEmbedded);
            histArgs.AddWithValue("-s", Stream, QuoteType.EncapsulateAndCleanEmbedded);
            histArgs.AddWithValue("-t", String.Format(CultureInfo.InvariantCulture, "{0:yyyy/MM/dd HH:mm:ss}-now",
                context.LastChangeSetDateTime), QuoteType.EncapsulateAndCleanEmbedded);
            histArgs.Add("-fx");
            return RunProcess(context, histArgs);
        }

        /// <summary>
        /// The user name comes right after the command and is followed by the password, so it is
        /// the third argument when no server is set. Both values go through the same
        /// ProcessArguments instance that BaseArgs created.
        /// </summary>
        private ProcessArguments LoginArgs()
        {
            var loginArgs = BaseArgs("login");
            loginArgs.Add(UserName, QuoteType.EncapsulateAndCleanEmbedded);

            var password = Password.Decrypt();

            //if Password is empty, we need to add "" so AccuRev.exe can log in.
            if (String.IsNullOrEmpty(password))
            {
                // An empty or null password is passed as a literal pair of quotes with
                // QuoteType.None, so an empty argument still appears on the command line.
                loginArgs.Add("\"\"", QuoteType.None, true);
            }
            else
            {
                loginArgs.Add(password, QuoteType.EncapsulateAndCleanEmbedded, true);
            }

            return loginArgs;
        }

        /// <summary>
        /// The command word always comes first so that later flags follow it. The -H flag is added
        /// only when Server has text, and otherwise the executable's own default applies.
        /// </summary>
        private ProcessArguments BaseArgs(string command)
        {
            var baseArgs = new ProcessArguments();
            baseArgs.Add(command);
            if (!String.IsNullOrEmpty(Server))
            {
                baseArgs.AddWithValue("-H", Server, QuoteType.EncapsulateAndCleanEmbedded);
            }
            return baseArgs;
        }

        /// <summary>
        /// LoadXml throws if the output is not well-formed XML. Transactions are read from
        /// AcResponse/transaction, and each one becomes a single changeset.
        /// </summary>
        private List<IChangeset> ParseOutput(string output, IRepositoryExecutionContext context, string workingDirectory)
        {
            var changesets = new List<IChangeset>();
            //the new xml format uses a root element, so will be valid as a whole, however poptrans is still commandline output, so be careful here
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(output);

            foreach (XmlNode transactionNode in xmlDoc.SelectNodes("AcResponse/transaction"))
            {
                // The author, time, ID and type attributes are read directly from each transaction
                // node.
                var author = transactionNode.Attributes["user"].InnerText;
                var time = UnixTimeToDateTime(transactionNode.Attributes["time"].InnerText);
                var revision = transactionNode.Attributes["id"].InnerText;
                var accurevActionName = transactionNode.Attributes["type"].InnerText;
                // The transaction's type sets the action for every file in that transaction. The
                // raw type name is also stored on each file.
                var action = ParseActionName(accurevActionName);

                var message = String.Empty;

                // A transaction without a comment element keeps an empty message instead of null.
                if (transactionNode.SelectSingleNode("comment") != null)
                {
                    message = transactionNode.SelectSingleNode("comment").InnerText;
                }


                // A branch object is created for each transaction, always from the configured
                // Stream.
                var repositoryBranch = context.BranchFactory.Create(Stream, null);
                var changeset = context.ChangesetFactory.Create(repositoryBranch, author, time, revision, message, null, true);

                // Each version element adds one file, with its virtual version as the file
                // revision. The file name and directory are both derived from the element's path
                // attribute.
                foreach (XmlNode versionNode in transactionNode.SelectNodes("version"))
                {
                    var virtualVersion = versionNode.Attributes["virtual"].InnerText;
                    var path = versionNode.Attributes["path"].InnerText;
                    var fileName = PathUtilities.GetFileName(path);
                    //There is no directory node returned, so we have to strip the file name
                    //to give us a path we can find
                    var directoryPath = PathUtilities.GetDirectoryName(path);
                    changeset.AddFile(context.ChangesetFactory.CreateFile(changeset,workingDirectory, directoryPath, fileName, time,
                                                                          virtualVersion, action, accurevActionName, author));
                }

                changesets.Add(changeset);
            }

            return changesets;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "add", "keep" and "defunct" map to Added, Modified
        /// and Deleted. Any other name, including a different case, maps to Unknown.
        /// </summary>
        private RepositoryAction ParseActionName(string name)
        {
            switch (name)
            {
                case "add":
                    return RepositoryAction.Added;
                case "keep":
                    return RepositoryAction.Modified;
                case "defunct":
                    return RepositoryAction.Deleted;
            }
            return RepositoryAction.Unknown;
        }

        /// <summary>
        /// The text is read as seconds since the Unix epoch in UTC, for example "90" gives the
        /// epoch plus one minute thirty seconds. Fractions are kept, and non-numeric text makes
        /// double.Parse throw.
        /// </summary>
        private static DateTime UnixTimeToDateTime(string text)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            double seconds = double.Parse(text, CultureInfo.InvariantCulture);
            return dateTime.AddSeconds(seconds);
        }

        public override string GetPassword()
        {
            return Password.Decrypt();
        }

        /// <summary>
        /// Matches "Password" in any letter case and returns the stored encrypted text without
        /// decrypting it. All other names are passed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// The name match here is case-sensitive, unlike GetEncryptedPropertyValue. The incoming
        /// plain value is encrypted before it is stored, which keeps the property in the form that
        /// Decrypt expects.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(Password)))
            {
                Password = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }
    }
}
