using System;
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// This is not a DataTransferObject, so it has no Clone.
    /// </summary>
    [DataContract]
    public class ServerStartupRecordDTO
    {
        public ServerStartupRecordDTO()
        {
        }

        /// <summary>
        /// StartTime is set only here and by deserialization, because its setter is private.
        /// </summary>
        public ServerStartupRecordDTO( string message, DateTime starttime, TimeSpan duration )
        {
            Message = message;
            StartTime = starttime;
            Duration = duration;
        }

        /// <summary>
        /// Gets/sets the startup record message.
        /// </summary>
        [DataMember( Order = 2 )]
        public string Message { get; set; }

        /// <summary>
        /// Gets the startup record start time.
        /// </summary>
        [DataMember( Order = 4 )]
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Gets/sets the startup record duration.
        /// </summary>
        [DataMember( Order = 5 )]
        public TimeSpan Duration { get; set; }
    }
}
