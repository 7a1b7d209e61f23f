/*
 * Lightweight securable entity with identity fields inherited from EntityDTO plus a Permissions
 * list. Every constructor chains down to the parameterless one, so Permissions starts empty and
 * the later overloads only add Id, TypeId, Name or Slug on top.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Data Transfer Object representing a securable entity
    /// </summary>
    [DataContract]
    public class SecurableEntityDTO : EntityDTO, ISecurableDTO
    {
        #region Public Properties

        /// <summary>
        /// List of permissions
        /// </summary>
        [DataMember( Order = 1 )]
        public IList<PermissionDTO > Permissions { get; set; }
        
        #endregion

        public SecurableEntityDTO()
        {
            Permissions = new List<PermissionDTO>();
        }

        public SecurableEntityDTO(Guid id) : this()
        {
            Id = id;
        }

        /// <summary>
        /// TypeId is set only here, and by the (id, name, typeId) overload that chains to this one.
        /// </summary>
        public SecurableEntityDTO(Guid id, int typeId) : this()
        {
            Id = id;
            TypeId = typeId;
        }

        public SecurableEntityDTO(Guid id, string name) : this(id)
        {
            Name = name;
        }

        public SecurableEntityDTO(Guid id, string name, int typeId)
            : this(id, typeId)
        {
            Name = name;
        }

        public SecurableEntityDTO(Guid id, string name, string slug)
            : this(id, name)
        {
            Slug = slug;
        }

        public SecurableEntityDTO(Guid id, string name, string slug, IList<PermissionDTO> permissions)
            : this(id, name, slug)
        {
            // A null argument keeps the empty list from the default constructor, while a non-null
            // list is stored by reference, not copied.
            if (permissions != null)
            {
                Permissions = permissions;
            }
        }
    }
}
