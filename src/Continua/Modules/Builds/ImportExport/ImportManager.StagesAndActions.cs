/*
 * Turns imported stage data into stored stage definitions for a configuration version, with their
 * actions, condition expressions and shared resource locks, and creates new configurations.
 * ImportStages drives the work: for each stage it builds the action list, converts the condition
 * lists, parses enum fields, validates, carries StageEditId over from a matching stage of the
 * previous version, gives the stage a new unique Id, inserts it, then imports its locks. All steps
 * share the session database, the status message log for _userId, the abort-or-warn setting in
 * _actionOnValidationError, and the _itemsImported and _validationErrorsOccurred flags. The static
 * overloads convert actions without any of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Common;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Common.SharedResources;
using Continua.Core.Entities;
using Continua.Modules.Builds.API;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.API.Triggers;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Common.Enums;
using Continua.Shared.Exceptions;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.ImportExport.Export;
using Continua.Modules.Builds.Variables;
using Continua.Shared.Application;
using Continua.Shared.Data;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Messaging;
using Continua.Shared.Variables;
using Continua.Shared.Descriptors;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        /// <summary>
        /// A stage that fails an enum parse or validation, when not aborting, is skipped: it is
        /// neither inserted nor added to configurationVersion.Stages, and the loop goes on with the
        /// next stage. previousConfigurationVersion may be null; it is only used to find a stage
        /// whose StageEditId can be carried forward.
        /// </summary>
        private void ImportStages(IList<Continua.Modules.Builds.ImportExport.Import.ImportedStageDefinition> importedStageDefinitions, ConfigurationVersion configurationVersion, ConfigurationVersion previousConfigurationVersion)
        {
            // Null or empty input returns before any status message is logged, so no "Finished
            // importing stages" message is written in that case.
            if (importedStageDefinitions == null || !importedStageDefinitions.Any())
                return;
            Project project = configurationVersion.Configuration.Project;
            string configurationName = configurationVersion.Configuration.Name;
            // Now import each stage
            foreach (ImportedStageDefinition importedStageDefinition in importedStageDefinitions)
            {
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing stage '" + importedStageDefinition.Name + "' for configuration '" + configurationName + "'");
                // The constructor receives the name and order; every other field is copied from
                // the imported data below.
                var stageDefinition = new StageDefinition(project, configurationVersion, importedStageDefinition.Name, importedStageDefinition.StageOrder, null);
                stageDefinition.Description = importedStageDefinition.Description;
                stageDefinition.Enabled = importedStageDefinition.Enabled;
                
                StageRequeueEnabledEnum requeueEnabledEnum;
                // An unrecognised or null RequeueEnabled leaves the value the constructor gave. A
                // bad value here causes no warning and does not skip the stage.
                if (Enum.TryParse(importedStageDefinition.RequeueEnabled, out requeueEnabledEnum))
                    stageDefinition.RequeueEnabled = requeueEnabledEnum;
                // Actions are attached to the definition before any validation, so if the stage is
                // skipped later they stay on an object that is never saved.
                this.ImportActions(stageDefinition, importedStageDefinition.Actions, configurationName);

                // ImportExpressions never returns null. A missing list becomes an empty one, and a
                // single bad expression is dropped without rejecting the stage.
                IList<Expression> agentRequirements = ImportExpressions(importedStageDefinition.AgentRequirements, configurationName, "agent requirement");
                stageDefinition.AgentRequirements = agentRequirements;

                stageDefinition.ArtifactRules = importedStageDefinition.ArtifactRules;

                stageDefinition.AutomaticallyTimeoutStagePromotion = importedStageDefinition.AutomaticallyTimeoutStagePromotion;
                stageDefinition.AutomaticallyPromote = importedStageDefinition.AutomaticallyPromote;
                stageDefinition.AutomaticTimeoutStagePromotionDuration = importedStageDefinition.AutomaticTimeoutStagePromotionDuration;

                IList<Expression> gateConditions = ImportExpressions(importedStageDefinition.GateConditions, configurationName, "gate condition");
                stageDefinition.GateConditions = gateConditions;

                stageDefinition.LogArtifactFiles = importedStageDefinition.LogArtifactFiles;
                stageDefinition.AgentPriorityExpression = importedStageDefinition.AgentPriorityExpression;
                stageDefinition.ReversePriorityOrder = importedStageDefinition.ReversePriorityOrder;
                stageDefinition.PriorityOverridesCapacity = importedStageDefinition.PriorityOverridesCapacity;

                string invalidFieldsMessage = "Cannot import result flags for stage '" + importedStageDefinition.Name + "' for configuration '" + configurationName + "' as it has invalid values";
                ResultFlag registerArtifactsForResults;
                // ParseResultFlag throws ImportException in Abort mode. Otherwise it logs a
                // warning and returns false, and the whole stage is skipped.
                if (!this.ParseResultFlag(importedStageDefinition.RegisterArtifactsForResults, "register artifacts results", invalidFieldsMessage, out registerArtifactsForResults))
                    continue;

                stageDefinition.RegisterArtifactsForResults = registerArtifactsForResults;
                stageDefinition.LogRepositoryFiles = importedStageDefinition.LogRepositoryFiles;
                stageDefinition.LogWorkspaceFiles = importedStageDefinition.LogWorkspaceFiles;

                IList<Expression> promoteConditions = ImportExpressions(importedStageDefinition.PromoteConditions, configurationName, "promote condition");
                stageDefinition.PromoteConditions = promoteConditions;

                IList<Expression> skipConditions = ImportExpressions(importedStageDefinition.SkipConditions, configurationName, "skip condition");
                stageDefinition.SkipConditions = skipConditions;

                stageDefinition.WorkspaceRepositoryRules = importedStageDefinition.WorkspaceRepositoryRules;
                stageDefinition.WorkspaceRules = importedStageDefinition.WorkspaceRules;

                // One message serves all three logic fields; the field name passed to each parse
                // tells them apart in the warning text.
                invalidFieldsMessage = "Cannot import condition logic for stage '" + importedStageDefinition.Name + "' for configuration '" + configurationName + "' as it has invalid fields";
                ConditionExpressionLogic conditionExpressionLogic;
                // The same out variable is reused for the three parses. Each result is stored in
                // its property right after a successful parse, before the next parse overwrites
                // it.
                if (!this.ParseStageConditionExpressionLogic(importedStageDefinition.SkipConditionsLogic, "Skip conditions logic", invalidFieldsMessage, out conditionExpressionLogic))
                    continue;
                stageDefinition.SkipConditionsLogic = conditionExpressionLogic;
                if (!this.ParseStageConditionExpressionLogic(importedStageDefinition.GateConditionsLogic, "Gate conditions logic", invalidFieldsMessage, out conditionExpressionLogic))
                    continue;
                stageDefinition.GateConditionsLogic = conditionExpressionLogic;
                if (!this.ParseStageConditionExpressionLogic(importedStageDefinition.PromoteConditionsLogic, "Promote conditions logic", invalidFieldsMessage, out conditionExpressionLogic))
                    continue;
                stageDefinition.PromoteConditionsLogic = conditionExpressionLogic;

                // Entity validation runs only after every field is set, so checks that depend on
                // several fields see their final values.
                if (!ValidateOrThrowOrWarn(stageDefinition, "Cannot import stage '" + importedStageDefinition.Name + "' for configuration '" + configurationName + "' as it has invalid fields"))
                    continue;

                //Get the previous stage (in case we have duplicate keys we need to compare order to get the correct one)
                StageDefinition previousStage = null;
                // Matching runs in three passes: same name and order, then same order only, then
                // same name only. For example, if the previous version had "Build" at order 1 and
                // "Test" at order 2, an imported "Deploy" at order 2 matches "Test" through the
                // second pass. When the version holds duplicate names, FirstOrDefault takes the
                // first stage in Stages order.
                if (previousConfigurationVersion != null)
                {
                    // try find stage def with the same name and order.
                    previousStage = previousConfigurationVersion.Stages.FirstOrDefault(s => s.Name == stageDefinition.Name && s.StageOrder == stageDefinition.StageOrder);
                    if (previousStage == null)
                    {
                        //try find one with the order. (Incase name has changed.
                        previousStage = previousConfigurationVersion.Stages.FirstOrDefault(s => s.StageOrder == stageDefinition.StageOrder);
                        if (previousStage == null)
                        {
                            //fall back to one with the same name.
                            previousStage = previousConfigurationVersion.Stages.FirstOrDefault(s => s.Name == stageDefinition.Name);
                        }
                    }
                }

                // With no previous stage, StageEditId keeps whatever value the constructor gave.
                if (previousStage != null)
                {
                    // This stops duplicates being created causing the import
                    // process to fail with 2 stages in the same position.
                    stageDefinition.StageEditId = previousStage.StageEditId.IsEmpty() ? stageDefinition.Id : previousStage.StageEditId;
                }

                // A new Guid is drawn until it differs from this stage's StageEditId and matches
                // neither the Id nor the StageEditId of any stored stage. Each pass runs one
                // database query. A collision is very unlikely, so one pass is the normal case.
                do
                {
                    // Needs to be created prior to insert to allow the action to link to it.
                    stageDefinition.Id = Guid.NewGuid();
                } while (stageDefinition.Id == stageDefinition.StageEditId || _session.Database.Query<StageDefinition>().Any(x => x.Id == stageDefinition.Id || x.StageEditId == stageDefinition.Id));

                // Locks are imported only after this insert, so each lock is built against a stage
                // that already exists in the database.
                _session.Database.Insert(stageDefinition);

                this.ImportStageSharedResourceLocks(stageDefinition, importedStageDefinition.SharedResourceLocks, configurationName);

                // The stage joins the version's Stages even if some of its locks were skipped with
                // warnings.
                configurationVersion.Stages.Add(stageDefinition);
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Imported stage '" + importedStageDefinition.Name + "' for configuration '" + configurationName + "'");
                this._itemsImported = true;
            }
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing stages for configuration '" + configurationName + "'");
        }

        /// <summary>
        /// Enum.TryParse fails on null or unrecognised text and also accepts numeric strings. For
        /// example, the value "Sometimes" for the field "Gate conditions logic" produces the
        /// message "Gate conditions logic 'Sometimes' is not valid", appended after
        /// invalidFieldsMessage and a colon. In Abort mode this throws ImportException. Otherwise
        /// it logs a warning, sets _validationErrorsOccurred and returns false.
        /// </summary>
        private bool ParseStageConditionExpressionLogic(string conditionExpressionLogicValue, string conditionExpressionLogicFieldName, string invalidFieldsMessage, out ConditionExpressionLogic conditionExpressionLogic)
        {
            if (!Enum.TryParse(conditionExpressionLogicValue, out conditionExpressionLogic))
            {
                string message = conditionExpressionLogicFieldName + " '" + conditionExpressionLogicValue + "' is not valid";
                if (this._actionOnValidationError == ActionOnImportValidationError.Abort)
                {
                    throw new ImportException(invalidFieldsMessage + ": " + message);
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Warning, invalidFieldsMessage + ": " + message);
                    this._validationErrorsOccurred = true;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same throw-or-warn rules as ParseStageConditionExpressionLogic; only the enum
        /// type differs. Callers skip the whole stage on false.
        /// </summary>
        private bool ParseResultFlag(string resultValue, string resultFieldName, string invalidFieldsMessage, out ResultFlag result)
        {
            if (!Enum.TryParse(resultValue, out result))
            {
                string message = resultFieldName + " '" + resultValue + "' is not valid";
                if (this._actionOnValidationError == ActionOnImportValidationError.Abort)
                {
                    throw new ImportException(invalidFieldsMessage + ": " + message);
                }
                else
                {
                    _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Warning, invalidFieldsMessage + ": " + message);
                    this._validationErrorsOccurred = true;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each lock is resolved to a project-level shared resource, and to a specific item where
        /// one matches. Locks that cannot be resolved or parsed are rejected one at a time, through
        /// ThrowOrWarn or an ImportException, and the rest of the list still imports.
        /// </summary>
        private void ImportStageSharedResourceLocks(StageDefinition stageDefinition, IList<ImportedSharedResourceLock> importedSharedResourceLocks, string configurationName)
        {
            if (importedSharedResourceLocks == null || !importedSharedResourceLocks.Any())
                return;
            // Only project-level shared resources are searched. The two lookup dictionaries are
            // built lazily the first time they are needed and reused for the rest of this call.
            // ToDictionary throws ArgumentException if two resources share a key or two items
            // share an Id.
            IEnumerable<SharedResources.SharedResource> sharedResources = this._sharedResourceManager.GetSharedResources(SharedResourceLocation.Project);
            Dictionary<string, SharedResources.SharedResource> sharedResourceByKey = null;
            IEnumerable<SharedResources.SharedResourceItem> sharedResourceItems = sharedResources.SelectMany(sr => sr.Items);
            Dictionary<Guid, SharedResources.SharedResourceItem> sharedResourceItemsById = null;

            this._importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Importing, "Importing shared resource locks for stage '" + stageDefinition.Name + "' of configuration '" + configurationName + "'");

            foreach (ImportedSharedResourceLock importedSharedLock in importedSharedResourceLocks)
            {
                ImportedSharedResourceItem importedSharedResourceItem = importedSharedLock.SharedResourceItem;
                string importedSharedResourceKey = importedSharedLock.SharedResourceKey;
                // A lock that has neither an item nor a key cannot be resolved at all, so it is
                // rejected right away.
                if (importedSharedResourceItem == null && string.IsNullOrWhiteSpace(importedSharedResourceKey))
                {
                    this.ThrowOrWarn(string.Format("Cannot import shared resource lock with imported id '{0}' for stage '{1}' of configuration '{2}' as the shared resource was missing.", importedSharedLock.ImportId, stageDefinition.Name, configurationName), "shared resource lock");
                    continue;
                }

                SharedResources.SharedResourceItem sharedResourceItem = null;
                // First resolution path: the map turns the item's import id into a stored item Id,
                // which is then looked up among the project items. This path sets only
                // sharedResourceItem, never sharedResource.
                if (importedSharedResourceItem != null && importedSharedResourceItem.ImportId != Guid.Empty && this._sharedResourceItemImportIdMap.ContainsKey(importedSharedResourceItem.ImportId))
                {
                    Guid actualSharedResourceItemId = this._sharedResourceItemImportIdMap[importedSharedResourceItem.ImportId];
                    if (sharedResourceItemsById == null)
                        sharedResourceItemsById = sharedResourceItems.ToDictionary(sr => sr.Id, sr => sr);
                    sharedResourceItemsById.TryGetValue(actualSharedResourceItemId, out sharedResourceItem);
                }

                SharedResources.SharedResource sharedResource = null;
                // Second path, used only when the first found no item: find the resource by the
                // item's own key, then the item with the same ForAgent and Label. If the key
                // matches but no item does, sharedResource is set while the item stays null.
                if (sharedResourceItem == null && importedSharedResourceItem != null && !string.IsNullOrWhiteSpace(importedSharedResourceItem.SharedResourceKey))
                {
                    if (sharedResourceByKey == null)
                        sharedResourceByKey = sharedResources.ToDictionary(sr => sr.Key, sr => sr);
                    if (sharedResourceByKey.TryGetValue(importedSharedResourceItem.SharedResourceKey, out sharedResource))
                        sharedResourceItem = sharedResource.Items.FirstOrDefault(i => i.ForAgent == importedSharedResourceItem.ForAgent && i.Label == importedSharedResourceItem.Label);
                }
                // Third path: the lock's own key. Only the key lookups fill sharedResource, so an
                // item found through the import-id map still needs a key match here, or the lock
                // is rejected below.
                if (sharedResource == null && !string.IsNullOrWhiteSpace(importedSharedResourceKey))
                {
                    if (sharedResourceByKey == null)
                        sharedResourceByKey = sharedResources.ToDictionary(sr => sr.Key, sr => sr);
                    if (!sharedResourceByKey.TryGetValue(importedSharedResourceKey, out sharedResource))
                        sharedResource = null;
                }
                if (sharedResource == null)
                {
                    // The error names the item's resource key when there is one, and otherwise the
                    // lock's key. For example, an item key "db" gives "...with key 'db' cannot be
                    // found".
                    string sharedResourceKey = importedSharedResourceItem == null || string.IsNullOrWhiteSpace(importedSharedResourceItem.SharedResourceKey) ? importedSharedResourceKey : importedSharedResourceItem.SharedResourceKey;
                    this.ThrowOrWarn(string.Format("Cannot import shared resource lock with imported id '{0}' for stage '{1}' of configuration '{2}' as a matching shared resource with key '{3}' cannot be found.", importedSharedLock.ImportId, stageDefinition.Name, configurationName, sharedResourceKey), "shared resource lock");
                    continue;
                }

                string invalidFieldsMessage = string.Format("Cannot import stage staged resource lock with imported id '{0}' for stage '{1}' of configuration '{2}' as it has invalid fields", importedSharedLock.ImportId, stageDefinition.Name, configurationName);

                SharedResourceLockOperation operation;
                // An unrecognised operation throws in Abort mode. Otherwise the lock is skipped
                // with a warning.
                if (!Enum.TryParse(importedSharedLock.Operation, out operation))
                {
                    string invalidOperationMessage = "Shared resource lock operation '" + importedSharedLock.Operation + "' is not valid";
                    if (this._actionOnValidationError == ActionOnImportValidationError.Abort)
                    {
                        throw new ImportException(invalidFieldsMessage + ": " + invalidOperationMessage);
                    }
                    else
                    {
                        _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Warning, invalidFieldsMessage + ": " + invalidOperationMessage);
                        continue;
                    }
                }

                SharedResourceLockType lockType;
                // An unrecognised lock type follows the same rules: throw in Abort mode, or warn
                // and skip the lock.
                if (!Enum.TryParse(importedSharedLock.LockType, out lockType))
                {
                    string invalidLockTypeMessage = "Shared resource lock type '" + importedSharedLock.LockType + "' is not valid";
                    if (this._actionOnValidationError == ActionOnImportValidationError.Abort)
                    {
                        throw new ImportException(invalidFieldsMessage + ": " + invalidLockTypeMessage);
                    }
                    else
                    {
                        _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Warning, invalidFieldsMessage + ": " + invalidLockTypeMessage);
                        continue;
                    }
                }

                //currently unsupported commands
                lockType = SharedResourceLockType.Normal;

                // Both the item and the resource are passed; the item is null when the lock
                // matched only at resource level.
                var stageSharedResourceLock = new Modules.Builds.SharedResourceLocks.StageSharedResourceLock(stageDefinition, 
                    sharedResourceItem: sharedResourceItem, 
                    sharedResource: sharedResource,
                    operation: operation, 
                    lockType: lockType, 
                    numberRequired: importedSharedLock.NumberRequired,
                    expression: importedSharedLock.Expression);

                stageSharedResourceLock.HoldWhileWaitingPromotion = importedSharedLock.HoldWhileWaitingPromotion;

                // The lock is inserted and attached to the stage only if entity validation passes.
                if (!ValidateOrThrowOrWarn(stageSharedResourceLock, invalidFieldsMessage))
                    continue;

                _session.Database.Insert(stageSharedResourceLock);

                stageDefinition.SharedResourceLocks.Add(stageSharedResourceLock);
                _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Importing, "Imported shared resource lock for stage '" + stageDefinition.Name + "' of configuration '" + configurationName + "'");
                this._itemsImported = true;
            }

            _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Importing, "Finished importing shared resource locks for stage '" + stageDefinition.Name + "' of configuration '" + configurationName + "'");
        }

        /// <summary>
        /// Always returns a list, never null: empty for a null or empty input, and otherwise
        /// holding only the expressions that parsed and validated, in input order.
        /// </summary>
        private IList<Expression> ImportExpressions(IList<ImportedExpression> importedExpressions, string configurationName, string expressionType)
        {
            var expressions = new List<Expression>();

            if (importedExpressions == null || !importedExpressions.Any())
                return expressions;

            foreach (ImportedExpression importedExpression in importedExpressions)
            {
                // The message embeds the imported expression through its string form, plus the
                // expressionType label supplied by the caller (for example "gate condition").
                string invalidFieldsMessage = string.Format("Cannot import {0} expression '{1}' for configuration '{2}' as it has invalid fields", expressionType, importedExpression, configurationName);
                Operator importedOperator;
                // An unrecognised operator throws in Abort mode. Otherwise it warns and drops this
                // expression only.
                if (!Enum.TryParse(importedExpression.Operator, out importedOperator))
                {
                    string message = "Expression operator '" + importedExpression.Operator + "' is not valid";
                    if (this._actionOnValidationError == ActionOnImportValidationError.Abort)
                    {
                        throw new ImportException(invalidFieldsMessage + ": " + message);
                    }
                    else
                    {
                        _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Warning, invalidFieldsMessage + ": " + message);
                        continue;
                    }
                }

                // The expression is built from the left and right operands, the parsed operator
                // and the case-sensitivity flag, then kept only if it validates.
                var expression = new Expression(importedExpression.Left, importedOperator, importedExpression.Right, importedExpression.CaseSensitiveComparison);
                if (ValidateOrThrowOrWarn(expression, invalidFieldsMessage))
                    expressions.Add(expression);
            }
            return expressions;
        }

        /// <summary>
        /// Builds the action chain and stores it on the stage. UpdateActions receives null when
        /// there are no actions or when conversion stopped early.
        /// </summary>
        public void ImportActions(StageDefinition stageDefinition, IList<ImportedAction> importedActions, string configurationName)
        {
            var importedLinkedList = this.ImportedActionsToLinkedList(importedActions, stageDefinition.Name, configurationName);
            try
            {
                stageDefinition.UpdateActions(importedLinkedList);
            }
            catch (System.Exception e)
            {
                ThrowOrWarn("Cannot store actions for stage '" + stageDefinition.Name + "' of configuration '" + configurationName + "' due to a serialisation error. Details: " + e.Message + " ", "stage");
            }
        }
        
        /// <summary>
        /// Returns the head of a singly linked list joined through Next, with container actions
        /// holding their children through FirstChild, built by recursion. For example, the imported
        /// list A, B, C gives A.Next = B and B.Next = C. A missing plugin, a creation error or an
        /// unknown plugin name returns null for the whole level, dropping actions already linked
        /// there.
        /// </summary>
        private Stepping.Common.Action ImportedActionsToLinkedList(IList<ImportedAction> importedActions, string stageDefinitionName, string configurationName)
        {
            if (importedActions == null || !importedActions.Any())
                return null;
            Stepping.Common.Action firstAction = null;
            Stepping.Common.Action prevAction = null;

            // A new plugin manager is created on each call, including each recursion level.
            var actionPluginManager = new Continua.API.PlugIns.PlugInManager<Stepping.Common.Action>();
            foreach (ImportedAction importedAction in importedActions)
            {
                ImportedPlugin importedPlugin = importedAction.PlugIn; 
                {
                    // Returning null here drops every action of this level; at a nested level, the
                    // parent container ends up with no children.
                    if (importedPlugin == null)
                    {
                        ThrowOrWarn("Cannot import action '" + importedAction.Name + "' for stage '" + stageDefinitionName + "' of configuration '" + configurationName + "' as plugin details are missing", "action");
                        return null;
                    }
                    Stepping.Common.Action action;
                    try
                    {
                        // Decrypted property values feed the instance creation; the second
                        // argument only labels messages with the action and stage.
                        IDictionary<string, string> properties = DecryptPlugInPropertyValues(importedPlugin.Properties, "action type '" + importedPlugin.Name + "' for stage '" + stageDefinitionName + "' of configuration '" + configurationName + "'");

                        //cache the plugin to help with performance
                        string cacheName = "SteppingAction::" + importedPlugin.Name;
                        // Plugin descriptions are cached in a field under "SteppingAction::" plus
                        // the plugin name, so each action type's description is created once and
                        // reused across stages and recursion levels.
                        if (!_plugInDescriptionCache.ContainsKey(cacheName))
                        {
                            _plugInDescriptionCache[cacheName] = actionPluginManager.CreatePlugInDescription(importedPlugin.Name, false);
                        }
                        var plugInDescription = _plugInDescriptionCache[cacheName];
                        action = actionPluginManager.CreateDefaultInstance(importedPlugin.Name, properties, Continua.API.PlugIns.MultiSelectArrayFormat.Indexed, true, true, plugInDescription);
                    }
                    catch (Exception e)
                    {
                        ThrowOrWarn("Cannot import action type '" + importedPlugin.Name + "' for stage '" + stageDefinitionName + "' of configuration '" + configurationName + "' as the plugin is invalid: " + e.Message, "action");
                        return null;
                    }
                    
                    // A null instance means the plugin name was not recognised, and the whole
                    // level is discarded as above.
                    if (action == null)
                    {

                        ThrowOrWarn("Cannot import action type '" + importedPlugin.Name + "' for stage '" + stageDefinitionName + "' of configuration '" + configurationName + "' as the plugin name does not exist", "action");
                        return null;
                    }
                    action.Enabled = importedAction.Enabled;
                    action.Name = importedAction.Name;
                    action.NameEx = importedAction.NameEx;
                    if (importedAction.Comments != null)
                        action.Comments = importedAction.Comments.ToArray();

                    // An action that fails validation is skipped alone. prevAction is not
                    // advanced, so the next valid action links to the last valid one: with A, B
                    // and C where B is invalid, A.Next becomes C.
                    if (!ValidatePlugInOrThrowOrWarn(action, "Cannot import action '" + action.Name + "' for stage '" + stageDefinitionName + "' of configuration '" + configurationName + "' as it has invalid fields"))
                        continue;

                    if (firstAction == null)
                        firstAction = action;

                    if (prevAction != null)
                        prevAction.Next = action;

                    // Only actions that implement IParent get children; a failure among the
                    // children leaves FirstChild null but keeps the parent.
                    var containerAction = action as Stepping.Common.IParent;
                    if (containerAction != null)
                        containerAction.FirstChild = this.ImportedActionsToLinkedList(importedAction.ChildActions, stageDefinitionName, configurationName);

                    prevAction = action;
                }
            }
            return firstAction;
        }

        /// <summary>
        /// Works without session state: there are no status messages, no validation and no
        /// throw-or-warn handling. It stores the chain on the stage and returns its head, which is
        /// null for empty or failed input.
        /// </summary>
        public static Continua.Stepping.Common.Action ImportActions(StageDefinition stageDefinition, IList<ImportedAction> importedActions)
        {
            var firstAction = ImportedActionsToLinkedList(importedActions);
            stageDefinition.UpdateActions(firstAction);
            return firstAction;
        }

        /// <summary>
        /// Same linking rules as the instance version, except that there is no description cache
        /// and no validation. Any null plugin or null instance returns null for the level, and
        /// exceptions from decryption or creation propagate to the caller.
        /// </summary>
        private static Continua.Stepping.Common.Action ImportedActionsToLinkedList(IList<ImportedAction> importedActions)
        {
            if (importedActions == null || !importedActions.Any())
                return null;
            var actionPluginManager = new Continua.API.PlugIns.PlugInManager<Stepping.Common.Action>();
            Stepping.Common.Action firstAction = null;
            Stepping.Common.Action prevAction = null;
            foreach (ImportedAction importedAction in importedActions)
            {
                ImportedPlugin importedPlugin = importedAction.PlugIn;
                {
                    if (importedPlugin == null)
                        return null;

                    IDictionary<string, string> properties = DecryptPlugInPropertyValues(importedPlugin.Properties, "action type '" + importedPlugin.Name + "'");
                    Stepping.Common.Action action = actionPluginManager.CreateDefaultInstance(importedPlugin.Name, properties);
                    if (action == null)
                        return null;

                    if (firstAction == null)
                        firstAction = action;

                    if (prevAction != null)
                        prevAction.Next = action;

                    action.Enabled = importedAction.Enabled;
                    action.Name = importedAction.Name;
                    action.NameEx = importedAction.NameEx;
                    if (importedAction.Comments != null)
                        action.Comments = importedAction.Comments.ToArray();

                    var containerAction = action as Stepping.Common.IParent;
                    if (containerAction != null)
                        containerAction.FirstChild = ImportedActionsToLinkedList(importedAction.ChildActions);

                    prevAction = action;
                }
            }
            return firstAction;
        }
        
        /// <summary>
        /// Returns null when the configuration fails validation or its name is taken, in non-Abort
        /// mode; callers must check for that before using the result.
        /// </summary>
        private Configuration CreateNewConfiguration(Project project, ImportedConfiguration configurationToImport, string newName)
        {
            _importExportSessionManager.AddStatusMessage(this._userId, ImportStatus.Importing, "Adding new configuration '" + newName + "'");
            Configuration configuration = new Configuration(project, newName, configurationToImport.Description, configurationToImport.VersionFormat);
            if (!ValidateOrThrowOrWarn(configuration, "Cannot import configuration '" + newName + "' as it has invalid fields"))
                return null;

            // When the configuration manager reports a matching configuration in the project, the
            // import of this configuration is rejected through ThrowOrWarn.
            if (this._configurationManager.MatchingConfigurationExists(configuration))
            {
                ThrowOrWarn("Cannot import configuration '" + newName + "' as another configuration exists in the project '" + project.Name + "' with the same name", "configuration");
                return null;
            }

            // A new Guid is drawn until no stored configuration has that Id; each pass runs one
            // count query.
            do
            {
                configuration.Id = Guid.NewGuid();
            } while (this._session.Database.Query<Configuration>().Count(x => x.Id == configuration.Id) > 0);

            this._session.Database.Insert(configuration);

            return configuration;
        }
    }
}
