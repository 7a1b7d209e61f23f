using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Triggers.PlugIns
{
    /// <summary>
    /// Triggers a build monthly.
    /// </summary>
    [PlugIn("Time", "Monthly", HelpUrlKey = "MonthlyTriggerHelp", HelpUrlResource = "Continua.Modules.Builds.Resources")]
    [Serializable]
    public class MonthlyTriggerPlugIn : TriggerPlugIn, IExecutableTriggerPlugin
    {
        /// <summary>
        /// Kept in UTC by the setter. Only its local time of day matters when deciding to run.
        /// </summary>
        private DateTime _time;

        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        /// <value>
        /// The time.
        /// </value>
        [PlugInProperty("General", "Time", Description = "When to trigger the build.", Type = PlugInPropertyType.Time)]
        public DateTime Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = value.EnsureUTCTime("Time");
            }
        }

        /// <summary>
        /// Gets or sets the schedule.
        /// </summary>
        /// <value>
        /// The schedule.
        /// </value>
        [PlugInProperty("General", "Repeat", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public MonthlySchedule Repeat { get; set; }

        /// <summary>
        /// Gets or sets the day number.
        /// </summary>
        /// <value>
        /// The day number.
        /// </value>
        [PlugInProperty("General", "Day Number", IsRequired = true, Type = PlugInPropertyType.Numeric, Description = "The day of the month to trigger the build. If a month does not include the date then it will run on the last day of the month. eg. the 31st of Sept will run on the 30th.", Validation = PluginValidationType.DayOfMonth)]
        [VisibilityRule("Repeat", PlugInRuleOperator.EqualTo, "OnDayNumber")]
        public int DayNumber { get; set; }

        /// <summary>
        /// Gets or sets the day.
        /// </summary>
        /// <value>
        /// The day.
        /// </value>
        [PlugInProperty("General", "Day", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [VisibilityRule("Repeat", PlugInRuleOperator.NotEqualTo, "OnDayNumber")]
        public DayOfWeek Day { get; set; }

        public override bool ExecuteAsynchronously
        {
            get { return false; }
        }

        public bool Execute(ITriggerExecutionContext context)
        {
            var triggered = context.Time.ToLocalTime();
            // Triggers from before the last config change are ignored, so an edit allows another
            // run on the same day.
            var lastTriggered = context.TriggeredSinceModification ? context.LastTriggered : null;

            //Dont run if already ran today and no changed since last run.
            if (lastTriggered != null)
            {
                // Blocks a second run on the same local date, unless the config changed after that
                // run.
                if (lastTriggered.Value.ToLocalTime().Date == triggered.Date && context.LastModified.ToLocalTime() < lastTriggered.Value.ToLocalTime())
                    return false;
            }

            //Dont run if already ran today and config was changed after the scheduled time.
            if (lastTriggered != null && lastTriggered.Value.ToLocalTime().Date == triggered.Date && Time.ToLocalTime().TimeOfDay < context.LastModified.ToLocalTime().TimeOfDay)
                return false;

            // Set only when today's local date matches the chosen schedule. The time-of-day check
            // comes after.
            bool runMonth = false;
            if (Repeat == MonthlySchedule.OnDayNumber)
            {
                if (triggered.Day == DayNumber)
                {
                    runMonth = true;
                }
                else
                {
                    //check for the last day of the month if give date is more than month day count
                    int daysInMonth = DateTime.DaysInMonth(triggered.Year, triggered.Month);
                    // A day number past the month's length falls back to the last day. For
                    // example, 31 in a 30-day month runs on the 30th, and 30 in February runs on
                    // the 28th or 29th.
                    if (triggered.Day == daysInMonth && DayNumber > daysInMonth)
                        runMonth = true;
                }
            }
            else if (Repeat == MonthlySchedule.OnTheLast)
            {
                // Takes the first occurrence of Day in the next month and steps back 7 days, which
                // gives the last occurrence in this month. This holds for months with four or five
                // of that weekday.
                DateTime lastDayOfMonth = DayOccurrence(triggered.AddMonths(1).Year, triggered.AddMonths(1).Month, Day, 1);

                if (lastDayOfMonth.AddDays(-7) == triggered.Date)
                    runMonth = true;
            }
            else
            {
                int number = 0;
                switch (Repeat)
                {
                    case MonthlySchedule.OnTheFirst:
                        number = 1;
                        break;
                    case MonthlySchedule.OnTheSecond:
                        number = 2;
                        break;
                    case MonthlySchedule.OnTheThird:
                        number = 3;
                        break;
                    case MonthlySchedule.OnTheFourth:
                        number = 4;
                        break;
                }

                // Stays 0 for any schedule not listed, so no run happens.
                if (number != 0)
                {
                    var date = DayOccurrence(triggered.Year, triggered.Month, Day, number);
                    if (date == triggered.Date)
                        runMonth = true;
                }
            }

            if (!runMonth)
                return false;

            // The time of day must be strictly past the scheduled local time.
            return Time.ToLocalTime().TimeOfDay < triggered.TimeOfDay;
        }

        public override string GetDescription(ITriggerDescriptionContext context)
        {
            string time = Time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

            switch (Repeat)
            {
                case MonthlySchedule.OnDayNumber:
                    return string.Format("Trigger build at <(T){0}> on day {1} of the month.", time, DayNumber);
                default:
                    string schedule = Enum.GetName(typeof(MonthlySchedule), Repeat).DeCamelCase(CaseChangeType.None);
                    string day = Enum.GetName(typeof(DayOfWeek), Day);
                    // Built from enum names, so renaming a MonthlySchedule or DayOfWeek member
                    // changes the description.
                    return "Trigger build at <(T)" + time + "> " + schedule + " " + day + " of the month.";
            }
        }

        /// <summary>
        /// Returns the date of first, second, third or fourth occurrence of a named day in a year/month.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="month">The month.</param>
        /// <param name="day">The day of the week.</param>
        /// <param name="occurrenceNumber">The occurrence number.</param>
        /// <returns></returns>
        private static DateTime DayOccurrence(int year, int month, DayOfWeek day, int occurrenceNumber)
        {
            var firstDay = new DateTime(year, month, 1);
            // The first term is the offset, in 0 to 6 days, to the first matching weekday. For
            // example, if the 1st is a Wednesday (3) and Day is Monday (1), then (7 - 2) % 7 = 5,
            // giving the 6th. Each extra occurrence adds 7 days. A result past the month end rolls
            // into the next month.
            return firstDay.AddDays((7 - (((int)firstDay.DayOfWeek) - ((int)day))) % 7).AddDays(7 * (occurrenceNumber - 1));
        }

        public override string Name
        {
            get
            {
                return "Monthly Trigger";
            }
        }
    }
}
