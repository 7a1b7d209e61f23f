/*
 * Connects builds to a Surround SCM branch by running sscm.exe with arguments built from the
 * plug-in's properties. Every command starts from BaseArguments, which adds the repository, branch
 * and server and, when a user name is set, the expanded credentials. GetNewChangesets runs "cc"
 * over the window from the context's last checked time to now. It groups the parsed lines into
 * changesets and then moves that time forward. UpdateToChangeset runs "get" into the cache folder
 * at a chosen changeset's time. The password is kept encrypted, is decrypted for command arguments
 * and GetPassword, and is masked in logged output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Monitors a Surround SCM repository branch with the sscm command line: "sscm cc" lists the
    /// changes made since the last check, "sscm get" fetches the files as they were at a time.
    /// </summary>
    [Serializable]
    [PlugIn("Version Control", "Surround SCM", HelpUrlKey = "SurroundRepositoryPlugInHelp", HelpUrlResource = "Continua.Modules.Builds.Repositories.Resources")]
    public class SurroundRepositoryPlugIn : VersionControlPlugIn, IFileAwareRepositoryPlugIn, ISingleBranchRepositoryPlugIn
    {
        /// <summary>
        /// One change listed by "sscm cc": &lt;file&gt;&lt;folder&gt;&lt;version&gt;&lt;user&gt;&lt;yyyyMMddHHmmss&gt;&lt;action&gt;&lt;comment&gt;.
        /// </summary>
        private static readonly Regex _changeRegex = new Regex(@"^<(?<file>[^>]*)><(?<folder>[^>]*)><(?<version>\d+)><(?<user>[^>]*)><(?<date>\d{14})><(?<action>[^>]*)><(?<comment>.*)>$", RegexOptions.Compiled);

        [PlugInProperty("Server", "Server", Description = "The Surround SCM server address and port.", Order = 1, IsRequired = true, IsIdentifying = true, Validation = PluginValidationType.ServerAndPort, PlaceHolderText = "localhost:4900")]
        public string Server { get; set; }

        [PlugInProperty("Server", "Username", Group = "Credentials", Order = 2, Expandable = true, IsUserNameField = true)]
        public string UserName { get; set; }

        [PlugInProperty("Server", "Password", Group = "Credentials", Order = 3, Expandable = true, HasAssociatedUserNameField = true, Type = PlugInPropertyType.Password)]
        public string Password { get; set; }

        [PlugInProperty("Location", "Repository", Description = "The full repository path, such as Mainline/Project.", Order = 4, IsRequired = true, IsIdentifying = true)]
        public string Repository { get; set; }

        [PlugInProperty("Location", "Branch", Order = 5, IsRequired = true, IsIdentifying = true)]
        public string Branch { get; set; }

        public override string ExecutableFileName => "sscm.exe";

        public override string PropertyCollectorPattern => @"^surround\..*";

        /// <summary>
        /// Joins server and repository with a slash, so "localhost:4900" and "Mainline/Project"
        /// give "localhost:4900/Mainline/Project".
        /// </summary>
        public override string GetRepoUrl() => Server + "/" + Repository;
        public override string GetDescription() => "Surround SCM: " + Repository + " (" + Branch + ")";
        public override string GetRepoTypeName() => "Surround SCM";
        public override string GetPassword() => Password.Decrypt();

        /// <summary>
        /// Builds the prefix shared by every sscm call: the command first, then the repository,
        /// branch, repository path and server options, then the optional credentials.
        /// </summary>
        private ProcessArguments BaseArguments(IRepositoryExecutionContext context, string command)
        {
            var arguments = new ProcessArguments();
            arguments.Add(command);
            arguments.Add(Repository, QuoteType.Double);
            arguments.Add("-b" + Branch, QuoteType.Double);
            arguments.Add("-p" + Repository, QuoteType.Double);
            arguments.Add("-z" + Server);
            // A user name is expanded only when it is set. Otherwise it passes through as it is
            // and no credentials option is added.
            var userName = string.IsNullOrEmpty(UserName) ? UserName : context.ExpandQueryExpression(UserName);
            // An unset password becomes empty, so a user name with no password yields "-yname:". A
            // set password is decrypted before its expressions are expanded.
            var password = string.IsNullOrEmpty(Password) ? string.Empty : context.ExpandQueryExpression(Password.Decrypt());
            if (!string.IsNullOrEmpty(userName))
                arguments.Add("-y" + userName + ":" + password, QuoteType.Double, true);
            return arguments;
        }

        /// <summary>
        /// Replaces each occurrence of the decrypted password with the same number of asterisks, so
        /// "secret" becomes "******". A null output stays null.
        /// </summary>
        protected override string EscapeOutputForLog(string output)
        {
            var password = Password.Decrypt();
            return string.IsNullOrEmpty(password) ? output : output?.Replace(password, new string('*', password.Length));
        }

        /// <summary>
        /// Lists the repository with a 30 second limit. A failure throws with the tool's output in
        /// the message, so this method never returns false.
        /// </summary>
        public override bool Validate(IRepositoryExecutionContext context)
        {
            if (!TryRunProcess(context, BaseArguments(context, "ls"), out var output, timeout_sec: 30))
                throw new Shared.Exceptions.ValidationException("An error occurred while contacting the Surround SCM server: '" + output + "'");
            return true;
        }

        /// <summary>
        /// Empties an existing cache folder before ensuring it exists, so the next get starts from
        /// an empty folder. Always returns true.
        /// </summary>
        public override bool InitialiseRepository(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            if (Directory.Exists(cache.Folder))
                cache.Clean(false);
            cache.CreateFolderIfMissing();
            return true;
        }

        /// <summary>
        /// Gets the files as they were at the changeset's time (its revision is that time).
        /// </summary>
        public override bool UpdateToChangeset(IRepositoryExecutionContext context, IRepositoryCache cache, IChangeset changeset)
        {
            var arguments = BaseArguments(context, "get");
            arguments.Add("-d" + cache.Folder, QuoteType.Double);
            arguments.Add("-r");
            arguments.Add("-f");
            // The changeset's creation time is turned into local time before formatting, the same
            // way GetNewChangesets sends its cc range.
            arguments.Add("-s" + changeset.Created.ToLocalTime().ToSurroundDateTime());
            RunProcess(context, arguments, cache.Folder);
            return true;
        }

        /// <summary>
        /// Lists the changes since the last checked time; changes sharing a user, time and comment
        /// form one changeset.
        /// </summary>
        public override IEnumerable<IChangeset> GetNewChangesets(IRepositoryExecutionContext context, IRepositoryCache cache)
        {
            // Taken once, before the command runs, so that the same instant ends this window and,
            // through the end of the method, starts the next one.
            var now = DateTime.UtcNow;
            // With no previous check, the window starts at the minimum SQL date, so the first run
            // lists the whole history.
            var from = context.LastChangeSetDateTime ?? Shared.Constants.Constants.MinSqlDateTimeUtc;
            var arguments = BaseArguments(context, "cc");
            arguments.Add("-r");
            // The range is "from:to", with both ends in local time and in the cc date format.
            arguments.Add("-d" + from.ToLocalTime().ToSurroundCCDateTime() + ":" + now.ToLocalTime().ToSurroundCCDateTime());
            var output = RunProcess(context, arguments, cache.Folder);

            var changesets = new Dictionary<string, IChangeset>();
            var branch = context.BranchFactory.Create(Branch);
            // Splits on CR and LF and drops empty pieces. Lines that do not fit the change
            // pattern, such as headers, are skipped below.
            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = _changeRegex.Match(line.Trim());
                if (!match.Success)
                    continue;
                var created = match.Groups["date"].Value.ParseSurroundToUTC();
                var user = match.Groups["user"].Value;
                var comment = match.Groups["comment"].Value;
                // For example, two files checked in by the same user in the same second with the
                // same comment share one key and so one changeset.
                var key = created.Ticks + "|" + user + "|" + comment;
                if (!changesets.TryGetValue(key, out var changeset))
                {
                    // The changeset's revision string is its own creation time in the cc format.
                    changeset = context.ChangesetFactory.Create(branch, user, created, created.ToSurroundCCDateTime(), comment);
                    changesets.Add(key, changeset);
                }
                // Each matched line adds one file, which keeps its folder, version and the raw
                // action text as well as the mapped repository action.
                changeset.AddFile(context.ChangesetFactory.CreateFile(changeset, cache.Folder, match.Groups["folder"].Value, match.Groups["file"].Value, created,
                    match.Groups["version"].Value, match.Groups["action"].Value.AsRepositoryAction(), match.Groups["action"].Value, user));
                changeset.HasFileCommits = true;
            }

            // Set only after every line is parsed, to the instant captured before the command ran.
            context.LastChangeSetDateTime = now;
            // Returns the changesets oldest first, as a materialised list.
            return changesets.Values.OrderBy(c => c.Created).ToList();
        }

        public override IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors()
        {
            // A local factory, so each collector definition gets its own finder instance. It
            // searches PATH first and then the two program folders.
            PathFinderPlugIn SscmFinder() => new PathFinderPlugIn
            {
                Executable = "sscm.exe",
                PropertyName = "Path",
                SearchPaths = new[] { "%PATH%", @"%PROGRAMFILES%\Seapine\Surround SCM", @"%PROGRAMFILES(x86)%\Seapine\Surround SCM" }
            };
            // Two definitions with the same name and fixed ids: one runs on the server and one on
            // agents.
            return new[]
            {
                new PropertyCollectorDefinition(new Guid("{A3C1F6D2-4E7B-4B59-8C0E-1D2F3A4B5C6D}"), "Surround.Default", "Default property collector for Surround SCM.", SscmFinder(), PropertyCollectorRunOn.Server),
                new PropertyCollectorDefinition(new Guid("{B4D2E7F3-5F8C-4C6A-9D1F-2E3A4B5C6D7E}"), "Surround.Default", "Default property collector for Surround SCM.", SscmFinder(), PropertyCollectorRunOn.Agent)
            };
        }

        /// <summary>
        /// For "Password" in any casing, returns the stored value still encrypted. Any other
        /// property name is passed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) { value = Password; return true; }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            // Trims and encrypts the incoming plain value before storing it. A null value stays
            // null.
            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase)) { Password = value?.Trim().Encrypt(); return true; }
            return base.SetProtectedPropertyValue(propertyName, value);
        }
    }
}
