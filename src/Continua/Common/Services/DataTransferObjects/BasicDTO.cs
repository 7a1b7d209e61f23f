/*
 * Data contracts carry an entity's unique identifier and name, and a subclass adds a namespace
 * string. The DataMember order values fix the serialized member order as Id, Name, then NameSpace.
 * Parameterless constructors leave every property at its default.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class NamedEntityDTO : DataTransferObject
    {
        public NamedEntityDTO()
        {
        }

        public NamedEntityDTO(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        [DataMember(Order = 1)]
        [Description("Unique identifier")]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        [Description("Name")]
        public string Name { get; set; }
    }

    [DataContract]
    public class NamespacedEntityDTO : NamedEntityDTO
    {
        public NamespacedEntityDTO()
        {
        }

        public NamespacedEntityDTO(Guid id, string @namespace, string name)
            : base(id, name)
        {
            NameSpace = @namespace;
        }

        /// <summary>
        /// Order 3 places this after the inherited Id and Name members when serialized.
        /// </summary>
        [DataMember(Order = 3)]
        public string NameSpace { get; set; }
    }
}
