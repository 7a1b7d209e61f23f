/*
 * Turns triggers, repository branch linkages, per-repository default branches and prompt
 * validation expressions into ExpandoObject models for export. Optional values are written only
 * when they differ from a freshly constructed instance, or when _emitDefaults is set. Those
 * default instances are created on first use and cached in fields, so later calls reuse them.
 * Repositories are written by name rather than by Guid.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Triggers;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Variables.Common;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        private dynamic ToDynamicModel(Trigger trigger, Dictionary<Guid, Repository> configurationRepositoryDictionary, Dictionary<Guid, String> configurationFullNameDictionary)
        {
            // A trigger without a plug-in yields no model at all, so callers must expect null.
            if (trigger?.PlugIn == null) return null;
            
            dynamic triggerConfig = new ExpandoObject();
            // Created once and reused; each optional property below is written only when it
            // differs from this instance. For example, a trigger whose Priority equals the default
            // Priority gets no Priority key.
            _defaultTrigger = _defaultTrigger ?? new Trigger();

            triggerConfig.Name = trigger.Name;

            // The plug-in conversion gets only repository names keyed by id, not the Repository
            // objects themselves.
            var repositoryNameDictionary = configurationRepositoryDictionary.ToDictionary(x => x.Key, x => x.Value.Name);
            triggerConfig.PlugIn = ToDynamicModel(trigger.PlugIn, repositoryNameDictionary, configurationFullNameDictionary, null);

            if (_emitDefaults || (trigger.Enabled != _defaultTrigger.Enabled)) triggerConfig.Enabled = trigger.Enabled;
            if (_emitDefaults || (trigger.ForceRepositoryCheck != _defaultTrigger.ForceRepositoryCheck)) triggerConfig.ForceRepositoryCheck = trigger.ForceRepositoryCheck;
            if (_emitDefaults || (trigger.AccumulateChangesets != _defaultTrigger.AccumulateChangesets)) triggerConfig.AccumulateChangesets = trigger.AccumulateChangesets;
            if (_emitDefaults || (trigger.OverrideRepositoryBranchMappings != _defaultTrigger.OverrideRepositoryBranchMappings)) triggerConfig.OverrideRepositoryBranchMappings = trigger.OverrideRepositoryBranchMappings;
            if (_emitDefaults || (trigger.Priority != _defaultTrigger.Priority)) triggerConfig.Priority = trigger.Priority;

            if (_emitDefaults || !trigger.RepoBranches.IsNullOrEmpty())
            {
                triggerConfig.RepositoryBranches = ToDynamicRepoBranchModels(trigger.RepoBranches, configurationRepositoryDictionary);
            }

            if (_emitDefaults || !trigger.TriggerConditions.IsNullOrEmpty())
            {
                // Conditions that convert to null are dropped, so the list may be shorter than the
                // source.
                triggerConfig.TriggerConditions = trigger.TriggerConditions.Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();
            }

            if (_emitDefaults || !trigger.TriggerVariables.IsNullOrEmpty())
            {
                // Sorting by name makes the exported order independent of the stored order.
                triggerConfig.TriggerVariables = trigger.TriggerVariables.OrderBy(v => v.Name).Select(x => ToDynamicModel(x)).Where(x => x != null).ToList();
            }

            return triggerConfig;
        }


        private dynamic ToDynamicModel(RepositoryBranchLinkage repoBranchLinkage)
        {
            dynamic repoBranchLinkageConfig = new ExpandoObject();

            // A missing branch still writes the key, with a null path.
            repoBranchLinkageConfig.TriggeringRepositoryBranchPath = repoBranchLinkage.TriggeringRepositoryBranch?.Path;
            repoBranchLinkageConfig.OtherRepositoryBranchPath = repoBranchLinkage.OtherRepositoryBranch?.Path;

            return repoBranchLinkageConfig;
        }

        /// <summary>
        /// The fields ImportedDefaultRepositoryBranch reads back; null for a repository the configuration does not hold.
        /// </summary>
        private dynamic ToDynamicModel(ConfigurationRepositoryDefaultBranch defaultBranch, Dictionary<Guid, Repository> configurationRepositoryDictionary)
        {
            // A repository id that maps to a null entry is treated the same as an id that is
            // absent.
            if (!configurationRepositoryDictionary.TryGetValue(defaultBranch.RepositoryId, out var repository) || repository == null) return null;

            dynamic defaultBranchConfig = new ExpandoObject();
            defaultBranchConfig.RepositoryName = repository.Name;
            // With _emitDefaults set, the key is written even when DefaultBranch is null, giving a
            // null path.
            if (_emitDefaults || defaultBranch.DefaultBranch != null) defaultBranchConfig.DefaultBranch = defaultBranch.DefaultBranch?.Path;
            if (_emitDefaults || defaultBranch.DefaultBranchExpression != null) defaultBranchConfig.DefaultBranchExpression = defaultBranch.DefaultBranchExpression;
            // Only true is treated as a non-default value, so false is written only when
            // _emitDefaults is set.
            if (_emitDefaults || defaultBranch.AutoMatchBranchesToTriggeringBranch) defaultBranchConfig.AutoMatchBranchesToTriggeringBranch = defaultBranch.AutoMatchBranchesToTriggeringBranch;

            return defaultBranchConfig;
        }

        private dynamic ToDynamicModel(VariablePromptValidationExpression validationExpression)
        {
            dynamic validationExpressionModel = new ExpandoObject();
            // Cached like _defaultTrigger; Message and Operator are compared against this
            // instance.
            _defaultVariablePromptValidationExpression = _defaultVariablePromptValidationExpression ?? new VariablePromptValidationExpression();

            // Expression is written unconditionally, since it has no default to compare against.
            validationExpressionModel.Expression = validationExpression.Expression;
            if (_emitDefaults || (validationExpression.Message != _defaultVariablePromptValidationExpression.Message)) validationExpressionModel.Message = validationExpression.Message;
            if (_emitDefaults || (validationExpression.Operator != _defaultVariablePromptValidationExpression.Operator)) validationExpressionModel.Operator = validationExpression.Operator;

            return validationExpressionModel;
        }
    }
}
