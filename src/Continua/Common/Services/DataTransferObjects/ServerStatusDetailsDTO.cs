/*
 * Reports server status, startup records, authentication mode and an error message as one data
 * contract. The parameterless constructor gives an empty Records list, while the four-argument one
 * stores the given list by reference, which may be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Enums;
using Continua.Common.Status;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ServerStatusDetailsDTO
    {
        public ServerStatusDetailsDTO()
        {
            Records = new List<ServerStartupRecordDTO>();
        }

        public ServerStatusDetailsDTO( ServerStatus status, IList<ServerStartupRecordDTO> records, AuthenticationMode authenticationMode, string errorMessage )
        {
            Status = status;
            Records = records;
            AuthenticationMode = authenticationMode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Gets/sets the server status.
        /// </summary>
        [DataMember( Order = 1 )]
        public ServerStatus Status { get; set; }

        /// <summary>
        /// Gets/sets the startup records.
        /// </summary>
        [DataMember( Order = 2 )]
        public IList<ServerStartupRecordDTO> Records { get; set; }

        /// <summary>
        /// Nullable so that a default-constructed instance carries no mode; the four-argument
        /// constructor always sets a value.
        /// </summary>
        [DataMember( Order = 3 )]
        public AuthenticationMode? AuthenticationMode { get; set; }

        /// <summary>
        /// Gets/sets the error message.
        /// </summary>
        [DataMember( Order = 4 )]
        public string ErrorMessage { get; set; }
    }
}
