/*
 * Builds dynamic ExpandoObject export models from build variables and trigger variables. For a
 * build variable, Name, Namespace and Value are set on every path, while the description, element
 * type and flags are written only when _emitDefaults is set or they differ from a default
 * Variable. Sensitive values are either dropped or encrypted and wrapped in a marker, depending on
 * _includeEncryptedSensitiveVariables. A matching prompt from the optional dictionary is converted
 * by another ToDynamicModel overload and attached.
 */
using Continua.Common.Expressions;
using Continua.DTO;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Triggers;
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using Continua.Shared.Variables;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Continua.Modules.Builds.ImportExport.Export
{
    public partial class ExportModelConverter
    {
        private dynamic ToDynamicModel(Variable variable, Dictionary<Guid, VariablePrompt> configurationVariablePromptDict = null)
        {
            dynamic VariableModel = new ExpandoObject();

            // The default Variable is created once, then reused by later calls as the baseline for
            // deciding which properties to omit.
            if (_defaultVariable == null)
            {
                _defaultVariable = new Variable();
            }

            VariableModel.Name = variable.Name;
            VariableModel.Namespace = variable.Namespace?.Name;

            // Descriptions are compared through IsNotEquivalentText rather than plain inequality.
            if (_emitDefaults || IsNotEquivalentText(variable.Description, _defaultVariable.Description))
            {
                VariableModel.Description = variable.Description;
            }

            if (_emitDefaults || variable.ElementType != _defaultVariable.ElementType)
            {
                VariableModel.ElementType = variable.ElementType;
            }

            // Either condition alone marks the value as sensitive, so a masked string variable is
            // handled like a password.
            if (variable.ElementType == ElementType.Password
                || variable.MaskValue)
            {
                if (!_includeEncryptedSensitiveVariables)
                {
                    // Value is still assigned, so the member exists on the model but carries null.
                    VariableModel.Value = null;
                }
                else
                {
                    VariableModel.Value = variable.Value?.Encrypt();

                    // A null or empty encryption result is left unwrapped; for example, a null
                    // Value stays null.
                    if (!string.IsNullOrEmpty(VariableModel.Value))
                    {
                        VariableModel.Value = $"_ʘʘ_{VariableModel.Value}_ʘʘ_";
                    }
                }
            }
            else
            {
                VariableModel.Value = variable.Value;
            }

            if (_emitDefaults || variable.MaskValue != _defaultVariable.MaskValue)
            {
                VariableModel.MaskValue = variable.MaskValue;
            }

            if (_emitDefaults || variable.AvailableAsEnvironmentVariable != _defaultVariable.AvailableAsEnvironmentVariable)
            {
                VariableModel.AvailableAsEnvironmentVariable = variable.AvailableAsEnvironmentVariable;
            }

            if (_emitDefaults || variable.ExpandExpressions != _defaultVariable.ExpandExpressions)
            {
                VariableModel.ExpandExpressions = variable.ExpandExpressions;
            }

            // With no dictionary, or no entry for this Id, the model gets no VariablePrompt member
            // at all.
            if (configurationVariablePromptDict == null
                || !configurationVariablePromptDict.ContainsKey(variable.Id))
            {
                return VariableModel;
            }

            var variablePrompt = configurationVariablePromptDict[variable.Id];

            // An entry that is present but null also leaves VariablePrompt off the model.
            if (variablePrompt != null)
            {
                VariableModel.VariablePrompt = ToDynamicModel(variablePrompt);
            }

            return VariableModel;
        }

        /// <summary>
        /// Trigger variables export only name and value, with no default comparison and no masking.
        /// </summary>
        private dynamic ToDynamicModel(TriggerVariable triggerVariable)
        {
            dynamic VariableModel = new ExpandoObject();

            VariableModel.Name = triggerVariable.Name;
            VariableModel.Value = triggerVariable.Value;

            return VariableModel;
        }
    }
}
