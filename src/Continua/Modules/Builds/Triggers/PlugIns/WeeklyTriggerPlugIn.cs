/*
 * Weekly time trigger plug-in. On each check, Execute decides whether a build should start now,
 * based on a local time of day, the selected weekdays and a week interval. It applies its checks
 * in order: an earlier run the same day, an edit made today after the trigger time, too few weeks
 * since the previous run or edit, and finally whether today is selected and the time has passed.
 * NumberOfWeeks counts weeks using StartsOn to place week boundaries, and GetDescription renders
 * the settings as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    [PlugIn(
        "Time",
        "Weekly",
        HelpUrlKey = "WeeklyTriggerHelp",
        HelpUrlResource = "Continua.Modules.Builds.Resources"
    )]
    [Serializable]
    public class WeeklyTriggerPlugIn : TriggerPlugIn, IExecutableTriggerPlugin
    {
        public enum WeekStart { Sunday, Monday }

        [PlugInProperty("General", "Time", Type = PlugInPropertyType.Time, IsRequired = true, Description = "When to trigger the build.")]
        public DateTime Time
        {
            get => _time;
            // Execute uses only the local time of day of this value and ignores the date part,
            // though GetDescription prints the full UTC value.
            set => _time = value.EnsureUTCTime("Time");
        }
        private DateTime _time;

        [PlugInProperty("General", "Day", Type = PlugInPropertyType.MultipleSelection,
            IsRequired = true,
            Description = "The days of the week to run your build.",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
        )]
        public DayOfWeek[] Day { get; set; }

        [PlugInProperty("General", "Frequency", Type = PlugInPropertyType.Numeric, Validation = PluginValidationType.PositiveInteger, IsRequired = true, Description = "Run the build every so many weeks.", Default = "1")]
        public int RunEvery { get; set; }

        [PlugInProperty("General", "Week Starts On", Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter)
        )]
        public WeekStart StartsOn { get; set; }
        
        public override bool ExecuteAsynchronously => false;

        public bool Execute(ITriggerExecutionContext context)
        {
            var localTime = context.Time.ToLocalTime();
            // When the context reports no trigger since the last modification, the earlier run is
            // ignored and the modification time becomes the reference point below.
            var lastRun = context.TriggeredSinceModification ? context.LastTriggered : null;
            var formattedLastRun = context.LastTriggered.HasValue ? context.LastTriggered.Value.ToLocalTime().ToString() : "{never}";
            var formattedLastModified = context.LastModified.ToLocalTime().ToString();

            Log.Write.Debug("Weekly Trigger", "Checking weekly trigger '{0}'. Trigger time is {1}. Last triggered at {2}. Last modified at {3}. Current local date time is {4}. Day of week is {5}. Last triggered since modification = {6}",
                context.TriggerName, Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);

            // If the last run time is for the same day and the last run time is after the build was last modified then don't run
            if (lastRun != null && lastRun.Value.ToLocalTime().Date == localTime.Date)
            {
                // A same-day run blocks only if it came after the last modification, so a trigger
                // edited since then may fire again today.
                if (context.LastModified.ToLocalTime() < lastRun.Value.ToLocalTime())
                    return false;
            }

            Log.Write.Debug("Weekly Trigger", "Weekly trigger '{0}' was not already triggered today. Trigger time is {1}. Last triggered at {2}. Last modified at {3}. Current local date time is {4}. Day of week is {5}. Last triggered  since modification = {6}",
                context.TriggerName, Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);

            if (context.LastModified.ToLocalTime().Date == localTime.Date)
            {
                // An edit made today after the trigger time suppresses today's run. For example,
                // saving at 14:00 a trigger set for 09:00 waits for the next selected day instead
                // of firing at once.
                if (Time.ToLocalTime().TimeOfDay < context.LastModified.ToLocalTime().TimeOfDay)
                    return false;
            }

            Log.Write.Debug("Weekly Trigger", "Weekly trigger '{0}' was not modified after the trigger time. Trigger time is {1}. Last triggered at {2}. Last modified at {3}. Current local date time is {4}. Day of week is {5}. Last triggered since modification = {6}",
                context.TriggerName, Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);

            var previousRun = lastRun ?? context.LastModified;

            // If the previous run was in an earlier week, check that it has been at least the configured number of weeks before allowing it to run
            if (previousRun != null)
            {
                // Zero weeks means the same week and is allowed, so several selected days in one
                // week can all fire. With RunEvery 2, a reference one week back gives 1 and
                // blocks, while one two weeks back gives 2 and passes.
                var weeksPassed = NumberOfWeeks(previousRun.ToLocalTime().Date, localTime.Date);
                if (weeksPassed > 0 && weeksPassed < RunEvery)
                    return false;
            }

            Log.Write.Debug("Weekly Trigger", "Weekly trigger '{0}' is set to run this week. Trigger time is {1}. Last triggered at {2}. Last modified at {3}. Current local date time is {4}. Day of week is {5}.  Last triggered since modification = {6}",
                context.TriggerName, Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);


            // Fires only when the current time is strictly past the trigger time of day on a
            // selected weekday; the same-day check above stops later checks that day from firing
            // again.
            if (Day.Contains(localTime.DayOfWeek))
            {
                var doRun = Time.ToLocalTime().TimeOfDay < localTime.TimeOfDay;
                Log.Write.Debug("Weekly Trigger", "{0} weekly trigger '{1}' as the specified time {2} passed. Trigger time is {3}. Last triggered at {4}. Last modified at {5}. Current local date time is {6}. Day of week is {7}. Last triggered since modification = {8}",
                    doRun ? "Running" : "Not running", context.TriggerName, doRun ? "has" : "has not", Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);
                return doRun;
            }

            Log.Write.Debug("Weekly Trigger", "Not running weekly trigger '{0}' as it is not set to run this day of the week. Trigger time is {1}. Last triggered at {2}. Last modified at {3}. Current local date time is {4}. Day of week is {5}. Last triggered since modification = {6}",
                context.TriggerName, Time.ToLocalTime(), formattedLastRun, formattedLastModified, localTime, localTime.DayOfWeek, lastRun);
            return false;
        }

        public override string GetDescription(ITriggerDescriptionContext context)
        {
            var days = Day ?? new DayOfWeek[0];

            // The time is embedded as a UTC ISO-8601 string inside a <(T)...> marker. RunEvery 1
            // reads "every week on", while 3 reads "every 3 weeks on".
            var trigger = $"Trigger build at <(T){Time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")}>" + $" every " + (RunEvery != 1 ? $"{RunEvery} weeks on " : "week on ");

            var description = $"{string.Join(", ", days.Select(x => Enum.GetName(typeof(DayOfWeek), x)))}.";

            // Replace last "," with "and" if more than one day is to be run
            if (description.LastIndexOf(',') >= 0)
            {
                // Both LastIndexOf calls see the original string, so the comma is replaced in
                // place: "Monday, Wednesday, Friday." becomes "Monday, Wednesday and Friday."
                description = description.Remove(description.LastIndexOf(','), 1).Insert(description.LastIndexOf(','), " and");
            }

            return trigger + description;
        }
        
        /// <summary>
        /// Counts the week boundaries crossed between two dates, where a boundary is the configured
        /// first weekday.
        /// </summary>
        private int NumberOfWeeks(DateTime dateFrom, DateTime dateTo)
        {
            var t = dateTo.Subtract(dateFrom);

            int startDirection;
            int endDirection;

            if (StartsOn == WeekStart.Sunday)
            {
                startDirection = (int) dateFrom.DayOfWeek;
                endDirection = (int) dateTo.DayOfWeek;
            }
            else
            {
                // Positions run from Monday 0 to Saturday 5, with Sunday moved to 7 so that it
                // stays last in a Monday-start week.
                startDirection = (int) dateFrom.DayOfWeek - 1;
                if (startDirection == -1)
                    startDirection = 7;
                endDirection = (int) dateTo.DayOfWeek - 1;
                if (endDirection == -1)
                    endDirection = 7;
            }

            // When the dates are under a week apart, a boundary was crossed only if the end falls
            // earlier in the week than the start, so Friday to Tuesday gives 1.
            if (t.Days < 7)
            {
                if (startDirection > endDirection)
                    return 1;
                return 0;
            }
            
            // The loop counts the multiples of 7 up to daysForCheck. In a Sunday-start week,
            // Saturday to the Sunday 8 days later gives 1 - 7 + 6 = 7, counted at 0 and 7, so 2.
            // Wednesday to the next Wednesday gives 3 and thus 1.
            var daysForCheck = t.Days - 7 + Math.Min(startDirection, 6);
            var weekendsLeft = 0;
            var counter = 0;
            while (counter <= daysForCheck)
            {
                counter += 7;
                weekendsLeft++;
            }

            return weekendsLeft;
        }

        public override string Name => "Weekly Trigger";
    }
}
