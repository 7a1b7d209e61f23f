/*
 * Wraps the svn command-line client for one configured repository. The constructor turns the
 * branch, tag and default-branch paths into anchored regexes and prepares decrypted, expanded
 * credentials. Operations such as SVNSetProp build a ProcessArguments list and let
 * AppendCommonArguments add the target URL, --non-interactive, trusted certificate failures and
 * credentials. RunProcess runs the command and throws ProcessException on failure, and
 * HandleProcessException maps svn error codes and message text to specific SubversionException
 * types. Callers retry once: after an upgrade or cleanup of the working copy, or with credential
 * use flipped after an authentication failure.
 */
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.Repositories
{
    internal sealed partial class Subversion
    {
        /// <summary>
        /// The factories, the execution context, the repository id and the cancellation source are
        /// all taken from the same IRepositoryExecutionContext passed to the constructor.
        /// </summary>
        private readonly IChangesetFactory _changesetFactory;
        private readonly IRepositoryBranchFactory _branchFactory;
        private readonly ITagInfoFactory _tagInfoFactory;
        private readonly string _executablePath;
        private readonly string _repositoryURL;
        private readonly string _repositoryName;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _commitUserName;
        private readonly string _commitPassword;
        private readonly int _repositoryTimeout;
        private readonly bool _requireCredentials;
        private readonly string _defaultBranch;
        private readonly string _branchPattern;
        private readonly string _branchesPath;
        private readonly string _tagsPath;
        private readonly BranchMonitorType _branchMonitorType;
        private readonly bool _matchBranchTopLevelFolderOnly;
        private readonly SubversionExternalsMode _externals;
        private readonly bool _externalsOnExternals;
        private readonly IRepositoryExecutionContext _repositoryContext;
        /// <summary>
        /// Optional hook applied to svn output before it is logged; null leaves output unchanged.
        /// </summary>
        private readonly Func<string, string> _escapeOutputForLog;
        /// <summary>
        /// Built once in the constructor from the Full* properties with a leading "^" anchor; each
        /// is null when its source pattern is null. All three use _branchPatternRegexOptions.
        /// </summary>
        private readonly Regex _branchRegex;
        private readonly Regex _defaultBranchRegex;
        private readonly Regex _tagsRegex;
        private readonly RegexOptions _branchPatternRegexOptions;
        /// <summary>
        /// When present, its WaitHandle lets RunProcess stop svn on cancellation, and a
        /// cancellation that is already requested skips the run entirely.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cancellationTokenSource;
        private readonly Guid _repositoryId;
        /// <summary>
        /// Rendered by AppendCommonArguments as a comma-separated --trust-server-cert-failures
        /// value; null or empty adds no such option.
        /// </summary>
        private readonly SubversionCertificateErrors[] _trustedServerCertificateFailures;
        private Dictionary<string, List<IChangeset>> _externalChangesetCache;

        /// <summary>
        /// Static, so it is shared by every instance and keyed by repository id; the constructor
        /// creates it on first use.
        /// </summary>
        public static ConcurrentDictionary<Guid, List<string>> RepositoryBranchCache;

        /// <summary>
        /// Captures the literal prefix of a branch pattern up to the first '.', '*', '+', '?', '[',
        /// '(' or '\'. For example "release-1.*" yields branchStart "release-1".
        /// </summary>
        private const string _branchStartRegExPattern = @"(?<branchStart>[^\.\*\+\?\[\(\\]*)";

        public string FullBranchPattern
        {
            get
            {
                // Only the branches path is regex-escaped, because _branchPattern is already a
                // regex; its trailing delimiter is removed so the pattern can supply its own
                // leading "/". The result is null when no branch pattern was configured.
                string escapedBranchesPath = Regex.Escape(FullBranchesPath);
                if(_branchPattern != null)
                    return escapedBranchesPath.RemoveTrailingPathDelimiter() + _branchPattern.AddBothPathDelimiters("/");
                return null;
            }
        }

        public string FullBranchesPath
        {
            get
            {
                return _branchesPath.AddBothPathDelimiters("/");
            }
        }

        /// <summary>
        /// Null when no default branch is configured, and the constructor then leaves
        /// _defaultBranchRegex null.
        /// </summary>
        public string FullDefaultBranch
        {
            get
            {
                string defaultBranch = _defaultBranch;
                if(defaultBranch == null)
                    return null;
                return defaultBranch.AddBothPathDelimiters("/");
            }
        }

        public string FullTagsPath
        {
            get
            {
                return _tagsPath.AddBothPathDelimiters("/");
            }
        }

        /// <summary>
        /// Localized labels that svn may print before the repository root in "svn info" output.
        /// </summary>
        public string[] RepositoryRootInDifferentLanguages = new string[]
        {
            "Repository Root:",
            "Basis des Projektarchivs:",
            "Raíz del repositorio:",
            "Racine du dépôt :",
            "Repository:",
            "リポジトリのルート:",
            "저장소 루트:",
            "Depotrot:",
            "Katalog główny repozytorium:",
            "Raiz do Repositório:",
            "Arkivrot:",
            "版本库根:"
        };

        /// <summary>
        /// Creates a new instance of the <see cref="Subversion"/> class.
        /// </summary>
        /// <param name="svnPath">The path to the SVN command-line tool.</param>
        /// <param name="repositoryURL">The URL of the respsitory.</param>
        /// <param name="userName">The user name to use to authenticate with the remote repository (if any).</param>
        /// <param name="password">The password to use to authenticate with the remote repository (if any).</param>
        /// <param name="commitUserName">The user name to use to authenticate with the remote repository (if any) when commiting.</param>
        /// <param name="commitPassword">The password to use to authenticate with the remote repository (if any) when commiting.</param>
        /// <param name="requireCredentials">A boolean value indicating whether credentials should always be used.</param>
        /// <param name="externals">A <see cref="SubversionExternalsMode"/> indicating how to handle externals.</param>
        /// <param name="repositoryTimeout">The amount of time (in seconds) after which the operation should be considered timed out.</param>
        public Subversion(IRepositoryExecutionContext repositoryContext, string svnPath, string repositoryURL,
            string userName, string password, string commitUserName, string commitPassword,
            bool requireCredentials, SubversionExternalsMode externals, bool externalsOnExternals, int repositoryTimeout, Func<string, string> escapeOutputForLog,
            BranchMonitorType branchMonitorType, bool matchBranchTopLevelFolderOnly, string defaultBranch, string branchPattern,
            string branchesPath, string tagsPath, bool caseSensitiveBranchMatching, SubversionCertificateErrors[] trustedServerCertificateFailures)
        {
            _executablePath = svnPath;
            _repositoryURL = repositoryURL;
            _userName = userName;
            _password = password;
            _commitUserName = commitUserName;
            _commitPassword = commitPassword;
            _requireCredentials = requireCredentials;
            _externals = externals;
            _externalsOnExternals = externalsOnExternals;
            _repositoryTimeout = repositoryTimeout;
            // Paths are normalized once here, so the Full* properties and the regexes below always
            // see "/"-delimited values.
            _defaultBranch = defaultBranch != null ? defaultBranch.AddBothPathDelimiters("/") : null;
            // Any user-supplied "^" and "$" anchors are stripped before delimiters are added. The
            // constructor adds its own "^" when building the regex, and a leftover anchor in the
            // middle of the combined pattern would stop it from matching.
            _branchPattern = branchPattern != null ? branchPattern.RemoveLeadingPathDelimiter("^").RemoveTrailingPathDelimiter("$").AddBothPathDelimiters("/") : null;
            _branchesPath = branchesPath != null ? branchesPath.AddBothPathDelimiters("/") : null;
            _tagsPath = tagsPath != null ? tagsPath.AddBothPathDelimiters("/") : null;
            _branchMonitorType = branchMonitorType;

            _changesetFactory = repositoryContext.ChangesetFactory;
            _branchFactory = repositoryContext.BranchFactory;
            _repositoryContext = repositoryContext;
            _tagInfoFactory = repositoryContext.TagInfoFactory;
            _escapeOutputForLog = escapeOutputForLog;

            // One setting controls case sensitivity for all three regexes: branch, default branch
            // and tags.
            _branchPatternRegexOptions = caseSensitiveBranchMatching ? RegexOptions.None : RegexOptions.IgnoreCase;

            // The check and the assignment are separate steps, not one atomic operation.
            if(RepositoryBranchCache == null)
            {
                RepositoryBranchCache = new ConcurrentDictionary<Guid, List<string>>();
            }

            // These properties read fields assigned above, so this must stay after the path
            // normalization.
            string branchRegexPattern = FullBranchPattern.AddLeadingPathDelimiter("^");
            string defaultBranchRegexPattern = FullDefaultBranch.AddLeadingPathDelimiter("^");
            string tagsRegexPattern = FullTagsPath.AddLeadingPathDelimiter("^");

            _branchRegex = branchRegexPattern == null ? null : new Regex(branchRegexPattern, _branchPatternRegexOptions);
            _defaultBranchRegex = defaultBranchRegexPattern == null ? null : new Regex(defaultBranchRegexPattern, _branchPatternRegexOptions);
            _tagsRegex = tagsRegexPattern == null ? null : new Regex(tagsRegexPattern, _branchPatternRegexOptions);

            _matchBranchTopLevelFolderOnly = matchBranchTopLevelFolderOnly;

            _repositoryId = repositoryContext.RepositoryId;
            _cancellationTokenSource = repositoryContext.CancelTokenSource;

            // Decryption runs before query expansion, so an expression stored inside the encrypted
            // password is expanded after decryption. User names are only expanded, never
            // decrypted.
            if(!string.IsNullOrEmpty(_password))
                _password = _password.Decrypt();

            if(!string.IsNullOrEmpty(_password))
                _password = repositoryContext.ExpandQueryExpression(_password, true);

            if(!string.IsNullOrEmpty(_userName))
                _userName = repositoryContext.ExpandQueryExpression(_userName, true);

            // Commit credentials go through the same decrypt-then-expand sequence as the regular
            // credentials.
            if(!string.IsNullOrEmpty(_commitPassword))
                _commitPassword = _commitPassword.Decrypt();

            if(!string.IsNullOrEmpty(_commitPassword))
                _commitPassword = repositoryContext.ExpandQueryExpression(_commitPassword, true);

            if(!string.IsNullOrEmpty(_commitUserName))
                _commitUserName = repositoryContext.ExpandQueryExpression(_commitUserName, true);

            _repositoryName = repositoryContext.RepositoryName;

            _trustedServerCertificateFailures = trustedServerCertificateFailures;
        }

        private void SetCurrentOperation(string currentOperation, int attempts = 1)
        {
            // For example, ("Updating", 3) reports "Updating (attempt 3)"; the first attempt gets
            // no suffix.
            if(attempts > 1)
                currentOperation += $" (attempt {attempts})";

            _repositoryContext.SetCurrentOperation(currentOperation);
        }

        /// <summary>
        /// Handles output from the subversion command shell and kills the process if Cache is found
        /// </summary>
        private static string HandleOutput(System.Diagnostics.Process p, string error, bool isErrorStream)
        {
            // Called when svn output matches "Store key in cache", meaning the process is waiting
            // for input that --non-interactive runs cannot give. It kills the process and reports
            // the last non-empty line of the output.
            try
            {
                p.Kill();

                // Only the final line is kept so the message shows the prompt itself, not
                // everything printed before it.
                var errorLines = error.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if(errorLines.Count() > 0)
                {
                    error = errorLines.Last();
                }

                return "Cannot continue, prompted for input: " + error;
            }
            catch
            {
                // Reached if Kill or the string handling throws; the message says the process may
                // still be running.
                return "Subversion has hung waiting for input, could not kill svn process.";
            }
        }

        /// <summary>
        /// The io handlers that RunProcess passes to ProcessRunner; svn output matching the regex
        /// is given to HandleOutput.
        /// </summary>
        private readonly IEnumerable<ProcessRunnerIOHandler> _ioHandlers = new List<ProcessRunnerIOHandler>()
        {
            new ProcessRunnerIOHandler(new Regex("Store key in cache"), HandleOutput)
        };

        private string EscapeOutputForLog(string output)
        {
            if (_escapeOutputForLog != null)
                output = _escapeOutputForLog(output);
            return output;
        }

        /// <summary>
        /// Runs svn with the given arguments and returns standard output on success. A failing exit
        /// code, or a false result from checkResult, makes it throw ProcessException with the exit
        /// code and a shortened copy of the output, ready for HandleProcessException. A
        /// repositoryTimeout of -1 means the instance timeout.
        /// </summary>
        private string RunProcess(ProcessArguments args, string workingDir, Func<int, bool> checkResult = null, int repositoryTimeout = -1, Encoding encoding = null, bool allowTermination = true,
            Func<string, bool> lineIncludeRule = null)
        {
            Log.Write.Debug("SVN", $"RunProcess -> Start in [{workingDir}]");

            bool success = false;

            if(repositoryTimeout == -1)
                repositoryTimeout = _repositoryTimeout;

            string output, errorOutput;
            int exitCode = 0;

            try
            {
                // Sets LC_MESSAGES to "C" in the child environment for every run.
                var cultureOverride = new Dictionary<string, string> { { "LC_MESSAGES", "C" } };

                System.Threading.WaitHandle terminator = null;

                // allowTermination false, as SVNSetProp passes, makes the run ignore the
                // cancellation token entirely.
                if(allowTermination && _cancellationTokenSource != null)
                {
                    if(_cancellationTokenSource.IsCancellationRequested)
                    {
                        Log.Write.Debug("SVN", $"RunProcess -> Cancelled: returning with exitCode {exitCode}");
                        // A run cancelled before it starts returns an empty string rather than
                        // throwing, so callers cannot tell it from empty output.
                        return string.Empty;
                    }
                    terminator = _cancellationTokenSource.Token.WaitHandle;
                }

                exitCode = ProcessRunner.RunProcess(_executablePath, args, terminator, _ioHandlers, Log.Write, out output, out errorOutput, workingDir, timeoutInSeconds: repositoryTimeout,
                    encoding: encoding, specifiedEnvironmentVars: cultureOverride, lineIncludeRule: lineIncludeRule);
            }
            catch(Exception ex)
            {
                // Exceptions from starting or running the process are wrapped as well, so callers
                // only need to catch ProcessException.
                throw new ProcessException($"Running {_executablePath} with arguments \"{args}\" failed and threw exception: \"{ex.Message}\"", ex);
            }

            if(exitCode == 0)
                success = true;

            // When checkResult is given it fully replaces the exit-code test, so it can accept
            // non-zero codes or reject zero.
            if(checkResult != null)
                success = checkResult(exitCode);

            // Together the logged output is capped at 3000 characters, with up to 1000 of them for
            // error output. For example, 400 characters of error output give outputLength 2600 and
            // errorLength 400. An empty error output gives 3000 and 0.
            var maxOutputLength = 3000;
            var outputLength = string.IsNullOrEmpty(errorOutput) ? maxOutputLength : maxOutputLength - System.Math.Min(errorOutput.Length, 1000);
            var errorLength = maxOutputLength - outputLength;

            var loggedOutput = string.IsNullOrEmpty(output) ? output : EscapeOutputForLog(output.Snip(outputLength));
            var loggedErrorOutput = string.IsNullOrEmpty(errorOutput) ? errorOutput : EscapeOutputForLog(errorOutput.Snip(errorLength));
            if(success)
            {
                Log.Write.Debug("SVN", $"RunProcess -> Returning: exitCode is {exitCode}, standard output is '{loggedOutput}', errorOutput is '{loggedErrorOutput}'");
                return output;
            }
            // The exception carries the snipped and escaped output, not the raw output, so
            // HandleProcessException only sees error codes within the logged length.
            var validationErrorMessage = $"Running {_executablePath} from svn process with arguments \"{args}\" failed with return code {exitCode} and error output: \"{loggedErrorOutput}\". Standard output=\"{loggedOutput}\"";

            Log.Write.Debug("SVN", $"RunProcess -> Throwing exception ({validationErrorMessage})");
            // Joins stdout and stderr with a newline when both are present, otherwise takes
            // whichever is non-empty.
            var fullOutput = string.IsNullOrEmpty(loggedErrorOutput) ? loggedOutput : string.IsNullOrEmpty(loggedOutput) ? loggedErrorOutput : $"{loggedOutput}{Environment.NewLine}{loggedErrorOutput}";
            throw new ProcessException(validationErrorMessage, exitCode, fullOutput);
        }

        /// <summary>
        /// Scans the process output line by line, and the first line starting "svn:
        /// E&lt;digits&gt;: " that fits a known case decides the exception type. Lines that match
        /// no case are skipped. Anything unrecognized, including empty output, becomes a plain
        /// SubversionException.
        /// </summary>
        private static SubversionException HandleProcessException(ProcessException ex)
        {
            Log.Write.Debug("SVN", $"HandleProcessException -> Start. Message is {ex.Message}. Process output is {ex.Output}");
            var processExitCodeRegex = new Regex(@"^svn:\sE(?<errorcode>\d+):\s");

            if(!string.IsNullOrEmpty(ex.Output))
            {
                var fullOutput = ex.Output;

                // Splitting on both "\n" and "\r" and dropping empty entries handles LF and CRLF
                // output alike.
                foreach (var s in ex.Output.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var match = processExitCodeRegex.Match(s);
                    if(match.Success)
                    {
                        var processExitCode = int.Parse(match.Groups["errorcode"].Value);

                        // Text checks come before the code-only checks, so an E-line containing
                        // "password", for example, is always treated as an authentication failure,
                        // whatever its code.
                        if(s.Contains("authorization failed"))
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning authorization failed exception");
                            return new SubversionAuthenticationException("authorization failed", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 215004 || s.Contains("authentication failed"))
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning authentication failed exception");
                            return new SubversionAuthenticationException("authentication failed", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 170013 || s.Contains("password"))
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning authentication failed exception");
                            return new SubversionAuthenticationException("authentication failed", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 155036 || s.Contains("svn upgrade"))
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> working copy needs to be upgraded");
                            return new SubversionUpgradeWorkingCopyException("working copy needs to be upgraded", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 155004 || processExitCode == 155037 || s.Contains("svn cleanup") || s.Contains("run 'cleanup'"))
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> working copy needs to be cleaned up");
                            return new SubversionCleanupWorkingCopyException("working copy needs to be cleaned up", ex, processExitCode, ex.Output);
                        }
                        // The warning code is looked for anywhere in the full output, but only
                        // takes effect once some line has matched the E-code regex.
                        if(fullOutput.Contains("W200017"))  // Property not found: warning
                            processExitCode = 200017;

                        if(processExitCode == 200000 ||  //Property not found
                            processExitCode == 200017)   // Property not found: warning
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> property not found ");
                            return new SubversionValidationException($"property not found", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 200009)   // File/folder not found
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning file not found validation exception");
                            return new SubversionValidationException($"file not found", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 155005)
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning corrupt working copy exception");
                            return new SubversionCorruptWorkingCopyException("corrupt working copy", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 175002)
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning server timeout exception");
                            return new SubversionServerTimeoutException("server timeout", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 160013)
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning branch or tag not found");
                            return new SubversionBranchNotFoundException("branch or not found in repository", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 160020)
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning item already exists exception");
                            return new SubversionItemExistsException("item already exists", ex, processExitCode, ex.Output);
                        }
                        else if(processExitCode == 160016)
                        {
                            Log.Write.Debug("SVN", $"HandleProcessException -> returning directory does not exist exception");
                            return new SubversionDirectoryNotFoundException("directory does not exist", ex, processExitCode, ex.Output);
                        }
                    }
                }
            }

            // Fallback: no line produced a specific exception, so the original message is kept and
            // wrapped.
            var message = "Error running SVN : " + ex.Message;
             Log.Write.Debug("SVN", $"HandleProcessException -> Returning SVN exception");
            return new SubversionException(message, ex);
        }

        private string BuildRepoURL()
        {
            return BuildRepoURL(_repositoryURL, _userName, _requireCredentials);
        }

        public static string BuildRepoURL(string repoUrl, string userName, bool requireCredentials = true)
        {
            if(!repoUrl.StartsWith("svn+ssh://", StringComparison.OrdinalIgnoreCase))
                return repoUrl;

            // A user name is required only when requireCredentials is true.
            if(requireCredentials && string.IsNullOrEmpty(userName))
                throw new ValidationException("You must specify a username when using an SSH SVN repository.");

            var match = hostRegex.Match(repoUrl);

            if(!match.Success)
                throw new ValidationException("RepositoryURL is not in the correct format. Example: svn+ssh://host/path/to/repo");

            string host = match.Groups["host"].Value;
            if(string.IsNullOrEmpty(host))
                throw new ValidationException("Could not determine host in RepositoryURL. Example: svn+ssh://host/path/to/repo");

            // With credentials required, a user name already in the URL host is rejected, so the
            // URL never ends up with two user names.
            if(requireCredentials && host.Contains("@"))
                throw new ValidationException("You have specified a username in your repository URL string. Specify the username in the UserName field.");

            string urlPath = match.Groups["path"].Value;
            if(string.IsNullOrEmpty(urlPath))
                throw new ValidationException("Could not determine path on the host from the RepositoryURL. Example: svn+ssh://host/path/to/repo");

            repoUrl = "svn+ssh://" + userName + "@" + host + "/" + urlPath;
            return repoUrl;
        }

        /// <summary>
        /// Returns a boolean value indicating if the specified URL has the same host,
        /// port and project name as the <see cref="Subversion"/> instance.
        /// </summary>
        public bool UseCredentialsForExternal(string externalUrl)
        {
            Log.Write.Debug("SVN", "UseCredentialsForExternal -> Start");
            var external = new Uri(externalUrl);
            var repoUrl = new Uri(_repositoryURL);
            var use = (repoUrl.Scheme == external.Scheme);
            use = use && repoUrl.Host == external.Host;
            use = use && repoUrl.Port == external.Port;
            // When either URL has no path beyond "/", the segment comparison is skipped and host,
            // scheme and port alone decide.
            if(repoUrl.Segments.Count() > 1 && external.Segments.Count() > 1)
            {
                use = use && repoUrl.Segments[1] == external.Segments[1];
            }
            Log.Write.Debug("SVN", $"UseCredentialsForExternal -> End.  useCredentials is {use}");
            return use;
        }

        /// <summary>
        /// Appends the shared part of every svn command. If addRepositoryUrl is true, that starts
        /// with the target URL: repositoryBaseUrl, or BuildRepoURL when null, given a trailing "/",
        /// then relativeUrl without its leading delimiter, then "@" and pegRevision. After that
        /// come --non-interactive, any trusted certificate failures, and credentials when
        /// requested.
        /// </summary>
        private void AppendCommonArguments(ProcessArguments arguments, string repositoryBaseUrl = null,
            bool useCredentials = true, bool useCommitCredentials = false, string relativeUrl = null, bool addRepositoryUrl = true, string pegRevision = null)
        {
            Log.Write.Debug("SVN", $"AppendCommonArguments -> Start. Repository URL is '{repositoryBaseUrl ?? "(null)"}'. Full branch path  is '{relativeUrl ?? "(null)"}'");
            if(addRepositoryUrl)
            {
                if(repositoryBaseUrl == null)
                {
                    repositoryBaseUrl = BuildRepoURL();
                }

                // The trailing "/" lets the relative URL be appended without doubling or missing a
                // separator.
                repositoryBaseUrl = repositoryBaseUrl.AddTrailingPathDelimiter("/");

                Log.Write.Debug("SVN", $"AppendCommonArguments -> Repository URL is '{repositoryBaseUrl}'");

                if(!string.IsNullOrEmpty(relativeUrl))
                    repositoryBaseUrl += relativeUrl.RemoveLeadingPathDelimiter().AddTrailingPathDelimiter("/");

                repositoryBaseUrl = repositoryBaseUrl + "@" +pegRevision;

                Log.Write.Debug("SVN", $"AppendCommonArguments -> Repository URL with full branch path is '{repositoryBaseUrl}'");

                arguments.Add(repositoryBaseUrl, QuoteType.NoSpaces);
            }

            // Always added, so svn fails instead of prompting. The "Store key in cache" handler
            // covers the case where a prompt still appears.
            arguments.Add("--non-interactive");

            if(_trustedServerCertificateFailures != null && _trustedServerCertificateFailures.Length > 0)
            {
                var failuresString = string.Empty;
                foreach(var trustedError in _trustedServerCertificateFailures)
                {
                    string trustedErrorString;
                    switch(trustedError)
                    {
                        // Each enum value maps to the option token svn expects; any value not
                        // listed here becomes "other".
                        case SubversionCertificateErrors.UnknownCertificateAuthority:
                            trustedErrorString = "unknown-ca";
                            break;
                        case SubversionCertificateErrors.HostnameMismatch:
                            trustedErrorString = "cn-mismatch";
                            break;
                        case SubversionCertificateErrors.Expired:
                            trustedErrorString = "expired";
                            break;
                        case SubversionCertificateErrors.NotYetValid:
                            trustedErrorString = "not-yet-valid";
                            break;
                        case SubversionCertificateErrors.Other:
                        default:
                            trustedErrorString = "other";
                            break;
                    }
                    // For example, UnknownCertificateAuthority and Expired produce
                    // "unknown-ca,expired".
                    if(string.IsNullOrEmpty(failuresString))
                        failuresString = trustedErrorString;
                    else
                        failuresString = failuresString + "," + trustedErrorString;
                }

                arguments.AddWithValue("--trust-server-cert-failures", failuresString);
            }

            // Commit user name and commit password each fall back separately to the regular values
            // when useCommitCredentials is false or the commit value is empty.
            var userName = useCommitCredentials && !string.IsNullOrEmpty(_commitUserName) ? _commitUserName : _userName;
            var password = useCommitCredentials && !string.IsNullOrEmpty(_commitPassword) ? _commitPassword : _password;

            // No credential options are added when the chosen user name is empty, even if a
            // password is set.
            if((useCredentials | useCommitCredentials) && !string.IsNullOrEmpty(userName))
            {
                // Keeps svn from storing these credentials in its auth cache.
                arguments.Add("--no-auth-cache");

                arguments.AddWithValue("--username", userName);

                if(!string.IsNullOrEmpty(password))
                    arguments.AddWithValue("--password", password, QuoteType.NoSpaces, true);
            }

            Log.Write.Debug("SVN", $"AppendCommonArguments End. Args -> {arguments.ToString()}");
        }

        /// <summary>
        /// The Run* wrappers below start the internal operations with retrying false; checkout also
        /// enables retries.
        /// </summary>
        public bool RunSVNCheckout(string repositoryBaseUrl, string relativeUrl, string workingFolder, string revision,
            bool checkoutExternals, bool useCredentials, bool checkoutFiles)
        {
            return SVNCheckout(repositoryBaseUrl, relativeUrl, workingFolder, revision, checkoutExternals, useCredentials, checkoutFiles, allowRetry: true, retrying: false);
        }

        public int RunGetRevisionAtDate(string workingFolder, DateTime revisionDatetime, string repositoryBaseUrl = null, bool useCredentials = true)
        {
            return SVNGetRevisionAtDate(workingFolder, revisionDatetime, repositoryBaseUrl, useCredentials);
        }

        /// <summary>
        /// Runs svn log and outputs <see cref="IChangeset"/> objects.
        /// </summary>
        public IEnumerable<IChangeset> RunSVNLog(string workingFolder, int revisionToLogFrom, int revisionToLogTo,
            out int highestRevision, string relativeUrl, bool allowRetry, string repositoryBaseUrl = null,
            bool useCredentials = true, bool isDefaultBranch = true, bool isExternal = false, bool isTag = false, IList<int> revisions = null)
        {
            return SVNLog(workingFolder, revisionToLogFrom, revisionToLogTo, revisions, out highestRevision, relativeUrl, allowRetry, repositoryBaseUrl, useCredentials, retrying: false, isDefaultBranch: isDefaultBranch, isExternal: isExternal, isTag: isTag);
        }

        /// <summary>
        /// Passes null for the third parameter and moves repositoryBaseUrl to the last position of
        /// the internal call.
        /// </summary>
        public int RunSVNGetLatestRevision(string workingFolder, string relativeUrl, string repositoryBaseUrl = null, bool useCredentials = true)
        {
            return SVNGetLatestRevision(workingFolder, relativeUrl, null, useCredentials, repositoryBaseUrl);
        }

        public void RunSVNExport(string workingFolder, string revision, string repositoryBaseUrl, string relativeUrl, bool allowRetry, bool useCredentials = true)
        {
            SVNExport(workingFolder, revision, repositoryBaseUrl, relativeUrl, useCredentials, allowRetry, false);
        }

        /// <summary>
        /// Always passes true as the second argument of SVNCleanup.
        /// </summary>
        public void RunSVNCleanup(string workingFolder, bool useCredentials = true)
        {
            SVNCleanup(workingFolder, true, useCredentials);
        }

        private bool RunSVNUpdate(string workingFolder, string revision, string repositoryBaseUrl, bool allowRetry, bool useCredentials = true)
        {
            return SVNUpdate(workingFolder, revision, repositoryBaseUrl, allowRetry, useCredentials, false);
        }

        private bool RunSVNSwitch(string workingFolder, string revision, string repositoryUrl, bool allowRetry, bool useCredentials = true, bool logGeneralError = true)
        {
            return SVNSwitch(workingFolder, revision, repositoryUrl, allowRetry, useCredentials, false, true, logGeneralError);
        }

        /// <summary>
        /// Sets a property on a working copy and returns true on success. Failures are logged and
        /// return false instead of throwing. retrying true flips useCredentials, so the
        /// authentication retry below runs with the opposite credential setting.
        /// </summary>
        public bool SVNSetProp(string workingFolder, string propertyName, string propertyValue, bool allowRetry = true, bool useCredentials = true, bool retrying = false)
        {
            if(retrying)
                useCredentials = !useCredentials;

            ProcessArguments arguments = new ProcessArguments();
            arguments.Add("propset");
            arguments.Add(propertyName, QuoteType.NoSpaces);
            arguments.Add(propertyValue, QuoteType.NoSpaces);

            arguments.Add(workingFolder, QuoteType.NoSpaces);

            // addRepositoryUrl false: propset targets the local working folder given above, not a
            // URL.
            AppendCommonArguments(arguments, useCredentials: useCredentials, addRepositoryUrl: false);

            try
            {
                Log.Write.Debug("SVN", $"SVNSetProp -> RunProcess with args {arguments}");

                // allowTermination false lets the property write run even when cancellation has
                // been requested.
                string output = RunProcess(arguments, workingFolder, allowTermination: false);

                Log.Write.Debug("SVN", $"SVNSetProp -> output from RunProcess with args {arguments} is: {output}");

                // A matching output is only logged as a warning, and the method still reports
                // success.
                if(errorMessageRegex.IsMatch(output))
                    Log.Write.Warning("SVN", "Unexpected output while setting the property '{0}' on working folder '{1}' to '{2}'. Output: {3}",
                        propertyName, workingFolder, propertyValue, output);

                return true;
            }
            catch(ProcessException ex)
            {
                var subEx = HandleProcessException(ex);

                // SVNUpgrade and SVNCleanup run before allowRetry is checked, so they still run
                // when retries are disabled. The retried call passes allowRetry false, which
                // limits this path to one retry.
                if((subEx is SubversionUpgradeWorkingCopyException) && SVNUpgrade(workingFolder, useCredentials) && allowRetry)
                    return SVNSetProp(workingFolder, propertyName, propertyValue, false, useCredentials);
                if((subEx is SubversionCleanupWorkingCopyException) && SVNCleanup(workingFolder, true, useCredentials) && allowRetry)
                    return SVNSetProp(workingFolder, propertyName, propertyValue, false, useCredentials);
                // One retry with useCredentials flipped (through retrying true). If it fails or
                // throws, the error is logged below and false is returned.
                if((subEx is SubversionAuthenticationException) && !retrying && allowRetry)
                {
                    try
                    {
                        if(SVNSetProp(workingFolder, propertyName, propertyValue, true, useCredentials, true))
                            return true;
                    }
                    catch
                    {
                    }
                }
                // The suffix describes the credential setting of this call, for example " (while
                // retrying without credentials)".
                var retryString = retrying ? " (while retrying" + (useCredentials ? " using credentials)" : " without credentials)") : string.Empty;
                Log.Write.Error("SVN", "An error occurred while setting the property '{0}' on working folder '{1}' to '{2}'{3}. Message: {4}",
                    propertyName, workingFolder, propertyValue, retryString, subEx.Message);

                return false;
            }
        }
    }
}
