/*
 * Project view whose configurations are list views; both constructors start the list empty, and
 * the second also sets id, name and slug through the base class.
 */
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProjectListViewDTO : ProjectViewBaseDTO
    {
        public ProjectListViewDTO() { Configurations = new List<ConfigListViewDTO>(); }

        public ProjectListViewDTO(Guid id, string name, string slug) : base(id, name, slug) { Configurations = new List<ConfigListViewDTO>(); }

        /// <summary>
        /// Order 14 places the list after the base class's Id, Name and Slug at 11 to 13.
        /// </summary>
        [DataMember(Order = 14)]
        public IList<ConfigListViewDTO> Configurations { get; set; }
    }
}
