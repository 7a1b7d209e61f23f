using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// The Git plug-in's remote URL and credentials, local config, and the parsing of git log,
    /// fetch and tag output.
    /// </summary>
    public sealed partial class GitRepositoryPlugIn
    {
        private const string _configBackupFileName = "config.backup";

        /// <summary>
        /// The git version, read once per plug-in instance.
        /// </summary>
        private (int major, int minor)? _gitVersion;

        private Regex _logRepositoryFilterPatternRegEx;

        /// <summary>
        /// A UNC path (\\server\share) is turned into a file URL.
        /// </summary>
        private static readonly Regex _uncPathRegEx = new Regex(@"^\\\\", RegexOptions.Compiled);

        private static readonly Regex tagNameRegex = new Regex(tagNamePattern, RegexOptions.Compiled);

        /// <summary>
        /// A ref line of git fetch output: "h" is the flag and summary ("* [new branch]", "- [deleted]")
        /// or the hash range ("a1b2c3d..e4f5a6b"), "l" is the local ref after the arrow.
        /// </summary>
        private static readonly Regex _fetchRegEx = new Regex(@"^\s*(?<h>[*+\-tx!=]? ?\[[^\]]+\]|[0-9a-f]+\.{2,3}[0-9a-f]+)\s+\S+\s+->\s+(?<l>\S+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex _fetchTagChanges = _fetchRegEx;

        private GitAuthenticationMode GetAuthenticationMode(string repositoryUrl)
        {
            // Credentials are only passed for http(s) remotes; ssh and file remotes authenticate
            // on their own.
            var url = (repositoryUrl ?? RepositoryURL ?? string.Empty).Trim();
            return Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase) ? Authentication : GitAuthenticationMode.None;
        }

        private (string userName, string password) GetCredentials(IRepositoryExecutionContext context, bool pushRequired)
        {
            var userName = pushRequired && !string.IsNullOrWhiteSpace(PushUserName) ? PushUserName : UserName;
            var password = pushRequired && !string.IsNullOrWhiteSpace(PushPassword) ? GetCommitPassword() : GetPassword();
            if (!string.IsNullOrEmpty(userName))
                userName = context.ExpandQueryExpression(userName);
            if (!string.IsNullOrEmpty(password))
                password = context.ExpandQueryExpression(password);
            return (userName, password);
        }

        /// <summary>
        /// The remote URL (the push URL when pushing and one is set), with the credentials in it
        /// when they are to be embedded in the URL.
        /// </summary>
        private string BuildRepoURL(IRepositoryExecutionContext context, bool pushRequired)
        {
            var url = pushRequired && !string.IsNullOrWhiteSpace(PushRepositoryURL) ? PushRepositoryURL.Trim() : RepositoryURL;
            if (GetAuthenticationMode(url) != GitAuthenticationMode.EmbedUsernameAndPasswordInUrl || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return url;

            var (userName, password) = GetCredentials(context, pushRequired);
            if (string.IsNullOrEmpty(userName))
                return url;

            var userInfo = Uri.EscapeDataString(userName) + (string.IsNullOrEmpty(password) ? string.Empty : ":" + Uri.EscapeDataString(password));
            return uri.Scheme + "://" + userInfo + "@" + uri.Authority + uri.PathAndQuery;
        }

        /// <summary>
        /// The user name and password handed to the credential helper, as "user:password".
        /// </summary>
        private string BuildUserNamePassword(IRepositoryExecutionContext context, bool pushRequired)
        {
            var (userName, password) = GetCredentials(context, pushRequired);
            return (userName ?? string.Empty) + ":" + (password ?? string.Empty);
        }

        private bool UseBloblessClone(IRepositoryExecutionContext context)
        {
            if (BloblessClone != TrueFalseDefault.Default)
                return BloblessClone == TrueFalseDefault.True;
            return context.ServerProperties != null
                && context.ServerProperties.TryGetValue("server.git.usebloblessclone", out var value)
                && bool.TryParse(value, out var useBlobless) && useBlobless;
        }

        private void Clone(IRepositoryExecutionContext context, string workingFolder)
        {
            context.SetCurrentOperation("Cloning repository");
            var arguments = new ProcessArguments();
            arguments.Add("clone");
            arguments.Add("--no-checkout");
            if (UseBloblessClone(context))
                arguments.AddWithValue("--filter", "blob:none", "=");
            arguments.Add(BuildRepoURL(context, false), QuoteType.Double, Password != null, SecretType.UrlPassword);
            arguments.Add(".");
            Log.Write.Debug("Git", "Clone -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingFolder);
            RunGitProcess(context, arguments, workingFolder, no_output_timeout_sec: NoOutputTimeoutInSeconds);
            SetupConfigSettings(context, workingFolder);
        }

        /// <summary>
        /// Writes the plug-in's proxy and certificate settings into the repository's local config.
        /// </summary>
        private void SetupConfigSettings(IRepositoryExecutionContext context, string workingFolder)
        {
            SetLocalConfigSetting(context, workingFolder, "http.sslVerify", AllowInsecureCertificates ? "false" : string.Empty);

            var proxy = string.Empty;
            if (ProxyType != GitProxyType.NoProxy && !string.IsNullOrWhiteSpace(ProxyHostName))
            {
                var credentials = string.IsNullOrEmpty(ProxyUserName) ? string.Empty
                    : Uri.EscapeDataString(ProxyUserName) + (string.IsNullOrEmpty(ProxyPassword) ? string.Empty : ":" + Uri.EscapeDataString(ProxyPassword.Decrypt())) + "@";
                proxy = ProxyType.ToString().ToLowerInvariant() + "://" + credentials + ProxyHostName.Trim() + (ProxyPort > 0 ? ":" + ProxyPort : string.Empty);
            }
            SetLocalConfigSetting(context, workingFolder, "http.proxy", proxy);
        }

        /// <summary>
        /// Puts back a local config left backed up by an interrupted run; true when there was none
        /// or it was restored.
        /// </summary>
        private static bool RestoreBackedUpConfig(string workingFolder)
        {
            var backup = PathUtilities.Combine(workingFolder, ".git", _configBackupFileName);
            if (!File.Exists(backup))
                return true;
            try
            {
                File.Copy(backup, PathUtilities.Combine(workingFolder, ".git", "config"), true);
                File.Delete(backup);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write.Debug("Git", "RestoreBackedUpConfig -> Could not restore '{0}': {1}", backup, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the OtherRefs refspec to the fetch refspecs of origin, once.
        /// </summary>
        private void AddOtherRefSpecToConfig(IRepositoryExecutionContext context, string workingDirectory)
        {
            if (string.IsNullOrWhiteSpace(OtherRefs))
                return;

            var arguments = new ProcessArguments();
            arguments.Add("config");
            arguments.AddWithValue("--get-all", "remote.origin.fetch");
            if (!TryRunGitProcess(context, arguments, workingDirectory, out var output))
                output = string.Empty;

            var refSpecs = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim());
            if (refSpecs.Contains(OtherRefs.Trim()))
                return;

            arguments = new ProcessArguments();
            arguments.Add("config");
            arguments.AddWithValue("--add", "remote.origin.fetch");
            arguments.Add(OtherRefs.Trim(), QuoteType.Double);
            RunGitProcess(context, arguments, workingDirectory, allowTermination: false, addCredentials: false);
        }

        /// <summary>
        /// The submodules listed in the working folder's .gitmodules file; none when it is missing.
        /// </summary>
        private static List<GitSubmodule> GetListOfSubModulesFromGitModulesFile(string workingFolder)
        {
            var submodules = new List<GitSubmodule>();
            var gitModulesFile = PathUtilities.Combine(workingFolder, ".gitmodules");
            if (!File.Exists(gitModulesFile))
                return submodules;

            GitSubmodule current = null;
            foreach (var rawLine in File.ReadAllLines(gitModulesFile))
            {
                var line = rawLine.Trim();
                var section = Regex.Match(line, "^\\[submodule\\s+\"(?<name>[^\"]*)\"\\]$");
                if (section.Success)
                {
                    current = new GitSubmodule { Name = section.Groups["name"].Value };
                    submodules.Add(current);
                    continue;
                }
                var setting = Regex.Match(line, @"^(?<key>\w+)\s*=\s*(?<value>.*)$");
                if (current == null || !setting.Success)
                    continue;
                if (setting.Groups["key"].Value.Equals("path", StringComparison.OrdinalIgnoreCase))
                    current.Path = setting.Groups["value"].Value.Trim();
                else if (setting.Groups["key"].Value.Equals("url", StringComparison.OrdinalIgnoreCase))
                    current.Url = setting.Groups["value"].Value.Trim();
            }
            return submodules;
        }

        /// <summary>
        /// Reads a tag's details in the line layout ParseTagInfo expects.
        /// </summary>
        private ITagInfo GetTagInfo(IRepositoryExecutionContext context, string workingDirectory, string tagName, DateTime defaultModifiedDateTime)
        {
            var arguments = new ProcessArguments();
            arguments.Add("for-each-ref");
            arguments.AddWithValue("--format", "%(objecttype)%0a%(taggername)%0a%(taggerdate:iso-strict)%0a%(taggeremail)%0a%(objectname)%0a%(*objectname)%0a%(contents)%0a--]>", "=", QuoteType.Double);
            arguments.Add("refs/tags/" + tagName, QuoteType.Double);
            Log.Write.Debug("Git", "GetTagInfo -> RunGitProcess with arguments '{0}' and working directory '{1}'", arguments, workingDirectory);
            var output = RunGitProcess(context, arguments, workingDirectory);
            return ParseTagInfo(context, output.Replace("\r\n", "\n"), tagName, defaultModifiedDateTime);
        }

        /// <summary>
        /// The remote branches (without "origin/") that point at, or with usePointsAt false contain,
        /// the tag or commit.
        /// </summary>
        private IList<string> GetBranchesForTagOrCommit(IRepositoryExecutionContext context, string workingDirectory, string tagOrCommit, bool usePointsAt)
        {
            var arguments = new ProcessArguments();
            arguments.Add("branch");
            arguments.Add("-r");
            arguments.AddWithValue(usePointsAt ? "--points-at" : "--contains", tagOrCommit, QuoteType.Double);
            if (!TryRunGitProcess(context, arguments, workingDirectory, out var output))
                return new List<string>();

            return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0 && !x.Contains("HEAD"))
                .Select(x => x.StartsWith("origin/") ? x.Substring("origin/".Length) : x)
                .ToList();
        }

        /// <summary>
        /// Turns the output of the log command built by AddLogArguments into changesets on the given
        /// branch. A merge listed once per parent (-m) gives one changeset with the files of each.
        /// </summary>
        private List<IChangeset> ParseGitLog(string output, string branch, string workingDirectory, IRepositoryExecutionContext context)
        {
            var changesets = new List<IChangeset>();
            if (string.IsNullOrEmpty(output))
                return changesets;

            var byHash = new Dictionary<string, IChangeset>();
            // A remote-tracking name such as "origin/main" is reported as "main", as the fetch
            // output and the LibGit2Sharp reader name it.
            var repositoryBranch = context.BranchFactory.Create(branch?.StartsWith("origin/") == true ? branch.Substring("origin/".Length) : branch);
            foreach (var commit in output.Replace("\r\n", "\n").Split(new[] { _gitLogCommitStartDelimiter }, StringSplitOptions.RemoveEmptyEntries))
            {
                var endOfMessage = commit.IndexOf(_gitLogCommitMessageEndDelimiter, StringComparison.Ordinal);
                if (endOfMessage < 0)
                    continue;

                var header = commit.Substring(0, endOfMessage).TrimStart('\n').Split('\n');
                if (header.Length < 5)
                    continue;

                var hash = header[0].Trim();
                var parents = string.Join("'", header[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                var userName = UseAuthorName ? header[3] : header[2];
                var dateText = header[4].Trim();
                // %ci gives "2024-01-31 12:00:00 +0100"; the offset needs its colon to be parsed.
                var created = DateTimeOffset.ParseExact(dateText.Insert(dateText.Length - 2, ":"), "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture).UtcDateTime;
                var message = string.Join("\n", header.Skip(5)).Trim();

                if (!byHash.TryGetValue(hash, out var changeset))
                {
                    changeset = context.ChangesetFactory.Create(repositoryBranch, userName, created, hash, message, parents, true);
                    byHash.Add(hash, changeset);
                    changesets.Add(changeset);
                }

                foreach (Match file in _fileRegex.Matches(commit.Substring(endOfMessage + _gitLogCommitMessageEndDelimiter.Length)))
                {
                    var changeType = file.Groups[1].Value.Substring(0, 1).ToUpperInvariant();
                    var path = file.Groups[2].Value;
                    if (changeset.ChangesetFiles.Any(f => f.RelativePathAndFile == path || (f.RelativePath == PathUtilities.GetDirectoryName(path) && f.Name == PathUtilities.GetFileName(path))))
                        continue;

                    var action = changeType == "A" ? RepositoryAction.Added
                        : changeType == "D" ? RepositoryAction.Deleted
                        : changeType == "M" ? RepositoryAction.Modified
                        : changeType == "R" ? RepositoryAction.Moved
                        : RepositoryAction.Unknown;
                    changeset.AddFile(context.ChangesetFactory.CreateFile(changeset, workingDirectory, PathUtilities.GetDirectoryName(path), PathUtilities.GetFileName(path), created, hash, action, changeType, userName));
                    changeset.HasFileCommits = true;
                }
            }
            return changesets;
        }
    }

    /// <summary>
    /// A submodule entry of .gitmodules.
    /// </summary>
    public class GitSubmodule
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
    }
}
