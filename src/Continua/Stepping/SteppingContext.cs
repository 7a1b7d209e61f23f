using Continua.Common.Expressions;
using Continua.Modules.Builds.Common;
using Continua.Querying;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Continua.Stepping.Expressions;
using Continua.Stepping.Variables;
using Continua.Stepping.Variables.Descriptors;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Descriptor = Continua.Shared.Descriptors.Descriptor;
using Message = Continua.Stepping.Common.Message;

namespace Continua.Stepping
{
	/// <summary>
	/// The context passed into steps during execution.
	/// </summary>
	public abstract class SteppingContext : ExpansionContext, ISteppingContext
	{
		// the root locations
		private readonly VariableNamespace _variableNamespace;

        /// <summary>
        /// Replaced only by the constructor, and a caller-supplied source is shared, so cancelling
        /// it elsewhere also stops this build.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
		private readonly VariableSetter _variableSetter;
        private readonly Descriptor _rootDescriptor;
        private readonly Dictionary<string, string> _environmentVariables;
        private readonly IList<MessagePattern> _warningMessagePatterns;
        private readonly IList<MessagePattern> _errorMessagePatterns;
		protected readonly int _maxEnvironmentVariableLength;
		protected readonly ConcurrentStack<string> _messageGroupStack;

		/// <summary>
		/// Enable this property if you are implementing a custom SteppingContext.
		/// </summary>
		public abstract bool HasWarnings { get; set; }

		// track error and warning messages
		protected readonly object _latestWarningAndErrorMessagesLock = new object();

		/// <summary>
		/// Constructor for the <see cref="SteppingContext"/>.
		/// </summary>
		/// <param name="log">The <see cref="ISteppingLog"/>.</param>
		/// <param name="cancellationTokenSource">If this is <see langword="null"/>, then the context will create its own.</param>
		public SteppingContext(ISteppingLog log, CancellationTokenSource cancellationTokenSource, Descriptor rootDescriptor, VariableNamespace variableNamespace)
			: base(rootDescriptor, variableNamespace)
		{
			// A null source gets a private one, so StopRequested, StopWaitHandle and
			// CancellationToken never dereference null.
			_cancellationTokenSource = cancellationTokenSource ?? new CancellationTokenSource();
			SteppingLog = log;

			// HasWarnings is abstract, so this calls the derived setter before the derived
			// constructor body has run; an override must not rely on its own fields here.
			HasWarnings = false;

			// These lists are created once and only cleared afterwards, so references handed out
			// by GetLatestErrorMessages stay live and see later changes.
			LatestErrorMessages = new List<string>();
			LatestWarningMessages = new List<string>();
            
            _rootDescriptor = rootDescriptor;
            _variableNamespace = variableNamespace;

            // Every SetBuildVariable overload goes through this one setter, so its Messages list
            // is what each call returns.
            _variableSetter = new VariableSetter(log, _variableNamespace);

			_messageGroupStack = new ConcurrentStack<string>();
        }

