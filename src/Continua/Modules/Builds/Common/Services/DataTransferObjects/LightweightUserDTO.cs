using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The name and id of whoever did something to a build or stage: a user, or a trigger acting
    /// for one.
    /// </summary>
    [DataContract]
    public class LightweightUserDTO : DataTransferObject
    {
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string UserName { get; set; }

        [DataMember(Order = 3)]
        public string FullName { get; set; }
    }
}
