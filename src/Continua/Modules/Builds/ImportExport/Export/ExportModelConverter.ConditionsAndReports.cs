/*
 * Turns configuration conditions and build report definitions into ExpandoObject models for
 * export, and resolves plug-in properties that hold IDs into readable references. Each property is
 * written only when it differs from a lazily created default instance of the same type, unless
 * _emitDefaults is set, in which case every property is written. Nested condition expressions and
 * shared resource locks go through other ToDynamicModel overloads, and any null results they
 * return are dropped. GetNameForIdProperty chooses a name lookup by the property's value-options
 * getter type and uses ReplaceIdWithSuffix to rename the property when the ID is found.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        private dynamic ToDynamicModel(ConfigurationCondition condition)
        {
            dynamic dynamicModel = new ExpandoObject();

            // The default instance is built once and kept in the field, so later conditions are
            // compared against the same object rather than a new one each time.
            if (_defaultConfigurationCondition == null)
            {
                _defaultConfigurationCondition = new ConfigurationCondition();
            }

            if (_emitDefaults || condition.AppliedTo != _defaultConfigurationCondition.AppliedTo)
            {
                dynamicModel.AppliedTo = condition.AppliedTo;
            }

            if (_emitDefaults || condition.Behaviour != _defaultConfigurationCondition.Behaviour)
            {
                dynamicModel.Behaviour = condition.Behaviour;
            }

            if (_emitDefaults || condition.Enabled != _defaultConfigurationCondition.Enabled)
            {
                dynamicModel.Enabled = condition.Enabled;
            }

            if (_emitDefaults || condition.CleanupBuildOnDiscard != _defaultConfigurationCondition.CleanupBuildOnDiscard)
            {
                dynamicModel.CleanupBuildOnDiscard = condition.CleanupBuildOnDiscard;
            }

            if (_emitDefaults || condition.ExpressionLogic != _defaultConfigurationCondition.ExpressionLogic)
            {
                dynamicModel.ExpressionLogic = condition.ExpressionLogic;
            }

            // Unlike the scalar properties, lists are not compared with the default: a null or
            // empty list is left out unless defaults are being emitted.
            if (_emitDefaults || !condition.Expressions.IsNullOrEmpty())
            {
                // Entries whose nested conversion returns null are removed, so the exported list
                // can be shorter than the source list.
                dynamicModel.Expressions = condition.Expressions
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null)
                    .ToList();
            }

            if (_emitDefaults || condition.HoldSharedResourceLocksWhileWaitingPromotion != _defaultConfigurationCondition.HoldSharedResourceLocksWhileWaitingPromotion)
            {
                dynamicModel.HoldSharedResourceLocksWhileWaitingPromotion = condition.HoldSharedResourceLocksWhileWaitingPromotion;
            }

            if (_emitDefaults || !condition.SharedResourceLocks.IsNullOrEmpty())
            {
                dynamicModel.SharedResourceLocks = condition.SharedResourceLocks
                    .Select(x => ToDynamicModel(x))
                    .Where(x => x != null)
                    .ToList();
            }

            if (_emitDefaults || condition.Type != _defaultConfigurationCondition.Type)
            {
                dynamicModel.Type = condition.Type;
            }

            return dynamicModel;
        }

        private dynamic ToDynamicModel(BuildReportDefinition buildReportDefinition)
        {
            dynamic dynamicModel = new ExpandoObject();

            if (this._defaultBuildReportDefinition == null)
            {
                this._defaultBuildReportDefinition = new BuildReportDefinition();
            }

            // Text is compared with IsNotEquivalentText rather than the != operator used for the
            // other properties.
            if (_emitDefaults || IsNotEquivalentText(buildReportDefinition.Description, _defaultBuildReportDefinition.Description))
            {
                dynamicModel.Description = buildReportDefinition.Description;
            }

            if (_emitDefaults || buildReportDefinition.Enabled != _defaultBuildReportDefinition.Enabled)
            {
                dynamicModel.Enabled = buildReportDefinition.Enabled;
            }

            // Filename and Name are written unconditionally, even when they match the default and
            // _emitDefaults is false.
            dynamicModel.Filename = buildReportDefinition.Filename;
            dynamicModel.Name = buildReportDefinition.Name;

            if (_emitDefaults || buildReportDefinition.RunOrder != _defaultBuildReportDefinition.RunOrder)
            {
                dynamicModel.RunOrder = buildReportDefinition.RunOrder;
            }

            if (_emitDefaults || (buildReportDefinition.Created != _defaultBuildReportDefinition.Created))
            {
                dynamicModel.Created = buildReportDefinition.Created;
            }

            if (_emitDefaults || IsNotEquivalentText(buildReportDefinition.IncludeFiles, _defaultBuildReportDefinition.IncludeFiles))
            {
                dynamicModel.IncludeFiles = buildReportDefinition.IncludeFiles;
            }

            return dynamicModel;
        }

        private (string name, string referenceValue) GetNameForIdProperty(PlugInPropertyDescription plugInProperty, Guid? id, Dictionary<Guid, string> repositoryNameDictionary, 
            Dictionary<Guid, string> configurationFullNameDictionary, Dictionary<Guid, string> stageDefinitionNameDictionary)
        {
            // If defaults are not emitted and no lookup succeeds, the result is (null, null); if
            // defaults are emitted, the original property name is returned with a null reference
            // value.
            var name = _emitDefaults ? plugInProperty.PropertyName : null;
            string referenceValue = null;

            // A null or empty Guid skips every lookup, leaving the name chosen above.
            if (id != null && id != Guid.Empty)
            {
                // A getter type name that matches none of these cases also leaves the name
                // unchanged and the reference value null.
                switch (plugInProperty.ValueOptionsGetterTypeName)
                {
                    case "StagePropertyValueOptionsGetterType":
                        {
                            // When TryGetValue fails it sets referenceValue to null, so a missing
                            // ID leaves both the reference value and the name as they were.
                            if (stageDefinitionNameDictionary != null && stageDefinitionNameDictionary.TryGetValue(id.Value, out referenceValue))
                            {
                                name = ReplaceIdWithSuffix(plugInProperty.PropertyName, "StageDefinition");
                            }
                            break;
                        }
                    case "RepositoryPropertyValueOptionsGetterType":
                        {
                            if (repositoryNameDictionary != null && repositoryNameDictionary.TryGetValue(id.Value, out referenceValue))
                            {
                                name = ReplaceIdWithSuffix(plugInProperty.PropertyName, "Repository");
                            }
                            break;
                        }
                    case "ConfigurationPropertyValueOptionsGetterType":
                        {
                            if (configurationFullNameDictionary != null && configurationFullNameDictionary.TryGetValue(id.Value, out referenceValue))
                            {
                                name = ReplaceIdWithSuffix(plugInProperty.PropertyName, "Configuration");
                            }
                            break;
                        }
                }
            }

            return (name, referenceValue);
        }

        /// <summary>
        /// Replaces the trailing "{type}Id" with "{type}-LinkKey". For example,
        /// "TargetStageDefinitionId" with "StageDefinition" loses its last 17 characters, leaving
        /// "Target", and becomes "TargetStageDefinition-LinkKey".
        /// </summary>
        private static string ReplaceIdWithSuffix(string name, string type)
        {
            var suffix = $"{type}Id";

            // The suffix check ignores case, so "RepositoryID" also passes. The output always uses
            // the casing of the type argument, because the suffix is removed by length rather than
            // by text.
            if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // A lookup property whose name lacks the expected suffix stops the export with a
                // ValidationException instead of producing a malformed key.
                throw new Shared.Exceptions.ValidationException($"The property '{name}' is a " + type + " lookup field but does not end with '" + suffix + "'.");
            }

            return $"{name.Substring(0, name.Length - suffix.Length)}{type}-LinkKey";
        }
    }
}
