using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// An installed licence as the server reports it.
    /// </summary>
    [DataContract( Name = "License" )]
    public class LicenseDTO : DataTransferObject
    {
    }
}
