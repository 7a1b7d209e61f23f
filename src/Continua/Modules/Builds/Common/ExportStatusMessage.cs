using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// The export status message
    /// </summary>
    public class ExportStatusMessage
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ExportStatusMessage"/> class.
        /// </summary>
        public ExportStatusMessage()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ExportStatusMessage"/> class.
        /// </summary>
        /// <param name="status">The status of the export</param>
        /// <param name="message">The message of the export status update</param>
        public ExportStatusMessage(ExportStatus status, string message)
        {
            Status = status;
            // The time is taken in UTC at construction, so the ordering of messages does not
            // depend on the server's time zone.
            Timestamp = DateTime.UtcNow;
            Message = message;
            // Each message gets a fresh identifier. The parameterless constructor leaves Id null
            // so that a serializer can fill it in.
            Id = Guid.NewGuid().ToQuarterString();
        }

        /// <summary>
        /// The identity of the export status
        /// </summary>
        [DataMember(Order = 1)]
        public string Id { get; set; }

        /// <summary>
        /// The status of the export
        /// </summary>
        [DataMember(Order = 2)]
        public ExportStatus Status { get; set; }

        /// <summary>
        /// The timestamp sent time of the status
        /// </summary>
        [DataMember(Order = 3)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The status message to display
        /// </summary>
        [DataMember(Order = 4)]
        public string Message { get; set; }
    }
}
