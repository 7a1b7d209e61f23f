/*
 * Turns a TimeSpan into display text in one of several layouts chosen by TimeFormat. Callers go
 * through the two public ToHumanizedSummary overloads. The nullable overload maps null to an empty
 * string and passes a value on. The other overload dispatches on the format to a private
 * formatter. All formatters but the default one fold whole days into an hour count instead of
 * naming days. Unit words mostly go through StringExtensions.Pluralise, and no state is kept
 * between calls.
 */
using System;
using static Continua.Shared.Extensions.StringExtensions;

namespace Continua.Shared.Extensions
{
	public static class TimeSpanExtensions
	{
		public static string ToHumanizedSummary(this TimeSpan? time, TimeFormat format = TimeFormat.Default)
		{
            if (time.HasValue)
            {
                return time.Value.ToHumanizedSummary(format);
            }
            return string.Empty;
		}
		public static string ToHumanizedSummary(this TimeSpan time, TimeFormat format = TimeFormat.Default)
		{
			switch (format)
			{
				case TimeFormat.Default: return time.ToHumanizedSummaryDefault();
				case TimeFormat.ShortAbbreviated: return time.ToHumanizedSummaryShortAbbreviated();
                case TimeFormat.ShortColon: return time.ToHumanizedSummaryShortColon();
                case TimeFormat.ShortColonPadded: return time.ToHumanizedSummaryShortColonPadded();
                case TimeFormat.FullTimeAbbreviated: return time.ToHumanizedFullTimeAbbreviated();
                case TimeFormat.FullTime: return time.ToHumanizedSummaryFullTime();
                // Milliseconds and FullHumanized have no case of their own, so they get the
                // default text, as any undefined enum value would.
                default: return time.ToHumanizedSummaryDefault();
			}
		}


		/// <summary>
		/// Shows only the largest nonzero unit, plus the next unit down for days or hours; smaller
		/// units are dropped, not rounded. Example: 1 day 3 h 59 min gives "1 day, 3 hours", and 3
		/// min 59 s gives "3 minutes".
		/// </summary>
		private static string ToHumanizedSummaryDefault(this TimeSpan time)
		{
			if (time.Days > 0)
			{
                return string.Format("{0} {1}, {2} {3}", time.Days, "day".Pluralise(time.Days), time.Hours, "hour".Pluralise(time.Hours));
			}
            else if (time.Hours > 0)
            {
                return string.Format("{0} {1}, {2} {3}", time.Hours, "hour".Pluralise(time.Hours), time.Minutes, "minute".Pluralise(time.Minutes));
            }
            else if (time.Minutes > 0)
            {
                return string.Format("{0} {1}", time.Minutes, "minute".Pluralise(time.Minutes));
            }
            else if (time.Seconds > 0)
            {
                return string.Format("{0} {1}", time.Seconds, "second".Pluralise(time.Seconds));
            }
            // Reached when days, hours, minutes and seconds are all zero or less; the unit word
            // here is fixed as "milliseconds" and does not go through Pluralise.
            return string.Format("{0} {1}", time.Milliseconds, "milliseconds");
		}

