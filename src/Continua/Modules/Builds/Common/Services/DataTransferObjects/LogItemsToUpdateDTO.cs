/*
 * Collects the log items to refresh, grouped as stages, actions, executions and messages, together
 * with one shared last-updated time kept as round-trip "O" text. The constructor creates all four
 * lists empty so callers can add items without null checks, and the two methods convert the time
 * to and from DateTime? the same way LogItemDTO does.
 */
using Continua.DTO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class LogItemsToUpdateDTO : DataTransferObject
    {
        public LogItemsToUpdateDTO()
        {
            Stages = new List<LogItemDTO>();
            Actions = new List<LogItemDTO>();
            Executions = new List<LogItemDTO>();
            Messages = new List<LogItemDTO>();
        }

        [DataMember(Order = 1)]
        public string LastUpdatedString { get; set; }

        [DataMember(Order = 2)]
        public List<LogItemDTO> Stages { get; set; }

        [DataMember(Order = 3)]
        public List<LogItemDTO> Actions { get; set; }

        [DataMember(Order = 4)]
        public List<LogItemDTO> Executions { get; set; }

        [DataMember(Order = 5)]
        public List<LogItemDTO> Messages { get; set; }

        /// <summary>
        /// Returns null for null or empty text; otherwise it parses the exact round-trip form,
        /// treats text without an offset as UTC and converts any offset to UTC; malformed text
        /// throws FormatException.
        /// </summary>
        public DateTime? GetLastUpdatedDateTime()
        {
            if (!string.IsNullOrEmpty(LastUpdatedString))
            {
                return DateTime.ParseExact(LastUpdatedString, "O", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            }

            return null;
        }

        /// <summary>
        /// Passing null clears the text; a value of unspecified Kind is written without an offset
        /// and therefore reads back as UTC.
        /// </summary>
        public void SetLastUpdatedString(DateTime? lastUpdated)
        {
            LastUpdatedString = lastUpdated.HasValue
                ? lastUpdated.Value.ToString("O")
                : null;
        }
    }
}
