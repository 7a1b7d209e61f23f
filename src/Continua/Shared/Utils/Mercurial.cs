using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Continua.Shared.Exceptions;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Logging;
using Continua.Shared.Extensions;
using Continua.Shared.Utils.Transliteration;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A class to manage your mercurial repositories via the use of thin wraps
    /// around the native command line tools
    /// </summary>
    /// <remarks>
    /// This class is NOT thread-safe
    /// </remarks>
    public class Mercurial
    {
        #region Fields and Variables

        private static readonly Regex _regexExtractVcsRevision = new Regex(
            @"Automated commit by Continua CI from '[^']*' repository for revision '(?<revision>[^']*)'",
            RegexOptions.Compiled);

        private readonly CancellationTokenSource _cancellationTokenSource;
        public bool RunningOnAgent;

        public bool AllowInsecureCertificates;
        private const string _ignoreFileName = ".hgignore";
        /// <summary>
        /// Matched against lower-cased output with Contains, so each entry must be lower case. An
        /// entry that is only ":" would match almost any output, which is why the Chinese entry
        /// keeps its trailing colon.
        /// </summary>
        public string[] AbortInDifferentLanguages = { "abort:", "afbrudt:", "abbruch:", "abandon:", "abortito:", "abortado:", "avbryter:", "??:" }; // "??" is Chinese and it always includes a space so just testing for ":" here
        private readonly Guid _numericBranchGuid = new Guid("{A89F7E07-A404-4A74-A375-94DC86A83e8B}");

        public int TimeoutSeconds = 3600;

        private readonly IEnumerable<ProcessRunnerIOHandler> _ioHandlers =
            new List<ProcessRunnerIOHandler>
            {
                new ProcessRunnerIOHandler(new Regex("Store key in cache"), "y")
            };

        #endregion Fields and Variables

        #region Properties

        public string SSHCommand { get; set; }

        public string ExecutablePath { get; set; }

        public string CaCertPath { get; set; }

        public int CodePage { get; set; }

        public bool UseUTF8 { get; set; }

        public int? CloneTimeoutInSeconds { get; set; }

        public int? PullTimeoutInSeconds { get; set; }

        public int? ExportTimeoutInSeconds { get; set; }

        public Encoding ProcessEncoding
        {
            get
            {
                return this.UseUTF8 ? Encoding.UTF8 : Encoding.GetEncoding(this.CodePage);
            }
        }

        #endregion Properties

        #region Construction and Destruction

        /// <summary>
        /// Initialise a Mercurial instance
        /// </summary>
        /// <param name="cancellationTokenSource">Can be used to terminate the process anytime</param>
        /// <param name="codePage">The code page in which to interpret output from Mercurial</param>
        /// <param name="useUTF8">Whether or not to interprest output from Mercurial in UTF8</param>
        public Mercurial(CancellationTokenSource cancellationTokenSource = null, int codePage = 1252, bool useUTF8 = false)
        {
            _cancellationTokenSource = cancellationTokenSource;
            this.ExecutablePath = Path.Combine(Constants.Constants.ApplicationDirectoryPath, "hg", "hg.exe");
            this.CaCertPath = Path.Combine(Constants.Constants.ApplicationDirectoryPath, "hg", "hgrc.d", "cacert.pem");
            this.CodePage = codePage;
            this.UseUTF8 = useUTF8;
        }
        #endregion Construction and Destruction

        public string SanitiseBranch(string branch)
        {
            int i;
            if (int.TryParse(branch, out i))
            {
                // A branch name that parses as an integer would be read by hg as a revision
                // number, so it gets a fixed suffix. For example "42" becomes
                // "42_a89f7e07-a404-4a74-a375-94dc86a83e8b". Other code that creates or reads such
                // branches must use the same GUID.
                branch = String.Format("{0}_{1}", branch, _numericBranchGuid);
            }
            // Double quotes are doubled so the name can sit inside a double-quoted argument.
            branch = branch.Replace("\"", "\"\"");
            return branch;
        }

        #region Methods
        private string Run(ProcessArguments args,
                                    string workingFolder,
                                    Func<int, bool> checkResult = null,
                                    bool runRecoverIfRequired = true,
                                    bool allowTermination = true,
                                    int? timeoutInSecs = null)
        {
            var success = false;

            // The default username if you do not specify one in your configuration is
            // USERNAME@YOURCOMPUTERNAME -see: http://www.selenic.com/mercurial/hgrc.5.html#username
            // We want to specify a neutral username so we can later easily determine the origin of changesets.
            args.AddWithValue("--config", "ui.username=Continua", QuoteType.None);

            // Set the location of the authorised CA Certificate repository, if one was specified
            if (this.CaCertPath != null)
            {
                args.AddWithValue("--config", "web.cacerts=" + this.CaCertPath, QuoteType.AutoDouble);
            }

            // Adds the '--noninteractive' argument
            args.Add("--noninteractive");

            Dictionary<string, string> environmentVariables = new Dictionary<string, string>();
            // LANG=C asks hg for untranslated messages, which the string checks on output rely on.
            environmentVariables.Add("LANG", "C");

            var encoding = ProcessEncoding;
            // A CodePage below 1 falls back to "utf-8" for hg, but ProcessEncoding still calls
            // Encoding.GetEncoding with that value, so hg's output and the decoder can disagree.
            var encodingString = UseUTF8 || this.CodePage < 1 ? "utf-8" : "cp" + this.CodePage;
            args.AddWithValue("--encoding", encodingString, QuoteType.None);
            // HGENCODING and --encoding are both set to the same value so hg writes in the
            // encoding the output is decoded with.
            environmentVariables.Add("HGENCODING", encodingString);

            // Run mercurial process
            string output;
            // A null handle means the process cannot be cancelled through the token, which is how
            // allowTermination:false is honoured.
            WaitHandle terminationHandle = null;
            if (allowTermination && _cancellationTokenSource != null)
            {
                terminationHandle = _cancellationTokenSource.Token.WaitHandle;
            }

            if (timeoutInSecs == null)
            {
                timeoutInSecs = TimeoutSeconds;
            }

            int exitCode = ProcessRunner.RunProcess(ExecutablePath, args, terminationHandle, _ioHandlers, out output, workingFolder, timeoutInSeconds: timeoutInSecs.Value, encoding: encoding, specifiedEnvironmentVars: environmentVariables, log: Log.Write);

            Log.Write.Debug(nameof(Mercurial), "Exit code is {0} and output is '{1}' after running program '{2}' with arguments '{3}'.", exitCode, output, ExecutablePath, args.ToString());

            if (exitCode == 0)
            {
                success = true;
            }

            // When given, checkResult fully replaces the exit-code-zero test, so it may also
            // accept non-zero codes or reject zero.
            if (checkResult != null)
            {
                success = checkResult(exitCode);
            }

            if (success)
            {
                return output;
            }

            if (runRecoverIfRequired && output != null)
            {
                var logLowerCase = output.ToLower();
                // Recovery is attempted only when the output holds both a localised abort prefix
                // and the text "hg recover". LANG=C is set, yet the prefix list still covers
                // localised messages.
                if (AbortInDifferentLanguages.Any(logLowerCase.Contains) && logLowerCase.Contains("hg recover"))
                {
                    Log.Write.Debug(nameof(Mercurial), "Running from hg recover on {0}", workingFolder);
                    Recover(workingFolder);
                    // The retry passes neither timeoutInSecs nor anything else that changes, so it
                    // falls back to TimeoutSeconds even when the caller gave a longer clone, pull
                    // or export timeout. Recovery runs at most once because the retry disables it.
                    return Run(args, workingFolder, checkResult, runRecoverIfRequired:false, allowTermination:allowTermination);
                }
            }

            // output is dereferenced here without a null check, unlike the recovery branch above.
            if (args.CheckForAnyMatch(s => s.StartsWith("--ssh")) && output.IndexOf("remote: FATAL ERROR:", StringComparison.OrdinalIgnoreCase) > -1)
            {
                output += ". Did you omit to enter a valid Private Key File?";
            } 

            // A cancellation request is reported as ProcessTerminatedException even when the
            // process ran without the termination handle.
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
            {
                throw new ProcessTerminatedException("Process terminated", exitCode, output);
            }

            throw new ProcessException($"Running {ExecutablePath} with arguments \"{args}\" on {(RunningOnAgent ? "agent" : "server")} failed with return code {exitCode} and error output: \"{output.Snip()}\"", exitCode, output.Snip());
        }

        private void Recover(string local)
        {
            var hgArgs = new ProcessArguments
            {
                "recover",
                { "-R" },
                local
            };

            // Mercurial might abort when you call recover if its not required
            var output = Run(hgArgs, local, (int x) => true, false, false);

            if (!string.IsNullOrWhiteSpace(output))
            {
                Log.Write.Debug(nameof(Mercurial), "Output from hg recover on {0} is: {1}", local, output);
            }
        }

        /// <summary>
        /// Performs 'hg pull' command to update a local repository with the
        /// changesets from a network based one - will not update the
        /// working folder.
        /// </summary>
        /// <param name="localUrl">The absolute path to the local repository</param>
        /// <param name="remoteUrl">The full URL to the remote repository</param>
        public void Pull(string localUrl, string remoteUrl)
        {
            if (RunningOnAgent)
            {
                Log.Write.Debug(nameof(Mercurial), "Pulling from {0} to agent repo cache at: {1}", remoteUrl, localUrl);
            }

            var hgArgs = new ProcessArguments
            {
                "pull"
            };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs = this.AddSSHArgs(hgArgs);
            {
                // -f lets the pull go ahead even when the remote repository is unrelated.
                hgArgs.Add("-f");
                hgArgs.Add("-R");
                hgArgs.Add(localUrl);
                hgArgs.Add(remoteUrl);
            }

            // Repository might be empty so allow the process to abort in order to run 'recover'
            Run(hgArgs, localUrl, runRecoverIfRequired:true, allowTermination:false, timeoutInSecs: this.PullTimeoutInSeconds);
        }

        /// <summary>
        /// Performs 'hg identify' command to check if the repo is empty.
        /// </summary>
        /// <param name="workingFolder">The location of the repository</param>
        /// <returns>True if the repo is empty and false if there is content</returns>
        public bool CheckIfEmpty(string workingFolder)
        {
            // Hg returns an 'abort' error if the repo is empty.
            string output;
            try
            {
                output = GetFirstRevisionId(workingFolder);
            }
            catch (ProcessException e)
            {
                output = e.Output ?? string.Empty;
            }
            
            // An empty repository makes hg id -r 0 abort, or in later versions give the null
            // revision 000000000000. Run throws on a non-zero exit, so the abort text is read from
            // the exception output.
            return output == "000000000000" || AbortInDifferentLanguages.Any(output.ToLower().Contains);
        }

        /// <summary>
        /// Performs 'hg push' command to update a remote repository with the local
        /// changesets - will not update the working folder.
        /// </summary>
        /// <param name="localUrl">The absolute path to the local repository</param>
        /// <param name="remoteUrl">The URL to the remote repository</param>
        public void Push(string localUrl, string remoteUrl)
        {
            var hgArgs = new ProcessArguments
            {
                    "push"
            };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs = AddSSHArgs(hgArgs);
            {
                hgArgs.Add("-f");
                hgArgs.Add("-R");
                hgArgs.Add(localUrl);
                hgArgs.Add(remoteUrl);
            }

            // hg push will return 1 if there are no changesets to push, so we test for that here.
            Func<int, bool> checkResult = returnCode => returnCode == 0 || returnCode == 1;

            Run(hgArgs, localUrl, checkResult);
        }

        /// <summary>
        /// Performs the 'hg update' mercurial command
        /// </summary>
        /// <param name="workingFolder">The local directory that point to a mercurial repository</param>
        /// <param name="revision">The short changeset id of the mercurial repository that you want to sync you local repository with</param>
        /// <param name="branch">The branch of the mercurial repository that you want to sync you local repository with</param>
        public void Update(string workingFolder, string revision = null, string branch = null)
        {
            var hgArgs = new ProcessArguments
                {
                    { "update" },
                    { "-C" },
                    { "-R", workingFolder }
                };
            if (!string.IsNullOrWhiteSpace(revision))
            {
                hgArgs.Add("-r", revision);
            }
            if (!string.IsNullOrWhiteSpace(branch))
            {
                // The branch is passed as a positional revision. If a revision was also given, hg
                // receives both.
                hgArgs.Add(SanitiseBranch(branch));
            }

            Run(hgArgs, workingFolder, allowTermination:false);
        }

        /// <summary>
        /// Performs 'hg clone' command to create a working directory for a remote
        /// repository including all the changeset history.
        /// </summary>
        /// <param name="remoteUrl">The URL to the remote repository</param>
        /// <param name="localUrl">The absolute path to the local repository</param>
        public void Clone(string remoteUrl, string localUrl)
        {
            var hgArgs = new ProcessArguments
            {
                "clone",
                "--noupdate"
            };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs = AddSSHArgs(hgArgs);
            {
                hgArgs.Add(remoteUrl);
                hgArgs.Add(localUrl);
            }
            Run(hgArgs, localUrl, allowTermination:false, timeoutInSecs:this.CloneTimeoutInSeconds);
        }

        /// <summary>
        /// performs 'hg commit' command to save changes to the distributed repository
        /// </summary>
        /// <param name="workingFolder">The absolute path to the local repository</param>
        /// <param name="message">The commit method to use with this commit</param>
        /// <param name="includePatterns">A collection of file patterns that should be included on the commit. If null no patterns are passed to the commit executable</param>
        /// <param name="addRemove">Whether or not to automatically add new files and remove deleted files</param>
        public void Commit(string workingFolder, string message, List<string> includePatterns, bool addRemove = true)
        {
            var hgArgs = new ProcessArguments
                {
                    { "commit" },
                    { "-m" } // Message
                };
            // The message is transliterated before escaping, so the escaping applies to the
            // transliterated text.
            var safeMessage = Transliterator.Transliterate(message);
            safeMessage = safeMessage.Replace("\\", "\\\\"); // Replace any slash that might appear in the commit message with \\ because hg accepts file paths on Windows as escaped text.
            safeMessage = safeMessage.Replace("\"", "\\\""); // Replace any double quote that might appear in the commit message in the Commit Message.
            hgArgs.Add(safeMessage, QuoteType.Double);

            if (addRemove)
            {
                hgArgs.Add("--addremove"); // Add all new files, delete all missing files
            }
            
            if(includePatterns != null)
            {
                foreach(string includePattern in includePatterns)
                {
                    hgArgs.Add("-I", includePattern);
                }
            }

            hgArgs.Add("-R");
            hgArgs.Add(workingFolder);

            // Temporarily ignore the ignore
            hgArgs.AddWithValue("--config ui.ignore", Mercurial._ignoreFileName, "=");

            // hg commit will return 1 if there are no changesets to commit, so we test for that here.
            Func<int, bool> checkResult = returnCode => returnCode == 0 || returnCode == 1;

            var output = Run(hgArgs, workingFolder, checkResult, allowTermination:false);

            Log.Write.Debug(nameof(Mercurial), "Output from hg commit on working directory '{0}' is: {1}", workingFolder, output);

        }

        /// <summary>
        /// Tried to remove the ignore file
        /// </summary>
        /// <param name="workingFolder"></param>
        public void RemoveIgnoreFile(string workingFolder)
        {
            var ignoreFilePath = Path.Combine(workingFolder, Mercurial._ignoreFileName);  
            try
            {
                // Deleting a file that does not exist does not throw, and other failures are only
                // logged.
                File.Delete(ignoreFilePath);
            }
            catch (Exception ex)
            {
                Log.Write.Debug(nameof(Mercurial), "Error occurred while deleting the file '{0}' . Details: {1}", Mercurial._ignoreFileName, ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Ensures the hg ignore file is populated appropriately
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="excludePatterns"></param>
        /// <param name="overwriteExisting"></param>
        /// <returns>The path to the file as this is a convenient place to store it</returns>
        public string EnsureIgnoreFile(string workingFolder, List<string> excludePatterns, bool overwriteExisting = true)
        {
            // See: http://www.selenic.com/mercurial/hgignore.5.html
            var ignoreFilePath = Path.Combine(workingFolder, Mercurial._ignoreFileName);            
            // With overwriteExisting false, an existing file is kept as is even if its patterns
            // differ.
            if (!overwriteExisting && File.Exists(ignoreFilePath))
            {
                return ignoreFilePath;
            }
            
            try
            {
                // If excludePatterns is null, String.Join throws and that error is only logged, so
                // no file is written but the path is still returned.
                var list = String.Join("\n", excludePatterns);
                // The file ignores itself so it is never committed. Patterns use glob syntax.
                File.WriteAllText(ignoreFilePath, "syntax:glob\n" + Mercurial._ignoreFileName + "\n" + list);
            }
            catch (Exception ex)
            {
                Log.Write.Error("Repository Cache", "An error occurred while writing to the file '{0}'. Details: {1}", Mercurial._ignoreFileName, ex.ToDetailedString());
            }
            return ignoreFilePath;
        }
        
        /// <summary>
        /// Performs 'hg init' command to create a new empty repository in the given directory
        /// </summary>
        /// <param name="workingFolder"></param>
        public void Init(string workingFolder)
        {
            if (String.IsNullOrWhiteSpace(workingFolder))
            {
                throw new ArgumentNullException("workingFolder");
            }
            // An existing .hg folder is refused rather than re-initialised.
            if (Directory.Exists(Path.Combine(workingFolder, ".hg")))
            {
                throw new Exception(workingFolder + " is already a mercurial repository. It cannot be initialised");
            }
            if (!Directory.Exists(workingFolder))
            {
                Directory.CreateDirectory(workingFolder);
            }
            var hgArgs = new ProcessArguments
                {
                    "init",
                    workingFolder
                };
            Run(hgArgs, workingFolder, allowTermination:false);
        }

        /// <summary>
        /// returns all the files in the repository
        /// </summary>
        /// <param name="repository"></param>
        /// <returns></returns>
        public IEnumerable<string> Manifest(string repository)
        {
            var hgArgs = new ProcessArguments
                {
                    { "manifest" },
                    { "-R" },
                    { repository }
                };
            return StringToFilePaths(Run(hgArgs, repository));
        }

        /// <summary>
        /// Returns the VCS revision/commit number of the working hg repository
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <returns></returns>
        public string GetWorkingVcsRevision(string workingFolder)
        {
            var hgArgs = new ProcessArguments
            {
                { "summary" },
            };
            var output = Run(hgArgs, workingFolder);
            
            if(string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            var match = _regexExtractVcsRevision.Match(output);
            // A successful match always contains the named group, so only match.Success really
            // decides the result. The revision is taken from the automated commit message of the
            // parent shown by hg summary.
            if (!match.Success || match.Groups.Count < 1 || match.Groups["revision"] == null)
            {
                return null;
            }

            return match.Groups["revision"].Value;
        }

        /// <summary>
        /// returns full path to build files
        /// This will only work if the the repository URL uses a file:// style url - i.e. does not use a network connection
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="start"></param>
        /// <param name="fileExtensions"></param>
        /// <param name="branch"></param>
        /// <returns></returns>
        public IEnumerable<string> Locate(string repository, string start, string fileExtensions, string branch = "")
        {            
            var hgArgs = new ProcessArguments
                {
                    { "files" },
                    { "-R" },
                    { repository }
                };

            // With no branch, "tip" is used, meaning the newest changeset in the repository.
            var hgBranch = String.IsNullOrWhiteSpace(branch) ? "tip" : SanitiseBranch(branch);
            hgArgs.AddWithValue("-r", hgBranch, QuoteType.Double);

            // A null or empty list still yields one empty entry, which produces the "files without
            // an extension" pattern.
            var fileExtsList = (fileExtensions ?? String.Empty).Split(new[] { '|' });

            for (int x = 0; x < fileExtsList.Length; x++)
            {
                // Create a regex to use to search with
                var regex = "re:(?i)\"";
                if (!String.IsNullOrWhiteSpace(start))
                {
                    regex += start;
                }
                var extention = fileExtsList[x];
                if (String.IsNullOrWhiteSpace(extention))
                {
                    // This matches paths whose last segment contains no dot, that is, files
                    // without an extension.
                    regex += @"([^\\/]*[\\/])*[^\\/.]+";
                }
                else
                {
                    // The extension is inserted into the regex as is, so characters such as "." or
                    // "+" keep their regex meaning.
                    regex += @".*\." + extention.Trim();
                }
                regex += "$\"";

                hgArgs.AddWithValue("-I", regex, QuoteType.None);
            }

            var exitCode = 0;
            Func<int, bool> checkResult = x =>
            {
                exitCode = x;
                // hg files exits with 1 when nothing matches. That is accepted here and reported
                // as an empty list.
                return x == 0 || x == 1;
            };
            var output = Run(hgArgs, repository, checkResult);
            if (exitCode != 0)
            {
                return new List<string>();
            }
            return StringToFilePaths(output).ToList();
        }

        /// <summary>
        /// performs 'hg status' command to retrieve a list of changed and new files from the
        /// local repsitory
        /// <remarks>this command does not attempt to contact the server</remarks>
        /// </summary>
        /// <param name="workingFolder">The absolute path to the local repository</param>
        /// <param name="includePatterns">The list of wildcards to include, or null for all files</param>
        /// <param name="excludePatterns">The list of wildcards to exclude, or null for no files</param>
        /// <returns></returns>
        public string Status(string workingFolder, List<string> includePatterns, List<string> excludePatterns = null)
        {
            var hgArgs = new ProcessArguments { "status" };
            if (includePatterns != null)
            {
                foreach (var pattern in includePatterns)
                {
                    hgArgs.AddWithValue("-I", pattern);
                }
            }

            if (excludePatterns != null)
            {
                foreach (var pattern in excludePatterns)
                {
                    hgArgs.AddWithValue("-X", pattern);
                }
            }

            // Temporarily ignore the ignore
            hgArgs.AddWithValue("--config ui.ignore", Mercurial._ignoreFileName, "=");

            return Run(hgArgs, workingFolder);
        }

        public string IdentifyBranch(string workingFolder, string revisionOrTag)
        {
            var hgArgs = new ProcessArguments
                {
                    { "identify" },
            };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs.Add("-b");
            hgArgs.Add("-r");
            hgArgs.Add(revisionOrTag);

            try
            {
                return Run(hgArgs, workingFolder);
            }
            catch
            {
                // Any failure is reported as "tip" rather than thrown. On success the raw output,
                // including its trailing newline, is returned.
                return "tip";
            }
        }

        public bool IdentifyRemote(string repository)
        {
            var hgArgs = new ProcessArguments
                {
                    { "identify" },
            };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs = AddSSHArgs(hgArgs);
            // The URL may contain a password, so it is marked as secret and hidden in logs.
            hgArgs.Add(repository, QuoteType.Double, secret: true, secretType:SecretType.UrlPassword);
            // This either throws or returns true, so a false result is never produced.
            Run(hgArgs, null);
            return true;
        }

        private List<string> GetArchivedFiles(string archiveOutput)
        {
            var set = new HashSet<string>();

            // Splitting on both CR and LF with RemoveEmptyEntries handles either line ending.
            foreach (var line in archiveOutput.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                var match = _archiveRegex.Match(line);
                if (match.Success)
                {
                    var fileNamePath = match.Groups["filepath"].Value.Trim();
                    if (!set.Contains(fileNamePath))
                    {
                        set.Add(fileNamePath);
                    }
                }
                else
                {
                    match = _archiveSubRepoRegex.Match(line);
                    if (!match.Success)
                    {
                        continue;
                    }
                    var subRepoName = match.Groups["subreponame"].Value;
                    // Subrepositories are recorded with a "subrepository: " prefix so they cannot
                    // be mistaken for file paths.
                    var subRepoNamePath = "subrepository: " + subRepoName.Trim();
                    if (!set.Contains(subRepoNamePath))
                    {
                        set.Add(subRepoNamePath);
                    }
                }
                
            }

            return set.ToList();
        }

        public List<string> Archive(string repository, string destination, string revision = null, IEnumerable<string> includes = null, IEnumerable<string> excludes = null, bool listFiles = false)
        {
            var filelist = new List<string>();
            if (String.IsNullOrWhiteSpace(repository))
            {
                throw new ArgumentNullException("repository");
            }
            if (String.IsNullOrWhiteSpace(destination))
            {
                throw new ArgumentNullException("destination");
            }
            var hgDirInfo = new DirectoryInfo(repository);
            // GetFiles and GetDirectories list only the top level. The .hg folder counts as a
            // directory, so an initialised but empty repository still gets archived.
            if (!hgDirInfo.GetFiles().Any() && !hgDirInfo.GetDirectories().Any())
            {
                // There are no files in the repository, an archive can not be created
                return filelist;
            }
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }
            var hgArgs = new ProcessArguments
                {
                    { "archive" },
                    { "-r", string.IsNullOrWhiteSpace(revision) ? "tip" : revision }
                };

            // Include patterns are de-duplicated in a HashSet, so the order of -I arguments is not
            // guaranteed to match the input.
            var regexUsed = new HashSet<string>();

            foreach (var includePattern in includes ?? Enumerable.Empty<string>())
            {
                var regex = String.IsNullOrWhiteSpace(includePattern) ? null : AntPattern.ConvertAntToRegexString(includePattern);
                if (String.IsNullOrWhiteSpace(regex))
                {
                    continue;
                }
                var includeRegEx = "re:(?i)" + regex;
                if (regexUsed.Contains(includeRegEx))
                {
                    continue;
                }
                regexUsed.Add(includeRegEx);
            }

            foreach (var regEx in regexUsed)
            {
                hgArgs.AddWithValue("-I", regEx, QuoteType.Double);
            }

            if (excludes != null)
            {
                var excRegexUsed = new HashSet<string>();

                foreach (var excludePattern in excludes)
                {
                    // Unlike the include loop, a null exclude pattern is passed straight to
                    // ConvertAntToRegexString.
                    var regex = AntPattern.ConvertAntToRegexString(excludePattern);
                    if (String.IsNullOrWhiteSpace(regex))
                    {
                        continue;
                    }
                    var excludeRegEx = "re:(?i)" + regex;
                    if (excRegexUsed.Contains(excludeRegEx))
                    {
                        continue;
                    }
                    excRegexUsed.Add(excludeRegEx);
                }

                foreach (var regEx in excRegexUsed)
                {
                    hgArgs.AddWithValue("-X", regEx, QuoteType.Double);
                }
            }

            if (listFiles)
            {
                // --debug and progress.debug make hg print the "archiving: path n/m files (p%)"
                // lines that GetArchivedFiles parses.
                hgArgs.Add("--debug");
                hgArgs.AddWithValue("--config progress.debug", "true", "=", QuoteType.None);
            }

            hgArgs.Add("--subrepos");
            hgArgs.AddWithValue("--config ui.archivemeta", "false", "=", QuoteType.None);// we don't want the .hg_archival.txt files for each repo.
            hgArgs.Add("-R");
            hgArgs.Add(repository);
            hgArgs.Add(destination);

            try
            {
                var output = Run(hgArgs, repository, timeoutInSecs:this.ExportTimeoutInSeconds);
                if (listFiles)
                {
                    filelist = GetArchivedFiles(output);
                }
            }
            catch (ProcessException e)
            {
                // When every file is filtered out, hg reports that no files match. This is treated
                // as an empty archive, and the returned list is then empty.
                if (string.IsNullOrWhiteSpace(e.Output) || !e.Output.Contains("no files match the archive pattern"))
                {
                    throw;
                }
                Log.Write.Debug(nameof(Mercurial), "Ignoring message that no files match the archive pattern when archiving cache for repository {0} for revision {1}.", repository, revision);
            }
            return filelist;
        }

        /// <summary>
        /// Returns true if the revision or tag exists in the repository working directory
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="revision"></param>
        /// <returns></returns>
        public bool ContainsRevision(string workingFolder, string revision)
        {
            var hgArgs = new ProcessArguments
                {
                    { "id" },
                    { "-r", revision }
                };

            Log.Write.Debug(nameof(Mercurial), "Checking cache for repository {0} for revision {1}", workingFolder, revision);

            // A 30-second timeout is used here instead of the default. An unknown revision makes
            // hg fail, so Run throws rather than returning false.
            var output = Run(hgArgs, workingFolder, timeoutInSecs:30);
            output = output.Trim();

            Log.Write.Debug(nameof(Mercurial), "Output from log when checking repository {0} for revision {1} is: {2}", workingFolder, revision, output);

            return !string.IsNullOrWhiteSpace(output);
        }

        /// <summary>
        /// Compares the first revision Id of the this repository with another
        /// Meant for remote access only
        /// </summary>        
        /// <param name="sourceRepository"></param>
        /// <param name="destRepository"></param>
        /// <returns></returns>
        public bool CompareFirstRevisons(string sourceRepository, string destRepository)
        {
            var differnetRepo = false;

            var revDest = GetFirstRevisionId(destRepository);
            // GetFirstRevisionId returns an empty string rather than null on short output, so this
            // check catches only a null result.
            if (revDest == null)
            {
                // We leave the answer as false here as we don't want to assume that the repository is different if we have issues getting the first revision id
                return false;
            }

            var revLocal = GetFirstRevisionId(sourceRepository);

            // The variable is true when the first revisions match, which means the repositories
            // share a root changeset. When the source lookup fails, its result is an empty string
            // and never equals revDest.
            differnetRepo = (revDest == revLocal);

            return differnetRepo;
        }

        public string GetFirstRevisionId(string repository)
        {
            var hgArgs = new ProcessArguments
                {
                    { "id" }
                };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs.AddWithValue("-r", "0", QuoteType.None);
            // With an SSH command, the repository is passed as a remote URL and Run gets no
            // working folder. Without one, hg runs inside the repository folder.
            if (!string.IsNullOrWhiteSpace(SSHCommand))
            {
                hgArgs.Add(repository, QuoteType.Double, secret: true, secretType: SecretType.UrlPassword);
                hgArgs = AddSSHArgs(hgArgs);
            }
            
            var output = (string.IsNullOrWhiteSpace(SSHCommand) ? Run(hgArgs, repository) : Run(hgArgs, null)).SplitOnFirstMatch("\n", out var next).Trim();

            // The first 12 characters are the short changeset hash. Anything shorter, such as
            // empty output, gives an empty string.
            if (output.Length < 12)
            {
                return string.Empty;
            }

            output = output.SafeSubstring(0, 12);

            return output;
        }

        /// <summary>
        /// Checks whether the specified revision (changeset) id is valid in the local repository
        /// </summary>
        /// <returns></returns>
        public bool CheckRevisionIdExistsOnLocalRepo(string workingFolder, string revision)
        {
            var hgArgs = new ProcessArguments
                {
                    { "id" }
                };
            if (AllowInsecureCertificates)
            {
                hgArgs.Add("--insecure");
            }
            hgArgs.AddWithValue("-r", revision);

            string output = null;

            try
            {
                output = Run(hgArgs, workingFolder);
                // The format string has no placeholder for output, so the output itself is not
                // logged.
                Log.Write.Debug(nameof(Mercurial), "Output when checking if revision '{0}' exists in repository '{1}' is: ", revision, workingFolder, output);
            }
            catch (Exception e)
            {
                // We need to apply a try catch here so that the method returns false if there is an error
                Log.Write.Debug(nameof(Mercurial), "Message when checking if revision '{0}' exists in repository '{1}' is: {2}. Returning false.", revision, workingFolder, e.Message);
                return false;
            }

            // Run has already thrown on a non-zero exit, so this catches only abort text that came
            // back with exit code 0.
            var revisionExists = !AbortInDifferentLanguages.Any(output.ToLower().Contains);

            Log.Write.Debug(nameof(Mercurial), "Returning {0} after checking if revision '{1}' exists in repository '{2}' is: ", revisionExists, revision, workingFolder);
            
            return revisionExists;
        }

        /// <summary>
        /// Performs a hg add command on the specified files. If no files are included all files in the working directory will be included
        /// </summary>        
        /// <param name="workingDirectory"></param>        
        /// <returns></returns>
        public bool Add(string workingDirectory, List<string> excludePatterns, IEnumerable<string> files = null)
        {
            string filesString = string.Empty;
            if (files == null)
            {
                filesString = "\"" + Path.Combine(workingDirectory, ".") + "\"";
            }
            else
            {
                // Each path is quoted by hand and all of them are joined into a single argument.
                // ProcessArguments' own quoting must leave these quotes intact.
                filesString = String.Join(" ", files.Select(f => "\"" + PathUtilities.Combine(workingDirectory, f) + "\""));
            }

            var hgArgs = new ProcessArguments
                {
                    { "add" }
                };
            if (excludePatterns != null)
            {
                foreach (var pattern in excludePatterns)
                {
                    hgArgs.AddWithValue("-X", pattern);
                }
            }
            hgArgs.Add(filesString);
            hgArgs.Add("-R");
            hgArgs.Add(workingDirectory);
            var output = Run(hgArgs, workingDirectory, allowTermination:false);
            return !string.IsNullOrWhiteSpace(output);
        }

        /// <summary>
        /// Returns the hash/id of the version (changeset) of the repository found in the specified working directory
        /// </summary>
        public string MostRecentRevisionHash(string workingDirectory, string branch = null)
        {
            var hgArgs = new ProcessArguments
                {
                    { "log" },
                    { "-l", "1" },
                    { "--template", "{node}" }
                };
            if (!string.IsNullOrWhiteSpace(branch))
            {
                hgArgs.AddWithValue("-b", SanitiseBranch(branch));
            }
            hgArgs.AddWithValue("-R", workingDirectory);

            var output = Run(hgArgs, workingDirectory).SplitOnFirstMatch("\n", out var next).Trim();

            // A full node hash is 40 hex characters, so longer output is treated as unexpected and
            // returned as an empty string. Shorter output, including empty output, is returned as
            // is.
            if (output.Length > 40)
            {
                return string.Empty;
            }

            return output;
        }

        /// <summary>
        /// Fetches the current branch of the working directory
        /// Or if a branch is provided it will change the 
        /// working branch to it and will return it 
        /// </summary>        
        /// <param name="workingDirectory"></param>
        /// <param name="branch"></param>        
        /// <returns></returns>
        public string Branch(string workingDirectory, string branch = null)
        {
            var hgArgs = new ProcessArguments
                {
                    { "-R", workingDirectory }
                };
            if (string.IsNullOrWhiteSpace(branch))
            {
                hgArgs.Add("branch");
                return Run(hgArgs, workingDirectory).Trim();
            }
            hgArgs.AddWithValue("branch", SanitiseBranch(branch));
            Run(hgArgs, workingDirectory, allowTermination:false);
            // The input branch is returned, not the sanitised name actually given to hg.
            return branch;
        }

        /// <summary>
        /// Retrieves all of the branches within current repository
        /// </summary>        
        /// <param name="workingDirectory">Working directory</param>
        /// <param name="activeOnly">true to return only active branches, false to return all branches</param>
        /// <returns></returns>
        public List<string> Branches(string workingDirectory, bool activeOnly = false)
        {
            var branches = new List<string>();
            var hgArgs = new ProcessArguments
                {
                    { "-R", workingDirectory },
                    { "branches" }
                };
            if (activeOnly)
            {
                hgArgs.Add("-a");
            }
            var output = Run(hgArgs, workingDirectory);

            var splitLines = output.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in splitLines)
            {
                var match = _branchRegx.Match(line);
                // A line such as "default    12:abcdef" yields "default". Lines without a "rev:"
                // part are skipped.
                if (match.Success)
                {
                    branches.Add(match.Groups[1].Value.Trim());
                }
            }

            return branches;
        }

        /// <summary>
        /// Retrieves all of the tagss within current repository
        /// </summary>
        /// <param name="workingDirectory">Working directory</param>
        /// <returns></returns>
        public string Tags(string workingDirectory)
        {
            var hgArgs = new ProcessArguments(" ")
                {
                    { "tags" },
                    { "--debug" },
                    { "-R", workingDirectory }
                };
            return Run(hgArgs, workingDirectory);
        }

        /// <summary>
        /// Takes the output from a Mercurial command and makes a bit safer for usage either on the command line or
        /// for IronPython scripting by replaceing back slashes with forward slashes. Also splits string into separate
        /// items based on new line delitmiter.
        /// </summary>        
        /// <param name="s"></param>
        /// <returns>Safety string with new line delitmiter</returns>
        private static IEnumerable<string> StringToFilePaths(string s)
        {
            var items = new List<string>();

            var lines = s.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                items.Add(line.Replace(@"\", "/"));
            }
            return items;
        }

        private ProcessArguments AddSSHArgs(ProcessArguments args)
        {
            if (string.IsNullOrWhiteSpace(SSHCommand))
            {
                return args;
            }
            // The setting may be given with or without the "--ssh " prefix. In both cases it ends
            // up as one argument.
            if (!SSHCommand.StartsWith("--ssh "))
            {
                args.Add("--ssh " + SSHCommand);
            }
            else
            {
                args.Add(SSHCommand);
            }
            return args;
        }

        /// <summary>
        /// Tags the given changeset with a label
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="tagName"></param>
        /// <param name="comment"></param>
        /// <param name="username"></param>
        /// <param name="changesetRevision"></param>
        /// <returns></returns>
        public bool CreateTag(string sourcePath, string workingFolder, string tagName, string comment, string username, string changesetRevision, bool updateExisting, bool retrying = false)
        {
            var hgArgs = new ProcessArguments
                {
                    { "tag" },
                };
            if (updateExisting)
            {
                hgArgs.Add("-f");
            }
            hgArgs.Add("-q");
            hgArgs.Add("-y");
            hgArgs.AddWithValue("-m", comment);
            hgArgs.AddWithValue("-u", username);
            hgArgs.AddWithValue("-r", changesetRevision);
            hgArgs.Add(tagName);
            
            string output;
            try
            {
                output = Run(hgArgs, workingFolder, allowTermination:false);
                // With -q a successful tag prints nothing, so any output is treated as an error.
                if (!string.IsNullOrWhiteSpace(output))
                {
                    var errorMessage = "Unexpected output while creating a tag with name '" + tagName + "' in Mercurial repository at " + sourcePath + ": " + output;
                    Log.Write.Error("Mercurial Tagging", errorMessage);
                    throw new ProcessException(errorMessage);
                }
            }
            catch (ProcessException e)
            {
                output = e.Output ?? String.Empty;

                // Retry with the branch head update
                if (!retrying && output.Contains("not at a branch head"))
                {
                    Update(workingFolder, "tip");
                    return CreateTag(sourcePath, workingFolder, tagName, comment, username, changesetRevision, updateExisting, retrying:true);
                }

                if (output.Contains("already exists"))
                {
                    var errorMessage = "Could not create the tag with name '" + tagName + "' in Mercurial repository at " + sourcePath + " as it already exists";
                    Log.Write.Warning("Mercurial Tagging", errorMessage);
                    throw new ProcessException(errorMessage);
                }
                throw;
            }
            return true;
        }

        /// <summary>
        /// Deletes the tag with the given name if it exists
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="name"></param>
        /// <param name="comment"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public bool DeleteTag(string sourcePath, string workingFolder, string name, string comment, string username, bool retrying = false)
        {
            var hgArgs = new ProcessArguments
                {
                    { "tag" },
                    { "--remove" }
                };
            hgArgs.Add("-q");
            hgArgs.Add("-y");
            hgArgs.AddWithValue("-m", comment);
            hgArgs.AddWithValue("-u", username);
            hgArgs.Add(name);

            string output;
            try
            {
                output = Run(hgArgs, workingFolder, allowTermination:false);
                return string.IsNullOrWhiteSpace(output);
            }
            catch (ProcessException e)
            {
                // e.Output may be null here, because the null fallback is applied only in
                // CreateTag.
                output = e.Output;

                // Retry with the branch head update
                if (!retrying && output.Contains("not at a branch head"))
                {
                    Update(workingFolder, "tip");
                    return DeleteTag(sourcePath, workingFolder, name, comment, username, retrying:true);
                }

                if (output.Contains("does not exist"))
                {
                    throw new ResourceNotFoundException("Could not delete the tag with name '" + name + "' in Mercurial repository at " + sourcePath + " as it does not exist.");
                }
                throw;
            }
        }

        /// <summary>
        /// Gets the file paths of modified, new and untracked files on the mercurial repo at the given path
        /// </summary>        
        /// <param name="workingFolder"></param>
        /// <param name="includePatterns"></param>
        /// <returns></returns>
        public List<string> GetModifiedWorkingFiles(string workingFolder, List<string> includePatterns)
        {
            var modifiedFiles = new List<string>();

            var hgArgs = new ProcessArguments
                {
                    { "status" }
                };
            hgArgs.Add("--modified");
            hgArgs.Add("--added");
            hgArgs.Add("--unknown");
            hgArgs.Add("--no-status"); // Oversways the quiet parameter in that it hides the '?' and 'A' prefixes
            hgArgs = AddSSHArgs(hgArgs);
            if (includePatterns != null)
            {
                foreach (string pattern in includePatterns)
                {
                    hgArgs.AddWithValue("-I", pattern);
                }
            }

            string output = Run(hgArgs, workingFolder);

            if (!string.IsNullOrWhiteSpace(output))
            {
                // Lines are made distinct before trimming, so two lines that differ only in
                // surrounding whitespace can both remain.
                modifiedFiles = output.SplitWithYield(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Distinct().Select(s => s.Trim()).ToList();
            }

            return modifiedFiles;
        }

        public List<string> GetStoredFilePaths(string workingFolder, string fileName)
        {
            // Escape the file name so that it can be used in a regex
            string fileNameAsRegex = escapeRegEx.Replace(fileName, ".");

            // Make the alpha chars case insensative in the regex
            fileNameAsRegex = alphaRegEx.Replace(fileNameAsRegex, m => "[" + m.Value.ToLower() + m.Value.ToUpper() + "]");

            var hgArgs = new ProcessArguments
                {
                    { "files" },
                    { "--include", "re:\"(?i)" + fileNameAsRegex + "\"" }
                };
            hgArgs = AddSSHArgs(hgArgs);

            int exitCode = -1;
            Func<int, bool> checkResult = x =>
            {
                exitCode = x;
                return x == 0 || x == 1;
            };
            string output = Run(hgArgs, workingFolder, checkResult);

            if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
            {
                return new List<string>();
            }
            string[] files = output.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // The regex matches anywhere in a path, so the exact case-insensitive name comparison
            // keeps only entries equal to fileName.
            return files.Where(f => f.Equals(fileName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>
        /// Renames the given file
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="currentFilePath"></param>
        /// <param name="newFilePath"></param>
        public void Rename(string workingFolder, string currentFilePath, string newFilePath)
        {
            if (string.IsNullOrWhiteSpace(currentFilePath) || string.IsNullOrWhiteSpace(newFilePath))
            {
                return;
            }

            var hgArgs = new ProcessArguments { "rename", currentFilePath, newFilePath, "--force" };
            hgArgs = AddSSHArgs(hgArgs);

            // Temporarily ignore the ignore
            if (File.Exists(PathUtilities.Combine(workingFolder, Mercurial._ignoreFileName)))
            {
                hgArgs.AddWithValue("--config ui.ignore", Mercurial._ignoreFileName, "=");
            }

            var output = Run(hgArgs, workingFolder);

            if (!string.IsNullOrWhiteSpace(output))
            {
                if (output.Contains("file exists") || output.Contains("file already committed"))
                {
                    // Check that it wasn't a case difference being reported here
                    currentFilePath.SplitOnLastMatch(@"\", out var currentFileDirectory);
                    newFilePath.SplitOnLastMatch(@"\", out var newFileDirectory);

                    if (!string.IsNullOrWhiteSpace(currentFileDirectory) && !string.IsNullOrWhiteSpace(newFileDirectory) && currentFileDirectory == newFileDirectory)
                    {
                        // Ignore - the issue was a case difference
                        return;
                    }
                }

                string errorMessage = "Unexpected output while renaming a file with name '" + currentFilePath + "' to '" + newFilePath + "' in Mercurial repository at " + workingFolder + ": " + output;
                Log.Write.Warning(nameof(Mercurial), errorMessage);
            }
        }

        /// <summary>
        /// Returns info for all revisions since specified revision
        /// </summary>
        public string LogSince(string workingDirectory, string revision, string branch)
        {
            var hgArgs = new ProcessArguments(" ")
                {
                    { "log" },
                    { "-v" },
                    { "--template", "xml" },
                    { "-R", workingDirectory }
                };
            if (!string.IsNullOrWhiteSpace(branch))
            {
                hgArgs.AddWithValue("-b", SanitiseBranch(branch), QuoteType.Double);
            }
            // The revset "X: and !X" selects the descendants of X, excluding X itself.
            hgArgs.AddWithValue("-r", revision + ": and !" + revision, QuoteType.Double);

            var output = Run(hgArgs, workingDirectory);
            return output;
        }

        /// <summary>
        /// Gets the most recent revision of the given branch, or tip if not specified, in the given repository
        /// </summary>
        /// <param name="workingDirectory"></param>
        /// <param name="branch"></param>
        /// <returns></returns>
        public string GetTipRevision(string workingDirectory, string branch = null)
        {
            var hgArgs = new ProcessArguments(" ")
                {
                    { "log" },
                    { "-v" },
                    { "-l", "1" },
                    { "-R", workingDirectory }
                };
            if (!string.IsNullOrWhiteSpace(branch))
            {
                hgArgs.AddWithValue("-b", SanitiseBranch(branch), QuoteType.Double);
            }
            hgArgs.AddWithValue("--template", "{rev}", QuoteType.None);
            var output = Run(hgArgs, workingDirectory);
            return output;
        }

        /// <summary>
        /// Retrieves info on revisions (and files edited per revision) within specified list
        /// </summary>
        /// <returns></returns>
        public string GetInfoForListOfRevisions(string workingDirectory, IEnumerable<string> revisionList)
        {
            var hgArgs = new ProcessArguments(" ")
                {
                    { "log" },
                    { "-v" },
                    { "-R", workingDirectory }
                };
            // Revisions are joined with "+", giving a union revset such as "3+7+9". An empty list
            // gives an empty -r value.
            string revList = String.Join("+", revisionList);
            hgArgs.AddWithValue("-r", revList);
            hgArgs.AddWithValue("--template", "xml", QuoteType.None);

            var output = Run(hgArgs, workingDirectory);

            return output;
        }
        public string GetRevisionInfo(string workingDirectory, string branch = null, string revision = null)
        {
            var hgArgs = new ProcessArguments(" ")
                {
                    { "log" },
                    { "-v" },
                    { "-l", "1" },
                    { "-R", workingDirectory }
                };

            // When a revision is given, the branch is ignored.
            if (revision != null)
            {
                hgArgs.AddWithValue("-r", revision);
            }
            else if (!string.IsNullOrWhiteSpace(branch))
            {
                hgArgs.AddWithValue("-b", SanitiseBranch(branch), QuoteType.Double);
            }
            hgArgs.AddWithValue("--template", "xml", QuoteType.None);

            var output = Run(hgArgs, workingDirectory);

            return output;
        }

        /// <summary>
        /// Reverts the given file to the given revision
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="changesetRevision"></param>
        /// <param name="filePath"></param>
        public void RevertFileToRevision(string workingFolder, string changesetRevision, string filePath)
        {
            var hgArgs = new ProcessArguments
                {
                    { "revert" },
                    { "-r", changesetRevision }
                };
            hgArgs.Add(filePath);

            try
            {
                var output = Run(hgArgs, workingFolder, allowTermination:false);
                if (!string.IsNullOrWhiteSpace(output))
                {
                    Log.Write.Debug(nameof(Mercurial), String.Format("Output from hg revert command with args '{0}' is: {1}", hgArgs, output));
                }
            }
            catch(Exception e)
            {
                Log.Write.Debug(nameof(Mercurial), String.Format("An error occurred while running from hg revert command with args '{0}' is: {1}", hgArgs, e.Message));
            }
        }

        #region utility
        /// <summary>
        /// This matches debug progress lines such as "archiving: src/a.cs 3/10 files (30.00%)".
        /// </summary>
        private static readonly Regex _archiveRegex = new Regex(@"^\s*archiving:\s*(?<filepath>.+)\s\d+/\d+\sfiles\s\(\d{1,3}\.\d{2}\%\)$", RegexOptions.IgnoreCase);
        private static readonly Regex _archiveSubRepoRegex = new Regex(@"^\s*archiving\s*\((?<subreponame>[^\)]+)\):", RegexOptions.IgnoreCase);
        private static readonly Regex _branchRegx = new Regex("(.*)\\s\\d+\\:");

        private static readonly Regex escapeRegEx = new Regex(@"[\\\*\+\?\|\{\[\(\)\^\$\,\#]", RegexOptions.IgnoreCase);
        private static readonly Regex alphaRegEx = new Regex(@"[a-z]", RegexOptions.IgnoreCase);

        #endregion

        #endregion Methods
    }
}
