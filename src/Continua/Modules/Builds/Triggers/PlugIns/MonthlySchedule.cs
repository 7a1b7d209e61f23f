/*
 * Lists how a monthly schedule picks its day: number, ordinal or last.
 */
namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum MonthlySchedule
{
    OnDayNumber,
    OnTheFirst,
    OnTheSecond,
    OnTheThird,
    OnTheFourth,
    OnTheLast
}