		/// <summary>
		/// Constructor for the <see cref="SteppingContext"/>.
		/// </summary>
		/// <param name="log">The <see cref="SteppingLog"/>.</param>
		/// <param name="cancellationTokenSource">If this is <see langword="null"/>, then the context will create its own.</param>
		public SteppingContext(ISteppingLog log, Descriptor rootDescriptor, VariableNamespace variableNamespace,
							   IList<MessagePattern> errorMessagePatterns, IList<MessagePattern> warningMessagePatterns,
							   int maxEnvironmentVariableLength, CancellationTokenSource cancellationTokenSource)
			: this(log, cancellationTokenSource, rootDescriptor, variableNamespace)
		{
            _errorMessagePatterns = errorMessagePatterns;
            _warningMessagePatterns = warningMessagePatterns;
            // Case-insensitive keys match how environment variable names behave on Windows, so
            // "Path" and "PATH" count as one entry.
            _environmentVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            
			// add a copy of the variables containing the environment variables to the stage environment variables
			if (_variableNamespace != null && _variableNamespace.Parent != null)
			{
                if (_variableNamespace.Parent.Variables != null)
                {
                    foreach (var variable in _variableNamespace.Parent.Variables)
                    {
                        // The first variable seen for a name wins; later duplicates that differ
                        // only by case are skipped, not overwritten.
                        if (!_environmentVariables.ContainsKey(variable.Name))
						{
							// A negative length means no limit. A null value becomes empty.
							// Otherwise a value over the limit is cut with the "…" suffix, so with
							// a limit of 5, "abcdefgh" is stored shortened.
							string value = variable.Value == null ? string.Empty : (maxEnvironmentVariableLength < 0 ? variable.Value : variable.Value.Truncate(maxEnvironmentVariableLength, "…"));
							_environmentVariables.Add(variable.Name, value);
						}
					}
                }
            }
			// This is stored after the copy loop, which uses the parameter, so the order of these
			// steps has no effect on the truncation.
			_maxEnvironmentVariableLength = maxEnvironmentVariableLength;
		}

		/// <summary>
		/// The in scope variables (treat as read only, since we do not store the iteration variables).
		/// </summary>
		public List<VariableInfo> Variables
		{
			get
			{
				List<VariableInfo> variables = new List<VariableInfo>();
				if (_variableNamespace != null)
				{
					// Password variables are always masked, whatever their own MaskValue flag
					// says. The list is rebuilt on every get, so editing it changes no variable.
					variables.AddRange(_variableNamespace.GetAllVariables().Select(v => new VariableInfo(v.Name, v.Value, v.MaskValue || v.ElementType == ElementType.Password, v.ElementType == ElementType.Expression)));
				}
				return variables;
			}
		}

		/// <summary>
		/// All the environment variables as <see cref="variables"/>.
		/// </summary>
		public Dictionary<string, string> StageEnvironmentVariables
		{
			get
			{
				return _environmentVariables;
			}
		}

		/// <summary>
		/// Set a variable from the current namespace downwards.
		/// </summary>
		/// <param name="name">The name of the variable to set.</param>
		/// <param name="value">The value to set the variable to.</param>
		/// <param name="expandExpressions">Whether to expand any expressions in the <paramref name="value"/> and <paramref name="maskedValue"/> first.</param>
		/// <param name="appendOrIncrement">Whether the <paramref name="value"/> provived is an incremental addition or a new value to overwrite.</param>
		/// <param name="maskedValue">An optional value to mask <paramref name="value"/> with.</param>
		/// <param name="regExPattern">A Regular Expression to match the any parts in the existing variable value that should be replaced with the new <paramref name="value"/>.</param>
		/// <param name="regExIgnoreCase">Whether or not the <paramref name="regExPattern"/> should be matched case-insensitively.</param>
		/// <param name="regExFirstMatchOnly">Whether only the first match found when using <paramref name="regExPattern"/> to match should be replaced.</param>
		/// <param name="skipIfNotDefined">Whether to skip incrementing, appending or replacing if the variable doesn't already exist.</param>
		/// <param name="verbose">Whether to log a message stating the intention to set the variable</param>
		/// <returns>True if the variable has been successfully set at its current scope, otherwise false.</returns>
		public (bool success, List<Message> messages) SetBuildVariable(string name, string value, bool expandExpressions, string maskedValue = null, bool appendOrIncrement = false,
																	   string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
																	   bool skipIfNotDefined = false, bool verbose = false)
		{
			if (expandExpressions)
			{
				// Expansion also produces a masked form, so secrets pulled in by expressions stay
				// hidden. Any maskedValue the caller passed is replaced by it.
				var maskedString = ExpandStringWithMask(value);
				value = maskedString.Value;
				maskedValue = maskedString.MaskedValue;
			}

			return SetBuildVariable(name, value, maskedValue, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, skipIfNotDefined, verbose);
		}

