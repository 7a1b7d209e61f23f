/*
 * Selects a time window for configuration metrics; All is zero, the default.
 */
namespace Continua.Modules.Builds.Common
{
    public enum ConfigMetricsPeriod
    {
        All = 0,
        Today,
        LastWeek,
        LastMonth,
        LastQuarter,
        LastYear
    }
}
