using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// One entry of a securable's access control list.
    /// </summary>
    [DataContract( Name = "AccessControlListEntry" )]
    public class AccessControlListEntryDTO : DataTransferObject
    {
    }
}