		/// <summary>
		/// Set a variable in the current namespace.
		/// </summary>
		/// <param name="name">The name of the variable to set.</param>
		/// <param name="value">The value to set the variable to.</param>
		/// <param name="appendOrIncrement">Whether the <paramref name="value"/> provided is an incremental addition or a new value to overwrite.</param>
		/// <param name="maskedValue">An optional value to mask <paramref name="value"/> with.</param>
		/// <param name="regExPattern">A Regular Expression to match the any parts in the existing variable value that should be replaced with the new <paramref name="value"/>.</param>
		/// <param name="regExIgnoreCase">Whether or not the <paramref name="regExPattern"/> should be matched case-insensitively.</param>
		/// <param name="regExFirstMatchOnly">Whether only the first match found when using <paramref name="regExPattern"/> to match should be replaced.</param>
		/// <param name="skipIfNotDefined">Whether to skip incrementing, appending or replacing if the variable doesn't already exist.</param>
		/// <param name="verbose">Whether to log a message stating the intention to set the variable</param>
		/// <returns>True if the variable has been successfully set in the current namespace, otherwise false.</returns>
		public (bool success, List<Message> messages) SetBuildVariable(string name, string value, string maskedValue = null, bool appendOrIncrement = false,
																	   string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
																	   bool skipIfNotDefined = false, bool verbose = false)
		{
			if (verbose)
			{
				LogSetVariableIntention(name, "build", value, maskedValue, appendOrIncrement, regExPattern);
			}

			// Current targets this context's namespace; the parent overload differs only in
			// passing ResolvedParent.
			bool success = _variableSetter.SetVariable(name, value, maskedValue, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, skipIfNotDefined, VariableSetter.VariableNamespaceToSet.Current, true);
			// The setter's shared message list is returned, not a copy, so a caller holding it may
			// see messages added by later calls.
			return (success, _variableSetter.Messages);
		}

		/// <summary>
		/// Set a variable in the parent build agent (if an agent is executing against the parent pipeline) namespace.
		/// </summary>
		/// <param name="name">The name of the variable to set.</param>
		/// <param name="value">The value to set the variable to.</param>
		/// <param name="appendOrIncrement">Whether the <paramref name="value"/> provided is an incremental addition or a new value to overwrite.</param>
		/// <param name="maskedValue">An optional value to mask <paramref name="value"/> with.</param>
		/// <param name="regExPattern">A Regular Expression to match the any parts in the existing variable value that should be replaced with the new <paramref name="value"/>.</param>
		/// <param name="regExIgnoreCase">Whether or not the <paramref name="regExPattern"/> should be matched case-insensitively.</param>
		/// <param name="regExFirstMatchOnly">Whether only the first match found when using <paramref name="regExPattern"/> to match should be replaced.</param>
		/// <param name="skipIfNotDefined">Whether to skip incrementing, appending or replacing if the variable doesn't already exist.</param>
		/// <param name="verbose">Whether to log a message stating the intention to set the variable</param>
		/// <returns>True if the variable has been successfully set in the parent build agent (if an agent is executing against the parent pipeline) namespace, otherwise false.</returns>
		public (bool success, List<Message> messages) SetBuildParentVariable(string name, string value, string maskedValue = null, bool appendOrIncrement = false,
																			 string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
																			 bool skipIfNotDefined = false, bool verbose = false)
		{
			if (verbose)
			{
				LogSetVariableIntention(name, "agent", value, maskedValue, appendOrIncrement, regExPattern);
			}

			bool success = _variableSetter.SetVariable(name, value, maskedValue, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, skipIfNotDefined, VariableSetter.VariableNamespaceToSet.ResolvedParent, true);
			return (success, _variableSetter.Messages);
		}

