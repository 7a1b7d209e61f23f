using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// An entry of the activity stream.
    /// </summary>
    [DataContract( Name = "Activity" )]
    public class ActivityDTO : DataTransferObject
    {
    }
}
