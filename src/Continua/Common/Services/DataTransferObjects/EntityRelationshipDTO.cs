/*
 * A tree node that pairs an entity with its sibling entities and with child nodes nested
 * recursively. Both constructors create empty lists, so callers can add items without null checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class EntityRelationshipDTO : DataTransferObject
    {
        public EntityRelationshipDTO()
        {
            Siblings = new List<EntityDTO>();
            Children = new List<EntityRelationshipDTO>();
        }

        public EntityRelationshipDTO(EntityDTO entity)
        {
            Entity = entity;
            Siblings = new List<EntityDTO>();
            Children = new List<EntityRelationshipDTO>();
        }

        [DataMember(Order = 1)]
        public EntityDTO Entity { get; set; }

        [DataMember(Order = 2)]
        public IList<EntityDTO> Siblings { get; set; }

        /// <summary>
        /// Each child is itself a relationship node, so the structure can nest to any depth.
        /// </summary>
        [DataMember(Order = 3)]
        public IList<EntityRelationshipDTO> Children { get; set; }
    }
}
