/*
 * Runs an external process as a build action and turns its result into a build outcome. Execute
 * checks the working directory and executable, can write a context XML file, then takes each
 * command line from GetCommandLines in key order. For each one it builds environment variables
 * from three sources (ContinuaCI.* system values, parent values and user-defined values), logs the
 * parameters, runs ProcessRunner and passes the exit code through the virtual hooks. Derived
 * classes supply the directory and executable and may override those hooks. The output encoding is
 * resolved on first use and kept on the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Constants;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.Actions
{
	/// <summary>
	/// Base for process-running actions. Subclasses must implement GetWorkingDirectory and
	/// GetExecutablePath, and can reshape a run through GetCommandLines, HandleProcessOutput and
	/// the On* hooks, which Execute calls in a fixed order.
	/// </summary>
	[DataContract]
	[PlugInCategoryDescription("Process Output", "<strong>Process Output Encoding.</strong> Use to override the default output character encoding for your agent when running the command process.")]
	public abstract class ExecuteAction : BuildAction, IExecutable<IBuildSteppingContext>
	{
		/// <summary>
		/// Defaults: wait for completion and log output and variables; of the system variables,
		/// send only ContinuaCI.Version. Zero timeouts fall back in Execute to one day, and a zero
		/// length limit defers to the context's limit.
		/// </summary>
		public ExecuteAction()
		{
			WaitForCompletion = true;
			LogOutput = true;
			LogEnvironmentVariables = true;
			SendSystemEnvironmentVariables = false;
			SendDefaultSystemEnvironmentVariables = true;
			MaskSensitiveValuesInSystemEnvironmentVariables = true;
			TimeoutInSeconds = 0;
			RequireOutput = false;
			TreatFailureAsWarning = false;
			NoOutputTimeoutInSeconds = 0;
			MaxEnvironmentVariableLength = 0;
		}

		/// <summary>
		/// Read by GetProcessOutputEncoding; OtherCodePage makes it use ProcessOutputCodePage
		/// instead of a fixed encoding.
		/// </summary>
		[DataMember]
		[PlugInProperty(
			"Process Output",
			"Encoding Name",
			Order = 1100,
			Type = PlugInPropertyType.Selection,
			UseSmallInputBox = true,
			Group = "Environment",
			HoverInformation =
				"If your output encoding is not listed, select 'Other Code Page' to enter a code page number.",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
		public virtual ActionProcessEncoding ProcessOutputEncodingType { get; set; }

		/// <summary>
		/// Only used when the type is OtherCodePage; a value of zero or less gives no encoding from
		/// the settings, so the agent's encoding is used.
		/// </summary>
		[DataMember]
		[PlugInProperty(
			"Process Output",
			"Code Page",
			Order = 1101,
			Default = "850",
			UseSmallInputBox = true,
			Type = PlugInPropertyType.Numeric,
			Group = "Environment")]
		[VisibilityRule("ProcessOutputEncodingType", PlugInRuleOperator.EqualTo,
			"OtherCodePage")]
		public virtual int ProcessOutputCodePage { get; set; }

		/// <summary>
		/// Together with WaitForCompletion this sets the useReadLineHack flag passed to
		/// ProcessRunner.
		/// </summary>
		protected bool RequireOutput { get; set; }
		/// <summary>
		/// When false, no output handler is attached, OnExecutionComplete is skipped, and Execute
		/// returns true after the loop without calling OnSuccess or OnFailure.
		/// </summary>
		protected bool WaitForCompletion { get; set; }
		/// <summary>
		/// Output is logged only when this and WaitForCompletion are both true.
		/// </summary>
		protected bool LogOutput { get; set; }
		/// <summary>
		/// Zero or negative means 86400 seconds (one day) in Execute; it is also the fallback for
		/// the no-output timeout.
		/// </summary>
		public virtual int TimeoutInSeconds { get; set; }
		/// <summary>
		/// When not positive, TimeoutInSeconds is passed as it stands, so both at zero gives a
		/// no-output timeout of 0 rather than one day.
		/// </summary>
		public virtual int NoOutputTimeoutInSeconds { get; set; }
		public virtual bool GenerateContextXml { get; set; }
		public virtual string PathToContextXmlFile { get; set; }
		public virtual bool RemoveContextXmlOnCompletion { get; set; }
		public virtual bool TreatFailureAsWarning { get; set; }
		/// <summary>
		/// Null is treated as false, so secure variables stay masked in the context XML unless this
		/// is set to true.
		/// </summary>
		public virtual bool? UnmaskSecureContinuaContextVariables { get; set; }

		/// <summary>
		/// When true, Execute brackets each process run with an "Output" message group; the End
		/// message is sent from a finally block, so the group is closed even if RunProcess throws.
		/// </summary>
		public virtual bool WrapProcessOutputWithMessageGroup
		{
			get { return true; }
		}

		protected virtual string[] ErrorMatches()
		{
			return new string[] { };
		}

		/// <summary>
		/// Overrides return "NAME=value" entries, which are parsed with VariableNameValueRegEx;
		/// null or empty means no user-defined variables.
		/// </summary>
		protected virtual string[] GetEnvironmentVars()
		{
			return new string[] { };
		}

		public virtual bool LogEnvironmentVariables { get; set; }
		/// <summary>
		/// True sends the full ContinuaCI.* set. If false while
		/// SendDefaultSystemEnvironmentVariables is true, only ContinuaCI.Version is sent.
		/// </summary>
		public virtual bool SendSystemEnvironmentVariables { get; set; }

		protected virtual bool SendDefaultSystemEnvironmentVariables { get; set; }
		/// <summary>
		/// A positive value overrides the context's limit; otherwise the context's limit applies,
		/// and a limit of -1 turns truncation off.
		/// </summary>
		public virtual int MaxEnvironmentVariableLength { get; set; }
		/// <summary>
		/// When true, secure variables become asterisks and expanded expressions use their masked
		/// form in the ContinuaCI.Variable.* values.
		/// </summary>
		public virtual bool MaskSensitiveValuesInSystemEnvironmentVariables { get; set; }

		private System.Text.Encoding _processOutputEncoding;
		/// <summary>
		/// Marks that resolution has been attempted, so a null result is returned from then on
		/// instead of being looked up again.
		/// </summary>
		private bool _processOutputEncodingSet;


		/// <summary>
		/// Resolves in this order: the action's own setting first, then the agent's encoding.
		/// Execute calls this for each command, but the lookup runs once per instance, so later
		/// changes to the settings are not picked up.
		/// </summary>
		public virtual Encoding GetProcessOutputEncoding(IBuildSteppingContext context)
		{
			if (_processOutputEncoding != null)
			{
				return _processOutputEncoding;
			}
			if (_processOutputEncodingSet)
			{
				return null;
			}
			// Set before the lookup, so if GetEncoding throws for an unsupported code page, later
			// calls on this instance return null and do not retry.
			_processOutputEncodingSet = true;

			Encoding encoding = null;

			switch (ProcessOutputEncodingType)
			{
				case ActionProcessEncoding.UTF8:
					encoding = Encoding.UTF8;
					break;
				case ActionProcessEncoding.OEMCodePage:
					// Uses the OEM code page of the current culture on the thread running the
					// action.
					encoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
					break;
				case ActionProcessEncoding.UTF16:
					encoding = Encoding.Unicode;
					break;
				case ActionProcessEncoding.CodePage850:
					encoding = Encoding.GetEncoding(850);
					break;
				case ActionProcessEncoding.CodePage1252:
					encoding = Encoding.GetEncoding(1252);
					break;
				case ActionProcessEncoding.OtherCodePage:
					{
						// A code page of zero or less leaves encoding null, and the agent's
						// encoding is used instead.
						if (ProcessOutputCodePage > 0)
						{
							encoding = Encoding.GetEncoding(ProcessOutputCodePage);
						}
					}
					break;
			}

			// If we have an encoding at this point it came from the action settings
			if (encoding != null)
			{
				_processOutputEncoding = encoding;
				context.SendLogMessage(
					new Message(MessageStatusType.Debug,
						$"Process output encoding set in action settings to {encoding.EncodingName} (Code page: {encoding.CodePage})"),
					false);
				return encoding;
			}

			// Check the agent properties to see if the user has overridden the default encoding
			var agentEncoding = context.GetAgentProcessOutputEncoding();
			// This check only suppresses the debug message; an agent value equal to
			// Encoding.Default is still cached and returned.
			if (agentEncoding != null && agentEncoding != Encoding.Default)
			{
				context.SendLogMessage(
					new Message(MessageStatusType.Debug,
						$"Process output encoding set in agent properties to {agentEncoding.EncodingName} (Code page: {agentEncoding.CodePage})"),
					false);
			}
			_processOutputEncoding = agentEncoding;
			return agentEncoding;
		}

		/// <summary>
		/// Parses the entries from GetEnvironmentVars into a name-to-MaskedString map. Entries that
		/// do not match the regex are skipped without a message. A later duplicate name overwrites
		/// an earlier one. Returns null when there are no entries, and Execute then passes null
		/// dictionaries downstream.
		/// </summary>
		private IDictionary<string, MaskedString> GetEnvironmentVariables(IBuildSteppingContext context)
		{
			var environmentVars = GetEnvironmentVars();
			if (environmentVars == null || environmentVars.Length == 0)
			{
				return null;
			}
			IDictionary<string, MaskedString> variables = new Dictionary<string, MaskedString>();

			// Entries are trimmed before matching. Since '=' is not a name character, "A=B=C"
			// gives the name "A" and the value "B=C". The pattern has no start anchor, so "MY
			// VAR=1" gives the name "VAR".
			IEnumerable<string> trimmed = environmentVars.Select(x => x.Trim());

			// Same limit rule as in GetSystemEnvironmentVariables: a positive action value wins,
			// otherwise the context's; only a limit above -1 truncates.
			var maxLen = MaxEnvironmentVariableLength > 0
				? MaxEnvironmentVariableLength
				: context.MaxEnvironmentVariableLength;

			foreach (string envVAr in trimmed)
			{
				Match match = VariableNameValueRegEx.Match(envVAr);
				if (match.Success)
				{
					string k;
					try
					{
						k = match.Groups[1].Value;
						var value = context.ExpandStringWithMask(match.Groups[2].Value);

						if (value?.Value != null && maxLen > -1)
						{
							// Only the raw Value is truncated here; MaskedValue, which is what
							// gets logged, is left at full length.
							value.Value = value.Value.Truncate(maxLen, "…");
						}

						variables[k] = value;
					}
					catch (Exception err)
					{
						context.SendLogMessage(
							new Message(MessageStatusType.Error, "Error setting environment variable : {0} - {1}",
								match.Groups[1].Value, err.Message), false);
						// Rethrows after logging the variable name, so Execute's catch blocks
						// report the failure and the action returns false.
						throw;
					}
				}
			}
			return variables;
		}

		/// <summary>
		/// Builds the ContinuaCI.* variables. defaultOnly returns just ContinuaCI.Version.
		/// Otherwise it adds build details, branches, changesets, configuration, project, context
		/// variables and agent properties, then truncates every value to the length limit. Agent
		/// properties are added even when there is no build.
		/// </summary>
		private IDictionary<string, string> GetSystemEnvironmentVariables(IBuildSteppingContext context,
			bool defaultOnly)
		{
			string preferred = "ContinuaCI.";
			var variables = new Dictionary<string, string>();
			var key = preferred + "Version";
			variables[key] = Continua.Shared.Constants.Constants.ProductVersion.ToString();

			if (defaultOnly)
			{
				return variables;
			}

			IBuildInfo b = context.Build;

			if (b != null)
			{
				key = preferred + "Build.Id";
				variables[key] = b.Id.ToString();

				key = preferred + "Build.Version";
				variables[key] = b.Version;

				key = preferred + "Build.StartedBy";
				variables[key] = b.StartedBy;

				key = preferred + "Build.StartedFromIPAddress";
				variables[key] = b.StartedFromIPAddress;

				key = preferred + "Build.IsFeatureBranchBuild";
				variables[key] = b.IsFeatureBranchBuild.ToString();

				key = preferred + "Build.BuildNumber";
				variables[key] = b.BuildNumber.ToString();

				key = preferred + "Build.Started";
				variables[key] = b.Started.ToString();

				key = preferred + "Build.UsesDefaultBranch";
				variables[key] = b.UsesDefaultBranch.ToString();

				key = preferred + "Build.HasNewChanges";
				variables[key] = b.HasNewChanges.ToString();

				key = preferred + "Build.ChangesetCount";
				variables[key] = b.ChangesetCount.ToString();

				key = preferred + "Build.IssueCount";
				variables[key] = b.IssueCount.ToString();

				key = preferred + "Build.Elapsed";
				// A missing elapsed time becomes an empty string, not a missing key.
				variables[key] = b.Elapsed.HasValue ? b.Elapsed.ToString() : string.Empty;

				key = preferred + "Build.TimeOnQueue";
				variables[key] = b.TimeOnQueue.ToString();

				// Repositories are de-duplicated but RepositoryBranches are not: branches
				// (R1,main) and (R1,dev) give "R1" and "R1:main,R1:dev".
				if (b.Branches != null && b.Branches.Any())
				{
					key = preferred + "Build.Repositories";
					variables[key] = string.Join(",", b.Branches.Select(b2 => b2.RepositoryName).Distinct());

					key = preferred + "Build.RepositoryBranches";
					variables[key] = string.Join(",",
						b.Branches.Select(b2 => $"{b2.RepositoryName}:{b2.Branch}"));

					// Only the first triggering branch is used; the key is not set when no branch
					// was triggered.
					var triggeringBranch = b.Branches.FirstOrDefault(b2 => b2.Triggered);
					if (triggeringBranch != null)
					{
						key = preferred + "Build.TriggeringBranch";
						variables[key] = triggeringBranch.Branch;
					}
				}

				// Add changeset information to environment variable if available
				if (b.Changesets != null && b.Changesets.Any())
				{
					key = preferred + "Build.ChangesetRevisions";
					// Revisions are listed in the changesets' own order without de-duplication,
					// unlike the user names and tag names below.
					variables[key] = string.Join(",", b.Changesets.Select(c => c.RepositoryChangeId));

					key = preferred + "Build.ChangesetUserNames";
					variables[key] =
						string.Join(",", b.Changesets.Select(b2 => b2.RepositoryUserName).Distinct());

					key = preferred + "Build.ChangesetTagNames";
					variables[key] =
						string.Join(",",
							b.Changesets.SelectMany(b2 => b2.Tags).Select(t => t.Name).Distinct());
					// The latest changeset is the one with the newest Created; OrderByDescending
					// is stable, so a tie keeps the earlier entry.
					var lastChangeset = b.Changesets.OrderByDescending(c => c.Created).FirstOrDefault();
					if (lastChangeset != null)
					{
						key = preferred + "Build.LatestChangeset.Branch";
						variables[key] = lastChangeset.Branch;
						key = preferred + "Build.LatestChangeset.Created";
						variables[key] = lastChangeset.Created.ToString();
						key = preferred + "Build.LatestChangeset.FileCount";
						variables[key] = lastChangeset.FileCount.ToString();
						key = preferred + "Build.LatestChangeset.Revision";
						variables[key] = lastChangeset.RepositoryChangeId;
						key = preferred + "Build.LatestChangeset.RepositoryName";
						variables[key] = lastChangeset.RepositoryName;
						key = preferred + "Build.LatestChangeset.UserName";
						variables[key] = lastChangeset.RepositoryUserName;
						key = preferred + "Build.LatestChangeset.TagCount";
						variables[key] = lastChangeset.TagCount.ToString();
						key = preferred + "Build.LatestChangeset.IssueCount";
						variables[key] = lastChangeset.IssueCount.ToString();
						if (lastChangeset.Tags.Any())
						{
							key = preferred + "Build.LatestChangeset.TagNames";
							variables[key] =
								string.Join(",",
									lastChangeset.Tags.Select(b2 => b2.Name).Distinct());
						}
						if (lastChangeset.Issues.Any())
						{
							key = preferred + "Build.LatestChangeset.IssueNames";
							variables[key] =
								string.Join(",",
									lastChangeset.Issues.Select(b2 => b2.Name).Distinct());
						}
					}
				}

				if (b.Configuration != null)
				{
					key = preferred + "Configuration.Name";
					variables[key] = b.Configuration.Name;
				}

				if (b.Project != null)
				{
					key = preferred + "Project.Name";
					variables[key] = b.Project.Name;
				}

				var contextVariables = context.Variables;
				if (contextVariables != null)
				{
					foreach (VariableInfo var in contextVariables)
					{
						key = preferred + "Variable." + var.Name;

						// A secure variable becomes asterisks only while masking is on; with
						// masking off its real value is sent.
						if (var.MaskValue && MaskSensitiveValuesInSystemEnvironmentVariables)
						{
							variables[key] = "**********";
						}
						else
						{
							if (var.IsExpression)
							{
								try
								{
									MaskedString expandedValue = context.ExpandStringWithMask(var.Value);

									// Expressions are expanded first. With masking on, the masked
									// form is used, so secure parts inside an expression stay
									// hidden.
									variables[key] = MaskSensitiveValuesInSystemEnvironmentVariables
										? expandedValue.MaskedValue
										: expandedValue.Value;
								}
								catch (Exception e) when (e is SteppingException || e is ValidationException)
								{
									// If expansion fails, the unexpanded text is sent and the
									// failure is only logged at debug level, so the action
									// continues.
									variables[key] = var.Value;
									Log.Write.Debug("Execute Action",
										"Could not expand the variable '{0}' when setting process environment variable '{1}' for action '{2}': {3}. The unexpanded value will be used.",
										var.Name, key, SafeExpandedName(), e.Message);
								}
							}
							else
							{
								variables[key] = var.Value;
							}
						}
					}
				}
			}


			// Agent properties are named by namespace and property name. A later property with the
			// same full name overwrites an earlier one.
			if (context.AgentProperties != null)
			{
				foreach (PropertyDTO ap in context.AgentProperties)
				{
					key = preferred + "AgentProperty." + ap.Namespace + "." + ap.PropertyName;

					variables[key] = ap.Value;
				}
			}

			var maxLen = MaxEnvironmentVariableLength > 0
				? MaxEnvironmentVariableLength
				: context.MaxEnvironmentVariableLength;

			// A limit of -1 skips truncation entirely.
			if (maxLen > -1)
			{
				// The keys are copied first so that assigning through the indexer does not change
				// the dictionary while it is being enumerated.
				foreach (var v in variables.Keys.ToList())
				{
					var val = variables[v];
					if (val != null)
					{
						variables[v] = val?.Truncate(maxLen, "…");
					}
				}
			}

			return variables;
		}

		/// <summary>
		/// Returns false when the directory or executable is missing, when a hook vetoes, on a stop
		/// request, on failure, or when OnAfterExecute asks to abort. Returns true right after the
		/// loop when not waiting. Stepping and validation errors, and any other exception, are
		/// logged and give false. A thread abort is logged and rethrown.
		/// </summary>
		public override bool Execute(IBuildSteppingContext context)
		{
			string processStandardError = null;
			string actionName = SafeExpandedName();

			try
			{
				// Clearing first means the latest-error and latest-warning lists logged by
				// OnSuccess and OnFailure come from this run.
				context.ClearErrorAndWarningMessages();

				string working = GetWorkingDirectory(context);
				if (!string.IsNullOrEmpty(working))
				{
					working = working.Trim();
				}

				// A missing or empty working directory ends the action with false before any hook
				// or process runs.
				if (!Directory.Exists(working))
				{
					context.SendLogMessage(
						new Message(MessageStatusType.Error, "The working directory \"{0}\" does not exist.", working), false);

					return false;
				}
				else
				{
					var executable = GetExecutablePath(context);
					if (!string.IsNullOrEmpty(executable))
					{
						executable = executable.Trim();
					}

					if (!Alphaleonis.Win32.Filesystem.File.Exists(executable))
					{
						string extra = string.Empty;
						try
						{
							// For a path such as "Z:\tools\x.exe" the root is "Z:\". If that root
							// does not exist, a hint about mapped drives is added. GetPathRoot can
							// throw on a malformed path, so the try only guards the hint.
							var rootDrive = Path.GetPathRoot(executable);
							if (!string.IsNullOrEmpty(rootDrive) &&
							    !Alphaleonis.Win32.Filesystem.Directory.Exists(rootDrive))
							{
								extra +=
									" The drive \"" + rootDrive +
									"\" does not exist. Note that mapped drives are only available when logged in and are not available to Windows services. Use the UNC path syntax to access network folders.";
							}
						}
						catch
						{
							// Ignored 
						}

						context.SendLogMessage(
							new Message(MessageStatusType.Error,
								"The executable was not found at path \"" + executable + "\"." + extra), false);

						return false;
					}

					var unmaskSecureVariables = UnmaskSecureContinuaContextVariables ?? false;
					// The context XML is written once per Execute, before any hook or command. A
					// failure surfaces as a SteppingException, which the outer catch turns into
					// false.
					var contextXmlFilePath = GenerateContextXMLIfRequired(GenerateContextXml, context,
						unmaskSecureVariables);
					bool abortBuild = false;
					bool success = true;
					bool useReadLineHack = WaitForCompletion && RequireOutput;
					// The finally calls OnAfterExecute on every way out of this block, including
					// early returns and exceptions. After an early return its abort result is
					// ignored, and the failure-as-warning and XML removal steps are skipped.
					try
					{
						var shouldCommand = OnBeforeExecute(context);

						if (!shouldCommand)
						{
							return false;
						}

						// Commands run in ascending key order, and the loop stops at the first one
						// that OnInterpretResult rejects.
						var commandLines = GetCommandLines(context);

						// Declared outside the loop, so OnSuccess and OnFailure receive the exit
						// code of the last command run.
						int exitCode = 0;
						foreach (var commandLine in commandLines)
						{
							var arguments = commandLine.Value.Item2;
							var commandName = commandLine.Value.Item1;
							var ioHandlers = GetProcessRunnerIOHandlers(LogOutput, WaitForCompletion, context,
								commandName);

							var parentEnvVars = GetEnvironmentVariablesFromParent();

							// Variables are rebuilt for each command. The raw values go to the
							// process, and the masked copy is used only for logging.
							IDictionary<string, MaskedString> environmentVariables =
								GetEnvironmentVariables(context);

							Dictionary<string, string> environmentVariablesRaw =
								environmentVariables?.ToDictionary(x => x.Key, y => y.Value?.Value);

							Dictionary<string, string> environmentVariablesMasked =
								environmentVariables?.ToDictionary(x => x.Key, y => y.Value?.MaskedValue);

							IDictionary<string, string> systemEnvironmentVariables;
							// Neither flag gives no system variables. Otherwise defaultOnly is the
							// inverse of SendSystemEnvironmentVariables, so only the version is
							// sent when just the default flag is set.
							if (!SendSystemEnvironmentVariables && !SendDefaultSystemEnvironmentVariables)
							{
								systemEnvironmentVariables = new Dictionary<string, string>();
							}
							else
							{
								systemEnvironmentVariables =
									GetSystemEnvironmentVariables(context, !SendSystemEnvironmentVariables);
							}

							LogCommandDescription(context, commandName);

							LogParameters(context,
								working,
								executable,
								arguments,
								parentEnvVars,
								environmentVariablesMasked);

							// Later sources overwrite earlier ones: system, then parent, then
							// user-defined. A user-defined ContinuaCI.Version therefore replaces
							// the built-in one.
							var allEnvVars =
								GetAllEnvironmentVariables(systemEnvironmentVariables, parentEnvVars,
									environmentVariablesRaw);

							// For example, TimeoutInSeconds 0 gives 86400, and 300 stays 300.
							int timeout = TimeoutInSeconds <= 0
								? (int)(TimeSpan.FromDays(1)).TotalSeconds
								: TimeoutInSeconds;

							// For example, NoOutputTimeoutInSeconds 0 with TimeoutInSeconds 300
							// gives 300 seconds without output before the process is stopped.
							int noOutputTimeout = NoOutputTimeoutInSeconds > 0
								? NoOutputTimeoutInSeconds
								: TimeoutInSeconds;

							string stdin = arguments.TextToWriteToStdIn;

							var envEncoding = GetProcessOutputEncoding(context);

							// A false here ends the whole action with false, including any
							// commands not yet run.
							var shouldProceed = OnBeforeRunProcess(context);

							if (!shouldProceed)
							{
								return false;
							}

							if (WrapProcessOutputWithMessageGroup)
							{
								context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Debug,
									"Output"), false);
							}
							try
							{
								// The standard error text comes back through the out parameter; it
								// is scanned for timeout text and passed to OnInterpretResult.
								exitCode = ProcessRunner.RunProcess(
									executable,
									arguments,
									context.StopWaitHandle,
									ioHandlers,
									out processStandardError,
									working,
									stdin,
									timeout,
									noOutputTimeout,
									envEncoding,
									allEnvVars,
									context.StageEnvironmentVariables,
									true,
									WaitForCompletion,
									useReadLineHack,
									null,
									null,
									arguments.GlobalShutdownEventKey);
							}
							finally
							{
								if (WrapProcessOutputWithMessageGroup)
								{
									context.SendLogMessage(new MessageGroup(MessageGroupType.End,
										MessageStatusType.Debug,
										"Output"), false);
								}
							}

							// On a negative exit code the error text is searched for the
							// no-response message. The regex captures from "timed out as there was
							// no response for" through the second full stop that follows, and
							// reports that as an error.
							if (exitCode < 0 && !string.IsNullOrEmpty(processStandardError))
							{
								var startOfTimeOutInfo = processStandardError.IndexOf(
									"The process timed out as there was no response for");
								if (startOfTimeOutInfo > -1)
								{
									var timeOutInfo = Regex.Match(
										processStandardError.Substring(startOfTimeOutInfo),
										@"timed out as there was no response for[^\.]+\.[^\.]+\.");

									context.Log.Debug("Execute Action",
										"Action '{0}' has {1}. Exit code is {2}", actionName, timeOutInfo.Value, exitCode);

									context.SendLogMessage(
										new Message(MessageStatusType.Error,
											"Action '" + actionName +
											"' has " + timeOutInfo.Value),
										false);
								}
							}

							// A stop request is checked before the result is interpreted, so
							// neither OnSuccess nor OnFailure runs; OnAfterExecute still runs
							// through the finally.
							if (context.StopRequested)
							{
								context.Log.Debug("Execute Action",
									"Stop requested while running action '{0}' exit code is {1}",
									actionName, exitCode);
								return false;
							}

							if (WaitForCompletion)
							{
								context.Log.Debug("Execute Action",
									"Process for action '{0}' exit code is {1}", actionName,
									exitCode);

								// Overrides may rewrite the exit code by ref before the timeout
								// check and interpretation; this is only called when waiting.
								OnExecutionComplete(context, ref exitCode);
							}

							// int.MinValue marks an overall timeout. It only adds a warning here;
							// the outcome is still decided by OnInterpretResult, which by default
							// fails any nonzero code.
							if (exitCode == int.MinValue)
							{
								context.Log.Warning("Execute Action",
									"Action '{0}' has timed out after {1} seconds",
									actionName,
									timeout);

								context.SendLogMessage(
									new Message(MessageStatusType.Warning,
										"Action '{0}' has timed out after {1} seconds.",
										actionName,
										timeout),
									false);
							}

							bool result = OnInterpretResult(context, commandName, exitCode,
								processStandardError);

							success = result;

							if (!success)
							{
								break;
							}
						}

						// Returns before the removal step, so the context XML file is kept even
						// when RemoveContextXmlOnCompletion is set, and a false result from the
						// loop is not reported.
						if (!WaitForCompletion)
						{
							context.Log.Debug("Execute Action",
								"Not waiting for action '{0}' to complete",
								actionName);

							return true;
						}

						if (success)
						{
							context.Log.Debug("Execute Action", "Action '{0}' was successful",
								actionName);
							OnSuccess(context, exitCode);
						}
						else
						{
							context.Log.Debug("Execute Action", "Action '{0}' failed", actionName);
							OnFailure(context, exitCode);
						}
					}
					finally
					{
						// A false here makes Execute return false even if the process succeeded or
						// its failure was turned into a warning.
						if (!OnAfterExecute(context))
						{
							abortBuild = true;
						}
					}

					// The failure becomes a warning and sets HasWarnings, but a later abort from
					// OnAfterExecute still returns false.
					if (!success && TreatFailureAsWarning)
					{
						context.Log.Debug("Execute Action",
							"Treating failure as warning for action '{0}'", actionName);
						context.HasWarnings = true;
						success = true;
					}

					if (abortBuild)
					{
						return false;
					}

					// The path is empty when no XML was generated, so removal happens only for a
					// file this run wrote.
					if (!RemoveContextXmlOnCompletion || string.IsNullOrWhiteSpace(contextXmlFilePath))
					{
						return success;
					}

					string exceptions = DeleteContinuaContextFile(contextXmlFilePath);
					if (!string.IsNullOrEmpty(exceptions))
					{
						context.Log.Warning("Execute Action",
							"An error occurred while deleting XML context file for action '{0}': {1}",
							actionName, exceptions);
						context.SendLogMessage(
							new Message(MessageStatusType.Warning,
								"An error occurred while deleting XML context file for action '{0}': {1}",
								actionName, exceptions),
							false);
						// A failed deletion marks warnings but leaves the action's result
						// unchanged.
						context.HasWarnings = true;
					}

					return success;
				}
			}
			catch (Exception e) when (e is SteppingException || e is ValidationException)
			{
				context.Log.Error("Execute Action", "Action '{0}' has failed due to an error: {1}",
					actionName, e.Message);
				context.SendLogMessage(
					new Message(MessageStatusType.Error,
						"Action '{0}' has failed due to an error.", actionName),
					false);
				context.SendLogMessage(new Message(MessageStatusType.Error, e.Message),
					false);
				return false;
			}
			catch (ThreadAbortException)
			{
				context.Log.Warning("Execute Action",
					"Action '{0}' was forcibly terminated as the build did not stop within the grace period.",
					actionName);

				context.SendLogMessage(
					new Message(MessageStatusType.Warning,
						"Action '{0}' was forcibly terminated as the build did not stop within the grace period.",
						actionName),
					false);
				throw;
			}
			catch (Exception e)
			{
				context.Log.Error("Execute Action", "Action '{0}' has failed due to an error: {1}",
					actionName, e.ToDetailedString());
				context.SendLogMessage(
					new Message(MessageStatusType.Error,
						"The action '{0}' that was executing threw an exception that was not handled.",
						actionName),
					false);
				context.SendLogMessage(new Message(MessageStatusType.Error, e.ToDetailedString()), false);
				return false;
			}
		}

		/// <summary>
		/// Dictionary uses the default case-sensitive comparer, so "Path" and "PATH" stay as
		/// separate entries rather than overriding each other.
		/// </summary>
		private static Dictionary<string, string> GetAllEnvironmentVariables(
			IDictionary<string, string> systemEnvironmentVariables,
			IDictionary<string, string> environmentVariablesFromParent,
			IDictionary<string, string> userDefinedEnvironmentVariables)
		{
			Dictionary<string, string> environmentVars = new Dictionary<string, string>();

			if (systemEnvironmentVariables != null)
			{
				foreach (KeyValuePair<string, string> keyValuePair in systemEnvironmentVariables)
				{
					environmentVars[keyValuePair.Key] = keyValuePair.Value;
				}
			}

			if (environmentVariablesFromParent != null)
			{
				foreach (KeyValuePair<string, string> keyValuePair in environmentVariablesFromParent)
				{
					environmentVars[keyValuePair.Key] = keyValuePair.Value;
				}
			}

			if (userDefinedEnvironmentVariables != null)
			{
				foreach (KeyValuePair<string, string> keyValuePair in userDefinedEnvironmentVariables)
				{
					environmentVars[keyValuePair.Key] = keyValuePair.Value;
				}
			}

			return environmentVars;
		}

		/// <summary>
		/// Called only when an output handler was attached, after that handler, so added handlers
		/// come after it in the list.
		/// </summary>
		protected virtual void AddProcessRunnerInputHandlers(List<ProcessRunnerIOHandler> ioHandlers)
		{
		}

		/// <summary>
		/// Returns an empty list unless output is logged and the action waits. The lambda captures
		/// commandName, so each command's output is passed to HandleProcessOutput with its own
		/// name.
		/// </summary>
		private List<ProcessRunnerIOHandler> GetProcessRunnerIOHandlers(bool logOutput, bool waitForCompletion,
			IBuildSteppingContext context, string commandName)
		{
			List<ProcessRunnerIOHandler> ioHandlers = new List<ProcessRunnerIOHandler>();

			if (logOutput && waitForCompletion)
			{
				ProcessRunnerIOHandler outputHandler = new ProcessRunnerIOHandler(null,
					(process, processOutput, isErrorStream) =>
					{
						var returnValue =
							HandleProcessOutput(context, commandName, processOutput, isErrorStream,
								false);
						return returnValue;
					});

				ioHandlers.Add(outputHandler);

				AddProcessRunnerInputHandlers(ioHandlers);
			}

			return ioHandlers;
		}

		/// <summary>
		/// Returns an empty string when disabled, which Execute uses to skip removal. Otherwise an
		/// empty setting defaults to ContinuaContext.xml in the workspace; the path is expanded,
		/// anchored to the workspace and written.
		/// </summary>
		private string GenerateContextXMLIfRequired(bool generateContextXml, IBuildSteppingContext context,
			bool unmaskSecureVariables)
		{
			string chosenPath = string.Empty;
			if (!generateContextXml)
			{
				return chosenPath;
			}

			var filePath = string.IsNullOrEmpty(PathToContextXmlFile)
				? "$Workspace$\\ContinuaContext.xml"
				: PathToContextXmlFile;

			string expandedContextXmlPath = context.ExpandSafeString(filePath, "Context XML file path");
			chosenPath = context.AnchorPathToWorkspace(expandedContextXmlPath);
			GenerateContextFile(context, chosenPath, unmaskSecureVariables);

			return chosenPath;
		}

		protected virtual void LogCommandDescription(IBuildSteppingContext context, string commandName)
		{
		}


		/// <summary>
		/// Only the masked user-defined values and the parent values are logged; the system
		/// ContinuaCI.* variables are never listed.
		/// </summary>
		private void LogParameters(IBuildSteppingContext context,
			string working, string executable, ProcessArguments arguments,
			IDictionary<string, string> environmentVariablesFromParent,
			IDictionary<string, string> userDefinedEnvironmentVariables)
		{
			context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information,
				"Parameters"), false);

			LogWorkingDirExecAndArgs(context, working, executable, arguments);
			LogEnvironmentVars(context, userDefinedEnvironmentVariables, environmentVariablesFromParent);

			context.SendLogMessage(new MessageGroup(MessageGroupType.End), false);
		}

		private void LogEnvironmentVars(IBuildSteppingContext context,
			IDictionary<string, string> userDefinedEnvironmentVariables,
			IDictionary<string, string> environmentVariablesFromParent)
		{
			// The parent group appears only when it has entries. The user-defined group always
			// appears and says so when it is empty.
			if (LogEnvironmentVariables)
			{
				if (environmentVariablesFromParent != null && environmentVariablesFromParent.Count > 0)
				{
					context.SendLogMessage(new MessageGroup(MessageGroupType.Begin,
						MessageStatusType.Information, "Environment Variables (from parent action)"), false);
					foreach (KeyValuePair<string, string> environmentVariable in
						environmentVariablesFromParent)
					{
						context.Log.Debug("Execute Action",
							"Environment Variable (from parent action): {0}: {1}", environmentVariable.Key,
							environmentVariable.Value);
						context.SendLogMessage(
							new Message(MessageStatusType.Information, "{0}: {1}", environmentVariable.Key,
								environmentVariable.Value),
							false);
					}

					context.SendLogMessage(new MessageGroup(MessageGroupType.End), false);
				}

				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information,
					"Environment Variables (user- or action-defined)"), false);
				if (userDefinedEnvironmentVariables != null && userDefinedEnvironmentVariables.Count > 0)
				{
					foreach (KeyValuePair<string, string> environmentVariable in
						userDefinedEnvironmentVariables)
					{
						context.Log.Debug("Execute Action",
							"Environment Variable (user- or action-defined): {0}: {1}",
							environmentVariable.Key, environmentVariable.Value);
						context.SendLogMessage(
							new Message(MessageStatusType.Information, "{0}: {1}", environmentVariable.Key,
								environmentVariable.Value),
							false);
					}
				}
				else
				{
					context.Log.Debug("Execute Action", "No environment variables specified");
					context.SendLogMessage(
						new Message(MessageStatusType.Information, "No environment variables specified"), false);
				}

				context.SendLogMessage(new MessageGroup(MessageGroupType.End), false);
			}
		}

		private static void LogWorkingDirExecAndArgs(IBuildSteppingContext context, string working, string executable,
			ProcessArguments arguments)
		{
			context.Log.Debug("Execute Action", "Working Directory: \"{0}\"", working);
			context.SendLogMessage(new Message(MessageStatusType.Information, "Working Directory: {0}", working),
				false);
			context.Log.Debug("Execute Action", "Executable: \"{0}\"", executable);
			context.SendLogMessage(new Message(MessageStatusType.Information, "Executable: {0}", executable),
				false);
			context.Log.Debug("Execute Action", "Arguments: \"{0}\"", arguments);
			// The message is flagged so the log sender checks the argument text for sensitive
			// variable values.
			context.SendLogMessage(
				new Message(MessageStatusType.Information, "Arguments: {0}", arguments.ToString())
				{
					CheckForSensitiveVariableMatches = true
				}, false);
		}

		protected virtual ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			return new ProcessArguments();
		}

		/// <returns>A collection of named command lines ordered by priority, lowest first.</returns>
		protected virtual SortedDictionary<int, (string, ProcessArguments)> GetCommandLines(
			IBuildSteppingContext context)
		{
			// The default is a single command keyed 1 and named "main", built from GetCommandLine.
			return new SortedDictionary<int, (string, ProcessArguments)>()
			{
				{1, ("main", GetCommandLine(context))}
			};
		}

		protected virtual bool OnBeforeExecute(IBuildSteppingContext context)
		{
			return true;
		}

		protected virtual bool OnBeforeRunProcess(IBuildSteppingContext context)
		{
			return true;
		}

		/// <summary>
		/// Called when before ending ExecuteAction
		/// </summary>
		/// <returns>Return false to stop the build</returns>
		protected virtual bool OnAfterExecute(IBuildSteppingContext context)
		{
			return true;
		}

		/// <summary>
		/// The default passes when not waiting; otherwise it fails if a build-failed message is
		/// set, else it passes only on exit code 0. For example, 1 or int.MinValue fails.
		/// </summary>
		protected virtual bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode,
			string consoleOutput)
		{
			context.Log.Debug("Execute Action",
				"Interpreting result. Wait for completion = {0},  Exit code = {1}, Build failed message = {2}",
				WaitForCompletion, exitCode, context.BuildFailedMessage);

			if (!WaitForCompletion)
			{
				return true;
			}

			if (context.BuildFailedMessage != null)
			{
				return false;
			}

			return exitCode == 0;
		}

		/// <summary>
		/// Sends each line to the build log as markup under the plug-in name; the handler passes
		/// false for isWarning, and the method returns null.
		/// </summary>
		protected virtual string HandleProcessOutput(IBuildSteppingContext context, string commandName,
			string processOutput, bool isErrorStream = false, bool isWarning = false)
		{
			const bool markupText = true;
			context.Log.Debug("Execute Action", "Handling process output: {0}", processOutput ?? string.Empty);
			context.SendLogMessage(processOutput, isErrorStream, isWarning, GetPlugInName(), markupText, false);
			return null;
		}

		protected virtual void OnExecutionComplete(IBuildSteppingContext context, ref int exitCode)
		{
		}

		/// <summary>
		/// Writes a "Latest warnings" group only when there is at least one warning.
		/// </summary>
		private void LogLatestWarnings(IBuildSteppingContext context)
		{
			var warnings = context.GetLatestWarningMessages();
			if (warnings.Count > 0)
			{
				context.SendLogMessage(
					new MessageGroup(MessageGroupType.Begin, MessageStatusType.DisplayInformation, "Latest warnings"),
					false);
				foreach (string s in warnings)
				{
					context.SendLogMessage(new Message(MessageStatusType.DisplayWarning, s), false);
				}

				context.SendLogMessage(new MessageGroup(MessageGroupType.End), false);
			}
		}

		private void LogLatestErrors(IBuildSteppingContext context)
		{
			var errors = context.GetLatestErrorMessages();
			if (errors.Count > 0)
			{
				context.SendLogMessage(
					new MessageGroup(MessageGroupType.Begin, MessageStatusType.DisplayInformation, "Latest errors"),
					false);
				foreach (string s in errors)
				{
					context.SendLogMessage(new Message(MessageStatusType.DisplayError, s), false);
				}

				context.SendLogMessage(new MessageGroup(MessageGroupType.End), false);
			}
		}

		protected virtual void OnSuccess(IBuildSteppingContext context, int exitCode)
		{
			LogLatestWarnings(context);
		}

		/// <summary>
		/// When a failure reason is set, it is logged first as an HTML debug line, then the latest
		/// errors and warnings.
		/// </summary>
		protected virtual void OnFailure(IBuildSteppingContext context, int exitCode)
		{
			if (context.BuildFailedMessage != null)
			{
				context.SendLogMessage(
					new Message(MessageStatusType.Debug,
						"#HTML:<b>Reason for failure:</b> <span class=\"error\">" + context.BuildFailedMessage +
						"</span>"), false);
			}

			LogLatestErrors(context);
			LogLatestWarnings(context);
		}

		/// <summary>
		/// Returns null when the file is absent or either of two deletion attempts succeeds;
		/// otherwise it returns the combined error text. The 100 ms pause blocks the calling
		/// thread.
		/// </summary>
		private string DeleteContinuaContextFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				return null;
			}

			Log.Write.Debug(nameof(ExecuteAction), "Removing context XML file at '{0}'", filePath);

			var exceptions =
				new List<(string message, Exception ex, List<string> filesOrFolders)>();

			FileUtilities.DeleteFile(filePath, exceptions);

			if (exceptions.Count < 1)
			{
				return null;
			}

			var exceptionMessage =
				"Could not delete context XML file " + filePath + ", the following exceptions occurred: \r\n";
			exceptionMessage = DirectoryHelper.GetExceptionsMessage(exceptions, exceptionMessage) +
			                   " Waiting 100ms before trying again.";
			Log.Write.Debug(nameof(ExecuteAction), exceptionMessage);

			Thread.Sleep(100);

			exceptions.Clear();
			Log.Write.Debug(nameof(ExecuteAction), "Retrying removal of context XML file at '{0}'", filePath);
			FileUtilities.DeleteFile(filePath, exceptions);

			if (exceptions.Count < 1)
			{
				return null;
			}

			exceptionMessage =
				"Could not delete context XML file " + filePath + ", the following exceptions occurred: \r\n";
			exceptionMessage = DirectoryHelper.GetExceptionsMessage(exceptions, exceptionMessage);

			return "An error deleting while generating the context XML file: " + exceptionMessage;
		}

		protected static void GenerateContextFile(IBuildSteppingContext context, string expandedFilename,
			bool unmaskSecureVariables)
		{
			try
			{
				// The loop below assigns Value on the VariableInfo objects in this list, replacing
				// expressions with their expanded text before the writer runs.
				var variables = context.Variables.ToList();

				foreach (VariableInfo variable in variables)
				{
					if (variable.IsExpression)
					{
						try
						{
							var maskedValue = context.ExpandStringWithMask(variable.Value);

							// The table is: a secure variable with unmasking off gets asterisks,
							// and unmasking on writes the real value; other expressions get their
							// masked or raw expansion.
							if (variable.MaskValue)
							{
								maskedValue.MaskedValue = "**********";
							}

							variable.Value =
								unmaskSecureVariables ? maskedValue.Value : maskedValue.MaskedValue;
						}
						catch (Exception e) when (e is SteppingException || e is ValidationException)
						{
							context.SendLogMessage(
								new Message(MessageStatusType.Warning,
									"Could not expand variable '" + variable.Name +
									"' when creating context XML file. Value will be blank. Reason: " + e.Message), false);
							// Unlike the environment variable path, a failed expansion writes a
							// blank value here, with a warning.
							variable.Value = string.Empty;
						}
					}
				}

				var writer = new ContextXmlFileWriterV2(context);
				writer.GenerateContextFile(expandedFilename, false, variables);
			}
			catch (Exception e)
			{
				// Any failure is wrapped in SteppingException, so Execute's first catch reports it
				// and returns false.
				throw new SteppingException(
					"An error occurred while generating the context XML file: " + e.Message, e);
			}
		}

		/// <summary>
		/// Rooted paths are returned after slash conversion. Relative ones are combined with the
		/// trimmed working directory; for example "out/log.txt" with "C:\build" combines "C:\build"
		/// and "out\log.txt". They are returned unchanged when no working directory is set.
		/// </summary>
		protected string AnchorPathToWorkingDirectory(IBuildSteppingContext context, string path)
		{
			path = PathUtilities.ChangeForwardSlashesToBackSlashes(path);
			if (PathUtilities.IsRooted(path))
			{
				return path;
			}

			string wd = GetWorkingDirectory(context);
			if (string.IsNullOrWhiteSpace(wd))
			{
				return path;
			}

			return PathUtilities.Combine(wd.Trim(), path);
		}

		protected abstract string GetWorkingDirectory(IBuildSteppingContext context);
		protected abstract string GetExecutablePath(IBuildSteppingContext context);
		/// <summary>
		/// Group 1 is a run of name characters (word characters and listed punctuation, no spaces),
		/// then '=' with optional spaces; group 2 is the rest of the entry. The compiled instance
		/// is shared by all actions.
		/// </summary>
		static protected Regex VariableNameValueRegEx = new Regex(@"([\w_\(\)\{\}\[\]\$\*\+\-\\\/\""\#\'\,\;\.@\!\?]+)\s*=\s*(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	}
}
