/*
 * A single named string property attached to a user, sealed and serialised as a data contract.
 * Neither constructor sets Id, so it stays Guid.Empty until assigned elsewhere.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public sealed class UserPropertyDTO : DataTransferObject
    {
        public UserPropertyDTO()
        { }

        public UserPropertyDTO(string name, string value)
        {
            PropertyName = name;
            PropertyValue = value;
        }
        
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string PropertyName { get; set; }

        [DataMember(Order = 3)]
        public string PropertyValue { get; set; }
    }
}
