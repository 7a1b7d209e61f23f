/*
 * Lists the day patterns a daily trigger schedule can use.
 */
namespace Continua.Modules.Builds.Triggers.PlugIns;

public enum DailySchedule
{
    EveryDay,
    EverySoManyDays,
    WeekDaysOnly,
    WeekendDaysOnly
}
