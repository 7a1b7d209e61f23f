/*
 * Project view whose configurations are detail views; both constructors start the list empty, and
 * the second also sets id, name and slug through the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProjectDetailViewDTO : ProjectViewBaseDTO
    {
        public ProjectDetailViewDTO() { Configurations = new List<ConfigDetailViewDTO>(); }

        public ProjectDetailViewDTO(Guid id, string name, string slug) : base(id, name, slug) { Configurations = new List<ConfigDetailViewDTO>(); }

        [DataMember(Order = 14)]
        public IList<ConfigDetailViewDTO> Configurations { get; set; }
    }
}
