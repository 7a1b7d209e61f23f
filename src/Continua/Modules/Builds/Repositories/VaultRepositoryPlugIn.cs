/*
 * Connects the build system to a Vault server by running the vault.exe command-line client and
 * reading its XML output. Every command starts from BaseArguments, which adds host, SSL,
 * credentials and repository. Validate probes the configured path. InitialiseRepository and
 * UpdateToChangeset fetch files into the repository cache folder. GetNewChangesets reads version
 * history, turns it into changesets and advances the context's LastChangeSetID and
 * LastChangeSetDateTime. Revisions take the form "version:txid", and only the version part is
 * compared with LastChangeSetID. The password is kept encrypted and decrypted only to build
 * arguments, mask logged output or answer GetPassword.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Version-control plug-in for Vault; the group-order attributes place the "Vault" property
    /// group before "Credentials" in the plug-in's settings.
    /// </summary>
    [Serializable]
    [PlugInGroupOrder("Vault", 1)]
    [PlugInGroupOrder("Credentials", 2)]
    [PlugIn("Version Control", "Vault", HelpUrlKey = "VaultRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
    public class VaultRepositoryPlugIn : VersionControlPlugIn
    {
        private string _host;

        [PlugInProperty("Server", "Host", Order = 1,
            Description = "The URL of the Vault server.",
            PlaceHolderText = "http://vault.example.com",
            IsRequired = true, RequiresReset = true, IsIdentifyingUrl = true,
            Protected = "Changing the port or scheme of the Host will require a repository cache reset. Other changes will result in creating a new repository in the database - the old repository and any changesets associated with it will be archived. <span class=\"lockedWarningOption\"><b>Skip creation of new repository:</b> <input type=\"checkbox\" name=\"protection_OverrideIdentityChange\" id=\"protection_OverrideIdentityChange\" value=\"true\"> <span class=\"hint\">Tick this only if the new URL points to the same repository or an identical clone.<span><span>")]
        public string Host
        {
            get { return _host; }
            set
            {
                _host = value;
                if (value.StartsWith("http://")) 
                {
                    _host = value.Substring(7); // trim off protocol part
                    EnableSSL = false;
                }
                if (value.StartsWith("https://"))
                {
                    _host = value.Substring(8); // trim off protocol part
                    EnableSSL = true;
                }
            }
        }
        /// <summary>
        /// Adds "-ssl" to every command built by BaseArguments when true.
        /// </summary>
        [PlugInProperty("Server", "Enable SSL", Order = 2, Type = PlugInPropertyType.Boolean)]
        public bool EnableSSL { get; set; }

        [PlugInProperty("Server", "Username", Group = "Credentials", Order = 3, IsUserNameField = true, Description = "The username to connect to the Vault server.")]
        public string UserName { get; set; }

        [PlugInProperty("Server", Group = "Credentials", Order = 4, Description = "The password to connect to the Vault server.",
            HasAssociatedUserNameField = true, Type = PlugInPropertyType.Password) ]
        public string Password { get; set; }

        [PlugInProperty("Server", "Repository Name", Description = "The name of the Vault repository.", Order = 5, PlaceHolderText = "Main",
            IsIdentifying = true, 
            Protected = "Changing the Repository name will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string Repository { get; set; }

        /// <summary>
        /// Passed quoted to every Vault command (listfolder, get, getversion, history,
        /// versionhistory) and also used as the branch name for every parsed changeset.
        /// </summary>
        [PlugInProperty("Server", "Path", Description = "Path within the repository. Always starts with '$'. example: $/foo/bar", Order = 6, PlaceHolderText = "$/foo/bar",
            IsIdentifying = true,
            Protected = "Changing the Path will result in creating a new repository in the database. The old repository and any changesets associated with it will be archived.")]
        public string RepoPath { get; set; }

        [PlugInProperty("Changeset Details", "Write changeset details to file", Order = 7,
            Description = "Tick to write changeset details to the file \"_CI_ChangesetDetails.xml\" after checking out each changeset.",
            HoverInformation ="Note that this happens on checkout - so the \"Checkout files to workspace\" option must be ticked before the changeset details file is generated.", 
            Type = PlugInPropertyType.Boolean)]
        public override bool ChangesetDetailsFileRequired { get; set; }


        public override string ExecutableFileName
        {
            get { return "vault.exe"; }
        }

        /// <summary>
        /// Regular expression selecting the property collectors whose names start with "vault.";
        /// the defaults from GetDefaultCollectors are named "Vault.Default".
        /// </summary>
        public override string PropertyCollectorPattern
        {
            get { return @"^vault\..*"; }
        }

        /// <summary>
        /// The repository path, not the host, is what this plug-in reports as its URL.
        /// </summary>
        public override string GetRepoUrl()
        {
            return RepoPath;
        }

        public override string GetDescription()
        {
            return @"Vault plugin";
        }

        public override string GetRepoTypeName()
        {
            return "Vault";
        }

        /// <summary>
        /// Replaces every occurrence of the decrypted password with the same number of asterisks,
        /// so "secret" becomes "******". With no password, output is returned unchanged.
        /// </summary>
        protected override string EscapeOutputForLog(string output)
        {
            var decrypted = Password.Decrypt();
            if (string.IsNullOrEmpty(decrypted))
                return output;
            return output.Replace(decrypted, string.Empty.PadLeft(decrypted.Length, '*'));
        }

        /// <summary>
        /// Uses a non-recursive "listfolder" on RepoPath as a cheap probe of host, credentials,
        /// repository and path together. On failure it never returns false but throws a
        /// ValidationException. The message is picked by matching phrases in the lower-cased,
        /// HTML-encoded output, checked in this order, with a generic message as fallback.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            var arguments = BaseArguments();
            arguments.AddWithValue("listfolder", RepoPath, QuoteType.Always);
            arguments.Add("-norecursive");
            string result;
            var success = TryRunProcess(context, arguments, out result);
            if (!success)
            {
                result = WebUtility.HtmlEncode(result.ToLower());
                if (result.Contains("connection to the server failed"))
                {
                    throw new ValidationException("The connection to the server failed:\r\n '" + result + "'");
                }
                if (result.Contains("username or password supplied is invalid"))
                {
                    throw new ValidationException("The username or password supplied is invalid:\r\n '" + result + "'");
                }
                // This check needs both phrases and runs before the broader "repository"/"not
                // found" test, so a missing path is reported as such and not as a missing
                // repository.
                if (result.Contains("repository path") && result.Contains("no object was found"))
                {
                    throw new ValidationException("The repository path could not be found:\r\n '" + result + "'");
                }
                if (result.Contains("repository") && result.Contains("not found"))
                {
                    throw new ValidationException("The repository could not be found:\r\n '" + result + "'");
                }
                throw new ValidationException("Error communicating with Vault server:\r\n " + result);
            }
            return success;
        }

        /// <summary>
        /// An existing cache folder is cleaned first, then the latest version is fetched by passing
        /// a null changeset to UpdateToChangeset.
        /// </summary>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (Directory.Exists(cache.Folder))
            {
                context.SetCurrentOperation("Cleaning working folder");
                cache.Clean(true);
            }
            context.SetCurrentOperation("Updating working folder to latest version");
            return UpdateToChangeset(context, cache, null);
        }

        public override bool SupportsListingAllChangesetFiles
        {
            get { return false; }
        }

        /// <summary>
        /// Existence of the cache folder is the only test; its contents are not inspected.
        /// </summary>
        public override bool IsValidWorkingCopy(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            return Directory.Exists(cache.Folder);
        }

        /// <summary>
        /// Returns the number before the last colon of a "version:txid" revision, so "42:1187"
        /// gives 42. A revision without a colon gives -1, and a non-numeric prefix gives 0 because
        /// TryParse leaves the out value at zero.
        /// </summary>
        private int GetVersionFromRevision(string revision)
        {
            int version;
            var index = revision.LastIndexOf(":");
            if(index > -1)
                int.TryParse(revision.Substring(0, index), out version);
            else
                version = -1;

            return version;
        }

        /// <summary>
        /// A null changeset fetches the latest files with "get" into the cache folder. Otherwise
        /// the version part of the revision is fetched with "getversion", whose repository path and
        /// target folder are positional arguments. Both forms skip backups and remove working
        /// copies of deleted files. The RunProcess result is not examined, and the method always
        /// returns true.
        /// </summary>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            string version = null;
            if (changeset == null)
            {
                context.SetCurrentOperation("Updating workspace to latest changeset");
            }
            else
            {
                context.SetCurrentOperation("Updating workspace to changeset with revision '" + changeset.VCSRevision + "'");
                version = GetVersionFromRevision(changeset.VCSRevision).ToString();
            }

            var arguments = BaseArguments();
            arguments.AddWithValue("-backup", "no");
            arguments.AddWithValue("-performdeletions", "removeworkingcopy");
            if (string.IsNullOrEmpty(version))
            {
                arguments.AddWithValue("-workingfolder", cache.Folder, QuoteType.Always);
                arguments.AddWithValue("get", RepoPath, QuoteType.Always);
            }
            else
            {
                if (Directory.Exists(cache.Folder))
                {
                    cache.Clean(true); // Vault version "get" doesn't like an existing directory
                }
                arguments.Add("getversion");
                arguments.Add(version);
                arguments.Add(RepoPath, QuoteType.Always);
                arguments.Add(cache.Folder, QuoteType.Always);
            }
            var stopWatch = Stopwatch.StartNew();
            // The call uses no input, encoding or extra options and no time limit.
            RunProcess(context, arguments, null, null, -1, -1, null, null, null, false);
            Log.Write.Debug("Vault", "Time taken to update Vault working folder '{0}' to version '{1}' with args '{2}' is: {3}ms", cache.Folder, version, arguments, stopWatch.Elapsed.ToHumanizedSummary());

            return true;
        }

        /// <summary>
        /// Asks Vault for history from LastChangeSetID onward, excluding label, pin,
        /// property-change, share and snapshot actions, and parses the UTF-8 output. Results are
        /// filtered to versions strictly greater than LastChangeSetID. For example, with
        /// LastChangeSetID 12 and revisions "12:340" and "13:341", only "13:341" is kept.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            var label = context.LastChangeSetID == -1 ? "Getting all changesets" : "Getting new changesets";
            context.SetCurrentOperation(label);
            var arguments = BaseArguments();
            arguments.AddWithValue("versionhistory", RepoPath, QuoteType.Always);
            arguments.AddWithValue("-beginversion", context.LastChangeSetID.ToString());
            arguments.AddWithValue("-excludeactions", "label,pin,propertychange,share,snapshot", QuoteType.Always);
            
            var stopWatch = Stopwatch.StartNew();
            var result = RunProcess(context, arguments, encoding: Encoding.UTF8);
            Log.Write.Debug("Vault", "Time taken to get version history for Vault working folder '{0}' with args '{1}' is: {2}ms", cache.Folder, arguments, stopWatch.Elapsed.ToHumanizedSummary());

            var changesets = ParseHistoryResults(result, context).Where(x => GetVersionFromRevision(x.VCSRevision) > context.LastChangeSetID).ToArray();

            if (changesets != null && changesets.Any())
            {
                // Runs before the context is updated, and fills each empty comment with a separate
                // history call.
                GetChangesetComment(context, changesets);

                // Stores the newest creation time plus one second and the highest version number
                // as the context's checkpoint for the next poll. If nothing new was found, the
                // checkpoint is left as it was.
                context.LastChangeSetDateTime = changesets.Max(x => x.Created).AddSeconds(1);
                var version = changesets.Max(x => GetVersionFromRevision(x.VCSRevision));
                context.LastChangeSetID = version;
            }

            return changesets;
        }

        /// <summary>
        /// History output can lack comments. For each changeset with a blank comment, this queries
        /// plain history over the one-second window from its creation time and copies the first
        /// matching comment found into it.
        /// </summary>
        private void GetChangesetComment(IRepositoryExecutionContext context, IEnumerable<IChangeset> changesets)
        {
            foreach (var changeset in changesets)
            {
                if (string.IsNullOrWhiteSpace(changeset.Comment))
                {
                    var arguments = BaseArguments();
                    var fromDate = FormatVaultDate(changeset.Created);
                    var toDate = FormatVaultDate(changeset.Created.AddSeconds(1));
                    arguments.AddWithValue("history", RepoPath, QuoteType.Always);
                    arguments.AddWithValue("-begindate", fromDate);
                    arguments.AddWithValue("-enddate", toDate);
                    arguments.AddWithValue("-excludeactions", "label,pin,propertychange,share,snapshot", QuoteType.Always);

                    var result = RunProcess(context, arguments);

                    ParseItemResultsForComment(result, changeset);
                }
            }
        }

        /// <summary>
        /// The "s" format gives the sortable pattern yyyy-MM-ddTHH:mm:ss with no offset or
        /// fractions, after converting to the machine's local time.
        /// </summary>
        private string FormatVaultDate(DateTime aDate)
        {
            // has to be local time, and ISO format
            return aDate.ToLocalTime().ToString("s");
        }



        /// <summary>
        /// Two definitions that differ only in their Guid and where they run, server or agent, so
        /// vault.exe is located on both. The search checks %PATH% first, then the VaultPro Client
        /// and Vault Client folders under both Program Files locations.
        /// </summary>
        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            return new[]
                {
                    new PropertyCollectorDefinition(new Guid("{075F644E-1655-42CD-86D1-7641107490F4}"),
                                                    "Vault.Default",
                                                    "Default property collector for Vault VCS.",
                                                    new PathFinderPlugIn
                                                        {
                                                            Executable = "vault.exe",
                                                            PropertyName = "Path",
                                                            SearchPaths = new string[]
                                                                {
                                                                    @"%PATH%", @"%PROGRAMFILES%\SourceGear\VaultPro Client",
                                                                    @"%PROGRAMFILES(x86)%\SourceGear\VaultPro Client", @"%PROGRAMFILES%\SourceGear\Vault Client", 
                                                                    @"%PROGRAMFILES(x86)%\SourceGear\Vault Client"
                                                                },
                                                        }, PropertyCollectorRunOn.Server),
                    new PropertyCollectorDefinition(new Guid("{837EE6E4-DCAB-4C62-9331-126322A06797}"),
                                                    "Vault.Default",
                                                    "Default property collector for Vault VCS.",
                                                    new PathFinderPlugIn
                                                        {
                                                            Executable = "vault.exe",
                                                            PropertyName = "Path",
                                                            SearchPaths = new string[]
                                                                {
                                                                    @"%PATH%", @"%PROGRAMFILES%\SourceGear\VaultPro Client",
                                                                    @"%PROGRAMFILES(x86)%\SourceGear\VaultPro Client", @"%PROGRAMFILES%\SourceGear\Vault Client",
                                                                    @"%PROGRAMFILES(x86)%\SourceGear\Vault Client"
                                                                },
                                                        }, PropertyCollectorRunOn.Agent),
                };
        }

        /// <summary>
        /// Shared prefix for every command: host, optional "-ssl", username and repository, all
        /// quoted. The password is added only when its decrypted value is not blank, and it is
        /// flagged as secret.
        /// </summary>
        private ProcessArguments BaseArguments()
        {
            var arguments = new ProcessArguments();
            arguments.AddWithValue("-host", Host, QuoteType.Always);
            if(EnableSSL)
                arguments.Add("-ssl");
            arguments.AddWithValue("-username", UserName, QuoteType.Always);
            var password = Password.Decrypt();
            if (!string.IsNullOrWhiteSpace(password))
                arguments.AddWithValue("-password", password, QuoteType.Always, secret: true);
            arguments.AddWithValue("-repository", Repository, QuoteType.Always);
            return arguments;
        }
        
        /// <summary>
        /// Throws if the output is not well-formed XML. Nothing changes unless at least one item
        /// exists and the result's success element parses as true. An item matches when its txid
        /// equals the text after the last colon of the revision, or any item matches when the
        /// revision has no colon. The first match with a non-blank comment wins; the comment is
        /// passed to Snip with a limit of 10240 and the loop ends.
        /// </summary>
        private void ParseItemResultsForComment(string output, IChangeset changeset)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(output);

            var items = doc.SelectNodes("/vault/history/item");
            var success = doc.SelectSingleNode("/vault/result/success");
            if (items.Count > 0 && success != null && bool.Parse(success.InnerText))
            {
                foreach (XmlNode item in items)
                {
                    var version = item.Attributes["txid"] != null ? item.Attributes["txid"].Value : string.Empty;
                    var comment = (item.Attributes["comment"] == null ? string.Empty : item.Attributes["comment"].Value);
                    var versionId = changeset.VCSRevision;
                    var idIndex = versionId.LastIndexOf(":");
                    var versionIdString = idIndex == -1 ? null : versionId.Substring(idIndex + 1);
                    if (versionIdString == null || version == versionIdString)
                    {
                        if (!string.IsNullOrWhiteSpace(comment))
                        {
                            changeset.Comment = comment.Snip(10240, -1);
                            return;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Unlike ParseItemResultsForComment, this escapes the raw output before parsing, because
        /// unescaped comment characters would make LoadXml throw.
        /// </summary>
        private IEnumerable<IChangeset> ParseHistoryResults(string output, IRepositoryExecutionContext context)
        {
            var changesets = new Dictionary<string, IChangeset>();
 
            /*XML is invalid if it contains chars < 0x20, except \t, \n, and \r (see: http://en.wikipedia.org/wiki/XML#Valid_characters)
             * Vault's XML escapes chars in items, but not other things like version comments.
             * Until we can get Vault to escape all the things, we'll replace chars < 0x20 and
             * chars > 126 (i.e. everything in the Latin range) with entities, because Vault seems to like re-encoding comments poorly.
             */
            var sb = new StringBuilder();
            // Works on UTF-16 code units, so a character outside the Basic Multilingual Plane
            // becomes two references, one for each surrogate.
            foreach (var c in output)
            {
                if (c >= 127 || (c < 0x20 && c != '\t' && c != '\n' && c != '\r'))
                {
                    // Each character at or above 127, or below 0x20 other than tab, line feed and
                    // carriage return, becomes a decimal character reference, so 'é' (233) becomes "&#233;". Markup
                    // characters such as '<', '&' and '"' fall in the printable range and pass
                    // through, so the document structure survives.
                    sb.AppendFormat("&#{0};", (int)c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            var sanitizedOutput = sb.ToString();

            // Entity resolution is disabled by nulling the resolver.
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(sanitizedOutput);

            var items = doc.SelectNodes("/vault/history/item");
            var success = doc.SelectSingleNode("/vault/result/success");
            // Returns an empty set when there are no items or success is not true. bool.Parse
            // throws if the success text is neither "true" nor "false".
            if (items.Count > 0 && success != null && bool.Parse(success.InnerText))
            {
                foreach (XmlNode item in items)
                {
                    var user = item.Attributes["user"] == null ? string.Empty : item.Attributes["user"].Value;
                    // Items without a date get Constants.MinSqlDateTimeUtc. Other dates are parsed
                    // and converted to UTC, so Created and LastChangeSetDateTime are in UTC.
                    DateTime date = item.Attributes["date"] == null ? Constants.MinSqlDateTimeUtc : DateTime.Parse(item.Attributes["date"].Value).ToUniversalTime();
                    var comment = item.Attributes["comment"] == null ? string.Empty : item.Attributes["comment"].Value;
                    var txId = (item.Attributes["txid"] == null ? string.Empty : item.Attributes["txid"].Value);
                    // The key is "version:txid", for example "13:341", which
                    // GetVersionFromRevision and ParseItemResultsForComment later split at the
                    // last colon. Missing attributes leave that side empty.
                    var version = (item.Attributes["version"] == null ? string.Empty : item.Attributes["version"].Value) + ":" + txId;

                    // Several history items can share one transaction; only the first item per key
                    // creates a changeset, so its user, date and comment are the ones kept.
                    if (!changesets.ContainsKey(version))
                    {
                        var branch = context.BranchFactory.Create(RepoPath, null);
                        changesets[version] = context.ChangesetFactory.Create(branch, user, date, version, comment);
                    }
                }
            }
            return changesets.Values;
        }

        public override string GetPassword()
        {
            return Password.Decrypt();
        }

        /// <summary>
        /// Returns the stored, still-encrypted Password for "Password" in any letter case, and
        /// leaves other names to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = Password;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts the incoming value before storing it. The name comparison here is the default
        /// ordinal, case-sensitive one.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("Password"))
            {
                Password = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

    }
}
