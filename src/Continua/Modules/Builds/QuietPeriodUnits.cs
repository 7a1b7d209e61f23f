/*
 * Units of a quiet period, with display descriptions for minute and second intervals.
 */
using System.ComponentModel;

public enum QuietPeriodUnits
{
    Default,
    [Description("Interval in Minutes")]
    Minutes,
    [Description("Interval in Seconds")]
    Seconds,
    EndTime
}
