/*
 * Turns the artifact rules of a stage into stored artifacts. ExtractArtifacts unpacks zip archives
 * matched by archive rules into the workspace, and RegisterArtifacts records each file matched by
 * the other rules on the build, updating entries that already exist. Both append the same fixed
 * rule lines to the stage's own rules before splitting them by IsArchive. Archive filters are
 * Ant-style patterns turned into case-insensitive compiled regexes kept in a static cache shared
 * by every instance. GetArtifacts pages a build's artifacts, and AddMissingSortCodes is a data
 * update gated on data version 6.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.Shared;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds
{
	public class ArtifactManager : IArtifactManager
	{
        #region Constants & Static

        /// <summary>
        /// Shared across all instances and never cleared; every access locks on the dictionary
        /// itself.
        /// </summary>
        private static readonly Dictionary<string, Regex> _patternRegExDictionary = new Dictionary<string, Regex>();

		#endregion

		#region Private fields

		private readonly ISession _session;
		private readonly ILogger _log;
        private readonly IVersionData _versionData;

        #endregion

        #region Constructor

		public ArtifactManager(ISession session, ILogger log, IVersionData versionData)
		{
			_session = session;
			_log = log;
            _versionData = versionData;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Filters by a case-insensitive substring of FileName only, so "report" matches
        /// "Report.HTML". With no Sort given, artifacts are ordered by relative-path sort code,
        /// then file-name sort code, which keeps files of one folder together.
        /// </summary>
        public IPageableEnumeration<Artifact> GetArtifacts(Build build, Paging paging)
		{
			var query = build.Artifacts.AsQueryable();

			if (!string.IsNullOrWhiteSpace(paging.Filter))
			{
				query = query.Where(x => x.FileName.ToLower().Contains(paging.Filter.ToLower()));
			}

			query = (!string.IsNullOrWhiteSpace(paging.Sort)) ? 
				query.OrderBy(paging.Sort) : 
				query.OrderBy(x => x.RelativePathSortCode).ThenBy(x => x.FileNameSortCode);

			return query.Paged(paging);
		}

		/// <summary>
		/// The cache is checked under the lock, but the regex is built outside it, so two threads
		/// can build the same regex at once; the later write wins and both are equivalent. The key
		/// is the regex string, so Ant patterns that convert to the same regex share one entry. An
		/// invalid regex is reported with the user's pattern, not the converted string.
		/// </summary>
		private static Regex CreateRegex(string regexStr, string originalPattern)
		{
            Regex myRegex;
            lock (_patternRegExDictionary)
            {
                if (_patternRegExDictionary.TryGetValue(regexStr, out myRegex))
                {
                    return myRegex;
                }
            }

            try
            {
                myRegex = new Regex(regexStr, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                lock (_patternRegExDictionary)
                {
                    _patternRegExDictionary[regexStr] = myRegex;
                }
            }
            catch (ArgumentException)
            {
				throw new InvalidPatternException("Cannot create regular expression from pattern: " + originalPattern);
			}

            return myRegex;
		}

		/// <summary>
		/// Used as the per-entry filter delegate for ZipCompression.ExtractSetOfFiles. A blank
		/// pattern accepts every entry.
		/// </summary>
		private bool MatchArchiveFilterPattern(string relativeFilePath, string includePattern)
		{
			// no filter is specified, accept the file
			if (string.IsNullOrWhiteSpace(includePattern)) return true;

			// remove the leading / or \ so the passed relative path will match
			if (includePattern.StartsWith(@"\") || includePattern.StartsWith("/"))
			{
				includePattern = includePattern.Substring(1);
			}

			string regexStr = AntPattern.ConvertAntToRegexString(includePattern);
			// An empty regex would match anything, so an empty conversion rejects every file
			// instead.
			if (string.IsNullOrEmpty(regexStr)) return false;

			var regex = CreateRegex(regexStr, includePattern);
			if (!regex.IsMatch(relativeFilePath))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Extracts the zip archives in a step execution that were registered as <see cref="ArtifactRule"/>s.
		/// </summary>
		/// <param name="stage">The execution to get the artifact rules from.</param>
		public void ExtractArtifacts(Stage stage, ISteppingLog logWriter)
		{
			// Returns without opening a log action, so nothing is written for such a stage.
			if (stage == null || stage.Build == null || stage.Build.Workspace == null)
			{
				return;
			}

			// The appended lines add a variable rule, the action-report folders and changeset
			// detail files to the stage's rules. Only valid archive rules are kept here;
			// non-archive rules are handled by RegisterArtifacts.
			var rules = ArtifactRule.Parse(stage.StageDefinition.ArtifactRules + "\nvariable | __variables\\**.xml\n.ci_action_reports\\*\\**\n**\\_CI_ChangesetDetails.xml").Where(x => x.IsValid && x.IsArchive);

			// With no archive rules the method returns before any log action begins.
			if (!rules.Any())
			{
				return;
			}

			LogAction logAction = new LogAction("Artifact Registration", "Artifacts Extraction", stage.Build.Id);

			Execution execution = new Execution(Guid.NewGuid());
			execution.Begin(1);

			try
			{
                logWriter.OnActionBegin(logAction);
                logWriter.OnExecutionBegin(logAction, execution);

                logWriter.OnMessage(new Message(MessageStatusType.Information, "Started extracting artifacts"));

				// One matcher serves every rule and is disposed after the loop.
				using (var fileMatcher = new FileMatcher(false, 1000))
				{
					var logFiles = stage.StageDefinition.LogArtifactFiles;
					var baseDirectory = stage.Build.Workspace.LocalLocation;

					foreach (var rule in rules)
					{
						ProcessArchiveArtifactRule(baseDirectory, rule, fileMatcher, logFiles, logWriter);
					}
				}
			}
			finally
			{
				// Runs even when a rule throws: the success message and completion events are
				// still written and the execution ends as Success, while the exception continues
				// to the caller.
				logWriter.OnMessage(new Message(MessageStatusType.Success, "Finished extracting artifacts"));
				execution.End(SteppingActionResult.Success);

                logWriter.OnExecutionComplete(logAction, execution);
                logWriter.OnActionComplete(logAction);
            }
		}

		/// <summary>
		/// Strips the workspace from the rule pattern, rejects destinations outside the workspace,
		/// optionally cleans the destination, then extracts every matched archive through
		/// MatchArchiveFilterPattern. An extraction failure is logged once and rethrown, which
		/// stops the remaining archives and rules.
		/// </summary>
		private void ProcessArchiveArtifactRule(string basePath, ArtifactRule rule, FileMatcher fm, bool logFiles, ISteppingLog logWriter)
		{
			var artifactPattern = rule.Pattern;
			string archiveFilter = rule.ArchiveFilter;
			bool archiveCleanTarget = rule.ArchiveCleanTarget;
			bool archivePreserveStructure = rule.ArchivePreservePaths;

			//Make artifact paths relative to the workspace (BASE_DIR)
			if (artifactPattern.StartsWith(basePath))
			{
				// For example, basePath "C:\ws" and pattern "C:\ws\out\*.zip" give "\out\*.zip";
				// the leading delimiter stays.
				artifactPattern = artifactPattern.Substring(basePath.Length);
			}

			//Log rule
			if (logFiles)
			{
                logWriter.OnMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, rule.Line));
			}

			// Set by the per-archive catch once it has logged, so the outer catch does not log a
			// second error for the same failure.
			bool error = false;

			try
			{
			
				string relativeDestinationPath = PathUtilities.Combine(basePath, rule.ArchiveDestination);

				// The return below still passes through the outer finally, which closes the rule's
				// message group.
				if (!PathUtilities.PathIsSubPathOf(relativeDestinationPath, basePath))
				{
					logWriter.OnMessage(new Message(MessageStatusType.Error, "Archive destination path '" + relativeDestinationPath + "' in artifact rule '" + rule.Line + "' contains a relative path which resolves to a path outside the workspace."));
					return;
				}

				if (archiveCleanTarget)
				{
					// clean if required
					if (logFiles)
					{
						logWriter.OnMessage(new Message(MessageStatusType.Information, "Cleaning archive destination path '" + relativeDestinationPath + "'."));
					}
				
					try
					{
						// A failed clean is logged and extraction still goes ahead into the
						// uncleaned folder.
						DirectoryHelper.DeleteTree(relativeDestinationPath, false, 2000);
					}
					catch (Exception e)
					{
						logWriter.OnMessage(new Message(MessageStatusType.Error, "An error occurred while cleaning archive destination path '" + relativeDestinationPath + "': " + e.Message + ". Continuing to extract files..."));
					}
				}

				IList<string> archives = fm.GetMatches(new List<string>() { artifactPattern }, null, basePath);
				
				if ((archives.Count < 1) && logFiles)
				{
					logWriter.OnMessage(new Message(MessageStatusType.Warning, "0 zip files found."));
				}
				
				//Set artifact filter to which directory will be searched in case of wildcards in the path
				string relativeStartDirectory = string.Empty;
				// Only set when a filter exists; otherwise extraction starts from an empty
				// relative directory.
				if (!string.IsNullOrWhiteSpace(archiveFilter))
				{
					relativeStartDirectory = PathUtilities.GetDirectoryNameWithoutWildcard(archiveFilter);
				}
				
				//Extract archives
				if (archives != null && archives.Any())
				{
					foreach (string archivesStr in archives)
					{
                        #region Log extract
						if (logFiles)
						{
							string artifactLogPath = archivesStr;
							if (artifactLogPath.StartsWith(basePath))
							{
								artifactLogPath = artifactLogPath.Substring(basePath.Length).AddLeadingPathDelimiter("\\");
							}
							
							string filterLog = string.IsNullOrWhiteSpace(archiveFilter) ? "**" : archiveFilter;

							logWriter.OnMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Extracting files matching pattern '" + filterLog + "' from archive '" + artifactLogPath + "'."));
						}
						#endregion

						try
						{
							// Returns the number of extracted files. Progress messages from the
							// extraction are forwarded only when file logging is on.
							int results = ZipCompression.ExtractSetOfFiles(archivesStr, relativeStartDirectory, relativeDestinationPath, archiveFilter, MatchArchiveFilterPattern, archivePreserveStructure, message => { if (logFiles) { logWriter.OnMessage(new Message(MessageStatusType.Information, message)); } });
							
							if (results<1 && logFiles)
							{
								logWriter.OnMessage(new Message(MessageStatusType.Warning, "0 files extracted."));
							}
						}
						catch (Exception er)
						{
							// The full archive path is logged here, while the warning group above
							// shows it relative to the workspace.
							logWriter.OnMessage(new Message(MessageStatusType.Error, "An error occurred while extracting archive '" + archivesStr + "': " + er.Message + "."));
							error = true;
							throw;
						}
						finally
						{
							// Closes the per-archive group opened above, also on failure.
							if (logFiles)
							{
								logWriter.OnMessage(new MessageGroup(MessageGroupType.End));
							}
						}
					}
				}
				else
				{
					if (logFiles)
					{
						logWriter.OnMessage(new Message(MessageStatusType.Warning, "0 files"));
					}
				}
				if (logFiles)
				{
					logWriter.OnMessage(new MessageGroup(MessageGroupType.End));
				}
			}
			catch (Exception e)
			{
				if (!error)
				{
					logWriter.OnMessage(new Message(MessageStatusType.Error, string.Format("An error occurred while running archive artifact rule '{0}': {1}.", rule, e.Message)));
				}
				throw;
			}
			finally
			{
				if (logFiles)
				{
					logWriter.OnMessage(new MessageGroup(MessageGroupType.End));
				}
			}
		}

		/// <summary>
		/// Registers the artifacts in a step execution that were registered as <see cref="ArtifactRule"/>s.
		/// </summary>
		/// <param name="stage">The execution to get the artifact rules from.</param>
		public void RegisterArtifacts(Stage stage, ISteppingLog logWriter)
		{
			// Only stage and build are checked here; the workspace location is read inside the
			// loop for each rule.
			if (stage == null || stage.Build == null)
			{
				return;
			}

			LogAction logAction = new LogAction("Artifact Registration", "Artifacts Registration", stage.Build.Id);

			Execution execution = new Execution(Guid.NewGuid());
			execution.Begin(1);

		    try
		    {
                logWriter.OnActionBegin(logAction);
                logWriter.OnExecutionBegin(logAction, execution);

                logWriter.OnMessage( new Message(MessageStatusType.Information, "Started registering artifacts"));

		        using (var fileMatcher = new FileMatcher(false, 1000))
		        {
		            var logFiles = stage.StageDefinition.LogArtifactFiles;

                    // Uses the same appended rule lines as ExtractArtifacts but keeps the valid
                    // non-archive rules.
                    foreach (var rule in ArtifactRule.Parse(stage.StageDefinition.ArtifactRules + "\nvariable | __variables\\**.xml\n.ci_action_reports\\*\\**\n**\\_CI_ChangesetDetails.xml").Where(x => x.IsValid && !x.IsArchive))
                    {
                        var artifactPattern = rule.Pattern;
                        var viewerType = rule.ViewerType;

                        if (logFiles)
                        {
                            logWriter.OnMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, rule.Line));
                        }

                        IList<string> artifacts = fileMatcher.GetMatches(new List<string> { artifactPattern }, null, stage.Build.Workspace.LocalLocation);

                        if (artifacts != null && artifacts.Any())
                        {
                            foreach (string artifactFilename in artifacts)
                            {
                                // For example, with LocalLocation "C:\ws", "C:\ws\out\a.dll" gives
                                // "\out", and a file at the workspace root gives an empty path.
                                // Replace removes every occurrence of the location, not just a
                                // leading one.
                                var relativePath = Path.GetDirectoryName(artifactFilename);
                                relativePath = relativePath.Replace(stage.Build.Workspace.LocalLocation, string.Empty);

                                //Mercurial changeset data files need to be ignored
                                if (!relativePath.StartsWith(@"\__mercurial_ci_changesetdata", StringComparison.OrdinalIgnoreCase))
                                {

                                    var fileInfo = new FileInfo(artifactFilename);
                                    long fileSize = fileInfo.Length;
                                    // A 16-byte MD5 encodes to 24 Base64 characters, well within
                                    // the 256-character Hash limit.
                                    string hash = Convert.ToBase64String(FileUtilities.CalculateMD5Hash(artifactFilename));

                                    string fileName = Path.GetFileName(artifactFilename);

                                    var metadata = FileUtilities.GetMetadata(artifactFilename);

                                    // An artifact is identified by file name plus relative path,
                                    // compared case-sensitively. A file matched by two rules is
                                    // added by the first and updated by the second, so the later
                                    // rule's viewer type wins.
                                    var existingArtifact = stage.Build.Artifacts.FirstOrDefault(x => x.FileName == fileName && x.RelativePath == relativePath);
									if (existingArtifact == null)
									{

										stage.Build.Artifacts.Add(new Artifact(fileName, relativePath, fileSize, hash, viewerType, metadata));

										if (logFiles)
										{
											logWriter.OnMessage(new Message(MessageStatusType.Information, artifactFilename));
										}
									}
									else
									{
										// An update keeps the existing Id and Created time and
										// writes no log line for the file.
										existingArtifact.ViewerType = viewerType;
										existingArtifact.FileSize = fileSize;
										existingArtifact.Hash = hash;
										existingArtifact.SetMetaData(metadata);
									}
                                }
                            }
                        }
                        else
                        {
                            if (logFiles)
                            {
                                logWriter.OnMessage(new Message(MessageStatusType.Warning, "0 files"));
                            }
                        }

                        if (logFiles)
                        {
                            logWriter.OnMessage(new MessageGroup(MessageGroupType.End));
                        }
                    }
                }
            }
            finally
            {
                // Written even when a rule throws; the execution is always ended as Success.
                logWriter.OnMessage(new Message(MessageStatusType.Success, "Finished registering artifacts"));

                execution.End( SteppingActionResult.Success );

                logWriter.OnExecutionComplete(logAction, execution);
                logWriter.OnActionComplete(logAction);
            }
        }

		public Artifact GetArtifact(int buildId, Guid artifactId)
        {
            // Only an artifact of the given build is found; any other id gives null.
            var artifact = _session.Database.Get<Build>(buildId)?.Artifacts.FirstOrDefault(x => x.Id == artifactId);

            return artifact;
		}

		/// <summary>
		/// Runs only when CheckMaxDataUpdateVersion(6) is false. Assigning each name and path to
		/// itself fires the setters, which rebuild the sort codes, and version 6 is recorded even
		/// when no row needed an update. Any exception is logged, not thrown, and if it happens
		/// before the insert, version 6 is not recorded.
		/// </summary>
		public void AddMissingSortCodes()
		{
			try
			{
				if (!_versionData.CheckMaxDataUpdateVersion(6))
				{
                    _log.Debug("Artifact Manager", "Adding any missing artifact sort codes");

                    var missingNameSortCode = _session.Database.Query<Artifact>()
                        .Where(a => a.FileNameSortCode == null || a.RelativePathSortCode == null);

                    bool saveNeeded = false;
                    foreach (var artifact in missingNameSortCode)
                    {
                        artifact.FileName = artifact.FileName; //set the values to regenerate sort code
	                    artifact.RelativePath = artifact.RelativePath;
						saveNeeded = true;
					}

                    if (saveNeeded)
                    {
						_log.Debug("Artifact Manager", "Saving changes to artifact sort codes");

						_session.Database.SaveChanges();
                    }
					_log.Debug("Build Expiration Manager", $"Updating data version to {6}");
					_versionData.InsertDataUpdateVersion(6);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Artifact Manager", "An error occurred while updating artifact name sort codes: {0}", ex.ToDetailedString());
			}
		}

		#endregion
	}
}
