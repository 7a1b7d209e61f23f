/*
 * Copies a server variable's value into the build variable of the same name. By default it also
 * copies the value into the parent variable, and it can first take a server-side write lock.
 * Without a lock, Execute makes a single request. With a lock, it retries while the variable is
 * locked elsewhere, sleeping LockRetryDelay seconds between attempts, until the Timeout deadline
 * passes. The request's messages are then logged: a failure or null value fails the step, and a
 * good value is written with its masked form. Any exception is logged and gives a false result.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
using Action = Continua.Stepping.Common.Action;

namespace Continua.Stepping.Actions
{
    /// <summary>
    /// Step which loads a server variable.
    /// </summary>
    [PlugIn("Miscellaneous", "Load Variable", DefaultInstanceName = "Load Variable [${Variable}]", HelpUrlKey = "LoadVariableActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    [DataContract]
    public class LoadVariableAction : Action, IExecutable<IBuildSteppingContext>
    {
        /// <summary>
        /// Backing field for LockRetryDelay. A null value or one below 1 reads as 3.
        /// </summary>
        private int? _lockRetryDelay;

        public LoadVariableAction()
        {
            // Deserialisation with a data contract does not run this constructor, so the
            // same default is also set in the deserialising callback below.
            if (Timeout == TimeSpan.Zero)
            {
                Timeout = TimeSpan.FromHours(24);
            }
        }

        [OnDeserializing]
        private void SetDefaultTimeoutBeforeDeserialising(StreamingContext context)
        {
            // Runs before member values are read, so a stored Timeout overwrites this default and
            // a missing one keeps 24 hours.
            Timeout = TimeSpan.FromHours(24);
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameTypeValueOptionsGetter), Order = 10, IsRequired = true, UseSmallInputBox = true, Description = "Select the name of the variable to load from the server. The current value of the build variable will be overwritten with the current value of the underlying server variable")]
        public string Variable { get; set; }

        [DataMember(Order = 2)]
        [PlugInProperty("Variable", "Expand expressions in server variable value", Order = 11, Type = PlugInPropertyType.Boolean, Description = "Specify whether server variable value should be expanded on load. eg. When checked, $Server.HostName$ = &lt;server_hostname&gt;")]
        public bool ExpandVariableValue { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Variable", "Skip synchronisation of agent variable with server variable value", Order = 12, Group = "Options", Type = PlugInPropertyType.Boolean, Description = "If this is ticked then the agent expressions %Configuration.VariableName%, %Project.VariableName% and %Application.VariableName% will not be updated with the value set on the server")]
        public bool SkipSynchronisationOfAgentNamespace { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("Variable", "Acquire a write lock on the server variable", Order = 13, Group = "Options", Type = PlugInPropertyType.Boolean, Description = "Write lock will be automatically released at the end of the build regardless of build result")]
        public bool AcquireBuildWriteLock { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Variable", "Release write lock at end of stage", Order = 14, Group = "Options", Type = PlugInPropertyType.Boolean, Description = "Write lock will be automatically released at the end of the stage regardless of stage result")]
        [VisibilityRule(nameof(AcquireBuildWriteLock), PlugInRuleOperator.EqualTo, "True")]
        public bool ReleaseLockOnStageEnd { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Variable", "Lock Timeout", Order = 15, Default = "1.00:00:00", Group = "Options", UseSmallInputBox = true, Type = PlugInPropertyType.TimeSpan, TimeSpanUnits = "Seconds,Minutes,Hours", Description = "Maximum time to wait for a locked server variable to become available for writing. Default is 24 hours.")]
        [VisibilityRule(nameof(AcquireBuildWriteLock), PlugInRuleOperator.EqualTo, "True")]
        public TimeSpan Timeout { get; set; }

        [DataMember(Order = 7)]
        [PlugInProperty("Variable", "Lock Retry Delay\n(in seconds)", Order = 17, Default = "3", Group = "Options", UseSmallInputBox = true, Validation = PluginValidationType.PositiveInteger, Type = PlugInPropertyType.Numeric, Description = "The number of seconds to wait before retrying if server variable is locked for writing. Default is 3 seconds.")]
        [VisibilityRule(nameof(AcquireBuildWriteLock), PlugInRuleOperator.EqualTo, "True")]
        public int LockRetryDelay
        {
            get
            {
                // Handles a field that was never set (null) as well as values below 1, returning 3
                // in both cases.
                if (!_lockRetryDelay.HasValue || _lockRetryDelay.Value < 1)
                {
                    _lockRetryDelay = 3;
                }

                return _lockRetryDelay.Value;
            }
            set
            {
                // Out-of-range input such as 0 or -5 is stored as 3 rather than rejected.
                if (value < 1)
                {
                    value = 3;
                }

                _lockRetryDelay = value;
            }
        }

        [DataMember(Order = 8)]
        [PlugInProperty("Variable", "Verbose logging", Group = "Options", Order = 18, Type = PlugInPropertyType.Boolean)]
        public bool Verbose { get; set; }

        /// <summary>
        /// Executes the build action.
        /// </summary>
        /// <returns>True if the build action executes successfully, otherwise false.</returns>
        public bool Execute(IBuildSteppingContext context)
        {
            try
            {
                ServerActionWithLockResult result;

                if (AcquireBuildWriteLock)
                {
                    // The deadline is fixed once from the local clock. For example, a 2-hour
                    // Timeout starting at 10:00 gives 12:00, and the date is added to the text
                    // only when the deadline falls on another day.
                    var numberOfSecondsTimeout = Timeout.TotalSeconds;
                    var timeOut = DateTime.Now.AddSeconds(numberOfSecondsTimeout);
                    var timeOutStr = timeOut.ToLongTimeString();
                    if (timeOut.Date != DateTime.Now.Date)
                    {
                        timeOutStr += " on " + timeOut.ToShortDateString();
                    }

                    timeOutStr += " (server time).";

                    string wroteMessage = null;
                    Stopwatch elapsed = null;
                    // Only the first request receives the Verbose setting. Every retry after it
                    // passes false.
                    bool verbose = Verbose;

                    while (true)
                    {
                        // Checked before each request, so an attempt can start just before the
                        // deadline. A passed deadline ends the step with an error.
                        if (DateTime.Now > timeOut)
                        {
                            var timeoutStr = Timeout.ToHumanizedSummary(TimeFormat.Default);
                            var timeOutMessage = "Unable to lock server variable " + Variable + " because it is already locked for writing. Lock timeout of " + timeoutStr + " has expired at " + timeOutStr;
                            context.SendLogMessage(new Message(MessageStatusType.Error, timeOutMessage));
                            return false;
                        }

                        result = context.GetServerVariableValue(Variable, ExpandVariableValue, verbose, lockForWriting: AcquireBuildWriteLock, releaseLockOnStageEnd: ReleaseLockOnStageEnd);
                        verbose = false;

                        // Only a failure caused by a lock leads to a retry. Success, or any other
                        // failure, leaves the loop.
                        var retry = !result.Success && result.Locked;
                        if (retry)
                        {
                            // The stopwatch starts on the first lock failure and drives the
                            // periodic progress message below.
                            elapsed ??= Stopwatch.StartNew();
                            var retryInMilliSeconds = LockRetryDelay * 1000;
                            var retryMessage = string.Format("{0} Will retry every {1} seconds until {2} on {3} (server time)", result.LockedMessage, LockRetryDelay, timeOut.ToLongTimeString(), timeOut.ToShortDateString());
                            // A retry message is logged only when its text differs from the last
                            // one written, for example when LockedMessage changes, so identical
                            // lines are not repeated on every attempt.
                            if (retryMessage != wroteMessage)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Information, retryMessage));
                                wroteMessage = retryMessage;
                            }
                            else
                            {
                                // Otherwise a progress line is written when the whole elapsed
                                // seconds are a multiple of ten delays. With the default 3-second
                                // delay that is 30, 60 and so on, but the check runs only once per
                                // attempt, so it fires only when an attempt lands on such a
                                // second.
                                if (Math.Floor(elapsed.Elapsed.TotalSeconds) % (LockRetryDelay * 10) == 0)
                                {
                                    context.SendLogMessage(new Message(MessageStatusType.Information, $"Still retrying to get write lock after {Math.Floor(elapsed.Elapsed.TotalSeconds)} seconds"));
                                }
                            }

                            // Blocks the thread for the full delay, and the deadline is not
                            // checked while sleeping.
                            Thread.Sleep(retryInMilliSeconds);
                        }

                        if (!retry) break;
                    }
                }
                else
                {
                    // Without locking there is a single request and no retry.
                    result = context.GetServerVariableValue(Variable, ExpandVariableValue, Verbose, lockForWriting: false);
                }

                // Messages from the final request are logged whatever the outcome.
                foreach (var message in result.Messages)
                {
                    context.SendLogMessage(message);
                }

                if (!result.Success)
                {
                    return false;
                }

                // A null value is logged as a warning but still fails the step.
                if (result.MaskedReturnValue == null)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, "Server variable '" + Variable + "' is null."));
                    return false;
                }

                var value = result.MaskedReturnValue.Value;
                var maskedValue = result.MaskedReturnValue.MaskedValue;

                // Both the plain value and its masked form are passed to the setter, and its
                // messages are logged.
                var (buildSuccess, messages) = context.SetBuildVariable(Variable, value, maskedValue, verbose: Verbose);
                var success = buildSuccess;
                foreach (var message in messages)
                {
                    context.SendLogMessage(message);
                }

                // The parent variable is synchronised only when the build variable was set and
                // synchronisation is not skipped. The step then returns the parent result.
                if (!success || SkipSynchronisationOfAgentNamespace)
                {
                    return success;
                }

                var (parentSuccess, parentMessages) = context.SetBuildParentVariable(Variable, value, maskedValue, verbose: Verbose);
                success = parentSuccess;

                foreach (var message in parentMessages)
                {
                    context.SendLogMessage(message);
                }

                return success;
            }
            catch (Exception ex)
            {
                // Any exception is logged by its message only and fails the step instead of
                // propagating.
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
                return false;
            }
        }
    }
}
