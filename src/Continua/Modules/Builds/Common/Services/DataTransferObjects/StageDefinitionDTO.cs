/*
 * Defines a build stage: its conditions, agent selection and priority, workspace and artifact
 * rules, shared resource locks and requeue setting. The constructors chain from the id form to the
 * name form to the parameterless one. Every instance therefore starts with empty condition and
 * lock lists, And logic for the skip, promote and gate conditions, and a default set of result
 * flags for registering artifacts. Clone copies only the identifying and ordering fields into a
 * new definition without an id.
 */
using System;
using System.Runtime.Serialization;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.SharedResources;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Enums;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "StageDefinition")]
    public class StageDefinitionDTO : DataTransferObject
    {
        public StageDefinitionDTO()
        {
            AgentRequirements = new List<ExpressionDTO>();
            GateConditions = new List<ExpressionDTO>();
            PromoteConditions = new List<ExpressionDTO>();
            SkipConditions = new List<ExpressionDTO>();
            SharedResourceLocks = new List<SharedResourceLockDTO>();
            SkipConditionsLogic = ConditionExpressionLogic.And;
            PromoteConditionsLogic = ConditionExpressionLogic.And;
            GateConditionsLogic = ConditionExpressionLogic.And;
            // Combines four ResultFlag values with bitwise OR, so the default set holds Success,
            // Warning, TestsPassed and TestsFailed; any other flag must be added explicitly.
            RegisterArtifactsForResults = ResultFlag.Success | ResultFlag.Warning | ResultFlag.TestsPassed | ResultFlag.TestsFailed;
        }

        public StageDefinitionDTO(string name, string description, string actions)
            : this()
        {
            Name = name;
            Description = description;
            Actions = actions;
        }

        public StageDefinitionDTO(Guid id, string name, string description, string actions)
            : this(name, description, actions)
        {
            Id = id;
        }

        /// <summary>
        /// An Id left at its default is omitted when serialized, which is the case for clones and
        /// for definitions built without an id.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Description { get; set; }

        [DataMember(Order = 4)]
        public bool AutomaticallyPromote { get; set; }

        [DataMember(Order = 5)]
        public int StageOrder { get; set; }

        [DataMember(Order = 6)]
        public IList<ExpressionDTO> AgentRequirements { get; set; }

        /// <summary>
        /// GateConditions, PromoteConditions and SkipConditions each have a matching
        /// ConditionExpressionLogic member, set to And by the constructor; AgentRequirements has
        /// none.
        /// </summary>
        [DataMember(Order = 7)]
        public IList<ExpressionDTO> GateConditions { get; set; }

        [DataMember(Order = 8)]
        public string ArtifactRules { get; set; }

        [DataMember(Order = 9)]
        public string WorkspaceRules { get; set; }

        [DataMember(Order = 10)]
        public string WorkspaceRepositoryRules { get; set; }

        [DataMember(Order = 11)]
        public bool LogWorkspaceFiles { get; set; }

        [DataMember(Order = 12)]
        public bool LogRepositoryFiles { get; set; }

        [DataMember(Order = 13)]
        public bool LogArtifactFiles { get; set; }

        [DataMember(Order = 14)]
        public string Actions { get; set; }

        [DataMember(Order = 15)]
        public IList<ExpressionDTO> PromoteConditions { get; set; }

        [DataMember(Order = 16)]
        public Guid StageEditId { get; set; }

        [DataMember(Order = 17)]
        public bool Enabled { get; set; }

        [DataMember(Order = 18)]
        public IList<ExpressionDTO> SkipConditions { get; set; }

        [DataMember(Order = 19)]
        public ConditionExpressionLogic SkipConditionsLogic { get; set; }

        [DataMember(Order = 20)]
        public ConditionExpressionLogic PromoteConditionsLogic { get; set; }

        [DataMember(Order = 21)]
        public ConditionExpressionLogic GateConditionsLogic { get; set; }

        [DataMember(Order = 22)]
        public int AutomaticTimeoutStagePromotionDuration { get; set; }

        [DataMember(Order = 23)]
        public bool AutomaticallyTimeoutStagePromotion { get; set; }

        [DataMember(Order = 24)]
        public IList<SharedResourceLockDTO> SharedResourceLocks { get; set; }

        [DataMember(Order = 25)]
        public ResultFlag RegisterArtifactsForResults { get; set; }

        [DataMember(Order = 26)]
        public string AgentPriorityExpression { get; set; }

        [DataMember(Order = 27)]
        public bool ReversePriorityOrder { get; set; }

        [DataMember(Order = 28)]
        public bool PriorityOverridesCapacity { get; set; }

        [DataMember(Order = 29)]
        public StageRequeueEnabledEnum RequeueEnabled { get; set; }

        /// <summary>
        /// Gives Stage: followed by Name, or just Stage: with nothing after it when Name is null.
        /// </summary>
        public override string ToString()
        {
            return "Stage: " + Name;
        }

        public override object Clone()
        {
            // Passes null actions to the constructor and sets Actions afterwards in the
            // initializer, so the copy ends up with Actions, Name, Description, StageOrder and
            // StageEditId. Id stays at its default, the lists are new and empty, and the logic and
            // artifact flags take constructor defaults. Every other field, such as Enabled and the
            // rules, is left unset.
            return new StageDefinitionDTO(Guid.Empty, Name, Description, null) { Actions = Actions, StageOrder = StageOrder, StageEditId = StageEditId };
        }
    }
}
