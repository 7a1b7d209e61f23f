using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Members carry no DataMember attribute, so DataContractSerializer does not transmit them.
    /// </summary>
    [DataContract]
    public class RelatedEntitiesDTO : DataTransferObject
    {
        public RelatedEntitiesDTO() { }

        public IEnumerable<EntityDTO> Projects { get; set; }

        public IEnumerable<ConfigurationDTO> Configurations { get; set; }

        public IEnumerable<RepositoryScopeDTO> Repositories { get; set; }

        public IEnumerable<VariableDescriptionDTO> Variables { get; set; }

        public IEnumerable<NamedEntityDTO> Permissions { get; set; }

        public IEnumerable<NamespacedEntityDTO> SharedResources { get; set; }
    }
}
