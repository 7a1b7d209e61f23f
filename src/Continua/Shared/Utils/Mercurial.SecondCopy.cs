/*
 * Wraps the Mercurial command-line client. Each public method builds a ProcessArguments list for
 * one hg command and hands it to Run. Run appends a fixed username setting and --noninteractive,
 * then runs the executable with a timeout and an optional cancellation handle. It returns the
 * captured text, or throws a ProcessException or ProcessTerminatedException. When the failure text
 * is a localized abort that mentions "hg recover", Run calls Recover and retries once. The
 * SSHCommand property is state shared by every method that goes through AddSSHArgs, and callers
 * parse the returned text into paths, branch names or revision ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Continua.Shared.Utils
{
    public class Mercurial
    {
        /// <summary>
        /// Affects Pull's debug log and the "agent" or "server" wording of the ProcessException
        /// message built in Run.
        /// </summary>
        public bool RunningOnAgent;
        /// <summary>
        /// Group 1 takes everything before the last whitespace-digits-colon run, so a branches line
        /// "stable   41:9f2a" yields "stable" once Branches trims it.
        /// </summary>
        private static Regex _branchRegx = new Regex(@"(.*)\s\d+\:");
        /// <summary>
        /// Stays null when the executablePath constructor is used, so Run then passes no wait
        /// handle and never raises ProcessTerminatedException.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Passed to every ProcessRunner call in this class, both through Run and directly in
        /// ContainsRevision; it pairs the "Store key in cache" pattern with the text "y".
        /// </summary>
        private IEnumerable<ProcessRunnerIOHandler> _ioHandlers = new List<ProcessRunnerIOHandler>()
                             { 
                                 new ProcessRunnerIOHandler(new Regex("Store key in cache"), "y")                                 
                             };

        /// <summary>
        /// Defaults the executable to hg\hg.exe under the application directory.
        /// </summary>
        public Mercurial(CancellationTokenSource cancellationTokenSource = null)
        {
            _cancellationTokenSource = cancellationTokenSource;
            ExecutablePath = Path.Combine(Constants.ApplicationDirectoryPath, "hg", "hg.exe");
        }

        public Mercurial(string executablePath)
        {
            ExecutablePath = executablePath;
        }

        public string SSHCommand { get; set; }
        public string ExecutablePath { get; set; }
        /// <summary>
        /// Matched against lowercased hg output by Run, CheckIfEmpty, CompareFirstRevisons and
        /// CheckRevisionIdExistsOnLocalRepo to spot an abort whatever the client's language.
        /// </summary>
        public string[] AbortInDifferentLanguages = new string[] { "abort:", "afbrudt:", "abbruch:", "abandon:", "abortito:", "abortado:", "avbryter:", "中止：" };

        /// <summary>
        /// One hour (60 × 60 = 3600 seconds), applied to every command that goes through Run.
        /// ContainsRevision uses its own 30-second limit.
        /// </summary>
        public int TimeoutSeconds = 60 * 60;

        /// <summary>
        /// Mutates the caller's args by appending options before running, and returns the captured
        /// output only when the exit code is judged valid.
        /// </summary>
        private string Run(ProcessArguments args, string workingDir, Func<int, bool> checkResult = null, bool runRecoverIfRequired = true)
        {
            bool validReturnCode = false;

            args.AddWithValue("--config", "ui.username=Continua", QuoteType.None);
            args.Add("--noninteractive");

            string ioError;
            // Output is decoded as Windows-1252, and the text captured in ioError serves both as
            // the success result and as the error detail.
            int returnCode = ProcessRunner.RunProcess(ExecutablePath, args, _cancellationTokenSource?.Token.WaitHandle, _ioHandlers, out ioError, workingDir, null, TimeoutSeconds, Encoding.GetEncoding(1252));

            if (returnCode == 0)
            {
                validReturnCode = true;
            }

            // A supplied checkResult replaces the zero test entirely. With r => true even a
            // failing exit code counts as success and the error text is returned as output.
            if (checkResult != null)
            {
                validReturnCode = checkResult(returnCode);
            }

            if (validReturnCode)
            {
                return ioError;
            }

            // Recovery needs both an abort word and the phrase "hg recover" in the output. The
            // retry passes runRecoverIfRequired = false, so there is at most one recover-and-retry
            // per call.
            if (runRecoverIfRequired && ioError != null)
            {
                string lower = ioError.ToLower();

                if (AbortInDifferentLanguages.Any(lower.Contains) && lower.Contains("hg recover"))
                {
                    Recover(workingDir);
                    return Run(args, workingDir, checkResult, false);
                }
            }

            // A cancelled run is reported as terminated rather than as an ordinary failure, which
            // lets callers tell the two apart.
            if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested)
            {
                throw new ProcessTerminatedException("Process terminated", returnCode, ioError);
            }

            throw new ProcessException(string.Format("Running {0} with arguments \"{3}\" on {4} failed with return code {1} and error output: \"{2}\"",
                                                     ExecutablePath, returnCode, ioError.Snip(), args, RunningOnAgent ? "agent" : "server"), returnCode, ioError.Snip());
        }

        /// <summary>
        /// Runs "hg recover -R local", accepting any exit code and disabling nested recovery, so
        /// Recover itself never throws over the exit code or loops.
        /// </summary>
        private void Recover(string local)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("recover");
            args.Add("-R");
            args.Add(local, QuoteType.AutoDouble);

            string o = Run(args, local, (r) => true, false);

            if (!string.IsNullOrEmpty(o))
            {
                Log.Write.Debug("[Mercurial] Output from hg recover on {0} is: {1}", local, o);
            }
        }

        /// <summary>
        /// Pulls with -f into the local repository. The SSH options are added right after the
        /// command name.
        /// </summary>
        public void Pull(string local, string remote)
        {
            if (RunningOnAgent)
            {
                Log.Write.Debug("[Mercurial] Pulling from {0} to agent repo cache at: {1}", remote, local);
            }

            ProcessArguments args = new ProcessArguments();

            args.Add("pull");
            args = AddSSHArgs(args);
            args.Add("-f");
            args.Add("-R");
            args.Add(local, QuoteType.AutoDouble);
            args.Add(remote, QuoteType.AutoDouble);

            Run(args, local);
        }

        /// <summary>
        /// Relies on GetFirstRevisionId accepting any exit code. On a repository with no revision 0
        /// the returned text is an abort message, which is read here as "empty".
        /// </summary>
        public bool CheckIfEmpty(string repository)
        {
            string firstRevision = GetFirstRevisionId(repository);
            bool empty = AbortInDifferentLanguages.Any(firstRevision.ToLower().Contains);

            return empty;
        }

        /// <summary>
        /// Exit code 1 is accepted as well as 0, because hg push returns 1 when there is nothing to
        /// push.
        /// </summary>
        public void Push(string local, string remote)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("push");
            args.Add("-f");
            args.Add("-R");
            args.Add(local, QuoteType.AutoDouble);
            args.Add(remote, QuoteType.AutoDouble);

            Run(args, local, returnCode => returnCode == 0 || returnCode == 1);
        }

        /// <summary>
        /// -C overwrites uncommitted changes. A revision goes in as -r and a branch as a positional
        /// target, and both are added when both are given.
        /// </summary>
        public void Update(string repository, string revision = null, string branch = null)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("update");
            args.Add("-C");
            args.AddWithValue("-R", repository);

            if (!string.IsNullOrEmpty(revision))
            {
                args.AddWithValue("-r", revision, QuoteType.AutoDouble);
            }

            if (!string.IsNullOrEmpty(branch))
            {
                args.Add(branch, QuoteType.AutoDouble);
            }

            Run(args, repository);
        }

        /// <summary>
        /// --noupdate creates the repository without checking out working files. The SSH options
        /// come before the source and destination.
        /// </summary>
        public void Clone(string remote, string local)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("clone");
            args.Add("--noupdate");
            args = AddSSHArgs(args);
            args.Add(remote, QuoteType.AutoDouble);
            args.Add(local, QuoteType.AutoDouble);

            Run(args, local);
        }

        /// <summary>
        /// Exit code 1 is accepted because hg commit returns 1 when there is nothing to commit.
        /// With addRemove, new and missing files are recorded first, and each exclude pattern adds
        /// its own -X.
        /// </summary>
        public void Commit(string repository, string message, List<string> excludePatterns, bool addRemove = true)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("commit");
            args.Add("-m");
            args.Add(message, QuoteType.AutoDouble);

            if (addRemove)
            {
                args.Add("--addremove");
            }

            if (excludePatterns != null)
            {
                foreach (string pattern in excludePatterns)
                {
                    args.AddWithValue("-X", pattern);
                }
            }

            args.Add("-R");
            args.Add(repository, QuoteType.AutoDouble);
            // Sets ui.ignore to an empty value for this command only.
            args.Add("--config ui.ignore=");

            Run(args, repository, returnCode => returnCode == 0 || returnCode == 1);
        }

        /// <summary>
        /// Refuses an empty path or a directory that already holds .hg, and creates the target
        /// directory if needed before running "hg init".
        /// </summary>
        public void Init(string repository)
        {
            if (string.IsNullOrEmpty(repository))
            {
                throw new ArgumentNullException("repository");
            }

            if (Directory.Exists(Path.Combine(repository, ".hg")))
            {
                throw new Exception(repository + " is already a mercurial repository: it cannot be initialised");
            }

            if (!Directory.Exists(repository))
            {
                Directory.CreateDirectory(repository);
            }

            ProcessArguments args = new ProcessArguments();

            args.Add("init");
            args.Add(repository, QuoteType.AutoDouble);

            Run(args, repository);
        }

        /// <summary>
        /// Returns the tracked files of the working revision as backslash-separated relative paths.
        /// </summary>
        public IEnumerable<string> Manifest(string repository)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("manifest");
            args.Add("-R");
            args.Add(repository, QuoteType.AutoDouble);

            string manifest = Run(args, repository);

            return StringToFilePaths(manifest);
        }

        /// <summary>
        /// When both are given, branch wins over revision and becomes the range "branch:tip". The
        /// include pattern is a case-insensitive regex; for example, start "src/" and fileExt "cs"
        /// give "re:(?i)src/.*\.cs$".
        /// </summary>
        public IEnumerable<string> Locate(string repository, string branch, string revision, string start, List<string> excludePatterns, string fileExt = "")
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("locate");
            args.Add("-R");
            args.Add(repository, QuoteType.AutoDouble);

            if (!string.IsNullOrEmpty(branch))
            {
                args.AddWithValue("-r", branch + ":tip", QuoteType.Double);
            }
            else if (!string.IsNullOrEmpty(revision))
            {
                args.Add("-r");
                args.Add(revision, QuoteType.AutoDouble);
            }

            string pattern = "re:(?i)";

            if (!string.IsNullOrEmpty(start))
            {
                pattern += start;
            }

            if (!string.IsNullOrEmpty(fileExt))
            {
                pattern = string.Format("{0}.*\\.{1}$", pattern, fileExt);
            }

            args.AddWithValue("-I", pattern, QuoteType.None);

            if (excludePatterns != null)
            {
                foreach (string exclude in excludePatterns)
                {
                    args.AddWithValue("-X", exclude);
                }
            }

            {
                string list = Run(args, repository);

                return StringToFilePaths(list);
            }
        }

        /// <summary>
        /// Returns true or throws, because Run throws on any non-zero exit code. It runs with no
        /// working directory, since the target may be remote.
        /// </summary>
        public bool IdentifyRemote(string repository)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("identify");
            args = AddSSHArgs(args);
            args.Add(repository, QuoteType.Double);

            Run(args, null);

            return true;
        }

        /// <summary>
        /// Exports a revision, tip by default, into destination, including subrepositories. It
        /// returns without running hg when the repository directory has no files and no
        /// subdirectories.
        /// </summary>
        public void Archive(string repository, string destination, string revision = null, string includes = null, IEnumerable<string> excludes = null)
        {
            if (string.IsNullOrEmpty(repository))
            {
                throw new ArgumentNullException("repository");
            }

            if (string.IsNullOrEmpty(destination))
            {
                throw new ArgumentNullException("destination");
            }

            DirectoryInfo dir = new DirectoryInfo(repository);

            if (dir.GetFiles().Count() == 0 && dir.GetDirectories().Count() == 0)
            {
                return;
            }

            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            ProcessArguments args = new ProcessArguments();

            args.Add("archive");

            string rev = string.IsNullOrEmpty(revision) ? "tip" : revision;
            args.AddWithValue("-r", rev, QuoteType.AutoDouble);

            if (!string.IsNullOrEmpty(includes))
            {
                // Ant-style patterns are converted to regex and prefixed with "re:". A pattern
                // that converts to an empty string is dropped rather than passed as an empty
                // filter.
                string includePattern = AntPattern.ConvertAntToRegexString(includes);

                if (!string.IsNullOrEmpty((includePattern)))
                {
                    string exclToken = string.Format("re:{0}", includePattern);
                    args.AddWithValue("-I", exclToken, QuoteType.Double);
                }
            }

            if (excludes != null)
            {
                foreach (string exclude in excludes)
                {
                    string excludePattern = AntPattern.ConvertAntToRegexString(exclude);

                    if (!string.IsNullOrEmpty((excludePattern)))
                    {
                        string exclToken = string.Format("re:{0}", excludePattern);
                        args.AddWithValue("-X", exclToken, QuoteType.Double);
                    }
                }
            }

            args.Add("--subrepos");
            args.Add("-R");
            args.Add(repository, QuoteType.AutoDouble);
            args.Add(destination, QuoteType.AutoDouble);

            Run(args, repository);
        }

        /// <summary>
        /// Calls ProcessRunner directly instead of Run. It therefore gets no username option, no
        /// --noninteractive, no recovery and no exception on failure, and reports true only for
        /// exit code 0 with non-empty trimmed output.
        /// </summary>
        public bool ContainsRevision(string repository, string revision)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("log");
            args.AddWithValue("-r", revision, QuoteType.AutoDouble);
            args.AddWithValue("-R", repository);

            string log;

            var success = ProcessRunner.RunProcess(ExecutablePath, args, null, _ioHandlers, out log, repository, timeout: 30) == 0;
            log = log.Trim();

            Log.Write.Debug("[Mercurial] Checking Repository {0} for revision {1}", repository, revision);
            return success && !string.IsNullOrEmpty(log);
        }

        /// <summary>
        /// The destination is queried first, and a null or abort result returns false without
        /// querying the source. Otherwise the raw output strings of "id -r 0" are compared exactly.
        /// </summary>
        public bool CompareFirstRevisons(string sourceRepository, string destRepository)
        {
            bool sameFirstRevisions = false;

            string destFirstRevision = GetFirstRevisionId(destRepository);

            //Check if dest repo is empty if so return false
            if (destFirstRevision == null || AbortInDifferentLanguages.Any(destFirstRevision.ToLower().Contains))
                return false;

            string sourceFirstRevision = GetFirstRevisionId(sourceRepository);

            sameFirstRevisions = destFirstRevision == sourceFirstRevision;

            return sameFirstRevisions;
        }

        /// <summary>
        /// With SSHCommand set, repository is passed as a positional location and run with no
        /// working directory. Otherwise hg runs inside repository. Any exit code is accepted, so on
        /// failure the error text is returned in place of an id.
        /// </summary>
        public string GetFirstRevisionId(string repository)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("id");
            args.AddWithValue("-r", "0", QuoteType.None);

            if (!string.IsNullOrEmpty(SSHCommand))
            {
                args.Add(repository);
                args = AddSSHArgs(args);
            }

            string identity = null;
            if (!string.IsNullOrEmpty(SSHCommand))
            {
                identity = Run(args, null, r => true);
            }
            else
            {
                identity = Run(args, repository, r => true);
            }

            return identity;
        }

        /// <summary>
        /// A non-zero exit makes Run throw, which becomes false here. A zero exit whose output
        /// still holds an abort word also gives false.
        /// </summary>
        public bool CheckRevisionIdExistsOnLocalRepo(string repository, string revision)
        {
            ProcessArguments args = new ProcessArguments();

            args.Add("id");
            args.AddWithValue("-r", revision, QuoteType.AutoDouble);


            string identity = null;

            try
            {
                identity = Run(args, repository);
            }
            catch
            {
                return false;
            }
            bool argumentPatch = AbortInDifferentLanguages.Any(identity.ToLower().Contains);

            return !argumentPatch;
        }

        /// <summary>
        /// Without files, the repository root joined with "." is added. Otherwise each file is
        /// joined to the repository, double-quoted and space-joined, then passed unquoted as one
        /// pre-quoted token.
        /// </summary>
        public bool Add(string repository, List<string> excludePatterns, IEnumerable<string> files = null)
        {
            string forValue = "";
            if (files == null)
            {
                forValue = string.Format("\"{0}\"", Path.Combine(repository,"."));
            }
            else
            {
                forValue = string.Join(" ",
                        files.Select(f => string.Format("\"{0}\"", PathUtilities.Combine(repository, f))));
            }

            ProcessArguments args = new ProcessArguments();

            args.Add("add");

            if (excludePatterns != null)
            {
                foreach (string pattern in excludePatterns)
                {
                    args.AddWithValue("-X", pattern);
                }
            }

            args.Add(forValue, QuoteType.None);
            args.Add("-R");
            args.Add(repository, QuoteType.Double);

            {
                string o = Run(args, repository);

                // The result only says whether hg printed anything. It is not a count of added
                // files.
                return !string.IsNullOrEmpty(o);
            }
        }

        /// <summary>
        /// log -l 1 with the {node} template returns the full hash of the newest changeset,
        /// optionally limited to one branch. The output is not trimmed.
        /// </summary>
        public string MostRecentRevision(string repository, string branch = null)
        {
            ProcessArguments args = new ProcessArguments();
            args.Add("log");
            args.AddWithValue("-l", "1", QuoteType.None);
            args.AddWithValue("--template", "{node}", "=", QuoteType.Double);

            if (!string.IsNullOrEmpty(branch))
            {
                args.AddWithValue("-b", branch);
            }

            args.AddWithValue("-R", repository);

            string mostRecent = Run(args, repository);

            return mostRecent;
        }

        /// <summary>
        /// Without a name, returns the working directory's current branch, trimmed. With a name,
        /// runs "hg branch NAME", which marks the working directory for the next commit, and echoes
        /// the given name back.
        /// </summary>
        public string Branch(string repository, string branch = null)
        {
            ProcessArguments args = new ProcessArguments();

            args.AddWithValue("-R", repository);

            if (string.IsNullOrEmpty(branch))
            {
                args.Add("branch");

                return Run(args, repository).Trim();
            }
            else
            {
                args.AddWithValue("branch", branch);
                Run(args, repository);

                return branch;
            }
        }

        /// <summary>
        /// Splits the output on both \n and \r so that CRLF output yields no empty entries, and
        /// keeps only lines that _branchRegx matches.
        /// </summary>
        public List<string> Branches(string repository)
        {
            var ret = new List<string>();

            var args = new ProcessArguments();

            args.AddWithValue("-R", repository);
            args.Add("branches");

            var res = Run(args, repository);
            var strings = res.Split(new[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var str in strings)
            {
                var match = _branchRegx.Match(str);

                if (match.Success)
                {
                    ret.Add(match.Groups[1].Value.Trim());
                }
            }

            return ret;
        }

        /// <summary>
        /// Splits on "\n" only and converts forward slashes, so "src/a.cs" becomes "src\a.cs".
        /// </summary>
        private IEnumerable<string> StringToFilePaths(string s)
        {
            List<string> list = new List<string>();

            foreach (string line in s.Split(new string[1] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                list.Add(line.Replace("/", "\\"));
            }

            return list;
        }

        /// <summary>
        /// Does nothing when SSHCommand is empty. Otherwise it adds "--ssh " plus the command
        /// unless the value already starts with that prefix, and returns the same args instance it
        /// was given.
        /// </summary>
        private ProcessArguments AddSSHArgs(ProcessArguments args)
        {
            if (!string.IsNullOrEmpty(SSHCommand))
            {
                if (!SSHCommand.StartsWith("--ssh "))
                {
                    args.Add("--ssh " + SSHCommand);
                }
                else
                {
                    args.Add(SSHCommand);
                }
            }

            return args;
        }
    }
}
