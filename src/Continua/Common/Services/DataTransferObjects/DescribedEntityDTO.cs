/*
 * Adds a serialized description to the entity transfer object. Its constructors chain through one
 * another to set id, type, name, slug and description.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class DescribedEntityDTO : EntityDTO
    {
        public DescribedEntityDTO()
        {
        }

        public DescribedEntityDTO(Guid id) : this()
        {
            Id = id;
        }

        public DescribedEntityDTO(Guid id, int typeId) : this()
        {
            Id = id;
            TypeId = typeId;
        }

        /// <summary>
        /// This chains to this(id) instead of the base name constructor, so SortCode stays null
        /// here, whereas EntityDTO(Guid, string) copies the name into it.
        /// </summary>
        public DescribedEntityDTO(Guid id, string name)
            : this(id)
        {
            Name = name;
        }

        public DescribedEntityDTO(Guid id, string name, int typeId)
            : this(id, typeId)
        {
            Name = name;
        }

        public DescribedEntityDTO(Guid id, string name, string slug)
            : this(id, name)
        {
            Slug = slug;
        }

        public DescribedEntityDTO(Guid id, string name, string slug, string description)
            : this(id, name, slug)
        {
            Description = description;
        }

        /// <summary>
        /// Order 10 places Description after the members that EntityDTO declares.
        /// </summary>
        [DataMember(Order = 10)]
        public string Description { get; set; }
    }
}
