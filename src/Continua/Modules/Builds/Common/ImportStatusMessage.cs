using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// The import status message
    /// </summary>
    [DataContract]
    public class ImportStatusMessage
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ImportStatusMessage"/> class.
        /// </summary>
        public ImportStatusMessage()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ImportStatusMessage"/> class.
        /// </summary>
        /// <param name="status">The status of the import to send back</param>
        /// <param name="message">The status message to send</param>
        public ImportStatusMessage(ImportStatus status, string message)
        {
            // Mirrors ExportStatusMessage: the status and message come from the caller, and the
            // time and identifier are generated here.
            Status = status;
            // UTC at construction, so timestamps compare consistently wherever they are read.
            Timestamp = DateTime.UtcNow;
            Message = message;
            // This is a new identifier per message. The parameterless constructor leaves Id,
            // Timestamp and Message unset.
            Id = Guid.NewGuid().ToQuarterString();
        }

        /// <summary>
        /// The identity of the import status
        /// </summary>
        [DataMember(Order = 1)]
        public string Id { get; set; }

        /// <summary>
        /// The status of the import
        /// </summary>
        [DataMember(Order = 2)]
        public ImportStatus Status { get; set; }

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
