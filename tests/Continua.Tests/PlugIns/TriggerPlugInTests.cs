using System;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Xunit;

namespace Continua.Tests.PlugIns
{
    /// <summary>
    /// The time triggers as the trigger monitor checks them: the plug-in is read back from its stored
    /// settings and executed against a TriggerExecutionContext built as TriggerInfo builds it. Times are
    /// written in local time (the plug-ins compare in local time) and handed over in UTC.
    /// Wednesday 1 May 2024 is the reference day.
    /// </summary>
    public class TriggerPlugInTests
    {
        public TriggerPlugInTests()
        {
            TriggerPlugInRegistration.Register();
        }

        /// <param name="now">Time of the check, hours after Wednesday 00:00 (96 = Sunday 00:00).</param>
        /// <param name="lastTriggered">Hours after Wednesday 00:00, or null for never.</param>
        /// <param name="modified">Hours after Wednesday 00:00 of the last change of the trigger.</param>
        [Theory]
        [InlineData(DailySchedule.EveryDay, 1, 10, null, -48, true)]
        [InlineData(DailySchedule.EveryDay, 1, 8, null, -48, false)]
        [InlineData(DailySchedule.EveryDay, 1, 10, 9.5, -48, false)]
        [InlineData(DailySchedule.EveryDay, 1, 10, -14.5, -48, true)]
        [InlineData(DailySchedule.EveryDay, 1, 10, null, 9.5, false)]
        [InlineData(DailySchedule.WeekDaysOnly, 1, 82, null, -48, false)]
        [InlineData(DailySchedule.WeekendDaysOnly, 1, 82, null, -48, true)]
        [InlineData(DailySchedule.EverySoManyDays, 3, 10, -38.5, -72, false)]
        [InlineData(DailySchedule.EverySoManyDays, 3, 10, -62.5, -72, true)]
        public void DailyFiresOncePastItsTimeOnTheDaysOfItsSchedule(DailySchedule repeat, int interval, double now, double? lastTriggered, double modified, bool fires)
        {
            var plugIn = Stored(new DailyTriggerPlugIn { Time = Local(9), Repeat = repeat, RepeatInterval = interval });

            Assert.Equal(fires, plugIn.Execute(Context(now, lastTriggered, modified)));
        }

        /// <summary>
        /// Every two weeks on Monday and Wednesday, weeks starting on Monday.
        /// </summary>
        [Theory]
        [InlineData(10, null, -48, true)]
        [InlineData(34, null, -48, false)]
        [InlineData(8, null, -48, false)]
        [InlineData(10, -38.0, -100, true)]
        [InlineData(10, -158.0, -200, false)]
        [InlineData(10, -326.0, -400, true)]
        [InlineData(10, 9.5, -48, false)]
        [InlineData(130, -39.0, -100, false)]
        public void WeeklyFiresOnItsDaysEveryNthWeek(double now, double? lastTriggered, double modified, bool fires)
        {
            var plugIn = Stored(new WeeklyTriggerPlugIn { Time = Local(9), Day = new[] { DayOfWeek.Monday, DayOfWeek.Wednesday }, RunEvery = 2, StartsOn = WeeklyTriggerPlugIn.WeekStart.Monday });

            Assert.Equal(fires, plugIn.Execute(Context(now, lastTriggered, modified)));
        }

        /// <param name="day">The day of May 2024 (or of June 2024 when above 31, as day - 31).</param>
        [Theory]
        [InlineData(MonthlySchedule.OnDayNumber, 14, DayOfWeek.Monday, 14, true)]
        [InlineData(MonthlySchedule.OnDayNumber, 14, DayOfWeek.Monday, 15, false)]
        [InlineData(MonthlySchedule.OnDayNumber, 31, DayOfWeek.Monday, 31 + 30, true)]
        [InlineData(MonthlySchedule.OnDayNumber, 31, DayOfWeek.Monday, 31 + 29, false)]
        [InlineData(MonthlySchedule.OnTheSecond, 0, DayOfWeek.Tuesday, 14, true)]
        [InlineData(MonthlySchedule.OnTheSecond, 0, DayOfWeek.Tuesday, 7, false)]
        [InlineData(MonthlySchedule.OnTheLast, 0, DayOfWeek.Friday, 31, true)]
        [InlineData(MonthlySchedule.OnTheLast, 0, DayOfWeek.Friday, 24, false)]
        public void MonthlyFiresOnItsDayOfTheMonth(MonthlySchedule repeat, int dayNumber, DayOfWeek day, int dayOfMay, bool fires)
        {
            var plugIn = Stored(new MonthlyTriggerPlugIn { Time = Local(9), Repeat = repeat, DayNumber = dayNumber, Day = day });

            Assert.Equal(fires, plugIn.Execute(Context((dayOfMay - 1) * 24 + 10, null, -48)));
        }

