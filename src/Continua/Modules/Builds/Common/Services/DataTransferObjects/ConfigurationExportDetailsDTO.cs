/*
 * Summarises a configuration for export: an enabled flag, plus lists of repositories, namespaced
 * variables, namespaced shared resources and named security entities, on top of the NamedEntityDTO
 * fields.
 */
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ConfigurationExportDetailsDTO : NamedEntityDTO
    {
        /// <summary>
        /// All four lists start empty rather than null, so exporters can append to them directly.
        /// Enabled starts false.
        /// </summary>
        public ConfigurationExportDetailsDTO()
        {
            Repositories = new List<RepositoryScopeDTO>();
            Variables = new List<NamespacedEntityDTO>();
            SharedResources = new List<NamespacedEntityDTO>();
            SecurityEntities = new List<NamedEntityDTO>();
        }
        
        [DataMember(Order = 10)]
        public bool Enabled
        {
            get;
            set;
        }

        [DataMember(Order = 11)]
        public IList<RepositoryScopeDTO> Repositories
        {
            get;
            set;
        }

        [DataMember(Order = 12)]
        public IList<NamespacedEntityDTO> Variables
        {
            get;
            set;
        }

        [DataMember(Order = 13)]
        public IList<NamespacedEntityDTO> SharedResources
        {
            get;
            set;
        }

        [DataMember(Order = 14)]
        public IList<NamedEntityDTO> SecurityEntities
        {
            get;
            set;
        }        
    }
}
