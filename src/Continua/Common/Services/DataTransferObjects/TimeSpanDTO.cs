/*
 * Captures a TimeSpan as a serialisable snapshot of plain numbers and pre-rendered strings, so
 * receivers need no TimeSpan support or formatting code of their own. The TimeSpan constructor
 * fills every member once. The parameterless one leaves all members at their defaults for the
 * serialiser to populate. Description attributes give each member help text.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class TimeSpanDTO
    {
        public TimeSpanDTO()
        {
            
        }

        public TimeSpanDTO(TimeSpan timeSpan)
        {
            // Component values are the parts of the interval within their next unit, not totals.
            // No days part is stored, so for 1 day 2 h 3 min, Hours is 2 while TotalHours is
            // 26.05.
            Milliseconds = timeSpan.Milliseconds;
            Seconds = timeSpan.Seconds;
            Minutes = timeSpan.Minutes;
            Hours = timeSpan.Hours;

            TotalMilliseconds = timeSpan.TotalMilliseconds;
            TotalSeconds = timeSpan.TotalSeconds;
            TotalMinutes = timeSpan.TotalMinutes;
            TotalHours = timeSpan.TotalHours;

            // Each text comes from ToHumanizedSummary with a different TimeFormat and is stored,
            // so later edits to the numeric members do not change the strings.
            LongText = timeSpan.ToHumanizedSummary(TimeFormat.Default);
            FullAbbreviatedText = timeSpan.ToHumanizedSummary(TimeFormat.FullTimeAbbreviated);
            ShortAbbreviatedText = timeSpan.ToHumanizedSummary(TimeFormat.ShortAbbreviated);
            ShortText = timeSpan.ToHumanizedSummary(TimeFormat.ShortColon);
            ShortTextPadded = timeSpan.ToHumanizedSummary(TimeFormat.ShortColonPadded);
            // Text and LongText hold the same Default-format string; Text is what ToString
            // returns.
            Text = LongText;
        }

        [DataMember(Order = 1)]
        [Description("The milliseconds component of the time interval")]
        public int Milliseconds { get; set; }

        [DataMember(Order = 2)]
        [Description("The seconds component of the time interval")]
        public int Seconds { get; set; }

        [DataMember(Order = 3)]
        [Description("The minutes component of the time interval")]
        public int Minutes { get; set; }

        /// <summary>
        /// Declared long although TimeSpan.Hours is int; the value is widened on assignment.
        /// </summary>
        [DataMember(Order = 4)]
        [Description("The hours component of the time interval")]
        public long Hours { get; set; }

        [DataMember(Order = 5)]
        [Description("The total milliseconds in the time interval")]
        public double TotalMilliseconds { get; set; }

        [DataMember(Order = 6)]
        [Description("The total seconds in the time interval")]
        public double TotalSeconds { get; set; }

        [DataMember(Order = 7)]
        [Description("The total minutes in the time interval")]
        public double TotalMinutes { get; set; }

        [DataMember(Order = 8)]
        [Description("The total hours in the time interval")]
        public double TotalHours { get; set; }

        [DataMember(Order = 9)]
        [Description("A description of the time interval using words")]
        public string Text { get; set; }

        [DataMember(Order = 10)]
        [Description("A full description of the time interval using abbreviations")]
        public string FullAbbreviatedText { get; set; }

        [DataMember(Order = 11)]
        [Description("A short description of the time interval using abbreviations")]
        public string ShortAbbreviatedText { get; set; }

        [DataMember(Order = 12)]
        [Description("A short description of the time interval using colon and dot separators")]
        public string ShortText { get; set; }

        [DataMember(Order = 13)]
        [Description("A short description of the time interval using colon and dot separators with zero padding")]
        public string ShortTextPadded { get; set; }

        [DataMember(Order = 14)]
        [Description("A description of the time interval using words")]
        public string LongText { get; set; }
        
        /// <summary>
        /// Returns null for an instance built with the parameterless constructor and not yet filled
        /// in.
        /// </summary>
        public override string ToString() {
            return Text;
        }
    }
}
