using Continua.Common.Enums;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Import-side view of a stage definition read from one YAML mapping node; any key that is
    /// absent keeps the value of a default StageDefinition, and the lists start empty.
    /// </summary>
    public class ImportedStageDefinition : ImportedNamedEntity
    {
        public ImportedStageDefinition()
        {
            // The lists are created before SetDefaults and Load so that a stage whose node omits a
            // list still exposes an empty list rather than null.
            this.Actions = new List<ImportedAction>();
            this.AgentRequirements = new List<ImportedExpression>();
            this.SkipConditions = new List<ImportedExpression>();
            this.PromoteConditions = new List<ImportedExpression>();
            this.GateConditions = new List<ImportedExpression>();
            this.SharedResourceLocks = new List<ImportedSharedResourceLock>();
            SetDefaults();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the lists and defaults exist before Load
        /// runs.
        /// </summary>
        public ImportedStageDefinition(YamlMappingNode stageNode, ImportedDocument importedDocument)
            : this()
        {
            // Set before Load because the child lists of actions, expressions and locks are built
            // with this document.
            this.ImportedDocument = importedDocument;
            Load(stageNode);
        }

        private void SetDefaults()
        {
            var defaultStage = new StageDefinition();

            this.Name = defaultStage.Name;
            this.Description = defaultStage.Description;
            this.StageOrder = defaultStage.StageOrder;
            this.Enabled = defaultStage.Enabled;
            // RequeueEnabled and RegisterArtifactsForResults are kept as strings, so the default
            // is converted with ToString while the YAML text is stored without parsing.
            this.RequeueEnabled = defaultStage.RequeueEnabled.ToString();
            this.ArtifactRules = defaultStage.ArtifactRules;
            this.AutomaticallyTimeoutStagePromotion = defaultStage.AutomaticallyTimeoutStagePromotion;
            this.AutomaticTimeoutStagePromotionDuration = defaultStage.AutomaticTimeoutStagePromotionDuration;
            this.LogArtifactFiles = defaultStage.LogArtifactFiles;
            this.RegisterArtifactsForResults = defaultStage.RegisterArtifactsForResults.ToString();
            this.LogRepositoryFiles = defaultStage.LogRepositoryFiles;
            this.LogWorkspaceFiles = defaultStage.LogWorkspaceFiles;
            this.WorkspaceRepositoryRules = defaultStage.WorkspaceRepositoryRules;
            this.WorkspaceRules = defaultStage.WorkspaceRules;
            this.AutomaticallyPromote = defaultStage.AutomaticallyPromote;
            // The three condition-logic settings are stored as enum names; the default enum value
            // is turned into its name so it matches what the YAML would supply.
            this.SkipConditionsLogic = Enum.GetName(typeof(ConditionExpressionLogic), defaultStage.SkipConditionsLogic);
            this.PromoteConditionsLogic = Enum.GetName(typeof(ConditionExpressionLogic), defaultStage.PromoteConditionsLogic);
            this.GateConditionsLogic = Enum.GetName(typeof(ConditionExpressionLogic), defaultStage.GateConditionsLogic);
            this.AgentPriorityExpression = defaultStage.AgentPriorityExpression;
            this.ReversePriorityOrder = defaultStage.ReversePriorityOrder;
            this.PriorityOverridesCapacity = defaultStage.PriorityOverridesCapacity;
        }

        public override void Load(YamlMappingNode stageNode)
        {
            base.Load(stageNode);

            // A null or empty node leaves the stage at its defaults with empty lists.
            if (stageNode == null || (!stageNode.Children.Any()))
                return;

            foreach (var child in stageNode.Children)
            {
                // Only scalar keys are considered; keys of any other node type are skipped.
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (!(child.Key is YamlScalarNode)) continue;

                // Keys are compared in lower case so their casing in the document does not matter;
                // if a key repeats, the later value wins.
                switch (((YamlScalarNode)child.Key).Value.ToLower())
                {
                    case "name":
                        this.Name = (child.Value).ToStringValue();
                        break;
                    case "description":
                        this.Description = (child.Value).ToStringValue();
                        break;
                    case "stageorder":
                        this.StageOrder = (child.Value).ToIntegerValue();
                        break;
                    case "enabled":
                        this.Enabled = (child.Value).ToBooleanValue();
                        break;
                    case "actions":
                        // Each list key replaces the whole list built in the constructor rather
                        // than appending to it.
                        this.Actions = (child.Value).ToMappedChildNodeList<ImportedAction>(this.ImportedDocument);
                        break;
                    case "agentrequirements":
                        this.AgentRequirements = (child.Value).ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                        break;
                    case "artifactrules":
                        this.ArtifactRules = (child.Value).ToStringValue();
                        break;
                    case "automaticallytimeoutstagepromotion":
                        this.AutomaticallyTimeoutStagePromotion = (child.Value).ToBooleanValue();
                        break;
                    case "automatictimeoutstagepromotionduration":
                        this.AutomaticTimeoutStagePromotionDuration = (child.Value).ToIntegerValue();
                        break;
                    case "skipconditions":
                        this.SkipConditions = (child.Value).ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                        break;
                    case "logartifactfiles":
                        this.LogArtifactFiles = (child.Value).ToBooleanValue();
                        break;
                    case "registerartifactsforresults":
                        this.RegisterArtifactsForResults = (child.Value).ToStringValue();
                        break;
                    case "logrepositoryfiles":
                        this.LogRepositoryFiles = (child.Value).ToBooleanValue();
                        break;
                    case "logworkspacefiles":
                        this.LogWorkspaceFiles = (child.Value).ToBooleanValue();
                        break;
                    case "promoteconditions":
                        this.PromoteConditions = (child.Value).ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                        break;
                    case "sharedresourcelocks":
                        // Each lock is built by ImportedSharedResourceLock from its own mapping
                        // node with the same document.
                        this.SharedResourceLocks = (child.Value).ToMappedChildNodeList<ImportedSharedResourceLock>(this.ImportedDocument);
                        break;
                    case "gateconditions":
                        this.GateConditions = (child.Value).ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                        break;
                    case "workspacerepositoryrules":
                        this.WorkspaceRepositoryRules = (child.Value).ToStringValue();
                        break;
                    case "workspacerules":
                        this.WorkspaceRules = (child.Value).ToStringValue();
                        break;
                    case "automaticallypromote":
                        this.AutomaticallyPromote = (child.Value).ToBooleanValue();
                        break;
                    case "skipconditionslogic":
                        this.SkipConditionsLogic = (child.Value).ToStringValue();
                        break;
                    case "promoteconditionslogic":
                        this.PromoteConditionsLogic = (child.Value).ToStringValue();
                        break;
                    case "gateconditionslogic":
                        this.GateConditionsLogic = (child.Value).ToStringValue();
                        break;
                    case "agentpriorityexpression":
                        this.AgentPriorityExpression = (child.Value).ToStringValue();
                        break;
                    case "reversepriorityorder":
                        this.ReversePriorityOrder = (child.Value).ToBooleanValue();
                        break;
                    case "priorityoverridescapacity":
                        this.PriorityOverridesCapacity = (child.Value).ToBooleanValue();
                        break;
                    case "requeueenabled":
                        this.RequeueEnabled = (child.Value).ToStringValue();
                        break;
                    // Keys this class does not know are ignored.
                    default:
                        continue;
                }

            }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the index of the stage.
        /// </summary>
        /// <value>
        /// The index of the stage.
        /// </value>
        public int StageOrder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedStageDefinition"/> is enabled.
        /// </summary>
        /// <value>
        /// true if enabled; otherwise, false.
        /// </value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this stage is available to rerun on another agent.
        /// </summary>
        /// <value>
        /// true if [requeue enabled]; otherwise, false.
        /// </value>
        public string RequeueEnabled { get; set; }

        /// <summary>
        /// Gets or sets the actions.
        /// </summary>
        /// <value>
        /// The actions.
        /// </value>
        public IList<ImportedAction> Actions { get; set; }

        /// <summary>
        /// Gets or sets the agent requirements.
        /// </summary>
        /// <value>
        /// The agent requirements.
        /// </value>
        public IList<ImportedExpression> AgentRequirements { get; set; }

        /// <summary>
        /// Gets or sets the artifact rules.
        /// </summary>
        /// <value>
        /// The artifact rules.
        /// </value>
        public string ArtifactRules { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedStageDefinition"/> is automatically timeout stage promotion.
        /// </summary>
        /// <value>
        /// true if automatically timeout stage promotion; otherwise, false.
        /// </value>
        public bool AutomaticallyTimeoutStagePromotion { get; set; }

        /// <summary>
        /// Gets or sets the automatic timeout stage promotion duration.
        /// </summary>
        /// <value>
        /// The automatic timeout stage promotion duration.
        /// </value>
        public int AutomaticTimeoutStagePromotionDuration { get; set; }

        /// <summary>
        /// Gets or sets the skip conditions.
        /// </summary>
        /// <value>
        /// The skip conditions.
        /// </value>
        public IList<ImportedExpression> SkipConditions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [log artifact files].
        /// </summary>
        /// <value>
        /// true if [log artifact files]; otherwise, false.
        /// </value>
        public bool LogArtifactFiles { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to register artifacts for results.
        /// </summary>
        /// <value>
        /// true if [register artifacts for results]; otherwise, false.
        /// </value>
        public string RegisterArtifactsForResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [log repository files].
        /// </summary>
        /// <value>
        /// true if [log repository files]; otherwise, false.
        /// </value>
        public bool LogRepositoryFiles { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [log workspace files].
        /// </summary>
        /// <value>
        /// true if [log workspace files]; otherwise, false.
        /// </value>
        public bool LogWorkspaceFiles { get; set; }

        /// <summary>
        /// Gets or sets the promote condition list.
        /// </summary>
        /// <value>
        /// The promote condition list.
        /// </value>
        public IList<ImportedExpression> PromoteConditions { get; set; }

        /// <summary>
        /// Gets or sets the shared resource locks.
        /// </summary>
        /// <value>
        /// The shared resource locks.
        /// </value>
        public IList<ImportedSharedResourceLock> SharedResourceLocks { get; set; }

        /// <summary>
        /// Gets or sets the gate conditions.
        /// </summary>
        /// <value>
        /// The gate conditions.
        /// </value>
        public IList<ImportedExpression> GateConditions { get; set; }

        /// <summary>
        /// Gets or sets the workspace repository rules.
        /// </summary>
        /// <value>
        /// The workspace repository rules.
        /// </value>
        public string WorkspaceRepositoryRules { get; set; }

        /// <summary>
        /// Gets or sets the workspace rules.
        /// </summary>
        /// <value>
        /// The workspace rules.
        /// </value>
        public string WorkspaceRules { get; set; }

        /// <summary>
        /// Gets or sets the automatically promote.
        /// </summary>
        /// <value>
        /// The automatically promote.
        /// </value>
        public bool AutomaticallyPromote { get; set; }

        /// <summary>
        /// Gets or sets the skip conditions logic.
        /// </summary>
        /// <value>
        /// The skip conditions logic.
        /// </value>
        public string SkipConditionsLogic { get; set; }

        /// <summary>
        /// Gets or sets the promote conditions logic.
        /// </summary>
        /// <value>
        /// The promote conditions logic.
        /// </value>
        public string PromoteConditionsLogic { get; set; }

        /// <summary>
        /// Gets or sets the gate conditions logic.
        /// </summary>
        /// <value>
        /// The gate conditions logic.
        /// </value>
        public string GateConditionsLogic { get; set; }

        /// <summary>
        /// Gets or sets the agent priority expression.
        /// </summary>
        /// <value>
        /// The agent priority expression.
        /// </value>
        public string AgentPriorityExpression { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to reverse the priority order for agent deployments.
        /// </summary>
        /// <value>
        /// true if [reverse priority order]; otherwise, false.
        /// </value>
        public bool ReversePriorityOrder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to consider priority when calculating agent capacity.
        /// </summary>
        /// <value>
        /// true if [priority overrides capacity]; otherwise, false.
        /// </value>
        public bool PriorityOverridesCapacity { get; set; }
    }
}
