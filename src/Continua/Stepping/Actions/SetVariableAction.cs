using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;
using Continua.Variables.Common;
using Continua.Stepping.Variables;
using Continua.Shared.Extensions;
using Continua.Shared.Exceptions;
using Continua.Modules.Builds.API.Actions;

namespace Continua.Stepping.Actions
{
	/// <summary>
	/// Sets the <see cref="Variable">Variable</see> to the <see cref="Value">Value</see> specified.
	/// </summary>
	[DataContract]
	[PlugIn("Miscellaneous", "Set Variable", DefaultInstanceName = "Set Variable [${Variable}]", HelpUrlKey = "SetVariableActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
	[PlugInGroupOrder("Regular Expression", 1)]
	[PlugInGroupOrder("Options", 2)]
	public class SetVariableAction : Action, IExecutable<ISteppingContext>
	{
		/// <summary>
		/// Null means "never set"; the getter falls back to 3 seconds when it is null or below 1.
		/// </summary>
		private int? _lockRetryDelay;

		#region Constructors

		/// <summary>
		/// Create an instance of <see cref="SetVariableAction" />
		/// </summary>
		public SetVariableAction()
			: base()
		{
			// A deserialized or newly built action with no timeout would otherwise give up on a
			// locked variable at once; zero is treated as "use the 24 hour default".
			if (Timeout == TimeSpan.Zero)
			{
				Timeout = TimeSpan.FromHours(24);
			}
		}

		#endregion

		#region public properties

		/// <summary>
		/// The name of the variable to modify
		/// </summary>
		[DataMember(Order = 1)]
		[PlugInProperty("Variable", 
			Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(VariableNameTypeValueOptionsGetter), 
			Order = 10, 
			IsRequired = true, 
			UseSmallInputBox = true, 
			Description = "Select the name of the variable to set. Expression variables which cannot be modified are not listed.")]
		public string Variable { get; set; }

		/// <summary>
		/// Whether the value should be set as the build variable on the agent and/or the configuration/project/application variable on the server.
		/// </summary>
		[DataMember(Order = 2)]
		[PlugInProperty("Variable", "Set", Group = "Options", Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(SetVariableScope.BuildVariable), UseSmallInputBox = true, Order = 11,
			Description = "Choose whether to set the value of the build variable on the agent and/or the configuration/project/application variable on the server.",
			HoverInformation = "Generally we recommend updating the build variable which is only available to the current build. Updating the server variable will change the value defined for the underlying configuration, project or application variable." +
			"<br/><br/>" +
			"<b>Note</b> that updating the server variable may cause unexpected concurrency issues if more than one build is running and the execution order cannot be predicted - especially if replacing the current value. Incrementing a numeric variable will usually be safe, otherwise we suggest using a shared resource lock to limit concurrency.")]
		public SetVariableScope VariableScope { get; set; }

		/// <summary>
		/// Whether the build variable namespace should be automatically synced so the namespace values reflect what was set on the server.
		/// </summary>
		[DataMember(Order = 3)]
		[PlugInProperty("Variable", "Synchronise agent variable with updated server variable value", Order = 12, Group = "Options", Default = "True", Type = PlugInPropertyType.Boolean,
			Description = "If this is ticked then agent expressions %Configuration.VariableName%, %Project.VariableName% and %Application.VariableName% are updated with the new value set on the server")]
		[VisibilityRule(nameof(VariableScope), PlugInRuleOperator.NotEqualTo, nameof(SetVariableScope.BuildVariable))]
		public bool SynchroniseAgentNamespace { get; set; }

		/// <summary>
		/// The operation to do.
		/// </summary>
		[DataMember(Order = 4)]
		[PlugInProperty("Variable", Type = PlugInPropertyType.Selection, 
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = nameof(SetVariableOperation.Replace), UseSmallInputBox = true, Order = 13, Description = "Replace value, increment Numeric value or append to Text value. Note that DateTime/Date/Time variables can only be replaced.")]
		public SetVariableOperation Operation { get; set; }

		/// <summary>
		/// The value to set the <see cref="Variable">Variable</see> to
		/// </summary>
		[DataMember(Order = 5, EmitDefaultValue = false)]
		[Obsolete("Replaced with Values")]
		public string Value
		{
			get
			{
				// Always reads as null so, with EmitDefaultValue false, the obsolete member is
				// never written back out; only the setter is still used, to migrate older saved
				// data into Values.
				return null;
			}

			set
			{
				// A missing legacy value leaves Values as deserialized, so a null here never wipes
				// newer data.
				if (value != null)
				{
					Values = new[] { value };
				}
			}
		}

		/// <summary>
		/// The values to set the <see cref="Variable">Variable</see> to
		/// </summary>
		[DataMember(Order = 6)]
		[PlugInProperty("Variable", "New Value", Order = 14, Type = PlugInPropertyType.Text, Size = 4, Expandable = true, Description = "The new value of the variable. Note that any date time variable values should be entered as UTC. Full date time format is yyyy-MM-dd'T'HH:mm:ss'Z' e.g. 2099-12-31T23:59:59Z")]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.NotEqualTo, nameof(SetVariableOperation.RegexReplace))]
		public string[] Values { get; set; }

		/// <summary>
		/// Pattern to seach the existing variable value
		/// </summary>
		[DataMember(Order = 7)]
		[PlugInProperty("Variable", "Pattern", Group = "Regular Expression", Order = 15, Type = PlugInPropertyType.Text, Description = "A regular expression pattern to match against the existing variable value")]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.EqualTo, nameof(SetVariableOperation.RegexReplace))]
		public string Pattern { get; set; }

		/// <summary>
		/// Whether to ignore the case
		/// </summary>
		[DataMember(Order = 8)]
		[PlugInProperty("Variable", "Ignore case when matching regular expression", Group = "Regular Expression", Order = 16, Type = PlugInPropertyType.Boolean)]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.EqualTo, nameof(SetVariableOperation.RegexReplace))]
		public bool RegExIgnoreCase { get; set; }

		/// <summary>
		/// Whether to only replace the first match for the regular expression
		/// </summary>
		[DataMember(Order = 9)]
		[PlugInProperty("Variable", "Replace first regular expression match only", Group = "Regular Expression", Order = 17, Type = PlugInPropertyType.Boolean)]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.EqualTo, nameof(SetVariableOperation.RegexReplace))]
		public bool RegExFirstMatchOnly { get; set; }

		/// <summary>
		/// The replacement text to use if this action is doing a regular expression based replace operation and requires some new text to replace the match with
		/// </summary>
		[DataMember(Order = 10)]
		[PlugInProperty("Variable", "Replace With", Group = "Regular Expression", Order = 18, Type = PlugInPropertyType.Text, Expandable = true,
			Description = "Regular expression replacement text.",
			HoverInformation = "This may contain back references to captured groups in the regular expression pattern, see <a href=\"https://learn.microsoft.com/en-us/dotnet/standard/base-types/substitutions-in-regular-expressions\" target=\"_blank\" >Substitutions in Regular Expressions</a>. Note, if the \"expand expressions in replacement value\" option is ticked, these will need to be escaped e.g. $1 => $$1.")]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.EqualTo, nameof(SetVariableOperation.RegexReplace))]
		public string ReplacementText { get; set; }

		/// <summary>
		/// Whether or not to expand variable references in new value candidate
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Variable", "Expand expressions in new value", Order = 19, Type = PlugInPropertyType.Boolean,
			Description = "Specify whether New Value should be expanded. eg. When checked, $Server.HostName$ = &lt;server_hostname&gt;")]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.NotEqualTo, nameof(SetVariableOperation.RegexReplace))]
		public bool ExpandVariableReferences { get; set; }

		/// <summary>
		/// Whether or not to expand variable references in replacementText
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Variable", "Expand expressions in replacement value", Group = "Regular Expression", Order = 20, Type = PlugInPropertyType.Boolean,
			Description = "Specify whether Replace With should be expanded. eg. When checked, $Server.HostName$ = &lt;server_hostname&gt;")]
		[VisibilityRule(nameof(Operation), PlugInRuleOperator.EqualTo, nameof(SetVariableOperation.RegexReplace))]
		public bool ExpandReplaceWith { get; set; }

		/// <summary>
		/// Whether to keep the write lock which will be automatically released at the end of the build (default false)
		/// </summary>
		[DataMember(Order = 13)]
		[PlugInProperty("Variable", "Keep write lock on the server variable", Order = 21, Group = "Options", Type = PlugInPropertyType.Boolean,
			Description = "Write lock will be automatically released at the end of the build regardless of build result")]
		[VisibilityRule(nameof(VariableScope), PlugInRuleOperator.NotEqualTo, nameof(SetVariableScope.BuildVariable))]
		public bool KeepBuildWriteLock { get; set; }

		/// <summary>
		/// Whether to release the write lock at the end of the containing stage (default false)
		/// </summary>
		[DataMember(Order = 14)]
		[PlugInProperty("Variable", "Release write lock at end of stage", Order = 22, Group = "Options", Type = PlugInPropertyType.Boolean,
			Description = "Write lock will be automatically released at the end of the stage regardless of stage result")]
		[VisibilityRule(nameof(VariableScope), PlugInRuleOperator.NotEqualTo, nameof(SetVariableScope.BuildVariable))]
		[VisibilityRule(nameof(KeepBuildWriteLock), PlugInRuleOperator.EqualTo, "True")]
		public bool ReleaseLockOnStageEnd { get; set; }

		/// <summary>
		/// The total amount of time to wait to get a write lock for this variable when <see cref="VariableScope"/> is not <see cref="SetVariableScope.BuildVariable"/>. Default timeout is 24 hours.
		/// </summary>
		[DataMember(Order = 15)]
		[PlugInProperty("Variable", "Lock Timeout", Order = 23, Default = "1.00:00:00", Group = "Options", UseSmallInputBox = true, Type = PlugInPropertyType.TimeSpan,
			TimeSpanUnits = "Seconds,Minutes,Hours", Description = "Maximum time to wait for a locked server variable to become available for writing. Default is 24 hours.")]
		[VisibilityRule(nameof(VariableScope), PlugInRuleOperator.NotEqualTo, nameof(SetVariableScope.BuildVariable))]
		public TimeSpan Timeout { get; set; }

		/// <summary>
		/// The number of seconds to wait before retrying an operation. Must be greater than 1.
		/// </summary>
		[DataMember(Order = 16)]
		[PlugInProperty("Variable", "Lock Retry Delay\n(in seconds)", Order = 24, Default = "3", Group = "Options", UseSmallInputBox = true, Validation = PluginValidationType.PositiveInteger, Type = PlugInPropertyType.Numeric,
			Description = "The number of seconds to wait before retrying if server variable is locked for writing. Default is 3 seconds.")]
		[VisibilityRule(nameof(VariableScope), PlugInRuleOperator.NotEqualTo, nameof(SetVariableScope.BuildVariable))]
		public int LockRetryDelay
		{
			get
			{
				// Guards values that bypassed the setter, such as a zero left by deserialization;
				// e.g. 0 or -5 both read back as 3.
				if (!_lockRetryDelay.HasValue || _lockRetryDelay.Value < 1)
				{
					_lockRetryDelay = 3;
				}

				return _lockRetryDelay.Value;
			}
			set
			{
				// Keeps the delay at least 1 second so the retry loop never spins without
				// sleeping.
				if (value < 1)
				{
					value = 3;
				}

				_lockRetryDelay = value;
			}
		}

		/// <summary>
		/// Specify whether to write extra logging to the log when updating server variables. Default is False.
		/// </summary>
		[DataMember(Order = 17)]
		[PlugInProperty("Variable", "Verbose logging", Order = 25, Group = "Options", Type = PlugInPropertyType.Boolean)]
		public bool Verbose { get; set; }
		#endregion

		#region IExecutable Members

		/// <summary>
		/// Performs the actions specified to sets the Variable to the Value specified.
		/// </summary>
		/// <returns>true - success; false - something went wrong</returns>
		public bool Execute(ISteppingContext context)
		{
			try
			{
				(string value, string maskedValue) = ExpandValues(context);

				bool success;

				var operation = Operation;
				bool incrementValue = operation == SetVariableOperation.AppendOrIncrement;

				var regexIgnoreCase = RegExIgnoreCase;
				var regexFirst = RegExFirstMatchOnly;
				// Pattern is only read for RegexReplace; a null Pattern with that operation throws
				// here and is reported by the catch below as a failed step.
				var setPattern = operation == SetVariableOperation.RegexReplace ? Pattern.Trim() : null;

				var variableName = Variable;

				var variableScope = VariableScope;

				var synchroniseAgent = SynchroniseAgentNamespace;

				if (variableScope != SetVariableScope.BuildVariable)
				{
					//We cannot update a server variable without a build context
					if (context is not IBuildSteppingContext buildContext)
					{
						throw new InvalidOperationException("Cannot update server variable outside of a build context");
					}

					//Check whether we wish to release lock on stage end
					bool releaseLockOnStageEnd = KeepBuildWriteLock && ReleaseLockOnStageEnd;

					//Build context available, we can update the server variable
					//We keep trying to get a lock until the timeout expires
					var totalRetrySeconds = Timeout.TotalSeconds;
					// The deadline is fixed once, so time spent in each server call and sleep
					// counts against the same total; e.g. a 1 hour timeout started at 10:00 stops
					// retrying after 11:00.
					DateTime endWaitTime = DateTime.Now.AddSeconds(totalRetrySeconds);
					var displayTimeMessage = endWaitTime.ToLongTimeString();

					//If the current time is not the same date as the display time then lets add the date
					if (endWaitTime.Date != DateTime.Now.Date)
					{
						displayTimeMessage += $" on {endWaitTime.ToShortDateString()}";
					}

					displayTimeMessage += " (server time).";

					ServerActionWithLockResult result;
					bool retry;
					var lastMessage = "";
					Stopwatch stopwatch = null;

					// Verbose output goes only to the first attempt so long waits do not flood the
					// log.
					bool verboseThisTime = Verbose;

					do
					{
						// Checked before each attempt, including the first, so a timeout already
						// past still makes one attempt only if the deadline has not passed.
						if (DateTime.Now > endWaitTime)
						{
							var formatTimeout = Timeout.ToHumanizedSummary(default(TimeFormat));
							var timeoutMessage = $"Unable to update server variable {variableName} because it is locked for writing. Lock timeout of {formatTimeout} has expired at {displayTimeMessage}";

							context.SendLogMessage(new Message(MessageStatusType.Error, timeoutMessage, true));
							return false;
						}

						result = buildContext.UpdateServerVariable(variableName, value, incrementValue, setPattern, regexIgnoreCase, regexFirst, maskedValue, false, KeepBuildWriteLock, releaseLockOnStageEnd, verboseThisTime);

						//Only do extra logging the first time through
						verboseThisTime = false;

						// Only a lock conflict is retried; any other failure leaves the loop at
						// once and is reported through the messages below.
						retry = !result.Success && result.Locked;
						if (retry)
						{
							// The stopwatch starts at the first lock conflict, so the "still
							// retrying" count measures waiting, not the first call.
							if (stopwatch == null)
							{
								stopwatch = Stopwatch.StartNew();
							}

							//Server variable locked, retry again in a few seconds
							var sleepInMilliseconds = LockRetryDelay * 1000;

							var message = $"{result.LockedMessage} Will retry every {LockRetryDelay} seconds until {endWaitTime.ToLongTimeString()} on {endWaitTime.ToShortDateString()} (server time)";
							// The full lock message is logged only when it changes, e.g. when
							// another build takes the lock.
							if (message != lastMessage)
							{
								context.SendLogMessage(new Message(MessageStatusType.Information, message, true));
								lastMessage = message;
							}
							else
							{
								//Repeated same message, every x seconds we will show we are trying to get lock
								if (Math.Floor(stopwatch.Elapsed.TotalSeconds) % (LockRetryDelay * 10) == 0)
								{
									context.SendLogMessage(new Message(MessageStatusType.Information, $"Still retrying to get write lock after {Math.Floor(stopwatch.Elapsed.TotalSeconds)} seconds", true));
								}
							}

							Thread.Sleep(sleepInMilliseconds);
						}
					}
					while (retry);

					foreach (var m in result.Messages)
					{
						context.SendLogMessage(m);
					}

					// Messages are logged before this check so a failed update still shows the
					// server's reason.
					if (!result.Success)
					{
						return false;
					}

					//If only setting the server variable then we are done
					if (variableScope == SetVariableScope.ServerVariable)
					{
						return true;
					}

					//If the server returned nothing then we don't do anything in build variable, just add a warning
					if (result.MaskedReturnValue == null)
					{
						context.SendLogMessage(new Message(MessageStatusType.Warning, "The server variable update is complete but the resultant value is null. Not updating build variable.", true));
						return true;
					}

					//Changing to server variable, in other words variables like Configuration, Project or Application
					//So we need to now switch context to the value just retrieved from the server, we will call the local process variable with the same name
					value = result.MaskedReturnValue.Value;
					maskedValue = result.MaskedReturnValue.MaskedValue;

					// The server already applied increment or regex replace; clearing these stops
					// the build variable from applying the operation a second time.
					incrementValue = false;
					setPattern = null;
					regexIgnoreCase = false;
					regexFirst = false;

					if (synchroniseAgent)
					{
						(success, var messages) = context.SetBuildParentVariable(variableName, value, maskedValue, false, null, false, false, false, Verbose);

						foreach (var m in messages)
						{
							context.SendLogMessage(m);
						}
					}
				}

				(success, var list) = context.SetBuildVariable(Variable, value, maskedValue, incrementValue, setPattern, regexIgnoreCase, regexFirst, false, Verbose);

				foreach (var m in list)
				{
					context.SendLogMessage(m);
				}

				return success;
			}
			catch (Exception ex)
			{
				context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true));
				return false;
			}
		}

		/// <summary>
		/// Returns the raw value and its masked form; the masked part is null when no expansion
		/// took place.
		/// </summary>
		private (string, string) ExpandValues(IExpansionContext context)
		{
			string value;
			string maskedValue;

			if (Operation == SetVariableOperation.RegexReplace)
			{
				if (ExpandReplaceWith)
				{
					var mValue = context.ExpandStringWithMask(ReplacementText, "Replace With");
					// Null-conditional access lets a null expansion result produce a null value
					// rather than throwing.
					return (mValue?.Value, mValue?.MaskedValue);
				}

				return (ReplacementText, null);
			}

			if (ExpandVariableReferences)
			{
				// Each line of Values is expanded separately and rejoined with newlines, keeping
				// value and masked value aligned line by line.
				var results = context.ExpandStringsWithMask(Values, "New Value");
				value = String.Join(Environment.NewLine, results.Select(x => x.Value));
				maskedValue = String.Join(Environment.NewLine, results.Select(x => x.MaskedValue));
				return (value, maskedValue);
			}

			return (String.Join(Environment.NewLine, Values), null);
		}

		/// <summary>
		/// Validate the action ready for saving - ensure that we can set the current variable
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			// Validation uses the unexpanded text, so expressions are checked as written rather
			// than by their runtime values.
			var val = Operation == SetVariableOperation.RegexReplace ? ReplacementText : string.Join(Environment.NewLine, Values);
			var pattern = Operation == SetVariableOperation.RegexReplace ? Pattern.Trim() : null;

			bool useServerVariable = VariableScope != SetVariableScope.BuildVariable;

			var (isValid, err) = context.ValidateSetVariableValues(Variable, val, useServerVariable, Operation == SetVariableOperation.AppendOrIncrement, pattern);
			if (!isValid)
			{
				throw new ValidationException(err);
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Gets the message to display if we have permission exceptions.
		/// </summary>
		public override string PermissionsRequiredMessage
		{
			get
			{
				return String.Concat("The following permissions are required to save an action which sets the server variable '", Variable, "': ");
			}
		}

		/// <summary>
		/// Gets an array of permissions required to run an action
		/// </summary>
		/// <param name="context">The context used when expanding variables</param>
		/// <returns>An array of permissions</returns>
		public override string[] PermissionsRequired(IExpansionContext context)
		{
			if (VariableScope == SetVariableScope.BuildVariable)
			{
				return base.PermissionsRequired(context);
			}

			// Server variables need the permission of the level that owns them; the namespace
			// decides which.
			var ns = context.ResolveVariableNameSpace(Variable);

			if (!String.IsNullOrEmpty(ns))
			{
				switch (ns)
				{
					case "Configuration":
						return base.PermissionsRequired(context);
					case "Project":
						return ["Projects.Edit"];
					case "Application":
						return ["Administration.ManageCIServer"];
				}
			}

			// Reached both for an unknown namespace and when the name resolves to nothing, so
			// saving an action for such a variable fails.
			throw new ValidationException($"Server variable not found with name: '{Variable}'");
		}
		#endregion
	}
}
