/*
 * Points at one log row by stage and, optionally, action, execution and message, and keeps its
 * last-update time as round-trip "O" text, converted to and from DateTime? by the two methods.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class LogItemDTO
    {
        [DataMember(Order = 1)]
        public Guid StageId { get; set; }

        [DataMember(Order = 2)]
        public Guid? ActionId { get; set; }

        [DataMember(Order = 3)]
        public Guid? ExecutionId { get; set; }

        [DataMember(Order = 4)]
        public int? MessageId { get; set; }

        [DataMember(Order = 6)]
        public string LastUpdatedString { get; set; }

        [DataMember(Order = 7)]
        public string RowId { get; set; }

        [DataMember(Order = 8)]
        public int? CurrentChildMessageCount { get; set; }

        /// <summary>
        /// Null or empty text gives null; otherwise the text must match the round-trip format
        /// exactly or ParseExact throws FormatException; text without an offset is taken as UTC,
        /// and text with an offset such as +02:00 is shifted to UTC, two hours earlier.
        /// </summary>
        public DateTime? GetLastUpdatedDateTime()
        {
            if (!string.IsNullOrEmpty(LastUpdatedString))
            {
                return DateTime.ParseExact(LastUpdatedString, "O", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }

            return null;
        }

        /// <summary>
        /// Null clears the text; the "O" format keeps the value's Kind, so a UTC value ends in Z, a
        /// local one carries its offset, and an unspecified one carries neither and is read back as
        /// UTC.
        /// </summary>
        public void SetLastUpdatedString(DateTime? lastUpdated)
        {
            LastUpdatedString = lastUpdated.HasValue
                ? lastUpdated.Value.ToString("O")
                : null;
        }
    }
}