        /// <summary>
        /// Every hour; the corrected time is the start of the interval the build stands for.
        /// </summary>
        [Theory]
        [InlineData(TriggerStartType.OnSave, null, 9.5, false, true, 9.5)]
        [InlineData(TriggerStartType.WaitOneIntervalOnSave, null, 9.5, false, false, null)]
        [InlineData(TriggerStartType.WaitOneIntervalOnSave, null, 8.75, false, true, 9.75)]
        [InlineData(TriggerStartType.OnSave, 9.25, 1, false, false, null)]
        [InlineData(TriggerStartType.OnSave, 7.5, 1, false, true, 9.5)]
        [InlineData(TriggerStartType.OnSave, 7.5, 1, true, false, null)]
        public void PeriodicFiresOncePerIntervalSinceItLastFired(TriggerStartType start, double? lastTriggered, double modified, bool onlyInTheMorning, bool fires, double? corrected)
        {
            var plugIn = Stored(new PeriodicTriggerPlugIn
            {
                Interval = TimeSpan.FromHours(1), StartTrigger = start,
                TriggerOnlyBetweenSpecifiedTimes = onlyInTheMorning, TriggerEnabledFrom = Local(6), TriggerDisabledFrom = Local(10)
            });

            Assert.Equal(fires, plugIn.Execute(Context(10.1, lastTriggered, modified)));
            Assert.Equal(corrected == null ? (DateTime?)null : Local(corrected.Value).ToUniversalTime(), plugIn.CorrectedLastTriggeredTime);
        }

        /// <summary>
        /// An interval of zero that has fired before: the check ends (and fires) instead of hanging.
        /// </summary>
        [Fact]
        public void PeriodicWithAZeroIntervalEndsItsCheck()
        {
            var plugIn = Stored(new PeriodicTriggerPlugIn { Interval = TimeSpan.Zero, StartTrigger = TriggerStartType.OnSave });

            var check = System.Threading.Tasks.Task.Run(() => plugIn.Execute(Context(10.1, 7.5, 1)));
            Assert.True(check.Wait(TimeSpan.FromSeconds(10)));
            Assert.True(check.Result);
        }

        [Theory]
        [InlineData(9, null, false)]
        [InlineData(11, null, true)]
        [InlineData(11, 10.5, false)]
        public void OnceOffFiresOnceAfterItsMoment(double now, double? lastTriggered, bool fires)
        {
            var plugIn = Stored(new OnceOffTriggerPlugIn { DateTime = Local(10) });

            Assert.Equal(fires, plugIn.Execute(Context(now, lastTriggered, -1)));
        }

        /// <summary>
        /// The plug-in as the trigger reads it from its data: its settings stored and read back.
        /// </summary>
        private static IExecutableTriggerPlugin Stored(TriggerPlugIn plugIn)
        {
            var stored = new TriggerData { PlugIn = plugIn }.PlugInString;
            return (IExecutableTriggerPlugin)new TriggerData { PlugInString = stored }.PlugIn;
        }

        private static ITriggerExecutionContext Context(double now, double? lastTriggered, double modified)
        {
            var context = new TriggerExecutionContext(lastTriggered == null ? (DateTime?)null : Local(lastTriggered.Value).ToUniversalTime(),
                Local(modified).ToUniversalTime(), "Nightly", lastTriggered != null);
            context.Time = Local(now).ToUniversalTime();
            return context;
        }

        private static DateTime Local(double hoursAfterWednesday) => new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Local).AddHours(hoursAfterWednesday);
    }
}
