/*
 * Decides on each check whether a daily build should fire, comparing the context's current time
 * with the configured time of day, both in local time. Execute runs its guards in a fixed order.
 * It skips if the trigger already fired today with no edit since, and skips if the trigger was
 * edited today after the scheduled time. Otherwise Repeat decides whether today qualifies, and the
 * current time of day must be past Time. GetDescription turns the same Time, Repeat and
 * RepeatInterval properties into readable text.
 */
using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    /// <summary>
    /// Triggers a build daily.
    /// </summary>
    [PlugIn("Time", "Daily", HelpUrlKey = "DailyTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [Serializable]
    public class DailyTriggerPlugIn : TriggerPlugIn, IExecutableTriggerPlugin
    {
        /// <summary>
        /// Backing field for Time. It is only written through the setter, so it always holds the
        /// value EnsureUTCTime returned.
        /// </summary>
        private DateTime _time;

        /// <summary>
        /// Gets or sets the time to trigger the build.
        /// </summary>
        /// <value>
        /// The time.
        /// </value>
        [PlugInProperty("General", "Time", Description = "When to trigger the build.", Type = PlugInPropertyType.Time, IsRequired = true, Default = "")]
        public DateTime Time
        {
            get
            {
                return _time;
            }
            set
            {
                // Execute reads this value back through ToLocalTime, so a new or changed Time is
                // compared in local time.
                _time = value.EnsureUTCTime("Time");
            }
        }

        /// <summary>
        /// Gets or sets the daily schedule.
        /// </summary>
        /// <value>
        /// The schedule.
        /// </value>
        [PlugInProperty("General", "Repeat", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public DailySchedule Repeat { get; set; }

        /// <summary>
        /// Gets or sets the repeat interval.
        /// </summary>
        /// <value>
        /// The repeat interval.
        /// </value>
        [PlugInProperty("General", "Frequency", IsRequired = true, Default = "1", Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger)]
        [VisibilityRule("Repeat", PlugInRuleOperator.EqualTo, "EverySoManyDays")]
        public int RepeatInterval { get; set; }

        public override bool ExecuteAsynchronously
        {
            get { return false; }
        }

        /// <summary>
        /// Executes the trigger plugin to check if it should trigger the build.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public bool Execute(ITriggerExecutionContext context)
        {
            var triggeredTime = context.Time.ToLocalTime();
            // A last trigger counts only if it came after the last edit; otherwise it is null and
            // the trigger acts as if it had never fired. The null case skips the same-day guard
            // below and lets EverySoManyDays run at once.
            var lastTriggered = context.TriggeredSinceModification ? context.LastTriggered : null;
            // The log text uses the unfiltered LastTriggered, so it can show a run that the checks
            // below ignore.
            string lastTriggeredString = context.LastTriggered == null ? "{never}" : context.LastTriggered.Value.ToLocalTime().ToString();
            string lastChanged = context.LastModified.ToLocalTime().ToString();

            Log.Write.Debug("Daily Trigger", "Checking daily trigger '{0}'. Trigger time is {1}. Repeating {2}. Last triggered at {3}. Last modified at {4}. Current local date time is {5}. Day of week is {6}. Last triggered since modification = {7}", context.TriggerName, Time.ToLocalTime(), Repeat, lastTriggeredString, lastChanged, triggeredTime, triggeredTime.DayOfWeek, lastTriggered);


            // Blocks a second run on the same local date. For example, with a last trigger today
            // at 09:05 and the last edit yesterday, the dates match and the edit is earlier, so
            // this returns false until tomorrow.
            if (lastTriggered != null)
            {
                //Dont run if already ran today and no changed since last run.
                if (lastTriggered.Value.ToLocalTime().Date == triggeredTime.Date && context.LastModified.ToLocalTime() < lastTriggered.Value.ToLocalTime())
                    return false;
            }


            // The guard after this log stops a run when the trigger was edited today after its
            // scheduled time. With Time 09:00 and an edit at 10:30 today, 09:00 < 10:30 gives
            // false. On the next date the check no longer matches.
            Log.Write.Debug("Daily Trigger", "Daily trigger '{0}' was not already triggered today. Trigger time is {1}. Repeating {2}. Last triggered at {3}. Last modified at {4}. Current local date time is {5}. Day of week is {6}. Last triggered since modification = {7}", context.TriggerName, Time.ToLocalTime(), Repeat, lastTriggeredString, lastChanged, triggeredTime, triggeredTime.DayOfWeek, lastTriggered);

            //Dont run if config was changed today after the scheduled time.
            if (context.LastModified.ToLocalTime().Date == triggeredTime.Date && Time.ToLocalTime().TimeOfDay < context.LastModified.ToLocalTime().TimeOfDay)
                return false;

            Log.Write.Debug("Daily Trigger", "Daily trigger '{0}' was not modified after the trigger time. Trigger time is {1}. Repeating {2}. Last triggered at {3}. Last modified at {4}. Current local date time is {5}. Day of week is {6}. Last triggered since modification = {7}", context.TriggerName, Time.ToLocalTime(), Repeat, lastTriggeredString, lastChanged, triggeredTime, triggeredTime.DayOfWeek, lastTriggered);


            // Used only in the final log message: the last trigger if there is one, else the last
            // edit.
            DateTime? lastRunTime = lastTriggered ?? context.LastModified;

            bool runToday = false;
            // A Repeat value not listed in these cases leaves runToday false, so the build never
            // runs.
            switch (Repeat)
            {
                case DailySchedule.EveryDay:
                    runToday = true;
                    break;
                case DailySchedule.EverySoManyDays:
                    // Compares calendar dates, so time of day does not count. With RepeatInterval
                    // 3, a last trigger on Monday and a check on Thursday, 3 >= 3 and it runs. On
                    // Wednesday it is 2 and it does not.
                    if (lastTriggered == null || ((triggeredTime.Date - lastTriggered.Value.ToLocalTime().Date).TotalDays >= RepeatInterval))
                        runToday = true;
                    break;
                case DailySchedule.WeekDaysOnly:
                    // The day of week comes from the local check time, not from UTC.
                    if (triggeredTime.DayOfWeek != DayOfWeek.Saturday && triggeredTime.DayOfWeek != DayOfWeek.Sunday)
                        runToday = true;
                    break;
                case DailySchedule.WeekendDaysOnly:
                    if (triggeredTime.DayOfWeek == DayOfWeek.Saturday || triggeredTime.DayOfWeek == DayOfWeek.Sunday)
                        runToday = true;
                    break;
            }
            // The comparison is strict, so a check at exactly the scheduled time does not fire;
            // the first check after it does. The same-day guard above then stops further runs that
            // day.
            bool shouldRun = runToday && Time.ToLocalTime().TimeOfDay < triggeredTime.TimeOfDay;

            Log.Write.Debug("Daily Trigger", "{0} daily trigger '{1}'. Trigger time is {2}. Repeating {3}. Last triggered at {4}. Last modified at {5}. Current local date time is {6}. Day of week is {7}. Last triggered or modified at {8}. Last triggered since modification = {9}. Run today is {10}."
                , shouldRun ? "Running" : "Not running"
                , context.TriggerName
                , Time.ToLocalTime()
                , Repeat
                , lastTriggeredString
                , lastChanged
                , triggeredTime
                , triggeredTime.DayOfWeek
                , lastRunTime == null ? "{never}" : lastRunTime.Value.ToLocalTime().ToString()
                , lastTriggered
                , runToday);

            return shouldRun;
        }

        public override string GetDescription(ITriggerDescriptionContext context)
        {
            // The 'Z' is literal text, so Time is written as stored with no conversion.
            string time = Time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

            switch (Repeat)
            {
                case DailySchedule.EverySoManyDays:
                    // An interval of 1 or less reads as "every day" instead of "every 1 days".
                    return RepeatInterval > 1 ? string.Format("Trigger build at <(T){0}> every {1} days.", time, RepeatInterval)
                                              : string.Format("Trigger build at <(T){0}> every day.", time);
                case DailySchedule.WeekendDaysOnly:
                    return string.Format("Trigger build at <(T){0}> every Saturday and Sunday.", time);
                default:
                    // Other Repeat values use the enum name, split by DeCamelCase, as the schedule
                    // wording.
                    string schedule = Enum.GetName(typeof(DailySchedule), Repeat).DeCamelCase(CaseChangeType.None);
                    return string.Format("Trigger build at <(T){0}> {1}.", time, schedule);
            }
        }

        public override string Name
        {
            get
            {
                return "Daily Trigger";
            }
        }
    }
}
