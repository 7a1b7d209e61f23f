/*
 * Lightweight reference to an entity, carrying its type number, slug, LDAP flag and sort key.
 * Equality and hashing use only Id, while ordering compares Name. So two entities with the same Id
 * are equal, yet they can still compare as non-zero when their names differ.
 */
using System;
using System.Runtime.Serialization;
using Continua.Shared.Utils;
using System.ComponentModel;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class EntityDTO : NamedEntityDTO, IComparable<EntityDTO>, IComparable, INamedObject
    {
        public EntityDTO()
        {
        }

        /// <summary>
        /// Sets only the Id, so Name and SortCode stay null.
        /// </summary>
        public EntityDTO(Guid id)
        {
            Id = id;
        }

        public EntityDTO(Guid id, int typeId)
        {
            Id = id;
            TypeId = typeId;
        }

        /// <summary>
        /// SortCode starts as a copy of the name, so a later change to Name does not update it.
        /// </summary>
        public EntityDTO(Guid id, string name)
            : this(id)
        {
            Name = name;
            SortCode = name;
        }

        public EntityDTO(Guid id, string name, int typeId)
            : this(id, typeId)
        {
            Name = name;
            SortCode = name;
        }

        public EntityDTO(Guid id, string name, string slug)
            : this(id, name)
        {
            Slug = slug;
        }

        [DataMember(Order = 3)]
        public int TypeId { get; set; }

        [DataMember(Order = 4)]
        [Description("Slug")]
        public string Slug { get; set; }

        [DataMember(Order = 5)]
        public bool HasLdapLink { get; set; }

        [DataMember(Order = 6)]
        [Description("Sort code")]
        public string SortCode { get; set; }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Any EntityDTO with the same Id is equal, whatever its name or slug. Any other object
        /// falls back to base equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var entity = obj as EntityDTO;

            if (entity != null)
                return Id == entity.Id;
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// This uses a culture-sensitive string comparison. If this Name is null or other is null,
        /// it throws. If only other.Name is null, this instance sorts after it.
        /// </summary>
        public int CompareTo(EntityDTO other)
        {
            return Name.CompareTo(other.Name);
        }

        /// <summary>
        /// Null and any object that is not an entity give -1, so this instance sorts before them.
        /// </summary>
        public int CompareTo(object obj)
        {
            var entity = obj as EntityDTO;

            if (entity != null)
                return CompareTo(entity);
            else
                return -1;
        }

        public override string ToString()
        {
            return string.Format("Name:[{0}]  Slug:[{1}]  TypeId:[{2}]  Id:[{3}]", Name, Slug, TypeId, Id);
        }

        /// <summary>
        /// The explicit interface member returns the Name inherited from NamedEntityDTO.
        /// </summary>
        string INamedObject.Name
        {
            get { return base.Name; }
        }
    }
}
