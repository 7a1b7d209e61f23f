/*
 * A named entity that also carries a project entity and a type number. ProtoConfigure registers it
 * as a protobuf subtype of NamedEntityDTO, so it keeps its real type when serialized as the base.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class EntityWithProjectDTO : NamedEntityDTO
    {
        public EntityWithProjectDTO()
        {
        }

        public EntityWithProjectDTO(Guid id, string name)
        {
            Name = name;
            Id = id;
        }

        [DataMember(Order = 3)]
        public EntityDTO Project { get; set; }

        [DataMember(Order = 4)]
        public int TypeId { get; set; }
    }
}
