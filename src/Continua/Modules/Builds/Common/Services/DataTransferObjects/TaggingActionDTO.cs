/*
 * Describes a tagging action tied to a stage definition, repository and configuration, with its
 * stage event, changeset choice, tag name and comment, action type and build status condition.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;
using Continua.DTO;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class TaggingActionDTO : DataTransferObject
    {
        /// <summary>
        /// Gives each required enum member an explicit starting value, so a new action serializes
        /// with those values and starts disabled.
        /// </summary>
        public TaggingActionDTO()
        {
            // Defaults
            StageEvent = StageEventType.AfterStageEnds;
            ChangesetToTag = TaggingChangesetType.All;
            Action = TaggingActionType.CreateNewTag;
            Condition = BuildEventStatusType.Any;
            Enabled = false;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public EntityDTO StageDefinition { get; set; }

        /// <summary>
        /// IsRequired true means the DataContractSerializer rejects input that lacks this element;
        /// the same holds for ChangesetToTag, Action and Condition.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        public StageEventType StageEvent { get; set; }

        [DataMember(Order = 4)]
        public EntityDTO Repository { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        public TaggingChangesetType ChangesetToTag { get; set; }

        [DataMember(Order = 6)]
        public string TagName { get; set; }

        [DataMember(Order = 7)]
        public string TagComment { get; set; }

        [DataMember(Order = 8, IsRequired = true)]
        public TaggingActionType Action { get; set; }

        [DataMember(Order = 9, IsRequired = true)]
        public BuildEventStatusType Condition { get; set; }

        [DataMember(Order = 10)]
        public bool Enabled { get; set; }

        [DataMember(Order = 11)]
        public EntityDTO Configuration { get; set; }

        [DataMember(IsRequired = false, Order = 12)]
        public bool Archived { get; set; }
    }
}
