using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories {
    /// <summary>
    /// Plugin for perforce.
    /// </summary> 
    /// <remarks>
    /// If ever throwing an exception from this class, ensure that exception is of type RepositoryPlugInException.
    /// </remarks>
    [Serializable]
    [PlugIn("Version Control", "Perforce", HelpUrlKey = "PerforceRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
    [PlugInGroupOrder("Perforce", 1)]
    [PlugInGroupOrder("Credentials", 2)]
    [PlugInGroupOrder("Options", 3)]
    public class PerforceRepositoryPlugIn : VersionControlPlugIn, IFileAwareRepositoryPlugIn {

        private static readonly Regex _validateViewRegx = new Regex(@"^(?:""[\-\+]?//(?<depot>[^/]+)/[^""]+""|[\-\+]?//(?<depot>[^/]+)/\S+)\s+(?:""//workspace/[^""]+""|//workspace/\S+)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex _depotRegex = new Regex(@"Depot\s(?<name>\w+)\s\d{4}/\d{2}/\d{2}\s(?<value>\w+)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex _viewRegx = new Regex(@"^(?:""[\-\+]?//[^""]+""|[\-\+]?//\S+)(?=\s+""?//)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex _changesRegex = new Regex(_changesPattern, RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex _fileRegex = new Regex(_filePattern, RegexOptions.Compiled);
        private static readonly Regex _viewMapRegex = new Regex(_viewMapPattern, RegexOptions.Compiled);

        /// <summary>
        /// Perforce client name.
        /// </summary>
        private string ClientName = null;

        /// <summary>
        /// Perforce ticket.
        /// </summary>
        private string Ticket = null;

        /// <summary>
        /// The date time the ticket was generated.
        /// </summary>
        private DateTime TicketCreated = Constants.MinDateTimeLocal;

        /// <summary>
        /// The regex string used to parse changes from the perforce changes command.
        /// </summary>
        private const string _changesPattern = "Change\\s+(?<id>\\d+)\\s+on\\s+(?<dateTime>.+?)\\s+by\\s+(?<username>[^\\s@]+)@";

        /// <summary>
        /// The regex string used to parse files from a changeset.
        /// </summary>
        private const string _filePattern = "\\.{3}\\s(?<relativePath>//[^/]+)/(?<fileName>[^#]+)#\\d+\\s(?<actionName>\\w+)";

        /// <summary>
        /// The regex string used to parse view map pairs.
        /// </summary>
        private const string _viewMapPattern = "^(?<lhs>\"(?:[\\-\\+] ?)?//[^\"]+\"|[\\-\\+]?//\\S+)\\s+(?<rhs>\"//[^\"]+\"|//\\S+)";


        /// <summary>
        /// Constructor.
        /// </summary>
        public PerforceRepositoryPlugIn() {
        }


        [PlugInProperty("Server", "Server", IsRequired = true, Order = 1, Description = "Server name and port of Perforce server. You can optionally include the protocol (eg. ssl:server:port).", PlaceHolderText = "MyPerforceServer:1666", IsIdentifying = true,
            Protected = "Changing the Server will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Server { get; set; }

        [PlugInProperty("Client", "Using a recent Perforce version", Description = "Using Perforce version 2012.1 or a more recent version.", Type = PlugInPropertyType.Boolean, Default = "True")]
        public bool AddIgnoreFile { get; set; }

        [PlugInProperty("Location", "Client Views", Type = PlugInPropertyType.Memo, Order = 2, MaxLength = 10240, IsRequired = true, Description = "Mappings between files in the depot and files in client workspaces. These must include the word 'workspace' which will be translated as the location of client workspace.",
            PlaceHolderText = "//depot/... //workspace/...", Default = "//depot/... //workspace/...", IsIdentifying = true,
            Protected = "Changing the Client Views will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string ViewMaps { get; set; }

        [PlugInProperty("Server", "Username", Group = "Credentials", Order = 3, Expandable = true, IsUserNameField = true, Description = "The username to connect to the Perforce server.")]
        public string UserName { get; set; }

        [PlugInProperty("Server", Group = "Credentials", Order = 4, Expandable = true, HasAssociatedUserNameField = true, Description = "The password to connect to the Perforce server.", Type = PlugInPropertyType.Password)]
        public string Password { get; set; }

        [PlugInProperty("Server", "Use tickets", Group = "Credentials", Order = 5, Description = "Use ticket based authentication.", Type = PlugInPropertyType.Boolean)]
        public bool UseTickets { get; set; }

        [PlugInProperty("Server", "Character Set", Group = "Options", Order = 6, Description = "The character set to use when connecting to the server. (-C)", PlaceHolderText = "utf8")]
        public string Charset { get; set; }

        [PlugInProperty("Server", "Command CharSet", Group = "Options", Order = 7, Description = "A non-UTF16/32 character set to use for the command line when using a UTF16/32 on the server. (-Q)", PlaceHolderText = "utf8")]
        public string CommandCharset { get; set; }

        /// <summary>
        /// Not used, but exists so that the property collector can access it.
        /// </summary>
        public string Depot {
            get {
                return String.Empty;
            }
            set {
                // Only fills ViewMaps from a depot name when no view maps are set yet, e.g. "main"
                // gives "//main/... //workspace/...".
                if (!String.IsNullOrEmpty(value) && String.IsNullOrEmpty(ViewMaps)) {
                    ViewMaps = "//" + value + "/... //workspace/...";
                }
            }
        }

        [PlugInProperty("Changeset Details", "Write changeset details to file", Group = "Options", Order = 8, Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.",
            HoverInformation = "Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.", Type = PlugInPropertyType.Boolean)]
        public override bool ChangesetDetailsFileRequired { get; set; }

        [PlugInProperty("Changeset Details", "Include list of changed files in changeset details file", Group = "Options", Order = 9, Type = PlugInPropertyType.Boolean, Default = "True")]
        [VisibilityRule("ChangesetDetailsFileRequired", PlugInRuleOperator.EqualTo, "True")]
        public override bool IncludeFileListInChangesetDetailsFile { get; set; }

        /// <summary>
        /// Gets the name of the executable for perforce.
        /// </summary>
        public override string ExecutableFileName {
            get {
                return "p4.exe";
            }
        }

        /// <summary>
        /// Gets the repo url.
        /// </summary>
        /// <returns></returns>
        public override string GetRepoUrl() {
            return Server;
        }

        /// <summary>
        /// Get the property collector pattern for this repository.
        /// </summary>
        public override string PropertyCollectorPattern {
            get {
                return @"^perforce\..*";
            }
        }

        /// <summary>
        /// Get the friendly name for perforce plugin.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription() {
            return "Perforce Plugin";
        }

        /// <summary>
        /// Get the repo type name i.e. Git, Mercurial, Perforce, SourceSafe, Subversion.
        /// </summary>
        /// <returns></returns>
        public override string GetRepoTypeName() {
            return "Perforce";
        }

        /// <summary>
        /// Validate all properties of this repository for correctness.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context) {

            // Split on line feeds and carriage returns, so that we handle UNIX and DOS formatted ViewMaps.
            var viewMaps = ViewMaps.Split(new[] { "\n", "r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Validate view map
            foreach (var viewMap in viewMaps) {
                // Lines are trimmed for the format check but not for the depot check below, so
                // leading spaces there make a line skip the depot check.
                if (!_validateViewRegx.Match(viewMap.Trim()).Success) {
                    if (!viewMap.Contains("//workspace/")) {
                        throw new ValidationException("Client View mapping must contain '//workspace/': " + viewMap);
                    } else {
                        throw new ValidationException("Client View format is invalid: " + viewMap);
                    }
                }
            }
            
            // Generate a ticket if UseTickets is true.
            if (UseTickets) {
                string output;
                if (Login(context, out output) == false) {
                    throw new ValidationException(output);
                }
            }

            // Execute p4 depots to query the server for a list of depot names.
            var args = BaseArguments();
            args.Add("depots");
            string result;
            // Fails validation if depots cannot be listed within 30 seconds.
            if (!TryRunProcess(context, args, out result, timeout_sec: 30)) {
                throw new ValidationException("An error occurred while contacting your Perforce repository: '" + result + "'");
            }

            // Turn that result into a hashset.
            var depots = new HashSet<string>();
            var lines = result.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines) {
                var match = _depotRegex.Match(line);
                if (match.Success) {
                    // Depot names are lower-cased so the depot check is case-insensitive.
                    var depot = match.Groups["name"].Value.ToLower();
                    if (!depots.Contains(depot)) {
                        depots.Add(depot);
                    }
                }
            }

            // Check that each view map has a valid depot name.
            foreach (var viewMap in viewMaps) {
                var match = _validateViewRegx.Match(viewMap);
                if (match.Success) {
                    var depot = match.Groups["depot"].Value.RemoveQuotes();
                    if (!depots.Contains(depot.ToLower())) {
                        throw new ValidationException("Unknown depot : " + depot);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Is the password ticket check performed
        /// </summary>
        /// <returns>true is the password ticket is INVALID rendering it useless and requiring a new check via the Login() function</returns>
        private bool IsInvalidTicket() {
            // A ticket is treated as stale one hour after it was obtained, whatever its real
            // lifetime on the server; without tickets this is always false and no login is
            // attempted.
            return (UseTickets
                && (string.IsNullOrEmpty(Ticket) || TicketCreated < DateTime.Now.AddHours(-1)));
        }

        /// <summary>
        /// Perform any initialisation tasks to get a repository ready for building
        /// </summary>
        /// <param name="context">The execution context of a repository with information about its current status and an interface for monitoring progress.</param>
        /// <param name="cache">The repository cache for this repository.</param>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache) {
            // The cache is cleaned before the client is forced anew, so the workspace always
            // starts empty.
            if (Directory.Exists(cache.Folder)) {
                context.SetCurrentOperation("Cleaning working folder");
                cache.Clean();
            }

            cache.CreateFolderIfMissing();

            // Login if using tickets or it is invalid.
            context.SetCurrentOperation("Logging into server");
            if (IsInvalidTicket() && Login(context) == false) {
                Log.Write.Debug("Perforce", "InitialiseRepository -> Login failed while initialising repository '{0}'", context.RepositoryName);
                return false;
            }

            // Now create a p4ignore file that will exclude mercurial files and the ignore file itself. This avoids files being deleted unnecessarily.
            if (AddIgnoreFile) {
                context.SetCurrentOperation("Adding ignore file");
                var ignoreFile = PathUtilities.Combine(cache.Folder, ".p4ignore");
                // An existing ignore file is kept as it is; it lists ".hg" and itself.
                if (!File.Exists(ignoreFile)) {
                    using (var writer = File.Open(ignoreFile, System.IO.FileMode.Create)) {
                        byte[] data = Encoding.ASCII.GetBytes(".hg\n.p4ignore");
                        writer.Write(data, 0, data.Length);
                    }
                }
            }

            // Create the client. Ignore the response as it gives information we don't need.
            CreateClient(context, cache.Folder, forceNew: true);

            return true;
        }

        /// <summary>
        /// Check the working copy is valid.
        /// </summary>
        /// <param name="context">The execution context of a repository with information about its current status and an interface for monitoring progress.</param>
        /// <param name="cache">The repository cache for this repository.</param>
        /// <returns>True if the working copy is valid, else false.</returns>
        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache) {

            return Directory.Exists(cache.Folder);

        }

        /// <summary>
        /// Update to changeset.
        /// </summary>
        /// <param name="context">The execution context of a repository with information about its current status and an interface for monitoring progress.</param>
        /// <param name="cache">The repository cache for this repository.</param>
        /// <param name="changeset">The changeset to update to.</param>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset) {

            context.SetCurrentOperation("Synchronising workspace to changeset with revision '" + changeset.VCSRevision + "'");

            // Login if using tickets or it is invalid.
            if (IsInvalidTicket() && Login(context) == false) {
                Log.Write.Debug("Perforce", "UpdateToChangeset -> Failed to login to  repository '{0}'", context.RepositoryName);
                return false;
            }

            cache.CreateFolderIfMissing();

            // Create the client. Ignore the response as it gives information we don't need.
            CreateClient(context, cache.Folder);

            Log.Write.Debug("Perforce", "UpdateToChangeset -> Updating cache folder '{0}' for repository '{1}' to changeset with revision id '{2}'", cache.Folder, context.RepositoryName, changeset.VCSRevision);

            var args = BaseArguments(context.RepositoryShortId);
            // Add the sync argument and sets both clobber and delete scm files. 
            args.Add("-s");
            args.Add("sync");

            // Avoid deleting any files that p4ignore doesn't exist to add to.
            if (!AddIgnoreFile || !File.Exists(Path.Combine(cache.Folder, ".p4ignore"))) {
                args.Add("-f");
            }

            // When no change has ever been recorded the sync goes to the latest head instead of a
            // specific revision.
            if (context.LastChangeSetID != -1) {
                args.Add("@" + changeset.VCSRevision);
            }

            // Don't just use base.RunProcess here. Any errors mean that some files not in the view could not be downloaded and we should not stop the process.
            RunProcess(context, args, cache.Folder);
            return true;

        }

        /// <summary>
        /// Pick an encoding that corresponds with a particular charset as defined in Perforce. It isn't documented fully how charset
        /// data is encoded, so this has been based on trial and error.
        /// </summary>
        private Encoding GetProcessEncoding(string charset) {
            Encoding result = null;

            if (charset == null) {
                return result;
            }

            charset = charset.Trim().ToLower();

            try {
                // A "cpNNN" charset is read as a Windows code page number; an unparsable number
                // gives null rather than falling through to the named cases.
                if (charset.StartsWith("cp")) {
                    int codePage;
                    if (int.TryParse(charset.Substring(2), out codePage)) {
                        result = Encoding.GetEncoding(codePage);
                    }

                    return result;
                }

                switch (charset) {
                    case "shiftjis" :
                    case "eucjp":       result = Encoding.GetEncoding(932); break;

                    case "winansi":
                    case "iso8859-1":
                    case "iso8859-15":
                    case "macosroman":  result = Encoding.GetEncoding(1252); break;

                    case "winoem":      result = Encoding.GetEncoding(437); break;

                    case "koi-r":
                    case "iso8859-5":   result = Encoding.GetEncoding(437); break;

                    case "iso8859-7":   result = Encoding.GetEncoding(1253); break;

                    case "auto":
                    case "utf8":
                    case "utf8unchecked":       result = new UTF8Encoding(encoderShouldEmitUTF8Identifier:false); break;

                    case "utf8-bom" :
                    case "utf8unchecked-bom" :  result = new UTF8Encoding(encoderShouldEmitUTF8Identifier:true); break;

                    case "utf16" :
                    case "utf16le":
                    case "utf16le-bom" :        result = new UnicodeEncoding(bigEndian: false, byteOrderMark: true); break;

                    case "utf16le-nobom":
                    case "utf16-nobom":         result = new UnicodeEncoding(bigEndian: false, byteOrderMark: false); break;

                    case "utf16be" :
                    case "utf16be-bom" :        result = new UnicodeEncoding(bigEndian: true, byteOrderMark: true); break;

                    case "utf16be-nobom":       result = new UnicodeEncoding(bigEndian: true, byteOrderMark: false); break;

                    case "utf32" :
                    case "utf32le":
                    case "utf32le-bom" :        result = new UTF32Encoding(bigEndian: false, byteOrderMark: true); break;

                    case "utf32le-nobom":
                    case "utf32-nobom":         result = new UTF32Encoding(bigEndian: false, byteOrderMark: false); break;

                    case "utf32be" :
                    case "utf32be-bom" :        result = new UTF32Encoding(bigEndian: true, byteOrderMark: true); break;

                    case "utf32be-nobom":       result = new UTF32Encoding(bigEndian: true, byteOrderMark: false); break;
                }
            }
            catch {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Run the process.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        /// <param name="workingdirectory"></param>
        /// <param name="textToWriteToStdIn"></param>
        /// <param name="timeout_sec"></param>
        /// <param name="no_output_timeout_sec"></param>
        /// <param name="encoding"></param>
        /// <param name="handleExitCode"></param>
        /// <param name="environmentVars"></param>
        /// <param name="allowTermination"></param>
        /// <returns></returns>
        protected override string RunProcess(IRepositoryExecutionContext context, ProcessArguments arguments, string workingdirectory = null, string textToWriteToStdIn = null, int timeout_sec = -1, int no_output_timeout_sec = -1, Encoding encoding = null, Func<int, string, int> handleExitCode = null, Dictionary<string, string> environmentVars = null, bool allowTermination = true, string executablePath = null) {
            if (environmentVars == null) {
                environmentVars = new Dictionary<string , string>();
            }

            // P4 always attempts to load a .p4ignore and fails to do so we explicity tell it the ignore file.
            environmentVars.Add("P4IGNORE", ".p4ignore");

            // Encoding not be set. We might need to override it via the CommandCharSet or CharSet property.
            if (encoding == null) {
                string charSet = CommandCharset;
                if (string.IsNullOrWhiteSpace(charSet)) {
                    charSet = Charset;
                }

                if (string.IsNullOrWhiteSpace(charSet) && environmentVars.ContainsKey("P4CHARSET")) {
                    charSet = environmentVars["P4CHARSET"];
                }

                if (string.IsNullOrWhiteSpace(charSet)) {
                    charSet = EnvironmentVariableUtilities.GetLatestEnvironmentVariableValue("P4CHARSET");
                }

                if (!string.IsNullOrWhiteSpace(charSet)) {
                    encoding = GetProcessEncoding(charSet);
                }
            }

            return base.RunProcess(context, arguments, workingdirectory, textToWriteToStdIn, timeout_sec, no_output_timeout_sec, encoding, handleExitCode, environmentVars, allowTermination, executablePath);
        }

        #region Commands

        /// <summary>
        /// Get the view maps with no duplicates and ensuring that the maps exclude those that start with a -.
        /// </summary>
        /// <returns></returns>
        private List<string> GetDistinctViewMaps() {
            var maps = new List<string>();
            // Splitting on each newline character treats "\r\n" as two separators; empty parts are
            // removed.
            foreach (var map in ViewMaps.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)) {
                var match = _viewRegx.Match(map.Trim());
                if (match.Success) {
                    // Strip any quotes, they are only used to escape the + or - that occurs at the start of the lhs.
                    var value = match.Value.Trim().RemoveQuotes();

                    // Ignore excluded view maps
                    if (value.StartsWith("-")) {
                        continue;
                    }

                    // Remove any + characters
                    if (value.StartsWith("+")) {
                        value = value.Remove(0, 1);
                    }

                    maps.Add(value);
                }
            }

            // Duplicates are removed after quotes and a leading + are stripped, so "+//a/..." and
            // "//a/..." count as one map.
            return maps.Distinct().ToList();
        }

        private List<PerforceViewMapPattern> GetExcludeViewMaps() {
            var maps = new List<string>();
            foreach (var viewMap in ViewMaps.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)) {
                var match = _viewRegx.Match(viewMap.Trim());
                if (match.Success) {
                    // Only pick up excluded view maps
                    var map = match.Value.Trim().RemoveQuotes();
                    // Only "-" maps are kept, with the minus removed, and turned into match
                    // patterns.
                    if (map.StartsWith("-")) {
                        map = map.Remove(0, 1);
                        maps.Add(map);
                    }
                }
            }

            return maps.Distinct().ToList().Select(x => new PerforceViewMapPattern(x)).ToList();
        }

        /// <summary>
        /// Get any changesets that have been committed since the repository's last pollh.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache) {
            var changesets = new List<IChangeset>();
            int lastChangesetId = -1;

            Log.Write.Debug("Perforce", "GetNewChangesets -> Getting new changesets for repository '{0}'. Last changeset id is '{1}'", context.RepositoryName, context.LastChangeSetID);

            // Login if using tickets or it is invalid.
            context.SetCurrentOperation("Logging into server");
            if (IsInvalidTicket() && Login(context) == false) {
                Log.Write.Debug("Perforce", "GetNewChangesets -> Login failed while getting new changesets for repository '{0}'", context.RepositoryName);
                return changesets;
            }

            // Buid up view maps and exclude view maps
            var distinctMaps = GetDistinctViewMaps();
            var excludeViewMaps = GetExcludeViewMaps();
            string substring = null;

            foreach (var map in distinctMaps) {
                // The part before the last slash is used as the branch path, e.g.
                // "//depot/main/..." gives "//depot/main".
                var depot = map.SplitOnLastMatch("/", out substring);

                // Build up params.
                var args = BaseArguments(context.RepositoryShortId);
                args.Add("changes");
                args.Add("-t");
                args.Add("-l");
                args.AddWithValue("-s", "submitted");

                // New repository, we take the latest changeset and don't download the files
                if (context.LastChangeSetID == -1) {
                    context.SetCurrentOperation("Getting latest changeset for view map: " + map);
                    args.AddWithValue("-m", "1");
                    args.Add(map, QuoteType.Double);
                }
                // Get list of changesets for each view map.
                else {
                    context.SetCurrentOperation("Getting list of new changesets for view map: " + map);
                    // Asks for changes from one past the last seen id up to now, e.g. last id 120
                    // gives "//depot/..."@121,now, so the already recorded change is not returned
                    // again.
                    args.Add(string.Format("{0}@{1},now", map.DoubleQuote(true), context.LastChangeSetID + 1));
                }

                Log.Write.Debug("Perforce", "GetNewChangesets -> Getting changes for view map '{0}' for repository '{1}'. Last changeset id is '{2}'", map, context.RepositoryName, context.LastChangeSetID);

                // Call that command to get a list of changesets.
                var response = RunProcess(context, args, cache.Folder);
                var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                string id = null;
                DateTime dateTime = Constants.MinSqlDateTimeUtc;
                string username = null;
                string comment = null;
                int tempId = -1;

                // Now iterate over the lines returned.
                foreach (var line in lines) {
                    var match = _changesRegex.Match(line);
                    if (match.Success) {

                        // Save the previous change set details if any.
                        if (id != null) {

                            // Create the new changeset with details of all files changed as that have a valid view map.
                            AddOrUpdateChangeset(context, changesets, cache.Folder, map, depot, id, dateTime, username, comment, excludeViewMaps);

                            // The id being saved is the one from the previous header, so tempId
                            // still holds its number until it is overwritten just below.
                            if (tempId > lastChangesetId)
                                lastChangesetId = tempId;
                        }

                        // Update current changeset detail with a new ID until changeset is saved.
                        id = match.Groups["id"].ToString();
                        if (!int.TryParse(id, out tempId)) {
                            id = null;  // If id invalid, get rid of it.
                        }
                        else if (tempId <= context.LastChangeSetID) {
                            id = null;  // ID is a duplicate
                            tempId = -1;
                        }
                        else {
                            // The date text is parsed with the current culture and then converted
                            // from local time to UTC; a format the culture cannot read throws and
                            // aborts the whole poll.
                            dateTime = DateTime.Parse(match.Groups["dateTime"].ToString()).ToUniversalTime();
                            username = match.Groups["username"].ToString();
                            comment = null;
                        }
                    }

                    // Else assume comment on subsequent lines.
                    else if (id != null) {
                        var line_strip = line.Replace("\t", string.Empty);
                        comment = (string.IsNullOrEmpty(comment)) ? line_strip : comment + Environment.NewLine + line_strip;
                    }
                }

                // Save the previous compiled changeset if there is one.
                if (id != null) {
                    AddOrUpdateChangeset(context, changesets, cache.Folder, map, depot, id, dateTime, username, comment, excludeViewMaps);

                    if (tempId > lastChangesetId)
                        lastChangesetId = tempId;
                }
            }


            Log.Write.Debug("Perforce", "GetNewChangesets -> {0} new changesets found for repository '{1}'.", changesets.Count, context.RepositoryName);

            // Set last change set id for repository.
            if (changesets.Count > 0) {
                context.LastChangeSetID = lastChangesetId;
                Log.Write.Debug("Perforce", "GetNewChangesets -> Last changeset id set to {0} for repository '{1}'.", context.LastChangeSetID, context.RepositoryName);
                // Sorting compares VCSRevision as strings, so ids of different lengths order by
                // text, e.g. "99" sorts after "100".
                changesets.Sort((x, y) => x.VCSRevision.CompareTo(y.VCSRevision));
            }

            return changesets;
        }

        /// <summary>
        /// Add a new changeset if it doesn't yet exist for this repository or add the missing depot if it does. This ensures that the changesets consist of one id with all the depots.
        /// </summary>
        private void AddOrUpdateChangeset(IRepositoryExecutionContext context, List<IChangeset> changesets, string cacheFolder, string viewMap, string depot, string id, DateTime dateTime, string username, string comment, List<PerforceViewMapPattern> excludeViewMaps) {

            var changeset = changesets.FirstOrDefault(cs => cs.VCSRevision == id);

            // New id for this repository, add it.
            if (changeset == null) {
                Log.Write.Debug("Perforce", "GetNewChangesets -> Found changeset for view map '{0}' for repository '{1}'. Id='{2}',  Depot='{3}', Username='{4}', DateTime='{5}', Comment='{6}'", 
                    viewMap, context.RepositoryName, id, depot, username, dateTime, comment);

                var newChangeset = CreateChangeset(context.ChangesetFactory, cacheFolder, context, depot, username, dateTime, id, comment, excludeViewMaps);
                changesets.Add(newChangeset);
            }

            // Changeset with this id already exists for repo, check it has this depot and if not add it. This deals with the issue of multiple branch maps grouping together changesets that stradle multiple depots.
            else {
                // Depot names are compared case-insensitively, so the same depot in a different
                // case is not added twice.
                var paths = changeset.Branch.Path.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!paths.Any(b => b.Trim().Equals(depot, StringComparison.OrdinalIgnoreCase))) {
                    Log.Write.Debug("Perforce", "GetNewChangesets -> Adding depot '{0}' to changeset with Id '{1}' repository '{2}'. View Map='{3}', Username='{4}', DateTime='{5}', Comment='{6}'",
                    depot, id, context.RepositoryName, viewMap, username, dateTime, comment);

                    paths.Add(depot);
                    changeset.Branch = context.BranchFactory.Create(string.Join(",",paths));
                }
            }
        }

        /// <summary>
        /// Create a changeset based on given parameters.
        /// </summary>
        private IChangeset CreateChangeset(IChangesetFactory factory, string workingDirectory, IRepositoryExecutionContext context, string depot, string username, DateTime dateTime, string id, string comment, List<PerforceViewMapPattern> excludeViewMaps) {

            var branch = context.BranchFactory.Create(depot);

            // Create a changeset using details available and add modified files.
            var changeset = factory.Create(branch, username, dateTime, id, comment);

            // Get a list of files in each changeset. This is probably very slow
            var args = BaseArguments(context.RepositoryShortId);
            args.Add("describe");
            args.Add("-s");
            args.Add(id);
            var response = RunProcess(context, args, workingDirectory);
            var lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines) {
                var match = _fileRegex.Match(line);
                if (match.Success) {
                    var actionName = match.Groups["actionName"].ToString();
                    var action = ParseAction(actionName);
                    var fileName = match.Groups["fileName"].ToString();
                    var relativePath = match.Groups["relativePath"].ToString();
                    // Rebuilds the depot path, e.g. "... //depot/src/a.cs#3 edit" gives "//depot"
                    // + "/" + "src/a.cs".
                    var fullPath = relativePath + "/" + fileName;

                    // Skip any file that matches an excluded view map configured for this repository
                    if (excludeViewMaps.Exists(x => fullPath.StartsWith(x.ViewMapStart, StringComparison.OrdinalIgnoreCase) && x.ViewMapRegex.IsMatch(fullPath))) {
                        continue;
                    }

                    var file = factory.CreateFile(changeset, workingDirectory, relativePath, fileName, dateTime, id, action, actionName, username);
                    changeset.AddFile(file);
                }
            }

            return changeset;
        }

        #endregion

        /// <summary>
        /// Get default property collectors.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors() {
            return new[] {
                new PropertyCollectorDefinition(new Guid("{0D9ED478-3AC7-4B71-B88D-52CC1A2490F1}"), "Perforce.Default", "Default property collector for Perforce DVCS.", new PathFinderPlugIn {
                    Executable = "p4.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] { "%PROGRAMFILES%\\Perforce", "%PROGRAMFILES(x86)%\\Perforce", "%PATH%" }
                }),

                new PropertyCollectorDefinition(new Guid("{9F8605CC-8562-48A9-A859-E558C2671B04}"), "Perforce.Default", "Default property collector for Perforce DVCS.", new PathFinderPlugIn {
                    Executable = "p4.exe",
                    PropertyName = "Path",
                    SearchPaths = new[] { "%PROGRAMFILES%\\Perforce", "%PROGRAMFILES(x86)%\\Perforce", "%PATH%" }
                }, PropertyCollectorRunOn.Server),                
            };
        }

        /// <summary>
        /// Gets the cache ignore patterns.
        /// </summary>
        /// <returns></returns>
        public override List<string> GetCacheIgnorePatterns() {
            return new List<string>{".p4ignore", @"**\.p4ignore"};
        }

        #region Inner calls

        /// <summary>
        /// Run p4 login.
        /// </summary>
        /// <param name="repository"></param>
        private bool Login(IRepositoryExecutionContext context) {
            string output;
            return Login(context, out output);
        }

        /// <summary>
        /// Run p4 login.
        /// </summary>
        /// <param name="repository"></param>
        private bool Login(IRepositoryExecutionContext context, out string output) {

            var password = Password;
            var username = UserName;

            // Decryption happens before expression expansion, so an expression stored in the
            // password is expanded in its plain form.
            if (!String.IsNullOrEmpty(password)) {
                password = password.Decrypt();
            }

            if (!String.IsNullOrEmpty(password)) {
                password = context.ExpandQueryExpression(password);
            }
            if (!string.IsNullOrEmpty(username)) {
                username = context.ExpandQueryExpression(username);
            }

            // Build up params.
            var args = new ProcessArguments();

            args.AddWithValue("-p", Server);
            args.AddWithValue("-u", username);
            args.Add("login");
            args.Add("-p");

            // The password is fed on standard input rather than the command line.
            var sucess = TryRunProcess(context, args, out output, textToWriteToStdIn: password);
            
            if (sucess) {
                var lines = output.Split(new[] {"\n", "\r\n"}, StringSplitOptions.RemoveEmptyEntries);
                // The ticket is taken as the last non-empty line of "login -p" output; if output
                // is empty it becomes null and the next check logs in again.
                Ticket = lines.LastOrDefault();
                TicketCreated = DateTime.Now;
            }

            return sucess;
        }

        /// <summary>
        /// Initialises perforce client name.
        /// </summary>
        /// <param name="repoShortId"></param>
        /// <returns></returns>
        private void InitClientName(string repoShortId) {
            // The client name is fixed on first use and then reused for the life of this instance,
            // even if another short id is passed later.
            if (string.IsNullOrWhiteSpace(ClientName)) {
                ClientName = "Continua" + repoShortId;
            }
        }

        /// <summary>
        /// Builds base argument list taking into account argument variants due to repository settings.
        /// </summary>
        /// <returns></returns>
        private ProcessArguments BaseArguments(string repoShortId = null) {

            // Build up params.
            var args = new ProcessArguments();

            // If charset specified, use it.
            if (!string.IsNullOrWhiteSpace(Charset)) {
                args.AddWithValue("-C", Charset.Trim().ToLower());
            }

            // If command charset specified, use it.
            if (!string.IsNullOrWhiteSpace(CommandCharset)) {
                args.AddWithValue("-Q", CommandCharset.Trim().ToLower());
            }

            if (!string.IsNullOrWhiteSpace(Server)) {
                args.AddWithValue("-p", Server.Trim());
            }

            // A client (-c) is only added when a short id is given; depots and login run without
            // one.
            if (!String.IsNullOrEmpty(repoShortId)) {
                InitClientName(repoShortId);

                // Specify client name if it has been supplied.
                args.AddWithValue("-c", ClientName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(UserName)) {
                args.AddWithValue("-u", UserName.Trim());
            }

            // Without tickets no -P is added at all; with tickets and no ticket yet, the decrypted
            // password is sent in its place.
            if (UseTickets) {
                if (!string.IsNullOrWhiteSpace(Ticket)) {

                    // Use ticket if it is supplied.
                    args.AddWithValue("-P", Ticket.Trim(), secret: true);
                } else {
                    var password = Password.Decrypt();

                    if (!string.IsNullOrEmpty(password)) {
                        args.AddWithValue("-P", password, secret: true);
                    }
                }
            }

            return args;
        }

        /// <summary>
        /// Performs all steps to create a client.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="workingDirectory"></param>
        /// <param name="forceNew"></param>
        private void CreateClient(IRepositoryExecutionContext context, string workingDirectory, bool forceNew = false) {

            // Login if using tickets or it is invalid.
            if (IsInvalidTicket() && Login(context) == false) {
                throw new RepositoryPlugInExecutionException("Login failed");
            }

            // List all clients to see if client exists.
            context.SetCurrentOperation("Getting list of clients");
            var args = BaseArguments(context.RepositoryShortId);
            args.Add("clients");
            args.AddWithValue("-e", ClientName);
            Log.Write.Debug("Perforce", "CreateClient -> Listing client '{0}' for repository '{1}'", ClientName, context.RepositoryName);
            var result = RunProcess(context, args, workingDirectory, handleExitCode: null, allowTermination: false);

            // Delete client and create new one if called for, and client exists
            if (!string.IsNullOrEmpty(result) & forceNew && (result.IndexOf(workingDirectory, StringComparison.OrdinalIgnoreCase) != -1)) {
                context.SetCurrentOperation("Deleting existing client");
                args = BaseArguments(context.RepositoryShortId);
                args.Add("client");
                args.AddWithValue("-d", ClientName);
                Log.Write.Debug("Perforce", "CreateClient -> Deleting existing client '{0}' for repository '{1}'", ClientName, context.RepositoryName);
                RunProcess(context, args, workingDirectory, handleExitCode: null, allowTermination: false);
            }

            // Get client spec.
            context.SetCurrentOperation("Getting client specification");
            args = BaseArguments(context.RepositoryShortId);
            args.Add("client");
            args.Add("-o");
            Log.Write.Debug("Perforce", "CreateClient -> Getting client specification for repository '{0}'", context.RepositoryName);
            result = RunProcess(context, args, workingDirectory, handleExitCode: null, allowTermination: false);
            Log.Write.Debug("Perforce", "CreateClient -> Client specification for repository '{0}' is: {1}", context.RepositoryName, result);

            var maps = ViewMaps.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            var newViewMap = string.Empty;
            foreach (var map in maps) {
                // The "//workspace/" placeholder is replaced with the client name, e.g.
                // "//depot/... //workspace/..." becomes "//depot/... //Continua12/...".
                var viewMap = Regex.Replace(map.Trim(), "//workspace/", ("//" + ClientName + "/"));
                var viewMapMatch = _viewMapRegex.Match(viewMap);
                if (viewMapMatch.Success) {
                    var lhs = viewMapMatch.Groups["lhs"].ToString();
                    var rhs = viewMapMatch.Groups["rhs"].ToString();
                    newViewMap += " " + lhs.DoubleQuote(true) + " " + rhs.DoubleQuote(true) + Environment.NewLine;
                }
            }

            // Create client spec.
            context.SetCurrentOperation("Creating new client specification");
            // Everything from the "View:" line to the end of the spec is replaced with the rebuilt
            // view, so any field after View is dropped.
            var newDef = Regex.Replace(result, @"^View:.+\Z", "View: \r\n" + newViewMap + Environment.NewLine, RegexOptions.Multiline | RegexOptions.Singleline);
            
            Log.Write.Debug("Perforce", "CreateClient -> Setting client specification for repository '{0}' using specified view maps to: {1}", context.RepositoryName, newDef);

            // Set client spec.
            args = BaseArguments(context.RepositoryShortId);
            args.Add("client");
            args.Add("-i");

            // Don't use base.RunProcess here. Any errors mean that some files not in the view could not be downloaded and we should not stop the process.
            RunProcess(context, args, workingDirectory, textToWriteToStdIn: newDef, timeout_sec: 30, handleExitCode: null, allowTermination: false);
        }        

        /// <summary>
        /// Convert string from p4 changes to repository type.
        /// </summary>
        /// <param name="actionName"></param>
        /// <returns></returns>
        private RepositoryAction ParseAction(string actionName) {
            // Any other p4 action name, such as branch or integrate, maps to Unknown; the raw name
            // is still passed to the file record.
            switch (actionName) {
                case "add":
                    return RepositoryAction.Added;
                case "edit":
                    return RepositoryAction.Modified;
                case "delete":
                    return RepositoryAction.Deleted;
                default:
                    return RepositoryAction.Unknown;
            }
        }

        #endregion

        #region Credential Expressions

        public override string GetPassword() {
            return Password.Decrypt();
        }

        public override bool GetEncryptedPropertyValue(string propertyName, out string value) {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase)) {
                value = Password;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        public override bool SetProtectedPropertyValue(string propertyName, string value) {
            // Unlike GetEncryptedPropertyValue, this name match is case-sensitive.
            if (propertyName.Equals("Password")) {
                Password = value.Encrypt();
                return true;
            } else
                return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override bool EscapeExpressionsInCredentialsFields() {
            bool result = false;

            // Expression characters are escaped in the plain password and then it is encrypted
            // again.
            var password = GetPassword();
            if (!string.IsNullOrWhiteSpace(password)) {
                var escapedPassword = ExpressionUtils.EscapeExpressionChars(password);
                if (escapedPassword != password) {
                    Password = escapedPassword.Encrypt();
                    result = true;
                }
            }

            var username = UserName;
            if (!string.IsNullOrWhiteSpace(username)) {
                var escapedUserName = ExpressionUtils.EscapeExpressionChars(username);
                if (escapedUserName != username) {
                    UserName = escapedUserName;
                    result = true;
                }
            }

            return result;
        }

        public override bool ReEncryptDecryptedRepositoryPasswordFields() {
            try {
                // A FormatException is taken to mean the stored password is still plain text, so
                // it is encrypted and true is returned.
                var test = Password.Decrypt();
            } catch (FormatException) //When the password is decrypted the FormatException can only be thrown due to Password being encrypted
              {
                Password = Password.Encrypt();
                return true;
            }

            return false;
        }

        #endregion
    }
}
