/*
 * Base class for parsed messages. The constructor records the raw text, sets Information status
 * and stamps the current UTC time, and ApplyParameters then overrides those defaults from a
 * key/value dictionary. Subclasses call the base ApplyParameters first. Each common key it reads
 * is removed, so the caller's dictionary is changed.
 */
using System;
using System.Collections.Generic;

namespace Continua.Stepping.Common.MessageParser
{
    public abstract class MessageType
    {
        public string Raw { get; }
        public MessageType(string raw)
        {
            Raw = raw;
            StatusType = MessageStatusType.Information;
            TimeStamp = DateTime.UtcNow;
        }

        public virtual void ApplyParameters(Dictionary<string, string> parameters)
        {
            // ignoreerrors is read before status because it decides how warning and error statuses
            // map. A present key counts as true unless its value is "false" in any case, so "yes"
            // or a null value both turn it on.
            bool ignoreErrors = false;
            if (parameters.TryGetValue("ignoreerrors", out string ignoreErrorsRaw))
            {
                parameters.Remove("ignoreerrors");
                ignoreErrors = (ignoreErrorsRaw == null || ignoreErrorsRaw.ToLower() != "false");
            }

            if (parameters.TryGetValue("status", out string statusRaw))
            {
                parameters.Remove("status");
                StatusType = ParseMessageStatusType(statusRaw, ignoreErrors);
            }
            if (parameters.TryGetValue("time", out string timeRaw))
            {
                parameters.Remove("time");
                // The exact pattern is tried first, read as local time; then a general parse in
                // the current culture. If both fail, the UTC time from the constructor is kept.
                if (DateTime.TryParseExact(timeRaw, "yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out DateTime messageTime) ||
                    DateTime.TryParse(timeRaw, out messageTime))
                {
                    TimeStamp = messageTime;
                }
            }
            if (parameters.TryGetValue("threadid", out string threadIdRaw))
            {
                parameters.Remove("threadid");
                // ThreadId stays null unless the value parses as an int.
                if (int.TryParse(threadIdRaw, out int threadIdResult))
                {
                    ThreadId = threadIdResult;
                }
            }
            if (parameters.TryGetValue("verbose", out string verboseRaw))
            {
                parameters.Remove("verbose");
                // Same rule as ignoreerrors: a null value or anything other than "false" turns
                // Verbose on.
                Verbose = (verboseRaw == null || verboseRaw.ToLower() != "false");
            }
        }

        /// <summary>
        /// Maps a status name, in any case, to a MessageStatusType. With ignoreErrors, "warning"
        /// and "error" become DisplayWarning and DisplayError; the explicit display names and
        /// "fatal" are never changed. Any other name throws ArgumentOutOfRangeException, which
        /// aborts ApplyParameters.
        /// </summary>
        protected static MessageStatusType ParseMessageStatusType (string raw, bool ignoreErrors)
        {
            string key = raw.ToLower();
            switch (key)
            {
                case "debug":
                    return MessageStatusType.Debug;
                case "success":
                    return MessageStatusType.Success;
                case "information":
                    return MessageStatusType.Information;
                case "warning":
                    return ignoreErrors ? MessageStatusType.DisplayWarning : MessageStatusType.Warning;
                case "displaywarning":
                    return MessageStatusType.DisplayWarning;
                case "error":
                    return ignoreErrors ? MessageStatusType.DisplayError : MessageStatusType.Error;
                case "displayerror":
                    return MessageStatusType.DisplayError;
                case "fatal":
                    return MessageStatusType.Fatal;
                default:
                    throw new ArgumentOutOfRangeException(nameof(raw), "Could not translate the character '" + key + "' into a valid message type.");
            }
        }

        /// <summary>
        /// Gets or sets the type of the status.
        /// </summary>
        /// <value>
        /// The type of the status.
        /// </value>
        public MessageStatusType StatusType { get; protected set; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>
        /// The time stamp.
        /// </value>
        public DateTime TimeStamp { get; protected set; }

        /// <summary>
        /// Gets or sets the thread id.
        /// </summary>
        /// <value>
        /// The thread id.
        /// </value>
        public int? ThreadId { get; protected set; }

        public bool Verbose { get; protected set; }
    }
}
