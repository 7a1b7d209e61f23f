/*
 * Renames a variable by rewriting every text that refers to it, across an application namespace, a
 * project, a configuration or a repository. Each public entry point stores the caller's prefixes
 * in _variablePrefixes, which the private helpers read, and then walks its entity's parts and sums
 * the replacements made. Texts are rewritten by VariableUtilities.ReplaceVariablesInText, and a
 * field is reassigned only when that call reports at least one replacement. For a configuration,
 * stages and build event handlers are edited on a fresh ConfigurationVersion, which is saved and
 * appended only when something changed.
 */
namespace Continua.Modules.Builds.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Continua.API.PlugIns;
    using Continua.Core.Entities;
    using Continua.Modules.Builds.API.EventHandlers;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Modules.Builds.API.Triggers;
    using Continua.Modules.Builds.EventHandlers.Entities;
    using Continua.Shared.Expressions;
    using Continua.Shared.Variables;
    using Continua.Stepping.Variables;

    /// <summary>
    /// Helper class that replaces all references to a variable in all related entities
    /// </summary>
    public partial class VariableReplacer
    {
        /// <summary>
        /// Set by each public method before any helper runs, and read by the helpers instead of
        /// being passed to them, so overlapping calls on one instance would share whichever
        /// prefixes were set last.
        /// </summary>
        private IList<string> _variablePrefixes;

        /// <summary>
        /// Returns the total replacements across the namespace's variables; a null namespace or
        /// null prefix list returns 0 before _variablePrefixes is touched.
        /// </summary>
        public int ReplaceAllApplicationVariableReferences(VariableNamespace applicationNamespace, string oldVariableName, string newVariableName, IList<string> variablePrefixes)
        {
            if (applicationNamespace == null || variablePrefixes == null) return 0;

            _variablePrefixes = variablePrefixes;

            var totalCount = 0;
            int replaceCount;

            // Fix up the variables
            foreach (var ns in applicationNamespace.Variables)
            {
                // No configuration is passed, so no prompt option lists are searched for these
                // variables.
                replaceCount = this.ReplaceAllVariableReferencesInVariable(ns, oldVariableName, newVariableName, null);
                totalCount += replaceCount;
            }

            return totalCount;
        }

        /// <summary>
        /// Covers the project's variable values and its VersionFormat, returning their summed
        /// count, or 0 for a null project or prefix list.
        /// </summary>
        public int ReplaceAllProjectVariableReferences(Project project, string oldVariableName, string newVariableName, IList<string> variablePrefixes)
        {
            if (project == null || variablePrefixes == null) return 0;

            _variablePrefixes = variablePrefixes;

            var totalCount = 0;
            int replaceCount;

            // Fix up the variables
            foreach (var ns in project.Variables.Variables)
            {
                replaceCount = this.ReplaceAllVariableReferencesInVariable(ns, oldVariableName, newVariableName, null);
                totalCount += replaceCount;
            }

            string replacementVersionFormat;
            // VersionFormat is reassigned only when the count is above 0, so an unchanged format
            // keeps its original string.
            replaceCount = VariableUtilities.ReplaceVariablesInText(project.VersionFormat, oldVariableName, newVariableName, _variablePrefixes, out replacementVersionFormat);
            if (replaceCount > 0)
            {
                project.VersionFormat = replacementVersionFormat;
                totalCount += replaceCount;
            }

            return totalCount;
        }

        /// <summary>
        /// Stages and handlers are edited on the copies held by a new ConfigurationVersion, while
        /// variables, prompts, triggers, conditions and VersionFormat are edited on the
        /// configuration itself.
        /// </summary>
        public int ReplaceAllConfigurationVariableReferences(Continua.ISession session, Configuration configuration, string oldVariableName, string newVariableName, IList<string> variablePrefixes)
        {
            if (configuration == null || variablePrefixes == null) return 0;

            _variablePrefixes = variablePrefixes;

            // The constructor copies stages and handlers from configuration.Latest; this version
            // is kept only if totalCount ends above 0.
            var configurationVersion = new ConfigurationVersion(configuration);
            var totalCount = 0;
            int replaceCount;

            // Fix up the stages
            foreach (var stage in configurationVersion.Stages)
            {
                replaceCount = ReplaceAllVariableReferencesInStage(stage, oldVariableName, newVariableName);
                totalCount += replaceCount;
            }

            // Fix up the variables
            foreach (var variable in configuration.VariableNamespace.Variables)
            {
                // Passing the configuration lets the helper also rewrite that variable's prompt
                // option lists.
                replaceCount = this.ReplaceAllVariableReferencesInVariable(variable, oldVariableName, newVariableName, configuration);
                totalCount += replaceCount;
            }

            // Fix up the handlers
            foreach (var eventHandler in configurationVersion.BuildEventHandlers)
            {
                // Each handler's conditions and plug-in properties are searched; the count
                // returned depends on its plug-in type.
                replaceCount = this.ReplaceAllVariableReferencesInBuildEventHandler(eventHandler, oldVariableName, newVariableName);
                totalCount += replaceCount;
            }

            // Fix up the triggers
            foreach (var trigger in configuration.Triggers)
            {
                // Each trigger contributes its conditions, its own variable values and its plug-in
                // properties.
                replaceCount = this.ReplaceAllVariableReferencesInTrigger(trigger, oldVariableName, newVariableName);
                totalCount += replaceCount;
            }

            // Fix up the configuration conditions (workspace build policies and dependencies)
            foreach (var condition in configuration.Conditions)
            {
                // ReplaceExpressions edits each condition's Left and Right in place, so only the
                // count is added here.
                replaceCount = this.ReplaceExpressions(condition.Expressions, oldVariableName, newVariableName);
                if (replaceCount > 0)
                {
                    totalCount += replaceCount;
                }
            }

            // Fix up the configuration version format
            string replacementVersionFormat;
            replaceCount = VariableUtilities.ReplaceVariablesInText(configuration.VersionFormat, oldVariableName, newVariableName, _variablePrefixes, out replacementVersionFormat);
            if (replaceCount > 0)
            {
                configuration.VersionFormat = replacementVersionFormat;
                totalCount += replaceCount;
            }

            // With zero replacements nothing is inserted or appended and the copied version is
            // dropped; for example, renaming a variable used nowhere leaves the configuration's
            // versions as they were.
            if (totalCount > 0)
            {
                session.Database.Insert(configurationVersion);

                // Append the new configuration version
                configuration.AppendVersion(configurationVersion);
            }

            return totalCount;
        }

        /// <summary>
        /// Only the repository's plug-in properties are searched; a null repository or prefix list
        /// returns 0.
        /// </summary>
        public int ReplaceAllVariableReferencesInRepository(Repositories.Repository repository, string oldVariableName, string newVariableName, IList<string> variablePrefixes)
        {
            if(repository == null || variablePrefixes == null) return 0;

            _variablePrefixes = variablePrefixes;

            var (totalCount, plugin) = this.ReplaceAllVariableReferencesInPlugin(oldVariableName, newVariableName, repository.PlugIn);
            // The plug-in is reassigned only when replacements were made and it is a
            // RepositoryPlugIn; its properties were already changed in place either way.
            if (totalCount > 0 && plugin is RepositoryPlugIn repositoryProperties)
            {
                repository.PlugIn = repositoryProperties;
            }

            return totalCount;
        }

        // Returns number of replacements made: in the variable's value and, for a configuration's
        // variable, in the option lists of its prompt
        private int ReplaceAllVariableReferencesInVariable(Variable variable, string oldVariableName, string newVariableName, Configuration configuration)
        {
            // A null variable adds nothing and skips the prompt lookup.
            if(variable == null) return 0;

            string replacementText;
            var totalCount = VariableUtilities.ReplaceVariablesInText(variable.Value, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
            if (totalCount > 0)
            {
                variable.Value = replacementText;
            }

            // Finds the prompt whose Variable has the same Id; with a null configuration the
            // null-conditional yields null and the prompt step is skipped.
            var prompt = configuration?.VariablePrompts.FirstOrDefault(x => x.Variable != null && x.Variable.Id == variable.Id);
            if (prompt != null)
            {
                // The option values and option labels are rewritten independently, each adding its
                // own count to the variable's.
                var replaceCount = VariableUtilities.ReplaceVariablesInText(prompt.OptionListValuesString, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
                if (replaceCount > 0)
                {
                    prompt.OptionListValuesString = replacementText;
                    totalCount += replaceCount;
                }

                replaceCount = VariableUtilities.ReplaceVariablesInText(prompt.OptionListLabelsString, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
                if (replaceCount > 0)
                {
                    prompt.OptionListLabelsString = replacementText;
                    totalCount += replaceCount;
                }
            }

            return totalCount;
        }

        // Returns number of replacements made
        private int ReplaceExpressions(IList<Expression> expressions, string oldVariableName, string newVariableName)
        {
            // Each expression's Left and Right are rewritten separately, so an expression that
            // refers to the variable once on each side adds 2.
            if(expressions == null) return 0;

            var totalCount = 0;

            foreach (var expression in expressions)
            {
                int replaceCount;
                string replacementText;
                replaceCount = VariableUtilities.ReplaceVariablesInText(expression.Left, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
                if (replaceCount > 0)
                {
                    expression.Left = replacementText;
                    totalCount += replaceCount;
                }

                replaceCount = VariableUtilities.ReplaceVariablesInText(expression.Right, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
                if (replaceCount > 0)
                {
                    expression.Right = replacementText;
                    totalCount += replaceCount;
                }
            }

            return totalCount;
        }

        // Returns number of replacements made
        private int ReplaceAllVariableReferencesInTrigger(Triggers.Trigger trigger, string oldVariableName, string newVariableName)
        {
            // A null trigger adds nothing; otherwise conditions, trigger variables and plug-in
            // properties are summed in that order.
            if(trigger == null) return 0;

            var replaceCount = this.ReplaceExpressions(trigger.TriggerConditions, oldVariableName, newVariableName);
            var totalCount = replaceCount;

            // Fix up the trigger's variables
            foreach (var triggerVariable in trigger.TriggerVariables)
            {
                string replacementText;
                replaceCount = VariableUtilities.ReplaceVariablesInText(triggerVariable.Value, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
                if (replaceCount > 0)
                {
                    triggerVariable.Value = replacementText;
                    totalCount += replaceCount;
                }
            }

            // The plug-in helper edits the plug-in object in place and returns that same object
            // with its count.
            var (pluginReplaceCount, plugin) = this.ReplaceAllVariableReferencesInPlugin(oldVariableName, newVariableName, trigger.PlugIn);
            if (pluginReplaceCount > 0)
            {
                if (plugin is TriggerPlugIn triggerProperties)
                {
                    trigger.PlugIn = triggerProperties;
                }
            }

            // The plug-in count is added whether or not the plug-in is a TriggerPlugIn, since its
            // properties were already rewritten.
            totalCount += pluginReplaceCount;

            return totalCount;
        }

        // Returns number of replacements made
        private (int replaceCount, IPlugIn modifiedPlugin) ReplaceAllVariableReferencesInPlugin(string oldVariableName, string newVariableName, IPlugIn plugIn)
        {
            // A null plug-in returns a count of 0 and no plug-in. Otherwise every public property
            // is read through reflection, and only non-blank string values are considered.
            if(plugIn == null) return (0, null);

            var totalCount = 0;

            // Fix up the plug-in's properties
            var plugInProperties = plugIn.GetType();
            foreach (var property in plugInProperties.GetProperties())
            {
                var propertyValue = property.GetValue(plugIn, null) as string;
                if (!string.IsNullOrWhiteSpace(propertyValue))
                {
                    // A property carrying several PlugInPropertyAttribute instances is checked
                    // once per attribute, each time against the value read before this loop.
                    foreach (var attribute in property.GetCustomAttributes(typeof(PlugInPropertyAttribute), true).Select(ca => (PlugInPropertyAttribute) ca))
                    {
                        // A property whose options come from a VariableOptionsGetterBase holds a
                        // bare variable name, so it is replaced only on a whole, case-insensitive
                        // match: with old name Version, a value of version becomes the new name,
                        // while MyVersion is left alone.
                        if (typeof(VariableOptionsGetterBase).IsAssignableFrom(attribute.ValueOptionsGetterType))
                        {
                            // This is a variable, so see if we need to replace
                            if (propertyValue.Equals(oldVariableName, StringComparison.OrdinalIgnoreCase))
                            {
                                property.SetValue(plugIn, newVariableName);
                                totalCount++;
                            }
                        }
                        else if (attribute.Expandable)
                        {
                            // This supports variables, so see if we have any
                            var replaceCount = VariableUtilities.ReplaceVariablesInText(propertyValue, oldVariableName, newVariableName, _variablePrefixes, out var replacementText);
                            if (replaceCount > 0)
                            {
                                // Expandable text can hold several references, so one property can
                                // add more than 1 to the count.
                                property.SetValue(plugIn, replacementText);
                                totalCount += replaceCount;
                            }
                        }
                    }
                }
            }

            return (totalCount, plugIn);
        }

        // Returns number of replacements made
        private int ReplaceAllVariableReferencesInBuildEventHandler(BuildEventHandler buildEventHandler, string oldVariableName, string newVariableName)
        {
            // A null handler adds nothing; otherwise its conditions and then its plug-in
            // properties are searched.
            if(buildEventHandler == null) return 0;

            var replaceCount = this.ReplaceExpressions(buildEventHandler.BuildEventConditions, oldVariableName, newVariableName);
            var totalCount = replaceCount;

            var (pluginReplaceCount, plugin) = this.ReplaceAllVariableReferencesInPlugin(oldVariableName, newVariableName, buildEventHandler.PlugIn);
            if (pluginReplaceCount > 0)
            {
                // The plug-in count is added to the total only when the plug-in is a
                // BuildEventHandlerPlugIn, though the property edits were made in place
                // regardless.
                if (plugin is BuildEventHandlerPlugIn buildEventHandlerProperties)
                {
                    buildEventHandler.PlugIn = buildEventHandlerProperties;
                    totalCount += pluginReplaceCount;
                }
            }

            return totalCount;
        }

        // Returns number of replacements made
        private int ReplaceAllVariableReferencesInStage(StageDefinition stage, string oldVariableName, string newVariableName)
        {
            // A null stage adds nothing. Otherwise its actions are handled by the stage itself
            // with the same prefixes, then its rule texts, agent priority expression and four
            // expression lists follow.
            if(stage == null) return 0;

            // This does all the actions
            var replaceCount = stage.ReplaceAllVariableReferencesInActions(oldVariableName, newVariableName, _variablePrefixes);
            var totalCount = replaceCount;

            string replacementText;

            // Fix up the stage members
            replaceCount = VariableUtilities.ReplaceVariablesInText(stage.ArtifactRules, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
            if (replaceCount > 0)
            {
                stage.ArtifactRules = replacementText;
                totalCount += replaceCount;
            }

            replaceCount = VariableUtilities.ReplaceVariablesInText(stage.WorkspaceRules, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
            if (replaceCount > 0)
            {
                stage.WorkspaceRules = replacementText;
                totalCount += replaceCount;
            }

            // Workspace rules and workspace repository rules are separate texts and are rewritten
            // independently.
            replaceCount = VariableUtilities.ReplaceVariablesInText(stage.WorkspaceRepositoryRules, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
            if (replaceCount > 0)
            {
                stage.WorkspaceRepositoryRules = replacementText;
                totalCount += replaceCount;
            }

            replaceCount = VariableUtilities.ReplaceVariablesInText(stage.AgentPriorityExpression, oldVariableName, newVariableName, _variablePrefixes, out replacementText);
            if (replaceCount > 0)
            {
                stage.AgentPriorityExpression = replacementText;
                totalCount += replaceCount;
            }

            // AgentRequirements, SkipConditions, PromoteConditions and GateConditions are edited
            // in place by ReplaceExpressions, so only their counts are added here.
            replaceCount = this.ReplaceExpressions(stage.AgentRequirements, oldVariableName, newVariableName);
            if (replaceCount > 0)
            {
                totalCount += replaceCount;
            }

            replaceCount = this.ReplaceExpressions(stage.SkipConditions, oldVariableName, newVariableName);
            if (replaceCount > 0)
            {
                totalCount += replaceCount;
            }

            replaceCount = this.ReplaceExpressions(stage.PromoteConditions, oldVariableName, newVariableName);
            if (replaceCount > 0)
            {
                totalCount += replaceCount;
            }

            replaceCount = this.ReplaceExpressions(stage.GateConditions, oldVariableName, newVariableName);
            if (replaceCount > 0)
            {
                totalCount += replaceCount;
            }

            return totalCount;
        }
    }
}
