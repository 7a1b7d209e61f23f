using System;

namespace Continua.Web
{
    /// <summary>
    /// The offset from UTC at which dates and times are shown to the user.
    /// </summary>
    public class TimeZoneOffsetInfo
    {
        public TimeZoneOffsetInfo(TimeSpan offset)
        {
            Offset = offset;
        }

        /// <summary>
        /// The server's own time zone at this moment.
        /// </summary>
        public static TimeZoneOffsetInfo Server => new TimeZoneOffsetInfo(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow));

        public TimeSpan Offset { get; }

        public DateTime ToClientTime(DateTime utc)
        {
            return DateTime.SpecifyKind(utc, DateTimeKind.Unspecified).Add(Offset);
        }

        public DateTime ToUtcTime(DateTime clientTime)
        {
            return DateTime.SpecifyKind(clientTime.Subtract(Offset), DateTimeKind.Utc);
        }
    }
}
