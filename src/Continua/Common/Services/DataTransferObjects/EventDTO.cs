using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// An entry of the server event log.
    /// </summary>
    [DataContract( Name = "Event" )]
    public class EventDTO : DataTransferObject
    {
    }
}
