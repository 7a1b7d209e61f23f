/*
 * Builds an export model for one build configuration as an ExpandoObject. Each scalar setting is
 * written only when _emitDefaults is set or the value differs from a default Configuration. Each
 * collection is written only when _emitDefaults is set or it still has entries once archived items
 * are filtered out. Collection items go through other ToDynamicModel overloads, and null results
 * are dropped. Lookup dictionaries built here let those overloads turn ids into repository and
 * stage names, and _addStatusMessage reports progress before each collection is mapped.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        /// <summary>
        /// Returns the expando as object. configVariables may hold variables from elsewhere; only
        /// those in this configuration's namespace are exported, and
        /// configurationFullNameDictionary is used only when mapping triggers.
        /// </summary>
        private object ToDynamicModel(Configuration config,IEnumerable<Variable> configVariables,Dictionary<Guid,string> configurationFullNameDictionary)
        {
            // Keyed by Id over all repositories, archived ones included, unlike
            // AssociatedRepositories below. Two repositories with the same Id make ToDictionary
            // throw.
            var configRepositoryDictionary = config.Repositories.ToDictionary(x => x.Id, x => x);

            dynamic configModel = new ExpandoObject();
            // The baseline is created on the first call and kept in the field, so later
            // configurations are compared against the same instance.
            if (_defaultConfiguration == null)
                _defaultConfiguration = new Configuration();

            // Name has no default comparison, so every exported configuration carries it.
            configModel.Name = config.Name;

            if (_emitDefaults || config.Enabled != _defaultConfiguration.Enabled)
                configModel.Enabled = config.Enabled;

            // Text settings go through IsNotEquivalentText instead of != so they follow that
            // helper's equality rule.
            if (_emitDefaults || IsNotEquivalentText(config.Description, _defaultConfiguration.Description))
                configModel.Description = config.Description;

            if (_emitDefaults || config.DefaultAccumulateChanges != _defaultConfiguration.DefaultAccumulateChanges)
                configModel.DefaultAccumulateChanges = config.DefaultAccumulateChanges;

            if (_emitDefaults || !config.BuildReportDefinitions.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping build report definitions");
                // Archived report definitions are skipped and the rest are emitted in RunOrder
                // sequence, so an import sees them in execution order.
                configModel.BuildReportDefinitions = config.BuildReportDefinitions
                    .Where(r => !r.Archived)
                    .OrderBy(r => r.RunOrder)
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null)
                    .ToList();
            }
            
            if (_emitDefaults || !config.Conditions.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping conditions");
                configModel.Conditions = config.Conditions
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null)
                    .ToList();
            }

            if (_emitDefaults || config.DecrementBuildNumberOnDiscard != _defaultConfiguration.DecrementBuildNumberOnDiscard)
                configModel.DecrementBuildNumberOnDiscard = config.DecrementBuildNumberOnDiscard;

            if (_emitDefaults || config.DailyBuildNumberResetNumber != _defaultConfiguration.DailyBuildNumberResetNumber)
                configModel.DailyBuildNumberResetNumber = config.DailyBuildNumberResetNumber;

            if (_emitDefaults || config.DefaultChangesetAssociation != _defaultConfiguration.DefaultChangesetAssociation)
                configModel.DefaultChangesetAssociation = config.DefaultChangesetAssociation;

            if (_emitDefaults || config.DefaultForceRepositoryCheck != _defaultConfiguration.DefaultForceRepositoryCheck)
                configModel.DefaultForceRepositoryCheck = config.DefaultForceRepositoryCheck;

            if (_emitDefaults || config.EnableQueueBuildButton != _defaultConfiguration.EnableQueueBuildButton)
                configModel.EnableQueueBuildButton = config.EnableQueueBuildButton;

            if (_emitDefaults || config.EnableQuickStartBuildButton != _defaultConfiguration.EnableQuickStartBuildButton)
                configModel.EnableQuickStartBuildButton = config.EnableQuickStartBuildButton;

            if (_emitDefaults || config.EnableRequeueBuildButton != _defaultConfiguration.EnableRequeueBuildButton)
                configModel.EnableRequeueBuildButton = config.EnableRequeueBuildButton;

            // Build event handlers and stages exist only on Latest. When Latest is null, neither
            // key is added, even with _emitDefaults.
            if(config.Latest != null)
            {
                var buildEventHandlers = config.Latest.BuildEventHandlers.Where(beh => !beh.Archived);
                if (_emitDefaults || !buildEventHandlers.IsNullOrEmpty())
                {
                    _addStatusMessage("Mapping build event handlers");
                    // A stage is keyed by StageEditId, or by Id when StageEditId is Guid.Empty.
                    // For example, a stage with an empty StageEditId and Id X is stored under X.
                    // Two stages that resolve to the same key make ToDictionary throw.
                    var stageDefinitionNameDictionary = config.Latest.Stages.ToDictionary(s => s.StageEditId == Guid.Empty ? s.Id : s.StageEditId, s => s.Name);
                    // Handlers receive only repository names, while branches and triggers below
                    // receive the full repository objects.
                    var configRepositoryNameDictionary = configRepositoryDictionary.ToDictionary(x => x.Key, x => x.Value.Name);
                    configModel.BuildEventHandlers = buildEventHandlers
                        .OrderBy(beh => beh.Name)
                        .Select(x => ToDynamicModel(x, configRepositoryNameDictionary, stageDefinitionNameDictionary))
                        .Where(x => x != null)
                        .ToList();
                }

                // This query is deferred. IsNullOrEmpty and the later Select each enumerate it,
                // and StageOrder fixes the emitted order.
                var stages = config.Latest.Stages.Where(s => !s.Archived);
                if (_emitDefaults || !stages.IsNullOrEmpty())
                {
                    _addStatusMessage("Mapping stages");
                    configModel.Stages = stages
                        .OrderBy(s => s.StageOrder)
                        .Select(x => ToDynamicModel(x))
                        .Where(x => x != null)
                        .ToList();
                }
            }

            if (_emitDefaults || !config.DefaultRepositoryBranches.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping repository branches");
                configModel.DefaultRepositoryBranches = config.DefaultRepositoryBranches
                    .Select(x => ToDynamicModel(x, configRepositoryDictionary))
                    .Where(x => x != null)
                    .ToList();
            }

            // NextBuildNumber is omitted when it equals the default, so an import without the key
            // gets whatever default applies there.
            if (_emitDefaults || config.NextBuildNumber != _defaultConfiguration.NextBuildNumber)
                configModel.NextBuildNumber = config.NextBuildNumber;
            
            if (_emitDefaults || !config.RepositoryBranchMappings.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping branch mappings");
                configModel.RepositoryBranchMappings = config.RepositoryBranchMappings
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null)
                    .ToList();
            }

            // Triggers are sorted by name so repeated exports list them in a stable order.
            var triggers = config.Triggers.Where(t => !t.Archived);
            if (_emitDefaults || !triggers.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping triggers");
                configModel.Triggers = triggers
                    .OrderBy(t => t.Name)
                    .Select(x => ToDynamicModel(x, configRepositoryDictionary, configurationFullNameDictionary))
                    .Where(x => x != null)
                    .ToList();
            }
            
            var repositories = config.Repositories.Where(r => !r.Archived);
            if (_emitDefaults || !repositories.IsNullOrEmpty())
            {
                // Only repository names are exported here, not the repository definitions.
                configModel.AssociatedRepositories = repositories.Select(x => x.Name).ToList();
            }

            // Ids are listed from the configuration's namespace, then used to filter the supplied
            // variables. List.Contains makes this a linear scan per variable.
            var configVariableIds = config.VariableNamespace.Variables.Select(v => v.Id).ToList();
            var variables = configVariables.Where(v => configVariableIds.Contains(v.Id));
            if (_emitDefaults || !variables.IsNullOrEmpty())
            {
                _addStatusMessage("Mapping variables");
                // Prompts without a Variable are skipped. Two prompts for the same variable id
                // make ToDictionary throw.
                var configurationVariablePromptDict = config.VariablePrompts.Where(x => x.Variable != null).ToDictionary(x => x.Variable.Id, x => x);
                configModel.Variables = variables
                    .OrderBy(v => v.Name)
                    .Select(x => ToDynamicModel(x, configurationVariablePromptDict))
                    .Where(x => x != null)
                    .ToList();
            }
            if (_emitDefaults || IsNotEquivalentText(config.VersionFormat, _defaultConfiguration.VersionFormat))
                configModel.VersionFormat = config.VersionFormat;
            
            // Keys skipped above are absent from the expando rather than set to null.
            return configModel;
        }

    }
}
