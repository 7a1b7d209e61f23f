/*
 * Carries a source repository's settings and live state between service layers under the contract
 * name SourceRepository. The constructors chain, so each one first creates empty Configurations
 * and DisabledTimes lists, then sets name, plug-in and project, and finally Id. ToEntityDTO
 * reduces the object to an Id and Name reference. Clone produces a new repository that keeps only
 * the name and a copy of the plug-in.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Plugins.DTO;
using Continua.Shared.Extensions;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "SourceRepository")]
    public class RepositoryDTO : DataTransferObject
    {
        public RepositoryDTO()
        {
            // Both lists start empty, not null, when the object is built with new, so callers can
            // add to them directly.
            Configurations = new List<ConfigurationDTO>();
            DisabledTimes = new List<RepositoryDisabledTimeDTO>();
        }

        public RepositoryDTO(string name, PlugInDTO plugIn, EntityDTO project)
            : this()
        {
            Name = name;
            PlugIn = plugIn;
            Project = project;
        }

        /// <summary>
        /// Chains through the three-argument constructor, which itself chains to the parameterless
        /// one, so the lists exist before Id is set.
        /// </summary>
        public RepositoryDTO(Guid id, string name, PlugInDTO plugIn, EntityDTO project)
            : this(name, plugIn, project)
        {
            Id = id;
        }

        /// <summary>
        /// With EmitDefaultValue false, an Id left at its default is omitted from the serialized
        /// output, and IsRequired false lets such input deserialize.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string ShortId { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public string IssueTrackerName { get; set; }

        [DataMember(Order = 6)]
        public int Interval { get; set; }

        [DataMember(Order = 7)]
        public PlugInDTO PlugIn { get; set; }

        [DataMember(Order = 8)]
        public IList<ConfigurationDTO> Configurations { get; set; }

        /// <summary>
        /// The project that this repository belongs to
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 9)]
        public EntityDTO Project { get; set; }

        /// <summary>
        /// The specific configuration that this repository belongs to
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Order = 10)]
        public EntityDTO Configuration { get; set; }

        [DataMember(Order = 11)]
        public TransportContextDTO TransportContext { get; set; }

        [DataMember(Order = 12)]
        public bool IsErrored { get; set; }

        [DataMember(Order = 13)]
        public DateTime LatestCachedUpdate { get; set; }

        [DataMember(Order = 14)]
        public string ChangesetExcludePatterns { get; set; }

        [DataMember(Order = 15)]
        public string PathExcludePatterns { get; set; }

        [DataMember(Order = 16)]
        public string PathIncludePatterns { get; set; }

        [DataMember(Order = 17)]
        public bool SkipValidation { get; set; }

        [DataMember(Order = 18)]
        public bool Enabled { get; set; }

        [DataMember(Order = 19)]
        public IList<RepositoryDisabledTimeDTO> DisabledTimes { get; set; }

        [DataMember(Order = 20)]
        public int Timeout { get; set; }

        [DataMember(Order = 21)]
        public bool IsInitialized { get; set; }

        [DataMember(Order = 22)]
        public bool IsBusy { get; set; }

        [DataMember(Order = 23)]
        public string Status { get; set; }

        [DataMember(Order = 24)]
        public bool IsInDowntimePeriod { get; set; }

        [DataMember(Order = 25)]
        public Guid? OldId { get; set; }

        [DataMember(Order = 26)]
        public bool IsBranchAware { get; set; }

        [DataMember(Order = 27)]
        public DateTime? LastChecked { get; set; }

        [DataMember(Order = 28)]
        public bool CheckoutFiles { get; set; }

        [DataMember(Order = 29)] 
        public bool OverrideIdentityChange { get; set; }

        [DataMember(Order = 30)]
        public string CurrentOperation { get; set; }

        /// <summary>
        /// Returns a lightweight reference built from only Id and Name; every other field is
        /// dropped.
        /// </summary>
        public EntityDTO ToEntityDTO()
        {
            return new EntityDTO(Id, Name);
        }

        public override object Clone()
        {
            // Only Name and a clone of PlugIn carry over. Id stays at its default, and every other
            // field, including Project, keeps what the parameterless constructor gives. PlugIn
            // must be non-null here, or calling Clone on it throws.
            return new RepositoryDTO { Name = Name, PlugIn = (PlugInDTO)PlugIn.Clone() };
        }
    }
}
