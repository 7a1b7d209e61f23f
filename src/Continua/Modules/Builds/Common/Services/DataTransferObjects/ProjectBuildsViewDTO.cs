/*
 * Project view whose configurations are build views; both constructors start the list empty, and
 * the second also sets id, name and slug through the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProjectBuildsViewDTO : ProjectViewBaseDTO
    {
        public ProjectBuildsViewDTO() { Configurations = new List<ConfigBuildsViewDTO>(); }

        public ProjectBuildsViewDTO(Guid id, string name, string slug) : base(id, name, slug) { Configurations = new List<ConfigBuildsViewDTO>(); }

        [DataMember(Order = 14)]
        public IList<ConfigBuildsViewDTO> Configurations { get; set; }
    }
}
