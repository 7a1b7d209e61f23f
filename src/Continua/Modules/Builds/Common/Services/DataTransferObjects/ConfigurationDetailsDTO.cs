/*
 * Holds a configuration's identity, its build-numbering settings, their project-level
 * counterparts, and flags for the queue, quick-start and requeue buttons. The constructors chain
 * so that each overload adds to the one before it: name and description, then Id, then
 * permissions. A separate constructor copies identity from a DescribedEntityDTO. Equality and
 * hashing use Id only.
 */
using System;
using Continua.DTO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Modules.Builds.Enums;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
	[DataContract]
	public class ConfigurationDetailsDTO : SecurableDTO
	{
        public ConfigurationDetailsDTO()
		{
        }
        
        public ConfigurationDetailsDTO(string name, string description): this()
        {
            Name = name;
            Description = description;
        }

        public ConfigurationDetailsDTO(Guid id, string name, string description): this(name, description)
        {
            Id = id;
        }

        /// <summary>
        /// Runs this(id, name, description), which in turn runs this(name, description) and this(),
        /// so all three values are set before the inherited Permissions member is assigned. When
        /// description is omitted it is null.
        /// </summary>
        public ConfigurationDetailsDTO(Guid id, string name, IList<PermissionDTO> permissions, string description = null): this(id, name, description)
        {
            Permissions = permissions;
        }

        /// <summary>
        /// Throws NullReferenceException when describedEntityDto is null. Only Id, Name and
        /// Description are copied, and everything else keeps its default.
        /// </summary>
        public ConfigurationDetailsDTO(DescribedEntityDTO describedEntityDto)
        {
            Id = describedEntityDto.Id;
            Name = describedEntityDto.Name;
            Description = describedEntityDto.Description;
        }

        [DataMember(Order = 11)]
		public Guid Id
		{
			get;
			set;
		}

		[DataMember(Order = 12)]
		public string Name
		{
			get;
			set;
        }

		[DataMember(Order = 13)]
		public string Description
		{
			get;
			set;
		}

        [DataMember(Order = 14)]
        public string VersionFormat
        {
            get;
            set;
        }

        [DataMember(Order = 15)]
        public SecurableEntityDTO Project
        {
            get;
            set;
        }

        /// <summary>
        /// This is nullable, so a payload can carry no value here, which is distinct from 0.
        /// Enabled works the same way, with null distinct from false.
        /// </summary>
        [DataMember(Order = 16)]
        public int? Version
        {
            get;
            set;
        }

        [DataMember(Order = 17)]
        public bool? Enabled
        {
            get;
            set;
        }

        [DataMember(Order = 26)]
        public bool EnableQueueBuildButton
        {
            get;
            set;
        }

        [DataMember(Order = 27)]
        public bool EnableQuickStartBuildButton
        {
            get;
            set;
        }

        [DataMember(Order = 28)]
        public BuildChangesetAssociationOptions DefaultChangesetAssociation
        {
            get;
            set;
        }

        [DataMember(Order = 29)]
        public bool DecrementBuildNumberOnDiscard
        {
            get;
            set;
        }

        /// <summary>
        /// These project-prefixed members sit beside the configuration's own VersionFormat,
        /// Version, DecrementBuildNumberOnDiscard and DailyBuildNumberResetNumber. Nothing in this
        /// class relates the two sets.
        /// </summary>
        [DataMember(Order = 30)]
        public string ProjectVersionFormat
        {
            get;
            set;
        }

        [DataMember(Order = 31)]
        public int? ProjectVersion
        {
            get;
            set;
        }

        [DataMember(Order = 32)]
        public bool ProjectDecrementBuildNumberOnDiscard
        {
            get;
            set;
        }

        [DataMember(Order = 33)]
        public bool DefaultForceRepositoryCheck
        {
            get;
            set;
        }

        /// <summary>
        /// No member uses Order 34. Gaps do not affect sorting.
        /// </summary>
        [DataMember(Order = 35)]
        public bool EnableRequeueBuildButton
        {
            get;
            set;
        }

        [DataMember(Order = 36)]
        public int DailyBuildNumberResetNumber
        {
            get;
            set;
        }

        [DataMember(Order = 37)]
        public int ProjectDailyBuildNumberResetNumber
        {
            get;
            set;
        }

        [DataMember(Order = 38)]
        public bool DefaultAccumulateChanges
        {
            get;
            set;
        }
        
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Any ConfigurationDetailsDTO or subclass with the same Id is equal. GetHashCode also uses
        /// Id, so Id must not change while the object is in a hashed collection.
        /// </summary>
        public override bool Equals(object obj)
        {
            var configurationDto = obj as ConfigurationDetailsDTO;
            if (configurationDto == null)
                return false;

            return Id == configurationDto.Id;
        }
    }
}
