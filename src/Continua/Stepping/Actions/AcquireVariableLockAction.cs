/*
 * Takes a write lock on a named server variable for the running build, waiting while another
 * holder keeps it locked. Execute works out a deadline from Timeout, then calls
 * AcquireServerVariableLock in a loop; a result that failed because the variable is locked leads
 * to a sleep of LockRetryDelay seconds and another try. Any other outcome ends the loop and
 * returns its success flag. Progress is logged only when the lock message changes or at intervals,
 * and any exception is logged and turned into a false result.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;
using Action = Continua.Stepping.Common.Action;
using Continua.Stepping.Variables;

namespace Continua.Stepping.Actions
{
    [DataContract]
    [PlugIn("Miscellaneous", "Acquire Variable Lock", DefaultInstanceName = "Acquire Variable Lock [${Variable}]", HelpUrlKey = "AcquireVariableLockActionHelp", HelpUrlResource = "Continua.Stepping.ActionResources")]
    public class AcquireVariableLockAction : Action, IExecutable<IBuildSteppingContext>
    {
        /// <summary>
        /// Nullable so that an unset or invalid delay can be told apart and replaced with the
        /// 3-second default when read.
        /// </summary>
        private int? _lockRetryDelay;

        public AcquireVariableLockAction()
        {
            // Gives a new instance a 24-hour wait, matching the property's declared default, when
            // nothing has set Timeout yet.
            if (Timeout == TimeSpan.Zero)
            {
                Timeout = TimeSpan.FromHours(24);
            }
        }

        [DataMember(Order = 1)]
        [PlugInProperty("Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameTypeValueOptionsGetter), Order = 10, IsRequired = true, UseSmallInputBox = true, Description = "Select the name of the server variable to lock for writing. Write lock will be automatically released at the end of the build regardless of build result")]
        public string Variable { get; set; }
        
        [DataMember(Order = 2)]
        [PlugInProperty("Variable", "Release write lock at end of stage", Order=14, Type=PlugInPropertyType.Boolean, Group ="Options", Description = "Write lock will be automatically released at the end of the stage regardless of stage result" )]
        public bool ReleaseLockOnStageEnd { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Variable", "Lock Timeout", Order=15, Type = PlugInPropertyType.TimeSpan, Default = "1.00:00:00", Group = "Options", TimeSpanUnits = "Seconds,Minutes,Hours", UseSmallInputBox = true, Description = "Maximum time to wait for a locked server variable to become available for writing. Default is 24 hours.")]

        public TimeSpan Timeout { get; set; }
        [DataMember(Order = 4)]
        [PlugInProperty("Variable", "Lock Retry Delay\n(in seconds)", Order=17, Type = PlugInPropertyType.Numeric, Default="3", Group = "Options", UseSmallInputBox = true, Description = "The number of seconds to wait before retrying if server variable is locked for writing. Default is 3 seconds.", Validation = PluginValidationType.PositiveInteger)]
        public int LockRetryDelay { get
            {
                // The getter also repairs the stored value: an unset field, 0 or -5 all read back
                // as 3 and are kept as 3.
                if (!_lockRetryDelay.HasValue || _lockRetryDelay.Value < 1)
                {
                    _lockRetryDelay = 3;
                }
                return _lockRetryDelay.Value;
            }
            set
            {
                // Values below 1 are stored as 3, so every retry waits at least one second.
                if (value < 1)
                {
                    value = 3;
                }

                _lockRetryDelay = value;
            }
        }

        [DataMember(Order = 5)]
        [PlugInProperty("Variable", "Verbose logging", Group="Options", Order=18, Type=PlugInPropertyType.Boolean)]
        public bool Verbose { get; set; }

        public bool Execute(IBuildSteppingContext context)
        {
            try
            {
                // The deadline uses local server time; with the default Timeout of 1.00:00:00, a
                // start at 10:00 gives a deadline of 10:00 the next day.
                var end = DateTime.Now.AddSeconds(Timeout.TotalSeconds);
                var endTime = end.ToLongTimeString();
                // The date is appended only when the deadline falls on a different calendar day
                // from now.
                if (end.Date != DateTime.Now.Date)
                {
                    endTime = endTime + " on " + end.ToShortDateString();
                }
                endTime += " (server time).";

                ServerActionWithLockResult result;
                bool repeat;
                string lastMessage = null;
                Stopwatch watch = null;
                //if we've timed out don't try this again, exit out
                var verbose = Verbose;
                do
                {
                    // The deadline is checked before every attempt, so the loop gives up without
                    // making a further call once it has passed.
                    if (DateTime.Now > end)
                    {
                        var formattedTimeout = TimeSpanExtensions.ToHumanizedSummary(Timeout);
                        var message = "Unable to lock server variable " + Variable + " because it is already locked for writing. Lock timeout of " + formattedTimeout + " has expired at " +  endTime;
                        context.SendLogMessage(new Message(MessageStatusType.Error, message), false);
                        return false;
                    }

                    // Verbose output is requested only on the first attempt, and the next line
                    // clears the flag so retries stay quiet.
                    result = context.AcquireServerVariableLock(Variable, verbose, false, ReleaseLockOnStageEnd);
                    verbose = false;
                    // Retry only when the call failed because the variable is locked; a failure
                    // for any other reason leaves the loop and returns false.
                    repeat = !result.Success && result.Locked;
                    if (repeat)
                    {
                        if (watch == null)
                        {
                            // Started at the first locked result, so the reminder below counts
                            // seconds spent retrying rather than since the action began.
                            watch = Stopwatch.StartNew();
                        }
                        var retryInMS = LockRetryDelay*1000;
                        // LockedMessage can differ between attempts, and the text is logged again
                        // only when it changes.
                        var newMessage = $"{result.LockedMessage} Will retry every {LockRetryDelay} seconds until {end.ToLongTimeString()} on {end.ToShortDateString()} (server time)";
                        if (newMessage != lastMessage)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Information, newMessage), false);
                            lastMessage = newMessage;
                        }
                        else
                        {
                            //just a reminder we're still working on it, this only logs every 10 times through
                            if (Math.Floor((watch.Elapsed).TotalSeconds)%(LockRetryDelay*10) == 0 )
                            {
                                // Fires when the whole elapsed seconds are an exact multiple of
                                // ten delays; with a 3-second delay that is at 30, 60, 90 seconds
                                // and so on.
                                context.SendLogMessage(new Message(MessageStatusType.Information, "Still retrying to get write lock after " +  Math.Floor((watch.Elapsed).TotalSeconds) + " seconds"), false);
                            }
                        }
                        Thread.Sleep(retryInMS);
                    }
                } while (repeat);

                // Messages from the final attempt are forwarded whether it succeeded or failed for
                // a reason other than the lock.
                foreach (var message in result.Messages)
                {
                    context.SendLogMessage(message,false);
                }

                return result.Success;
            }
            catch (Exception e)
            {
                // Errors from the context or from formatting are logged rather than thrown, and
                // the action reports failure.
                context.SendLogMessage(new Message(MessageStatusType.Error, e.Message), false);
                return false;
            }
        }
    }
}
