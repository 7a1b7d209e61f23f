/*
 * Adds a project's Id, Name and Slug to SecurableDTO, as shared ground for the project views that
 * each add their own configuration list at Order 14.
 */
using Continua.Common.Services.DataTransferObjects;
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ProjectViewBaseDTO : SecurableDTO
    {
        public ProjectViewBaseDTO() { }

        public ProjectViewBaseDTO(Guid id, string name, string slug)
        {
            Id = id;
            Name = name;
            Slug = slug;
        }

        [DataMember(Order = 11)]
        public Guid Id { get; set; }

        [DataMember(Order = 12)]
        public string Name { get; set; }

        [DataMember(Order = 13)]
        public string Slug { get; set; }
    }
}
