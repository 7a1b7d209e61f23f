/*
 * Bundles six collections of related entities into one serializable data contract; each collection
 * is a plain settable property with no logic.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Members carry the DataMember attribute with an order, so DataContractSerializer and
    /// protobuf transmit them.
    /// </summary>
    [DataContract]
    public class RelatedEntitiesDTO : DataTransferObject
    {
        /// <summary>
        /// Properties have no initializers, so each collection is null until assigned, and readers
        /// must handle null as well as empty.
        /// </summary>
        public RelatedEntitiesDTO() { }

        /// <summary>
        /// Order values 1 to 6 fix each member's position in serialized data, so renumbering them
        /// breaks existing payloads; a new member takes Order 7.
        /// </summary>
        [DataMember(Order = 1)]
        public IEnumerable<EntityDTO> Projects { get; set; }

        [DataMember(Order = 2)]
        public IEnumerable<ConfigurationDTO> Configurations { get; set; }

        [DataMember(Order = 3)]
        public IEnumerable<RepositoryScopeDTO> Repositories { get; set; }

        [DataMember(Order = 4)]
        public IEnumerable<VariableDescriptionDTO> Variables { get; set; }

        [DataMember(Order = 5)]
        public IEnumerable<NamedEntityDTO> Permissions { get; set; }

        [DataMember(Order = 6)]
        public IEnumerable<NamespacedEntityDTO> SharedResources { get; set; }
    }
}
