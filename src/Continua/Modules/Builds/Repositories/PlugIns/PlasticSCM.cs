/*
 * Drives a version control command-line client as a child process and parses what it prints. Every
 * command builds a ProcessArguments list and goes through RunProcess, which applies the instance's
 * executable path and timeout and turns a failed run into a ProcessException. The server,
 * repository name and workspace name set at construction are shared by all commands. PSCMLog
 * switches the workspace to a branch before logging it. FindBranchRevision depends on the
 * "name=changeset" lines that PSCMListBranches asks the client to print.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Modules.Builds.Repositories.Exceptions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Repositories.PlugIns {
	#region Using

	#endregion

	internal class PlasticSCM {
		#region Statics

		/// <summary>
		/// Takes the first word after a leading number on a line that also holds a later
		/// "word:digits" token; for "12 myrepo srv:99" group 1 is "myrepo".
		/// </summary>
		private static Regex _repoRegex = new Regex(@"\s*\d+\s*(\w+)\s*\w+:\d+", RegexOptions.IgnoreCase);

		#endregion

		#region Constants

		/// <summary>
		/// The client fills these placeholders for each changeset; the comment sits in CDATA so
		/// markup in it stays text. The output has no root element, so PSCMLog wraps it.
		/// </summary>
		private const string csFormat =
			"<revision>" +
			"{newline}" +
			"{tab}<cs>{changesetid}</cs>" +
			"{newline}" +
			"{tab}<branch>{branch}</branch>" +
			"{newline}" +
			"{tab}<owner>{owner}</owner>" +
			"{newline}" +
			"{tab}<datetime>{date}</datetime>" +
			"{newline}" +
			"{tab}<comment><![CDATA[{comment}]]></comment>" +
			"{newline}" +
			"{tab}<items>" +
			"{newline}" +
			"{tab}{items}" +
			"{newline}" +
			"{tab}</items>" +
			"{newline}" +
			"</revision>";

		/// <summary>
		/// Applied to each changed item and placed where {items} appears in csFormat; the path is
		/// in CDATA for the same reason as the comment.
		/// </summary>
		private const string itemFormat =
			"{tab}<item>" +
				"{newline}" +
				"{tab}{tab}{tab}<type>{shortstatus}</type>" +
				"{newline}" +
				"{tab}{tab}{tab}<path><![CDATA[{path}]]></path>" +
				"{newline}" +
				"{tab}{tab}</item>"
			;

		#endregion

		#region Privates

		private readonly string ExecutablePath;
		private readonly string Server;
		private readonly string RepositoryName;
		private readonly int RepositoryTimeout;

		#endregion

		#region Properties

		public string WorkspaceName { get; set; }

		#endregion

		#region Construction

		public PlasticSCM(string executablePath, string server, string repo, int repoTimeout, string workspaceName = "") {
			ExecutablePath = executablePath;
			Server = server;
			RepositoryName = repo;
			RepositoryTimeout = repoTimeout;
			WorkspaceName = workspaceName;
		}

		#endregion

		#region Command Running

		#region Shared

		private string EscapeOutputForLog(string output) {
			return output;
		}

		/// <summary>
		/// Run a process
		/// </summary>
		/// <param name="args">Arguments to pass to the process</param>
		/// <param name="checkResult">Optional function that accepts the output of the process and returns whether the process was successful</param>
		/// <param name="repositoryTimeout">How long to wait to get results</param>
		/// <param name="encoding">The encoding to use when reading and writing to input and output</param>
		/// <returns>The standard output of the process</returns>
		private string RunProcess(ProcessArguments args, string workingDir, Func<int, bool> checkResult = null,
															int repositoryTimeout = -1, Encoding encoding = null) {
			Log.Write.Debug("PlasticSCM: RunProcess -> Start");
			try {
				var success = false;

				// -1 is the sentinel for "use the timeout given to the constructor".
				if (repositoryTimeout == -1) {
					repositoryTimeout = RepositoryTimeout;
				}

				string output;
				int exitCode = 0;
				try {

					exitCode = ProcessRunner.RunProcess(ExecutablePath,
																	args,
																	null,
																	null,
																	out output,
																	workingDir,
																	null,
																	repositoryTimeout,
																	encoding, null, false, true);

				} catch (Exception ex) {
					// Only a failure to run the process lands here; a non-zero exit code is
					// handled below. Format slot {2} is the arguments and {1} the error message.
					throw new ProcessException(
						String.Format(@"Running {0} with arguments ""{2}"" failed and threw exception: ""{1}""",
											ExecutablePath, ex.Message, args), ex);
				}

				if (exitCode == 0) {
					success = true;
				}

				// When given, checkResult replaces the exit-code-0 rule entirely, so it can accept
				// a non-zero code or reject 0.
				if (checkResult != null) {
					success = checkResult(exitCode);
				}

				if (success) {
					Log.Write.Debug("PlasticSCM: RunProcess -> Returning : exitCode is {0}, output is '{1}'", exitCode, output.Snip(500));

					return output;
				}

				// If we got this far, then the command was not successful
				output = EscapeOutputForLog(output);

				// The message carries at most 2000 characters of output, but the exception still
				// gets the full output. The finally block logs End on both the return and throw
				// paths.
				string exceptionMessage = String.Format(
																 @"Running {0} with arguments ""{3}"" failed with return code {1} and error output: ""{2}""",
																 ExecutablePath, exitCode, output.Snip(2000), args
					);

				Log.Write.Debug("PlasticSCM: RunProcess -> Throwing exception ({0})", exceptionMessage);

				throw new ProcessException(exceptionMessage, exitCode, output);

			} finally {
				Log.Write.Debug("PlasticSCM: RunProcess -> End");
			}
		}

		#endregion

		public List<string> PSCMListRepositories(string workingfolder = "") {
			var resultList = new List<string>();

			ProcessArguments args = new ProcessArguments();
			args.Add("lrep", false);
			args.Add(Server, false);

			try {
				string result = RunProcess(args, workingfolder);
				// Splitting on both '\n' and '\r' leaves empty entries for CRLF endings; the regex
				// fails on them, so they are skipped.
				var lines = result.Split(new char[] { '\n', '\r' });
				foreach (string line in lines) {
					Match repoMatch = _repoRegex.Match(line);
					if (repoMatch.Success) {
						resultList.Add(repoMatch.Groups[1].Value);
					}
				}
			} catch (ProcessException pe) {
				// Only ProcessException is wrapped; any other exception propagates unchanged.
				throw new PlasticSCMException("Error getting Repo List", pe);
			}
			return resultList;
		}

		public void PSCMUpdate(string workingFolder, int changeset = -1) {
			ProcessArguments args = new ProcessArguments();
			args.Add("update .", false);
			// With the default of -1, no --changeset option is passed.
			if (changeset != -1) {
				args.Add(string.Format("--changeset={0}", changeset), false);
			}
			RunProcess(args, workingFolder);
		}

		public void PSCMSwitchToBranch(string workingFolder, string branch) {
			ProcessArguments args = new ProcessArguments();
			args.Add("stb", false);
			// The target is written as "branch@repository" and double-quoted so that names with
			// spaces stay one argument.
			args.Add(string.Format("{0}@{1}", branch, RepositoryName), QuoteType.Double, false);
			RunProcess(args, workingFolder);
		}

		public void PSCMMakeWorkspace(string workingFolder) {
			ProcessArguments args = new ProcessArguments();
			args.Add("mkwk", false);
			// The trailing "." makes the client create the workspace in workingFolder, the
			// process's working directory.
			args.Add(string.Format("{0} .", WorkspaceName), false);
			RunProcess(args, workingFolder);
		}

		public List<string> PSCMListBranches() {
			ProcessArguments args = new ProcessArguments();
			// Runs with no working folder. Each output line is "name=changeset", and --nototal
			// leaves no summary line.
			args.Add(string.Format(@"find branches on repository '{0}@{1}'", RepositoryName, Server), false);
			args.Add(@"--format=""{name}={changeset}""", false);
			args.Add(@"--nototal", false);
			string result = RunProcess(args, null);

			return result.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		}

		public string PSCMLog(string workingFolder, string branch, int lastRevision, bool since = true) {

			// A null or empty branch logs every branch with -a and leaves the workspace alone.
			// Otherwise the workspace is switched to that branch first, which changes it for later
			// commands.
			var listingAllBranches = string.IsNullOrEmpty(branch);

			if (!listingAllBranches) {
				PSCMSwitchToBranch(workingFolder, branch);
			}

			ProcessArguments args = new ProcessArguments();
			args.Add("log", false);
			// With since the log starts from changeset lastRevision; without it only that one
			// changeset is listed.
			if (since)
				args.Add(string.Format("--from=cs:{0}", lastRevision), false);
			else
				args.Add(string.Format("cs:{0}", lastRevision), false);


			if (listingAllBranches) {
				args.Add(@"-a", false);
			}
			args.Add(string.Format("--csFormat=\"{0}\"", csFormat), false);
			args.Add(string.Format("--itemFormat=\"{0}\"", itemFormat), false);
			string result = RunProcess(args, workingFolder);
			// Empty output is returned as is rather than as an empty <revisions> element.
			if (!string.IsNullOrEmpty(result)) {
				result = string.Format("<revisions>\n{0}\n</revisions>", result);
			}
			return result;
		}

		public bool IsWorkspace(string workspaceFolder, string workspaceName) {
			// The first line of the workspace file is compared with the name, ignoring case; a
			// missing file gives false.
			var wsFile = Path.Combine(workspaceFolder, ".plastic\\plastic.workspace");
			if (File.Exists(wsFile)) {
				using (var fileStream = new FileStream(wsFile, FileMode.Open)) {
					using (var reader = new StreamReader(fileStream)) {
						var line = reader.ReadLine();
						if (workspaceName.Equals(line, StringComparison.InvariantCultureIgnoreCase)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		public int FindBranchRevision(string branch) {
			var branchList = PSCMListBranches();
			foreach (var b in branchList) {
				// For "main=42" split is ["main","42"], so a case-insensitive request for "MAIN"
				// returns 42. The first match wins, and -1 means no listed branch matched with a
				// parsable number.
				string[] split = b.Split(new[] { '=' });
				int rev;
				if (string.Equals(branch, split[0], StringComparison.InvariantCultureIgnoreCase) &&
																						int.TryParse(split[1], out rev)
																						) {
					return rev;
				}
			}
			return -1;
		}

		#endregion
	}
}
