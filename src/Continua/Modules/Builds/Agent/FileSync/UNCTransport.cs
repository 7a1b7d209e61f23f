using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Continua.Modules.Builds.Agent.FileSync
{
	/// <summary>
	/// Copies workspace files between the server workspace root and an agent folder through a
	/// file-system path, applying include and exclude rules.
	/// </summary>
	internal class UNCTransport : IFileTransport, IDisposable
	{
		/// <summary>
		/// The root workspace path
		/// </summary>
		private readonly string _rootPath;

		private readonly AgentWorkspaceSyncContext _workspaceCtx;
		private readonly bool _logFiles;

		internal UNCTransport(string path, AgentWorkspaceSyncContext workspaceCtx, bool logFiles)
		{
			_rootPath = path;
			_workspaceCtx = workspaceCtx;
			_logFiles = logFiles;
		}

		/// <summary>
		/// Checked between each phase and each file so a stop leaves the target partly copied and
		/// returns quietly, without an error.
		/// </summary>
		private bool StopRequested => _workspaceCtx.StopRequested;

		public void CopyFilesFromServerToAgent(IEnumerable<WorkspaceRuleDTO> rules, string destination)
		{
			Log.Write.Debug("UNC Transport", "Copying workspace files from server to agent destination {0} using UNC.", destination);
			// Find all the inclusive rules, as we have to work through each one at a time so that overwrites happen in the correct order.
			var includeRules = rules.Where(x => !x.IsExclude);

			// The exclude rules used in any brace expansion.
			var excludeRules = rules.Where(x => x.IsExclude).Select(x => x.ServerPattern);

			foreach (WorkspaceRuleDTO includeRule in includeRules)
			{
				// Check if a stop has been requested and if so bail the last thing we want to do is carry on.
				if (StopRequested)
					return;

				// Rules run in their given order so later includes overwrite earlier ones. A rule
				// whose agent pattern climbs out of the destination is logged as an error and
				// skipped.
				string destinationPattern = PathUtilities.Combine(destination, includeRule.AgentPattern);
				// Make sure we aren't going to write to any other folder other than the workspace.
				if (!PathUtilities.PathIsSubPathOf(destinationPattern, destination))
				{
					_workspaceCtx.LogMessage(MessageStatusType.Error, $"Agent pattern '{includeRule.AgentPattern}' in workspace rule '{includeRule.Line}' contains a relative path which resolves to a path outside the workspace.");
					continue;
				}
				bool logFiles = _logFiles && includeRule.LogFiles;

				if (logFiles)
				{
					_workspaceCtx.StartMessageGroup(includeRule.ToString());
				}

				// Here the server root is the source for matching, and the agent destination is
				// the target.
				Copy(destinationPattern, includeRule.ServerPattern, excludeRules, _rootPath, includeRule.Operator, logFiles, out int filesCounted);

				// After a stop the open message group is left unclosed, as is the group for a rule
				// whose copy throws.
				if (StopRequested)
				{
					return;
				}

				if (filesCounted == 0)
				{
					if (logFiles)
					{
						_workspaceCtx.LogMessage(MessageStatusType.Warning, "0 files found.");
					}
					Log.Write.Debug("UNC Transport", "0 files found when copying files from server to agent destination {0} using UNC.", destination);
				}

				if (logFiles)
				{
					_workspaceCtx.EndMessageGroup();
				}
			}
			Log.Write.Debug("UNC Transport", "Finished copying workspace files from server to agent destination {0} using UNC.", destination);
		}

		private void ExecuteAgentToServerRule(string source, IEnumerable<string> excludeRules, WorkspaceRuleDTO rule)
		{
			if (StopRequested)
				return;

			// The destination is resolved against the server workspace root and refused if it
			// escapes it. The error is logged and the rule is skipped rather than stopping the
			// transfer.
			string destinationPattern = PathUtilities.Combine(_rootPath, rule.ServerPattern);

			// Make sure we aren't going to write to any other folder other than the workspace.
			if (!PathUtilities.PathIsSubPathOf(destinationPattern, _rootPath))
			{
				_workspaceCtx.LogMessage(MessageStatusType.Error, $"Server pattern '{rule.ServerPattern}' in workspace rule '{rule.Line}' contains a relative path which resolves to a path outside the workspace.");
				return;
			}

			bool logFiles = _logFiles && rule.LogFiles;
			if (logFiles)
			{
				_workspaceCtx.StartMessageGroup(rule.ToString());
			}

			// The finally block keeps every started message group closed, even on a stop request
			// or a rethrown copy error.
			try
			{
				Copy(destinationPattern, rule.AgentPattern, excludeRules, source, rule.Operator, logFiles, out int filesCounted);

				if (StopRequested)
					return;

				if (filesCounted == 0 && logFiles)
				{
					_workspaceCtx.LogMessage(MessageStatusType.Warning, "0 files found.");
				}
			} finally
			{
				if (logFiles)
				{
					_workspaceCtx.EndMessageGroup();
				}
			}
		}

		public void CopyFilesFromAgentToServer(string source, IEnumerable<WorkspaceRuleDTO> rules)
		{
			if (StopRequested)
			{
				return;
			}
			Log.Write.Debug("UNC Transport", "Copying workspace files from agent folder {0} to server using UNC.", source);

			// Variable and changeset-details rules run after every ordinary rule, in that order,
			// so their files are written last. Exclusions still apply to them.
			var ruleRules = rules.Where(x => !x.IsExclude && x.ServerPattern != "__variables" && x.AgentPattern != "**\\_CI_ChangesetDetails.xml");
			// ChangesetDetails and variable rules are special, so deliberately outside the include/exclude process
			var variableServerRule = rules.FirstOrDefault(x => !x.IsExclude && x.ServerPattern == "__variables");
			var changesetDetailsRule = rules.FirstOrDefault(x => !x.IsExclude && x.AgentPattern == "**\\_CI_ChangesetDetails.xml");

			// The exclude rules used in any brace expansion.
			var excludeRules = rules.Where(x => x.IsExclude).Select(x => x.AgentPattern);

			foreach (WorkspaceRuleDTO rule in ruleRules)
			{
				if (StopRequested)
				{
					return;
				}
				ExecuteAgentToServerRule(source, excludeRules, rule);
			}

			if (StopRequested)
			{
				return;
			}

			if (variableServerRule != null)
			{
				ExecuteAgentToServerRule(source, excludeRules, variableServerRule);
			}

			if (changesetDetailsRule != null)
			{
				ExecuteAgentToServerRule(source, excludeRules, changesetDetailsRule);
			}

			Log.Write.Debug("UNC Transport", "Finished copying workspace files from agent folder {0} to server using UNC.", source);
		}

		private void Copy(string destination, string pattern, IEnumerable<string> excludes, string basePath, RuleOperator op, bool logFiles, out int filesCounted)
		{
			filesCounted = 0;

			if (StopRequested) { return; }

			int dirAttempt = 0;
			/* If the path isn't found try again to work around a suspected asynchronous environment bug in Windows. */
			while (!Directory.Exists(basePath))
			{
				if (++dirAttempt > 2)
				{
					throw new DirectoryNotFoundException("Missing workspace folder at '" + basePath + "'");
				}
				System.Threading.Thread.Sleep(1);
			}

			if (StopRequested) { return; }

			// Cleaning removes the whole destination tree before matching. Delete failures are
			// logged per path and the copy still goes ahead into whatever remains.
			if (WorkspaceRuleHelper.IsCleanTarget(op))
			{
				if (logFiles)
				{
					_workspaceCtx.LogMessage(MessageStatusType.Information, "Cleaning target directory : " + destination);
				}
				Log.Write.Debug("UNC Transport", "Cleaning target directory : " + destination);
				var deleteErrors = new List<(string path, Exception ex, List<string> lockingProcesses)>();
				DirectoryHelper.DeleteTree(destination, deleteErrors);

				if (deleteErrors.Any())
				{
					foreach ((string path, Exception ex, List<string> lockingProcesses) in deleteErrors)
					{
						string msg = "Error deleting " + path + ": " + ex.Message;
						if (lockingProcesses.Count > 0)
						{
							msg += "Locked processes: " + lockingProcesses.ToCommaDelimitedList();
						}

						Log.Write.Debug("UNC Transport", "Error logged: " + msg);
						_workspaceCtx.LogMessage(MessageStatusType.Error, msg);
					}
				}
			}

			if (StopRequested) { return; }

			List<string> fullExcludes = new List<string>();
			foreach (string exclude in excludes)
			{
				string item = exclude;
				// The matcher takes one list in which a leading "-" marks an exclusion. The
				// include pattern is appended last, after all exclusions.
				if (!item.StartsWith("-"))
				{
					item = "-" + item;
				}
				fullExcludes.Add(item);
			}
			fullExcludes.Add(pattern);

			bool isPreserve = WorkspaceRuleHelper.IsPreserve(op);

			var results = default(IList<string>);
			using (var matcher = new FileMatcher())
			{
				results = matcher.GetMatches(fullExcludes, null, basePath);
			}

			// The server doesn't propagate log files to the sync in whole, but instead has a specific task
			// to match only the current step because we want to ensure unique names across all steps.
			// It is possible that the agent however could pickup current log files produced by a separate process other than the current step
			// we need to make sure those files are removed from the list otherwise we could cause issues by overwritting files that are written
			// in the current step

			// Add any given root path
			string rootPath = _rootPath.AddTrailingPathDelimiter();
			string textLogFilePath = rootPath + "buildlog.txt";
			string dbLogFileDirectoryPath = rootPath + "__ci_build_log\\";
			string dbLogFilePath = dbLogFileDirectoryPath + "buildLog.sqlite3";

			// Any files that equate to any current step log files
			var excludedLogsFiles = results.Where(f => f.Equals(textLogFilePath, StringComparison.OrdinalIgnoreCase) ||
										f.Equals(dbLogFilePath, StringComparison.OrdinalIgnoreCase) ||
										f.StartsWith(dbLogFileDirectoryPath, StringComparison.OrdinalIgnoreCase)
			);

			if (excludedLogsFiles.Any())
			{
				// Remove them entirely from the results right now so they don't go through the copy process
				results = results.Except(excludedLogsFiles).ToList();

				// Send an information message instead
				_workspaceCtx.LogMessage(MessageStatusType.Warning, "Not transferring the following files to the server as this would cause log files to be overwritten: " +
					   excludedLogsFiles.ToCommaDelimitedEnglishSentance() + ". Please change the workspace rules to move these files into different folder"

					   // Keep in mind that we can't support logfiles in both the target directory (where you specify only the folder)
					   // because any UNC syncing from remote servers needs sexacly the same rule
					   // using specific directory to repository file sync is also not possible because files in repo root might not be the only files needed by a step

					   );
			}

			var directoryNameWithoutWildcard = PathUtilities.GetDirectoryNameWithoutWildcard(pattern);
			// Relative paths in the destination are taken from the pattern's fixed directory
			// prefix, not from the base path itself. A pattern with no fixed prefix keeps paths
			// relative to the base path.
			var destinationFolderName = PathUtilities.Combine(basePath, directoryNameWithoutWildcard ?? string.Empty);

			// iterate over the objects and copy them into the workspace folder
			foreach (string workspaceFile in results)
			{
				if (StopRequested)
				{
					return;
				}
				try
				{
					// A false result throws inside this try, so it is logged once by the catch
					// below like any other failure and then rethrown, which ends the whole
					// transfer on the first failed file.
					if (!workspaceFile.TryCopyFileAndPreservePath(destinationFolderName, destination, isPreserve, out string finalDestination, true))
					{
						throw new WorkspaceException("Failed copying " + workspaceFile + " to " + finalDestination);
					}
					// Only files that were copied are counted; the caller warns "0 files found"
					// when this stays zero.
					filesCounted++;
					if (logFiles)
					{
						string op1 = WorkspaceRuleHelper.GetOperator(op);
						string msg = (WorkspaceRuleHelper.IsServerToAgent(op))
							? workspaceFile + " " + op1 + " " + finalDestination
							: finalDestination + " " + op1 + " " + workspaceFile;

						_workspaceCtx.LogMessage(MessageStatusType.Information, msg);
					}
				} catch (Exception ex)
				{
					var message = "An error occurred while syncing file '" + workspaceFile + "': " + ex.Message;
					_workspaceCtx.LogMessage(MessageStatusType.Error, message);

					Log.Write.Debug("UNC Transport", "Error logged: " + message);

					// Re-throw this error as there is no point carrying on with the build.
					throw;
				}
			}

			// Now do any empty directories
			// Not reusing PreseveEmptyDirectoryFilter.AddFilter because we have a special case where files do not need resolving at the source of a glob, but at the start of it e.g. **/bin should resolve to the working directory passed in
			try
			{
				// Same bounded wait as at the start of the copy, but a missing base path here only
				// skips empty directories: the files are already copied, so the rule is not
				// failed.
				int attempt = 0;
				while (!Directory.Exists(basePath))
				{
					if (++attempt > 2)
					{
						var message = "Missing workspace at " + basePath + ". Continuing without copying empty directories";
						_workspaceCtx.LogMessage(MessageStatusType.Warning, message);
						Log.Write.Debug("UNC Transport", message);
						return;
					}
					System.Threading.Thread.Sleep(1);
				}

				IList<string> emptyDirs = null;
				attempt = 0;
				// Listing empty directories is tried at most three times. On the third failure a
				// warning is logged and the method returns with the files copied but no empty
				// folders created.
				while (emptyDirs == null)
				{
					try
					{
						emptyDirs = FileMatcher.GetEmptyDirectories(basePath, new[] { pattern });
						break;
					} catch (Exception ex)
					{
						if (++attempt > 2)
						{
							string msg = "Error iterating empty directories under workspace folder '" + basePath + "'. Message: " + ex.GetType().Name + " " + ex.Message + ". Continuing without syncing empty directories.";
							_workspaceCtx.LogMessage(MessageStatusType.Warning, msg);
							Log.Write.Debug("UNC Transport", msg);
							return;
						}
						System.Threading.Thread.Sleep(1);
					}
				}

				if (emptyDirs == null)
				{
					return;
				}
				foreach (string str in emptyDirs)
				{
					if (StopRequested)
					{
						return;
					}
					string toName = str;
					if (!string.IsNullOrEmpty(directoryNameWithoutWildcard))
					{
						toName = str.ToLower().Replace(directoryNameWithoutWildcard.ToLower(), string.Empty).Trim(new char[]
						{
							'/',
							'\\'
						});
					}
					string destinationDir = PathUtilities.Combine(destination, toName);
					Directory.CreateDirectory(destinationDir);
				}
			} catch (Exception ex)
			{
				var message = "Error creating empty directories under workspace folder '" + basePath + "'. Message: " + ex.GetType().Name + " " + ex.Message + ". Continuing without syncing empty directories.";
				_workspaceCtx.LogMessage(MessageStatusType.Warning, message);
				Log.Write.Debug("UNC Transport", "Error logged: " + message);
			}
		}

		public void Dispose()
		{
			//no-op
		}
	}
}