        /// <summary>
        /// Prints from the largest nonzero unit down to the smallest nonzero one, keeping zeros in
        /// between: 2 h 0 min 3 s gives "2 hours 0 minutes 3 seconds", while exactly 2 h gives "2
        /// hours".
        /// </summary>
        private static string ToHumanizedSummaryFullTime(this TimeSpan time)
        {
            // Days are folded into hours, so 1 day 2 h counts as 26 hours; even
            // TimeSpan.MaxValue's 10,675,199 days times 24 stays within int range.
            var totalHours = time.Hours;
            if (time.Days > 0)
            {
                totalHours += time.Days * 24;
            }

            if (totalHours > 0)
            {
                if (time.Milliseconds > 0)
                {
                    // In this hour branch milliseconds take the short "ms" suffix, e.g. "26 hours
                    // 0 minutes 5 seconds 7ms".
                    return string.Format("{0} {1} {2} {3} {4} {5} {6}ms", totalHours, "hour".Pluralise(totalHours), time.Minutes, "minute".Pluralise(time.Minutes), time.Seconds, "second".Pluralise(time.Seconds), time.Milliseconds);
                }
                else if (time.Seconds > 0)
                {
                    return string.Format("{0} {1} {2} {3} {4} {5}", totalHours, "hour".Pluralise(totalHours), time.Minutes, "minute".Pluralise(time.Minutes), time.Seconds, "second".Pluralise(time.Seconds));
                }
                else if (time.Minutes > 0)
                {
                    return string.Format("{0} {1} {2} {3}", totalHours, "hour".Pluralise(totalHours), time.Minutes, "minute".Pluralise(time.Minutes));
                }
                return string.Format("{0} {1}", totalHours, "hour".Pluralise(totalHours));
            } 
            else if(time.Minutes > 0)
            {
                if (time.Milliseconds > 0)
                {
                    return string.Format("{0} {1} {2} {3} {4} {5}", time.Minutes, "minute".Pluralise(time.Minutes), time.Seconds, "second".Pluralise(time.Seconds), time.Milliseconds, "millisecond".Pluralise(time.Milliseconds));
                }
                else if (time.Seconds > 0)
                {
                    return string.Format("{0} {1} {2} {3}", time.Minutes, "minute".Pluralise(time.Minutes), time.Seconds, "second".Pluralise(time.Seconds));
                }

                return string.Format("{0} {1}", time.Minutes, "minute".Pluralise(time.Minutes));
            }
            else if(time.Seconds > 0)
            {
                if (time.Milliseconds > 0)
                {
                    return string.Format("{0} {1} {2} {3}", time.Seconds, "second".Pluralise(time.Seconds), time.Milliseconds, "millisecond".Pluralise(time.Milliseconds));
                }

                return string.Format("{0} {1}", time.Seconds, "second".Pluralise(time.Seconds));
            }
            return string.Format("{0} {1}", time.Milliseconds, "millisecond".Pluralise(time.Milliseconds));
        }

        /// <summary>
        /// Shows the largest nonzero unit and the one below it. Each check below overwrites
        /// pattern, so the last one that holds, for the largest unit, wins. The {0}..{3} slots
        /// always take milli, seconds, minutes and hours. Example: 1 h 0 min 5 s gives "1h 0m",
        /// 65.25 s gives "1m 5s" and 5.25 s gives "5s 250ms".
        /// </summary>
        private static string ToHumanizedSummaryShortAbbreviated(this TimeSpan time)
        {
            var totalHours = time.Hours;
            if (time.Days > 0)
            {
                totalHours += time.Days * 24;
            }

            var hours   = 0;
            var minutes = 0;
            var seconds = 0;
            var milli   = 0;
            // Kept for a zero or negative span, for which every Total check below fails.
            var pattern = "0 ms";

            if (time.TotalMilliseconds > 0)
            {
                milli = time.Milliseconds;
                pattern = "{0} ms";
            }

            if (time.TotalSeconds > 0 && time.Seconds > 0)
            {
                seconds = time.Seconds;
                pattern = "{1}s {0}ms";
            }

            if (time.TotalMinutes > 0 && time.Minutes > 0)
            {
                minutes = time.Minutes;
                pattern = "{2}m {1}s";
            }

            if (time.TotalHours > 0 && totalHours > 0)
            {
                hours = totalHours;
                pattern = "{3}h {2}m";
            }

            return string.Format(pattern, milli, seconds, minutes, hours);
        }


