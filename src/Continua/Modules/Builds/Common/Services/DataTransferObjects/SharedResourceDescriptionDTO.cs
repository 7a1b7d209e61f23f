/*
 * Describes a shared resource by namespace and name, along with the configurations that relate to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "SharedResourceDescription")]
    public class SharedResourceDescriptionDTO : NamespacedEntityDTO
    {
        public SharedResourceDescriptionDTO()
        {
            Configurations = new List<NamedEntityDTO>();
        }

        public SharedResourceDescriptionDTO(Guid id, string @namespace, string name)
            : this()
        {
            Id = id;
            Name = name;
            NameSpace = @namespace;
        }

        [DataMember(Order = 4)]
        public List<NamedEntityDTO> Configurations { get; set; }

        [DataMember(Order = 5)]
        public bool IsRelatedToProject { get; set; }
    }
}
