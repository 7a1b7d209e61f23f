/*
 * Imports the user's chosen variables from a parsed import document into one variable namespace.
 * Each selection is resolved against the server, project or configuration variables in the
 * document. It is then matched to an existing namespace variable by id or by name, or created as a
 * new variable. Its fields are copied over, and a masked or password value is decrypted when the
 * export was encrypted. The variable is validated and inserted if it is new. For configuration
 * scope, the variable prompt is imported too, through a prompt lookup shared with
 * ImportVariablePrompt. Lookup dictionaries are built lazily once per call and reused across all
 * selections.
 */
using Continua.API.PlugIns;
using Continua.Common.Expressions;
using Continua.Core.EntityValidation;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.ImportExport
{
    public partial class ImportManager : IImportManager
    {
        /// <summary>
        /// Unselected entries are ignored. When importedConfiguration is supplied,
        /// configuration-scope lookups search only that configuration. The configuration argument
        /// is needed whenever a selection's new scope is Configuration and the imported variable
        /// carries a prompt, because prompts are attached to it.
        /// </summary>
        private void ImportVariables(Import.ImportedDocument importedDocument, VariableNamespace @namespace, IEnumerable<ImportEntitySelectionDTO> variableSelections, Import.ImportedConfiguration importedConfiguration = null, Configuration configuration = null)
        {
            // Suffix appended to most status messages, for example " for Release" when the
            // configuration is named Release. It is an empty string when no configuration is
            // passed.
            string forConfigurationLog = configuration == null ? string.Empty : " for " + configuration.Name;
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing variables for namespace '" + @namespace.Name + "'" + forConfigurationLog);

            // These caches stay null until a selection first needs them, then serve every later
            // selection in the loop. A scope that is never requested costs nothing.
            Dictionary<Guid, Import.ImportedVariable> importedVariablesByImportId = null;
            Dictionary<Guid, Import.ImportedVariable> importedProjectVariablesByImportId = null;
            Dictionary<Guid, Import.ImportedVariable> importedConfigurationVariablesByImportId = null;
            Dictionary<Guid, Variable> namespaceVariablesById = null;
            Dictionary<string, Variable> namespaceVariablesByLowercaseName = null;
            Dictionary<Guid, VariablePrompt> configurationVariablePromptsByVariableId = null;

            foreach (ImportEntitySelectionDTO variableSelection in variableSelections)
            {
                if (variableSelection.Selected)
                {
                    try
                    {

                        // Find the variable to import on the document
                        Import.ImportedVariable variableToImport = null;
                        switch (variableSelection.ImportScope)
                        {
                            case Common.ScopeType.Server:
                                if (importedDocument.Variables != null)
                                {
                                    if (importedVariablesByImportId == null)
                                        importedVariablesByImportId = importedDocument.Variables.ToDictionary(v => v.ImportId, v => v);
                                    importedVariablesByImportId.TryGetValue(variableSelection.ImportId, out variableToImport);
                                }
                                break;
                            case Common.ScopeType.Project:
                                if (importedDocument.Project != null && importedDocument.Project.Variables != null)
                                {
                                    if (importedProjectVariablesByImportId == null)
                                        importedProjectVariablesByImportId = importedDocument.Project.Variables.ToDictionary(v => v.ImportId, v => v);
                                    importedProjectVariablesByImportId.TryGetValue(variableSelection.ImportId, out variableToImport);
                                }
                                break;
                            case Common.ScopeType.Configuration:
                                if (importedDocument.Project != null && importedDocument.Project.Configurations != null)
                                {
                                    // With a specific configuration only its variables are
                                    // searched through a cached dictionary. Otherwise every
                                    // configuration in the document is scanned linearly and the
                                    // first match wins.
                                    if (importedConfiguration != null)
                                    {
                                        if (importedConfigurationVariablesByImportId == null)
                                            importedConfigurationVariablesByImportId = importedConfiguration.Variables.ToDictionary(v => v.ImportId, v => v);
                                        importedConfigurationVariablesByImportId.TryGetValue(variableSelection.ImportId, out variableToImport);
                                    }
                                    else
                                    {
                                        // Search each configuration for the variable
                                        foreach (Import.ImportedConfiguration importedConfigurationToSearch in importedDocument.Project.Configurations)
                                        {
                                            // Configurations without variables are skipped.
                                            // FirstOrDefault overwrites variableToImport on each
                                            // pass, so the loop breaks only on an actual hit.
                                            if (importedConfigurationToSearch.Variables != null)
                                                variableToImport = importedConfigurationToSearch.Variables.FirstOrDefault(v => v.ImportId == variableSelection.ImportId);

                                            if (variableToImport != null)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                        }

                        // Check the document contained the variable being imported
                        if (variableToImport == null)
                        {
                            // When ThrowOrWarn returns instead of throwing, this selection is
                            // skipped and the loop moves to the next one.
                            string message = string.Format("Could not find variable with id '{0}' and original scope '{1}'{2} in imported document. Original variable name is '{3}'", variableSelection.ImportId, variableSelection.ImportScope, forConfigurationLog, variableSelection.Name);
                            ThrowOrWarn(message, "variable");
                            continue;
                        }

                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog);

                        // Determine whether we're importing a new variable or overwriting an existing one
                        Variable variable = null;
                        // Matching tries MatchingId first and falls back to a case-insensitive
                        // name lookup. For example, if there is no MatchingId and the selection's
                        // Name is "Version", an existing "VERSION" is overwritten. Without
                        // OverwriteExisting, variable stays null and a new variable is created.
                        // The name dictionary throws on two namespace names that differ only in
                        // case.
                        if (variableSelection.OverwriteExisting)
                        {
                            if (namespaceVariablesById == null)
                                namespaceVariablesById = @namespace.Variables.ToDictionary(v => v.Id, v => v);
                            if (!variableSelection.MatchingId.HasValue || !namespaceVariablesById.TryGetValue(variableSelection.MatchingId.Value, out variable))
                            {
                                if (namespaceVariablesByLowercaseName == null)
                                    namespaceVariablesByLowercaseName = @namespace.Variables.ToDictionary(v => v.Name.ToLower(), v => v);
                                namespaceVariablesByLowercaseName.TryGetValue(variableSelection.Name.ToLower(), out variable);
                            }
                        }

                        // Check a variable with the same name doesn't already exist in the namespace
                        string variableName = variableSelection.NewName ?? variableSelection.Name;
                        // The matched variable is excluded so that overwriting it in place does
                        // not count as a clash. For example, importing "Foo" with NewName "Bar" is
                        // rejected if a different variable named "bar" already exists.
                        if (@namespace.Variables.Any(v => (variable == null || v.Id != variable.Id) && v.Name.Equals(variableName, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The message names the new name only when one was given and it
                            // differs from the original name, ignoring case.
                            string message = !string.IsNullOrWhiteSpace(variableSelection.NewName) && !variableSelection.NewName.Equals(variableSelection.Name, StringComparison.OrdinalIgnoreCase) ? "Cannot import " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog + " as another variable exists with the specified new name '" + variableSelection.NewName + "'" : "Cannot import " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog + " as another variable exists with the same name";
                            ThrowOrWarn(message, "variable");
                            continue;
                        }

                        // Create a new variable, or update the existing one
                        string logMessage;
                        // A new variable is attached to the namespace and inserted only further
                        // down, after validation has passed.
                        if (variable == null)
                        {
                            variable = new Variable();
                            variable.Name = variableName;
                            variable.Namespace = @namespace;
                            logMessage = "Adding new " + @namespace.Name + " variable '" + variableName + "'";
                        }
                        else
                        {
                            if (variableSelection.OverwriteExistingName)
                            {
                                logMessage = "Overwriting existing " + @namespace.Name + " variable '" + variable.Name + "'" + forConfigurationLog + " with imported variable '" + variableSelection.Name + "' - renaming to name '" + variableName + "'";
                                variable.Name = variableName;
                            }
                            else
                            {
                                logMessage = "Overwriting existing " + @namespace.Name + " variable '" + variable.Name + "'" + forConfigurationLog + " with imported variable '" + variableSelection.Name + "'";
                            }
                        }
                        // The flag is set before validation, so it also records selections that
                        // validation later skips.
                        _itemsImported = true;
                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, logMessage);

                        if (variableSelection.OverwriteExistingName)
                        {
                            variable.Name = variableName;
                        }
                        variable.Description = variableToImport.Description;

                        ElementType elementType;
                        // Names not defined in ElementType fall back to Text with a warning
                        // instead of failing the variable.
                        if (Enum.TryParse(variableToImport.ElementType, out elementType))
                        {
                            variable.ElementType = elementType;
                        }
                        else
                        {
                            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Variable type '" + variableToImport.ElementType + "' for " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog + " is invalid. Setting type to 'Text'");
                            variable.ElementType = ElementType.Text;
                        }

                        variable.MaskValue = variableToImport.MaskValue;
                        variable.ExpandExpressions = variableToImport.ExpandExpressions;

                        string value = variableToImport.Value;
                        // The mask and type checked here are the ones just copied from the import.
                        // Plain variables are stored as exported even when the export was
                        // encrypted.
                        if (_encryptionDetails != null && _encryptionDetails.Encrypted)
                        {
                            // Decrypt the value
                            if (variable.MaskValue || variable.ElementType == ElementType.Password)
                            {
                                value = DecryptImportedValue(value, "variable '" + variableSelection.Name + "'" + forConfigurationLog);
                            }
                        }

                        variable.Value = value;
                        // If validation fails without throwing, the selection is skipped. A new
                        // variable in that case is never added to the namespace or the database.
                        if (!ValidateOrThrowOrWarn(variable, "Cannot import " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog + " as it has invalid fields"))
                            continue;

                        // An empty Id marks a variable that has not been stored yet. Overwritten
                        // variables already exist and are changed on the loaded object rather than
                        // inserted again.
                        if (variable.Id == Guid.Empty)
                        {
                            @namespace.Add(variable);
                            _session.Database.Insert(variable);
                        }

                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Imported " + @namespace.Name + " variable '" + variableSelection.Name + "'" + forConfigurationLog);
                        _itemsImported = true;

                        // Check if we're importing the variable prompt
                        if (variableSelection.NewScope == Common.ScopeType.Configuration && variableToImport.VariablePrompt != null)
                        {
                            // Only do this for configuration variables
                            if (configurationVariablePromptsByVariableId == null)
                                configurationVariablePromptsByVariableId = configuration.VariablePrompts.ToDictionary(vp => vp.Variable.Id, vp => vp);

                            // Add the variable prompt
                            ImportVariablePrompt(variableToImport.VariablePrompt, variable, configuration, configurationVariablePromptsByVariableId);
                        }
                    }
                    catch (ImportException)
                    {
                        // Already handled exceptions
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Unexpected error
                        _validationErrorsOccurred = true;
                        // Built from the exception text so the log shows the underlying cause.
                        // ImportExceptions never reach here because the handler above rethrows
                        // them.
                        string message = "An error occurred while importing " + @namespace.Name + " variable " + variableSelection.Name + ": " + ex.Message;
                        // In Abort mode the failure leaves the method as an ImportException.
                        // Otherwise the variable is logged as errored and the loop continues with
                        // the next selection.
                        if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                            throw new ImportException(message);

                        _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Errored, message + ". Skipping this variable.");
                    }
                }
            }
            // Logged even when every selection was skipped or failed.
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing " + @namespace.Name + " variables");
        }

        /// <summary>
        /// The imported prompt's settings are copied onto the configuration's existing prompt for
        /// this variable, or onto a new prompt. The dictionary comes from ImportVariables and is
        /// keyed by variable id. Any exception raised here surfaces in the caller's per-selection
        /// handler.
        /// </summary>
        private void ImportVariablePrompt(Import.ImportedVariablePrompt variablePromptToImport, Variable variable, Configuration configuration, Dictionary<Guid, VariablePrompt> configurationVariablePromptsByVariableId)
        {
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Importing variable prompt for variable '" + variable.Name + "'");

            VariablePrompt variablePrompt;
            string logMessage;
            // An existing prompt is found through its variable's id. This requires the variable to
            // be the saved instance used by the caller.
            if (!configurationVariablePromptsByVariableId.TryGetValue(variable.Id, out variablePrompt))
            {
                // Create the new variable prompt
                logMessage = "Adding new variable prompt";
                variablePrompt = new VariablePrompt();
            }
            else
            {
                logMessage = $"Overwriting existing variable prompt with type '{variablePrompt.PromptType}' with imported variable prompt with type '{variablePromptToImport.PromptType}'";
            }
            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, logMessage);

            PlugInPropertyType promptType;
            // An unknown prompt type is downgraded to Text with a warning and is not treated as a
            // validation error.
            if (!Enum.TryParse(variablePromptToImport.PromptType, out promptType))
            {
                _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, "Prompt type '" + variablePromptToImport.PromptType + "' for variable '" + variable.Name + "' is invalid. Setting prompt type to 'Text'");
                promptType = PlugInPropertyType.Text;
            }
            variablePrompt.PromptType = promptType;
            variablePrompt.DisplayOrder = variablePromptToImport.DisplayOrder;
            variablePrompt.Required = variablePromptToImport.Required;
            // Option lists are replaced only when the import supplies them. A missing list leaves
            // any existing values on an overwritten prompt unchanged.
            if (variablePromptToImport.OptionListValues != null)
                variablePrompt.OptionListValues = variablePromptToImport.OptionListValues.ToArray();
            if (variablePromptToImport.OptionListLabels != null)
                variablePrompt.OptionListLabels = variablePromptToImport.OptionListLabels.ToArray();
            variablePrompt.Variable = variable;
            variablePrompt.ReadOnlyOnPromotion = variablePromptToImport.ReadOnlyOnPromotion;
            variablePrompt.ReadOnly = variablePromptToImport.ReadOnly;
            // Each validation expression is handled on its own. A bad operator or pattern either
            // aborts the import or drops just that expression with a warning, depending on the
            // validation-error setting.
            foreach (Import.ImportedVariablePromptValidationExpression importedValidationExpression in variablePromptToImport.ValidationExpressions)
            {
                // The null-conditional operator leaves the configuration name empty in the message
                // when no configuration is passed.
                string expressionErrorMessage = "Cannot import validation expression for variable '" + variable.Name + "' for configuration '" + configuration?.Name + "' as it has invalid fields";

                Operator op;
                // The operator text must name a member of Operator. Numeric strings are also
                // accepted by Enum.TryParse.
                if (!Enum.TryParse(importedValidationExpression.Operator, out op))
                {
                    string innerMessage = "Expression operator '" + importedValidationExpression.Operator + "' is not valid";
                    if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                        throw new ImportException(expressionErrorMessage + ": " + innerMessage);

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, expressionErrorMessage + ": " + innerMessage);
                    continue;
                }

                VariablePromptValidationExpression validationExpression = new VariablePromptValidationExpression();
                validationExpression.Expression = importedValidationExpression.Expression;
                validationExpression.Message = importedValidationExpression.Message;
                validationExpression.VariablePrompt = variablePrompt;
                if (!ValidateOrThrowOrWarn(variable, expressionErrorMessage))
                    continue;

                // An expression that fails the IsValidRegex check is not added to the prompt.
                if (!validationExpression.Expression.IsValidRegex())
                {
                    string innerMessage = "Expression '" + importedValidationExpression.Expression + "' is not a valid regular expression";
                    if (_actionOnValidationError == ActionOnImportValidationError.Abort)
                        throw new ImportException(expressionErrorMessage + ": " + innerMessage);

                    _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Warning, expressionErrorMessage + ": " + innerMessage);
                    continue;
                }

                variablePrompt.ValidationExpressions.Add(validationExpression);
            }

            // Unlike the expression checks above, this validation has no warn-and-continue path.
            Validation.ValidateOrThrow(variablePrompt);
            if (variablePrompt.Id == Guid.Empty)
            {
                // Give the new variable prompt an id that is not yet in use
                do
                {
                    // A fresh id is drawn until the database reports no prompt already using it.
                    // This happens before the prompt is added to the configuration and inserted.
                    variablePrompt.Id = Guid.NewGuid();
                }
                while (_session.Database.Query<VariablePrompt>(true, null, 0, false).Any(x => x.Id == variablePrompt.Id));
                // Only new prompts are added and inserted. An overwritten prompt is already part
                // of the configuration.
                configuration.VariablePrompts.Add(variablePrompt);
                _session.Database.Insert(variablePrompt);
            }

            _importExportSessionManager.AddStatusMessage(_userId, ImportStatus.Importing, "Finished importing variable prompt for variable '" + variable.Name + "'");
        }

        private static Regex _encryptedValueRegex = new Regex(@"_ʘʘ_(.*)_ʘʘ_", RegexOptions.Compiled);
    }
}