		protected void LogSetVariableIntention(string name, string type, string value, string maskedValue, bool appendOrIncrement, string regExPattern, bool lockVariableForWriting = false,
											   bool releaseLockOnStageEnd = false)
		{
			// The masked value is logged in place of the real one, so secrets don't reach the
			// build log.
			string valueToLog = maskedValue ?? value;
			string messageText;
			if (appendOrIncrement)
			{
				messageText = $"Incrementing or appending the value '{valueToLog}' to {type} variable '{name}'.";
			}
			else if (!string.IsNullOrWhiteSpace(regExPattern))
			{
				// Both the regex and the replacement value are logged unmasked here.
				messageText = $"Replacing any matches of the regular expression '{regExPattern}' in the value '{valueToLog}' of {type} variable '{name}' with '{value}'";
			}
			else
			{
				messageText = $"Setting the value of {type} variable '{name}' to '{valueToLog}'";
			}

			if (lockVariableForWriting)
				messageText = $"{messageText} and locking it for writing";
			// Without a lock the text still ends with "until the build completes", because neither
			// default flag changes the suffix.
			messageText = releaseLockOnStageEnd ? $"{messageText} until the stage completes" : $"{messageText} until the build completes";

			SendLogMessage(new Message(MessageStatusType.Information, messageText), false);
		}

		/// <summary>
		/// The maximum length of an environment variable.
		/// </summary>
		public int MaxEnvironmentVariableLength
		{
			get { return _maxEnvironmentVariableLength; }
		}

		/// <summary>
		/// Check whether the variable exists in the current namespace, the root namespace or any namespaece in between.
		/// </summary>
		/// <param name="name">The name of the variable to reolve.</param>
		/// <returns></returns>
		public bool VariableExists(string name)
		{
			Variable variable;
			// Resolution walks from the current namespace up to the root, so a variable defined in
			// any ancestor counts.
			return _variableSetter.Variables.TryResolve(name, out variable);
		}

		/// <summary>
		/// The latest build failed message.
		/// </summary>
		public virtual string BuildFailedMessage { get; set; }

		/// <summary>
		/// Latest error messages.
		/// </summary>
		public virtual List<string> LatestErrorMessages
		{
			get; private set;
		}

		/// <summary>
		/// Latest warning messages.
		/// </summary>
		public virtual List<string> LatestWarningMessages
		{
			get; private set;
		}

		public bool TreatStopFailureResultAsError { get; protected set; }

		public bool OverrideStopRequest { get; set; }

		/// <summary>
		/// Fires on the build when a stop has been requested.
		/// </summary>
		public virtual bool StopRequested
		{
			get
			{
				// Only the token is checked; OverrideStopRequest has no effect on this value here.
				return _cancellationTokenSource.IsCancellationRequested;
			}
		}

		/// <summary>
		/// The stop block until stop has been requested.
		/// </summary>
		public WaitHandle StopWaitHandle
		{
			get
			{
				return _cancellationTokenSource.Token.WaitHandle;
			}
		}

		/// <summary>
		/// The cancellation token.
		/// </summary>
		public CancellationToken CancellationToken
		{
			get
			{
				return _cancellationTokenSource.Token;
			}
		}

