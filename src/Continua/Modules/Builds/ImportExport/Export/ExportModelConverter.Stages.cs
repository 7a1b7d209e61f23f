/*
 * Builds an export model for one stage by copying a StageDefinition's settings onto an
 * ExpandoObject. Unless _emitDefaults is set, each scalar or text setting is written only when it
 * differs from the matching value on a freshly constructed StageDefinition, so the model carries
 * only non-default settings. Collection settings go through the other ToDynamicModel overloads in
 * this partial class, and serialized actions go through ActionSerializer and ToDynamicModels.
 * Progress is reported through the _addStatusMessage delegate. The default instance is kept in a
 * field and reused on later calls.
 */
using System.Dynamic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.ImportExport.Export
{
	public partial class ExportModelConverter
	{
		/// <summary>
		/// Returns an ExpandoObject whose members are only the properties assigned below, in the
		/// order written.
		/// </summary>
		private object ToDynamicModel(StageDefinition stageDefinition)
		{
			dynamic stageModel = new ExpandoObject();

			// The default instance is created on the first call and then shared by every later
			// call on this converter. Its property values are the baseline for each comparison
			// below.
			_defaultStageDefinition ??= new StageDefinition();

			// The stage name is reported and always copied, even when _emitDefaults is false, so
			// every exported stage keeps its name.
			_addStatusMessage($"Mapping stage definition: {stageDefinition.Name}");
			stageModel.Name = stageDefinition.Name;

			// Text settings are compared with IsNotEquivalentText rather than !=, so the emit
			// decision follows that helper's notion of equality.
			if (_emitDefaults || IsNotEquivalentText(stageDefinition.Description, _defaultStageDefinition.Description))
				stageModel.Description = stageDefinition.Description;

			if (_emitDefaults || stageDefinition.StageOrder != _defaultStageDefinition.StageOrder)
				stageModel.StageOrder = stageDefinition.StageOrder;

			if (_emitDefaults || stageDefinition.Enabled != _defaultStageDefinition.Enabled)
				stageModel.Enabled = stageDefinition.Enabled;

			if (_emitDefaults || stageDefinition.RequeueEnabled != _defaultStageDefinition.RequeueEnabled)
				stageModel.RequeueEnabled = stageDefinition.RequeueEnabled;

			// Actions are tested for null, not against the default. For example, with
			// _emitDefaults false and Actions equal to "", this branch still runs. Deserialization
			// is skipped, and ToDynamicModels receives null.
			if (_emitDefaults || stageDefinition.Actions != null)
			{
				_addStatusMessage("Mapping actions");

				var actions = string.IsNullOrEmpty(stageDefinition.Actions) ? null : ActionSerializer.Deserialize(stageDefinition.Actions);

				stageModel.Actions = ToDynamicModels(actions);
			}

			// Collections are not compared with the default instance; they are written only when
			// IsNullOrEmpty reports them non-empty. Each item is mapped by its own overload, and
			// items mapped to null are dropped, so the list can be shorter than the source.
			if (_emitDefaults || !stageDefinition.AgentRequirements.IsNullOrEmpty())
				stageModel.AgentRequirements = stageDefinition.AgentRequirements.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();

			if (_emitDefaults || IsNotEquivalentText(stageDefinition.ArtifactRules, _defaultStageDefinition.ArtifactRules))
				stageModel.ArtifactRules = stageDefinition.ArtifactRules;

			// The timeout flag and its duration are checked separately, so either one can appear
			// in the model without the other.
			if (_emitDefaults || stageDefinition.AutomaticallyTimeoutStagePromotion != _defaultStageDefinition.AutomaticallyTimeoutStagePromotion)
				stageModel.AutomaticallyTimeoutStagePromotion = stageDefinition.AutomaticallyTimeoutStagePromotion;

			if (_emitDefaults || stageDefinition.AutomaticTimeoutStagePromotionDuration != _defaultStageDefinition.AutomaticTimeoutStagePromotionDuration)
				stageModel.AutomaticTimeoutStagePromotionDuration = stageDefinition.AutomaticTimeoutStagePromotionDuration;

			if (_emitDefaults || !stageDefinition.GateConditions.IsNullOrEmpty())
				stageModel.GateConditions = stageDefinition.GateConditions.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();

			if (_emitDefaults || stageDefinition.LogArtifactFiles != _defaultStageDefinition.LogArtifactFiles)
				stageModel.LogArtifactFiles = stageDefinition.LogArtifactFiles;

			if (_emitDefaults || stageDefinition.RegisterArtifactsForResults != _defaultStageDefinition.RegisterArtifactsForResults)
				stageModel.RegisterArtifactsForResults = stageDefinition.RegisterArtifactsForResults;

			if (_emitDefaults || stageDefinition.LogRepositoryFiles != _defaultStageDefinition.LogRepositoryFiles)
				stageModel.LogRepositoryFiles = stageDefinition.LogRepositoryFiles;

			if (_emitDefaults || stageDefinition.LogWorkspaceFiles != _defaultStageDefinition.LogWorkspaceFiles)
				stageModel.LogWorkspaceFiles = stageDefinition.LogWorkspaceFiles;

			if (_emitDefaults || !stageDefinition.PromoteConditions.IsNullOrEmpty())
				stageModel.PromoteConditions = stageDefinition.PromoteConditions.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();

			if (_emitDefaults || !stageDefinition.SharedResourceLocks.IsNullOrEmpty())
				stageModel.SharedResourceLocks = stageDefinition.SharedResourceLocks.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();

			if (_emitDefaults || !stageDefinition.SkipConditions.IsNullOrEmpty())
				stageModel.SkipConditions = stageDefinition.SkipConditions.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();

			if (_emitDefaults || IsNotEquivalentText(stageDefinition.WorkspaceRepositoryRules, _defaultStageDefinition.WorkspaceRepositoryRules))
				stageModel.WorkspaceRepositoryRules = stageDefinition.WorkspaceRepositoryRules;

			if (_emitDefaults || IsNotEquivalentText(stageDefinition.WorkspaceRules, _defaultStageDefinition.WorkspaceRules))
				stageModel.WorkspaceRules = stageDefinition.WorkspaceRules;

			if (_emitDefaults || stageDefinition.AutomaticallyPromote != _defaultStageDefinition.AutomaticallyPromote)
				stageModel.AutomaticallyPromote = stageDefinition.AutomaticallyPromote;

			// The three logic settings are compared one at a time. A non-default
			// SkipConditionsLogic is therefore exported even when SkipConditions itself was
			// omitted as empty.
			if (_emitDefaults || stageDefinition.SkipConditionsLogic != _defaultStageDefinition.SkipConditionsLogic)
				stageModel.SkipConditionsLogic = stageDefinition.SkipConditionsLogic;

			if (_emitDefaults || stageDefinition.PromoteConditionsLogic != _defaultStageDefinition.PromoteConditionsLogic)
				stageModel.PromoteConditionsLogic = stageDefinition.PromoteConditionsLogic;

			if (_emitDefaults || stageDefinition.GateConditionsLogic != _defaultStageDefinition.GateConditionsLogic)
				stageModel.GateConditionsLogic = stageDefinition.GateConditionsLogic;

			if (_emitDefaults || IsNotEquivalentText(stageDefinition.AgentPriorityExpression, _defaultStageDefinition.AgentPriorityExpression))
				stageModel.AgentPriorityExpression = stageDefinition.AgentPriorityExpression;

			if (_emitDefaults || stageDefinition.ReversePriorityOrder != _defaultStageDefinition.ReversePriorityOrder)
				stageModel.ReversePriorityOrder = stageDefinition.ReversePriorityOrder;

			if (_emitDefaults || stageDefinition.PriorityOverridesCapacity != _defaultStageDefinition.PriorityOverridesCapacity)
				stageModel.PriorityOverridesCapacity = stageDefinition.PriorityOverridesCapacity;

			// Any consumer of this model must treat a missing member as meaning the default
			// StageDefinition value.
			return stageModel;
		}
	}
}
