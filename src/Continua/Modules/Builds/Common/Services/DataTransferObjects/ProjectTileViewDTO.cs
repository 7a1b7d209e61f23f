/*
 * Project view whose configurations are tile views; both constructors start the list empty, and
 * the second also sets id, name and slug through the base class.
 */
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProjectTileViewDTO : ProjectViewBaseDTO
    {
        public ProjectTileViewDTO() { Configurations = new List<ConfigTileViewDTO>(); }

        public ProjectTileViewDTO(Guid id, string name, string slug) : base(id, name, slug) { Configurations = new List<ConfigTileViewDTO>(); }

        /// <summary>
        /// Order 14 puts the list after the Id, Name and Slug members the base class declares at 11
        /// to 13.
        /// </summary>
        [DataMember(Order = 14)]
        public IList<ConfigTileViewDTO> Configurations { get; set; }
    }
}