		/// <summary>
		/// Stop the current build.
		/// </summary>
		public void Stop()
		{
			// The cancel cannot be undone, so once stopped the context reports StopRequested for
			// the rest of its life.
			_cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Stop the current build.
		/// </summary>
		public virtual void Stop(bool treatStopFailureResultAsError)
		{
			// This overload does not cancel the token; it only records how a stop result is graded
			// and drops any override.
			TreatStopFailureResultAsError = treatStopFailureResultAsError;
			OverrideStopRequest = false;
		}

		/// <summary>
		/// The build log.
		/// </summary>
		public ISteppingLog SteppingLog { get; set; }

		/// <summary>
		/// Test an expression.
		/// </summary>
		/// <param name="left">The left-hand side of the expression.</param>
		/// <param name="operator">The operator.</param>
		/// <param name="right">The right hand side of the expression.</param>
		/// <param name="caseSensitive">If false, all values are turned into lower case, then compared.</param>
		/// <returns><see langword="true"/> if the expression passed, otherwise <see langword="false"/>.</returns>
		public bool TestExpression(string left, Operator @operator, string right, bool caseSensitive)
		{
			Expression expression = null;
			try
			{
				// forServerEvaluation leaves expression variables out of the lookup, as the other
				// expansion engines on the agent do.
				INamespaceDescriptor variablesDescriptor = NamespaceDescriptor.NewFromNamespace(_variableNamespace, forServerEvaluation: true);
				expression = new Expression(left, @operator, right, caseSensitive);

				var expressionEvaluator = new ExpressionEvaluator(new QueryExpansionEngine(variablesDescriptor, _rootDescriptor, null, false, true));
				return expressionEvaluator.Evaluate(expression).ConditionMet;
			}
			catch (Exception exception)
			{
				// If the constructor threw, the expression is still null, so a readable form is
				// built from the raw operands and operator name.
				string expressionMessage = expression == null ? $"'{left}' {Enum.GetName(typeof(Operator), @operator).DeCamelCase(CaseChangeType.LowerCase)} '{right}'" : expression.ToString();
				SendLogMessage(new Message(MessageStatusType.Error, $"An exception occurred while testing the expression '{expressionMessage}'. Error message: {exception.Message}"), false);
				// A failed evaluation counts as the condition not being met, not as an exception
				// for the caller.
				return false;
			}
		}

		/// <summary>
		/// Used when the MessageStatus isn't known, for example when logging host process standard output.
		/// </summary>
		/// <param name="messageText">The message text.</param>
		/// <param name="isError">Whether the message is an error.</param>
		/// <param name="isWarning">Whether the message is a warning.</param>
		/// <param name="actionTypeName">The name of the action that has sent the message to allow us to match unique patterns to action types.</param>
		/// <param name="backSlashesAreEscaped">Whether or not backslashes in the <paramref name="messageText"/> are escaped.</param>
		/// <param name="isExternal">Whether or not the message has come from an external source, i.e. tools like sonar or an external/child process.</param>
		/// <returns>The log message's <see cref="MessageStatusType"/>.</returns>
		public virtual MessageStatusType SendLogMessage(string messageText, bool isError, bool isWarning, string actionTypeName, bool backSlashesAreEscaped = true, bool isExternal = false)
		{
			// Null or empty text is logged as a blank line and graded Info, with no pattern
			// matching.
			if (string.IsNullOrEmpty(messageText))
			{
				SendLogMessage(Message.Blank);
				return MessageStatusType.Information;
			}
			
			MessageStatusType statusType;
			if (isError)
			{
				 // An explicit error flag overrides both the warning flag and the configured
				 // patterns.
				 statusType = MessageStatusType.Error;
			}
			else if (isWarning)
			{
				statusType = MessageStatusType.Warning;
				HasWarnings = true;
			}
			else
			{
				statusType = CheckForMessagePatternMatch(messageText, actionTypeName);
			}

			var message = new Message(statusType, messageText);

			// Only external output is checked for sensitive variable values.
			message.CheckForSensitiveVariableMatches = isExternal;
			SendLogMessage(message);

			return statusType;
		}

		private MessageStatusType CheckForMessagePatternMatch(string messageText, string actionTypeName)
		{
			// Whitespace is removed from the action type name before matching, so "Run Tests" and
			// "RunTests" match the same patterns.
			actionTypeName = System.Text.RegularExpressions.Regex.Replace(actionTypeName, "\\s", string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline);
			var statusType = MessageStatusType.Information;
			if (_errorMessagePatterns != null)
			{
				foreach (var messagePattern in _errorMessagePatterns.Where(p => !p.Exclude))
				{
					if (messagePattern.IsMatch(messageText, actionTypeName))
					{
						statusType = MessageStatusType.Error;
						break;
					}
				}

				// An exclude pattern only demotes a message that an include pattern already
				// matched; on its own it does nothing.
				if (statusType == MessageStatusType.Error)
				{
					foreach (var messagePattern in _errorMessagePatterns.Where(p => p.Exclude))
					{
						if (messagePattern.IsMatch(messageText, actionTypeName))
						{
							statusType = MessageStatusType.Information;
							break;
						}
					}
				}

				// An error match wins, so the same message is never also tested against the
				// warning patterns.
				if (statusType == MessageStatusType.Error)
					return statusType;
			}

			// An error demoted by an exclude is back to Info, so it can still be graded as a
			// warning below.
			if (_warningMessagePatterns != null)
			{
				foreach (var messagePattern in _warningMessagePatterns.Where(p => !p.Exclude))
				{
					if (messagePattern.IsMatch(messageText, actionTypeName))
					{
						statusType = MessageStatusType.Warning;
						break;
					}
				}

				if (statusType == MessageStatusType.Warning)
				{
					foreach (var messagePattern in _warningMessagePatterns.Where(p => p.Exclude))
					{
						if (messagePattern.IsMatch(messageText, actionTypeName))
						{
							statusType = MessageStatusType.Information;
							// An excluded warning returns before HasWarnings is set, so it leaves
							// no warning state.
							return statusType;
						}
					}

					HasWarnings = true;
				}
			}

			return statusType;
		}
		
		/// <summary>
		/// Send a metric.
		/// </summary>
		/// <param name="metric">The metric.</param>
		public virtual void SendMetric(Metric metric)
		{
			if (metric == null)
			{
				return;
			}
			SteppingLog.OnMetric(metric);
		}

		/// <summary>
		/// Send a log message.
		/// </summary>
		/// <param name="message">The log message.</param>
		public virtual void SendLogMessage(Message message, bool processImmediately = false)
		{
			// A null message is dropped quietly, without a log or warning change.
			if (message == null)
			{
				return;
			}

			if (message.MessageType == MessageStatusType.Warning)
			{
				HasWarnings = true;
			}

			if (message is MessageGroup group)
			{
				// A Start group pushes its text and any other group type pops one. Popping an
				// empty stack is ignored, so an unmatched end does nothing.
				lock (_latestWarningAndErrorMessagesLock)
				{
					if (group.GroupType == MessageGroupType.Begin)
					{
						_messageGroupStack.Push(group.Text);
					}
					else
					{
						string messageGroup;
						_messageGroupStack.TryPop(out messageGroup);
					}
				}
			}

			SteppingLog.OnMessage(message, processImmediately: processImmediately);
		}

		/// <summary>
		/// Get a list of error messages.
		/// </summary>
		/// <returns></returns>
		public List<string> GetLatestErrorMessages()
		{
			lock (_latestWarningAndErrorMessagesLock)
			{
				// The lock only guards reading the reference; the caller gets the live list, not a
				// snapshot.
				return LatestErrorMessages;
			}
		}

		/// <summary>
		/// Get a list of warning messages.
		/// </summary>
		/// <returns></returns>
		public List<string> GetLatestWarningMessages()
		{
			lock (_latestWarningAndErrorMessagesLock)
			{
				return LatestWarningMessages;
			}
		}

		/// <summary>
		/// Clear any warnings and error messages in memory.
		/// </summary>
		public virtual void ClearErrorAndWarningMessages()
		{
			lock (_latestWarningAndErrorMessagesLock)
			{
				LatestErrorMessages.Clear();
				LatestWarningMessages.Clear();
			}

			// BuildFailedMessage is reset outside the lock, so it is not atomic with clearing the
			// lists.
			BuildFailedMessage = null;
		}
	}
}
