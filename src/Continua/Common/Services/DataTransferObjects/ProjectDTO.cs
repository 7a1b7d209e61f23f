/*
 * Carries a project's settings as the "Project" data contract, with its members serialized after
 * the inherited Permissions at order 1. Every constructor reaches the parameterless one, so Slug
 * starts as an empty string rather than null. Clone makes a copy without identity, IsEmpty tests
 * whether the project is identified, and AsSecurableEntityDTO projects it onto the smaller
 * securable-entity shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Variables.Common.DataTransferObjects;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract( Name="Project" )]
    public class ProjectDTO : SecurableDTO
    {
        public ProjectDTO()
            :base()
        {
            // Both lists have private setters, so callers fill them rather than replace them;
            // Clone relies on Variables being non-null when it calls AddRange.
            Variables = new List< VariableDTO >();
            OverridingConfigurationNames = new List< string >();
            Slug = string.Empty;
        }
        public ProjectDTO( Guid id ) : this()
        {
            Id = id;
        }
        public ProjectDTO(string name, string description)
            : this()
        {
            Name = name;
            Description = description;
        }
        public ProjectDTO( Guid id, string name, string description ) : this (name, description)
        {
            Id = id;
        }
        /// <summary>
        /// This overload chains to the default constructor, so Variables and
        /// OverridingConfigurationNames start empty here.
        /// </summary>
        public ProjectDTO( DescribedEntityDTO describedEntityDto ) : this()
        {
            Id = describedEntityDto.Id;
            Name = describedEntityDto.Name;
            Slug = describedEntityDto.Slug;
            Description = describedEntityDto.Description;
        }

        /// <summary>
        /// With EmitDefaultValue false, Id is left out of serialized output when it is Guid.Empty.
        /// </summary>
        [DataMember( IsRequired = false, EmitDefaultValue = false, Order = 11 )]
        public Guid Id { get; set; }

        [DataMember( Order = 12 )]
        public string Name { get; set; }

        [DataMember( IsRequired = false, Order = 13 )]
        public string Description { get; set; }

        [DataMember(IsRequired=true, Order=14 )]
        public string Slug { get; set; }

        [DataMember(Order = 15)]
        public int? Version { get; set; }

        [DataMember( IsRequired=false, Order = 16)]
        public string VersionFormat { get; set; }

        [DataMember( Order = 18 )]
        public List< VariableDTO > Variables { get; private set; }

        [DataMember( Order = 19)]
        public List< string > OverridingConfigurationNames { get; private set; }

        [DataMember( Order = 20)]
        public bool DecrementBuildNumberOnDiscard { get; set; }

        [DataMember( Order = 21 )]
        public Guid VariableNamespaceId { get; set; }

        [DataMember( Order = 22 )]
        public int DailyBuildNumberResetNumber { get; set; }

        public override object Clone()
        {
            // The copy gets Guid.Empty as Id and keeps the empty Slug, so IsEmpty() is true on
            // every clone; Permissions, OverridingConfigurationNames and VariableNamespaceId are
            // not carried over.
            var dto = new ProjectDTO(Guid.Empty, Name, Description)
                             {
                                 Version = Version,
                                 VersionFormat = VersionFormat,
                                 DecrementBuildNumberOnDiscard = DecrementBuildNumberOnDiscard,
                                 DailyBuildNumberResetNumber = DailyBuildNumberResetNumber
                             };
            // Variables are copied one by one through each VariableDTO's Clone into the copy's own
            // list, so the two projects do not share a list.
            dto.Variables.AddRange( Variables.Select( v => (VariableDTO)v.Clone() ) );
            return dto;
        }

        public bool IsEmpty()
        {
            // Either test alone is enough, so a project with an Id but no slug still counts as
            // empty.
            return Id == Guid.Empty || string.IsNullOrEmpty(Slug);
        }

        public SecurableEntityDTO AsSecurableEntityDTO()
        {
            // Permissions is passed by reference, so the returned entity and this project share
            // one list.
            return new SecurableEntityDTO
                       {
                           Id = Id,
                           Name = Name,
                           Slug = Slug,
                           Permissions = Permissions
                       };
        }
    }
}