        /// <summary>
        /// Prints every unit from the largest nonzero one down to milliseconds, zeros included: 1 h
        /// 5 ms gives "1h 0m 0s 5ms", and 3 s gives "3s 0ms".
        /// </summary>
        private static string ToHumanizedFullTimeAbbreviated(this TimeSpan time)
        {
            var totalHours = time.Hours;
            if (time.Days > 0)
            {
                totalHours += time.Days * 24;
            }

            if (totalHours > 0)
            {
                return string.Format("{0}h {1}m {2}s {3}ms", totalHours, time.Minutes, time.Seconds, time.Milliseconds);
            }
            else if (time.Minutes > 0)
            {
                return string.Format("{0}m {1}s {2}ms", time.Minutes, time.Seconds, time.Milliseconds);
            }
            else if (time.Seconds > 0)
            {
                return string.Format("{0}s {1}ms", time.Seconds, time.Milliseconds);
            }
            // Zero and sub-millisecond spans end here as "0ms".
            return string.Format("{0}ms", time.Milliseconds);
        }

        /// <summary>
        /// Like the abbreviated form, the largest nonzero unit decides the pattern, but all lower
        /// units are then shown, e.g. 1h 0m 5s 7ms gives "1:0:5.007".
        /// </summary>
        private static string ToHumanizedSummaryShortColon(this TimeSpan time)
        {
            var totalHours = time.Hours;
            if (time.Days > 0)
            {
                totalHours += time.Days * 24;
            }

            var hours = 0;
            var minutes = 0;
            var seconds = 0;
            var milli = 0;
            // Stays empty for a zero or negative span, so string.Format returns an empty string
            // rather than "0.000".
            var pattern = string.Empty;

            if (time.TotalMilliseconds > 0)
            {
                milli = time.Milliseconds;
                // Milliseconds are zero padded to three digits, so 7 ms prints as "0.007".
                pattern = "0.{0:000}";
            }

            if (time.TotalSeconds > 0 && time.Seconds > 0)
            {
                seconds = time.Seconds;
                pattern = "{1}.{0:000}";
            }

            if (time.TotalMinutes > 0 && time.Minutes > 0)
            {
                minutes = time.Minutes;
                // Minutes and seconds are not padded in this form: 2 min 3 s 45 ms gives
                // "2:3.045".
                pattern = "{2}:{1}.{0:000}";
            }

            if (time.TotalHours > 0 && totalHours > 0)
            {
                hours = totalHours;
                pattern = "{3}:{2}:{1}.{0:000}";
            }

            return string.Format(pattern, milli, seconds, minutes, hours);
        }

        /// <summary>
        /// Picks the largest unit the same way as ShortColon, but writes the units above it as
        /// fixed zeros and gives minutes and seconds two digits: 5 s 7 ms gives "00:00:05.007", and
        /// 26 h 4 min gives "26:04:00.000".
        /// </summary>
        private static string ToHumanizedSummaryShortColonPadded(this TimeSpan time)
        {
            var totalHours = time.Hours;
            if (time.Days > 0)
            {
                totalHours += time.Days * 24;
            }

            var hours = 0;
            var minutes = 0;
            var seconds = 0;
            var milli = 0;
            // A zero or negative span leaves this empty and yields "", while a positive span under
            // 1 ms passes the first check and gives "00:00:00.000".
            var pattern = string.Empty;

            if (time.TotalMilliseconds > 0)
            {
                milli = time.Milliseconds;
                pattern = "00:00:00.{0:000}";
            }

            if (time.TotalSeconds > 0 && time.Seconds > 0)
            {
                seconds = time.Seconds;
                pattern = "00:00:{1:00}.{0:000}";
            }

            if (time.TotalMinutes > 0 && time.Minutes > 0)
            {
                minutes = time.Minutes;
                pattern = "00:{2:00}:{1:00}.{0:000}";
            }

            if (time.TotalHours > 0 && totalHours > 0)
            {
                hours = totalHours;
                // {3:00} pads hours to at least two digits but does not cap them, so 100 hours
                // prints as "100".
                pattern = "{3:00}:{2:00}:{1:00}.{0:000}";
            }

            return string.Format(pattern, milli, seconds, minutes, hours);
        }
    }
}
