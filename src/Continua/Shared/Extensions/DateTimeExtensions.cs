using System;
using Continua.Shared.Logging;

namespace Continua.Shared.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// True for DateTime.MinValue, the value of a date never set, whatever its Kind.
        /// </summary>
        public static bool IsMinValue(this DateTime value)
        {
            return value.Ticks == DateTime.MinValue.Ticks;
        }

        public static bool HasBeenSet(this DateTime value)
        {
            return !value.IsMinValue();
        }

        public static bool HasBeenSet(this DateTime? value)
        {
            return value.HasValue && value.Value.HasBeenSet();
        }

        /// <summary>
        /// The time as UTC: a local time is converted (and logged under name), an unspecified one
        /// is taken to be UTC already.
        /// </summary>
        public static DateTime EnsureUTCTime(this DateTime value, string name = null)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value;
                case DateTimeKind.Local:
                    Log.Write.Debug("DateTime", "{0} was a local time and has been converted to UTC.", name ?? "A time");
                    return value.ToUniversalTime();
                default:
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }

        public static DateTime? EnsureUTCTime(this DateTime? value, string name = null)
        {
            return value?.EnsureUTCTime(name);
        }
    }
}
