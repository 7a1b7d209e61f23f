/*
 * Splits a stored duration into a whole number and a unit name, choosing the largest unit from
 * timeSpanUnits that fits. It accepts either TimeSpan text or a number and a unit separated by a
 * newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Utils
{
    public class TimespanUtils
    {
        public static (int, string) GetTimeSpanValues(string value, IList<string> timeSpanUnits, string defaultValue = "0.00:30:00")
        {
            int timeValue;
            // Kept when the newline form has no unit line; "Seconds" is used only when the list is
            // empty.
            string timeDescriptor = timeSpanUnits.FirstOrDefault() ?? "Seconds";
            if (string.IsNullOrEmpty(value)) { value = defaultValue; }

            // A bare integer parses as days here, so "14" with Weeks allowed gives (2, "Weeks").
            // The default of 30 minutes gives (30, "Minutes"), or (1800, "Seconds") when Minutes
            // is not in the list.
            if (TimeSpan.TryParse(value, out TimeSpan timeSpan))
            {
                if (timeSpan.Days > 0 && (timeSpan.Days % 7) == 0 && timeSpanUnits.Contains("Weeks"))
                {
                    timeValue = timeSpan.Days / 7;
                    timeDescriptor = "Weeks";
                }
                else if (timeSpan.Days > 0 && timeSpanUnits.Contains("Days"))
                {
                    timeValue = timeSpan.Days;
                    timeDescriptor = "Days";
                }
                else if (timeSpan.TotalHours >= 1 && timeSpanUnits.Contains("Hours"))
                {
                    // Smaller parts are dropped: 90 minutes gives (1, "Hours").
                    timeValue = (int)Math.Floor(timeSpan.TotalHours);
                    timeDescriptor = "Hours";
                }
                else if (timeSpan.TotalMinutes >= 1 && timeSpanUnits.Contains("Minutes"))
                {
                    timeValue = (int)Math.Floor(timeSpan.TotalMinutes);
                    timeDescriptor = "Minutes";
                }
                else
                {
                    timeValue = (int)Math.Floor(timeSpan.TotalSeconds);
                    timeDescriptor = "Seconds";
                }
                return (timeValue, timeDescriptor);
            }

            var components = value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // For text such as "5\nDays" this yields (5, "Days"); a number that does not parse
            // leaves timeValue at 0.
            if (int.TryParse(components[0], out timeValue) && components.Length == 2)
            {
                timeDescriptor = components[1].Trim();
            }

            return (timeValue, timeDescriptor);
        }

    }
}
