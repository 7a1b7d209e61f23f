using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Modules.Builds.Enums;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// Base build execute action that uses a property collector and executable to perform the action.
    /// </summary>
    [DataContract]
    public abstract class BuildExecuteAction : ExecuteAction, IRequireable
    {
        /// <summary>
        /// When PropertyNamespace equals this value the executable comes from CustomProperty rather
        /// than from an agent property, and no agent requirement is emitted.
        /// </summary>
        protected const string CustomNamespace = "Custom";
        protected const string DefaultNamespace = "Default";

        private SemanticVersion _actionSemanticVersion = null;

        /// <summary>
        /// Gets the default property collector for this action.
        /// </summary>
        public abstract IEnumerable<PropertyCollectorDefinition> GetDefaultCollectors();

        /// <summary>
        /// Gets or sets the property collector that provides the installation location for this action.
        /// </summary>
        [PlugInProperty("Runtime", "Using", UseSmallInputBox = true, Order = 99, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(CollectorPropertyValueOptionsGetter))]
        [DataMember(Order = 1)]
        public virtual string PropertyNamespace { get; set; }

        /// <summary>
        /// Gets or sets the custom property used for custom property collectors.
        /// </summary>
        [PlugInProperty("Runtime", "Path", Type = PlugInPropertyType.Text, Order = 100, Expandable = true, DependencyFieldName = "PropertyNamespace", DependencyValue = "Custom", IsRequired = true, Description = "Directory and filename of executable used to run this action.")]
        [VisibilityRule("PropertyNamespace", PlugInRuleOperator.EqualTo, "Custom")]
        [DataMember(Order = 2)]
        public virtual string CustomProperty { get; set; }

        /// <summary>
        /// Gets or sets the timeout in seconds.
        /// </summary>
        [PlugInProperty("Options", "Timeout (in seconds)", Default = "0", Order = 101, IsRequired = false, Group = "Options", UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0, Description = "How long to wait for the action to finish running before timing out. Leaving this blank (or zero) will default to 86400 seconds (24 hours).")]
        [DataMember(Order = 3)]
        public override int TimeoutInSeconds { get; set; }

        /// <summary>
        /// If true, the action will continue the stage even if the action fails.
        /// </summary>
        [PlugInProperty("Options", "Treat failure as warning", Type = PlugInPropertyType.Boolean, Default = "False", Order = 102, Group = "Options", Description = "Tick to continue build on failure marking the action with a warning status.")]
        [DataMember(Order = 4)]
        public override bool TreatFailureAsWarning { get; set; }

        #region Workspace
        /// <summary>
        /// Environment variables to set for the action environment.
        /// </summary>
        [PlugInProperty("Environment", "Environment Variables", Order = 1000, Description = "Specify one name & value pair per line.", PlaceHolderText = "variable_name=variable_value", Expandable = true, MaxLength = 10240, Size = 8, Type = PlugInPropertyType.Memo, Group = "Environment")]
        [DataMember(Order = 1000)]
        public virtual string[] EnvironmentVariables { get; set; }

        /// <summary>
        /// If true, environment variables will be logged for the action at start.
        /// </summary>
        [PlugInProperty("Environment", "Log environment variables", Type = PlugInPropertyType.Boolean, Order = 1001, Default = "True", Group = "Environment")]
        [DataMember(Order = 1001)]
        public override bool LogEnvironmentVariables { get; set; }

        /// <summary>
        /// Whether to send the system variables to the environment.
        /// </summary>
        [PlugInProperty("Environment", "Generate system environment variables", Type = PlugInPropertyType.Boolean, Default = "False", Order = 1002, Group = "Environment", Description = "Tick this to set new environment variables prefixed with 'ContinuaCI.' for system objects and variables.")]
        [DataMember(Order = 1002)]
        public override bool SendSystemEnvironmentVariables { get; set; }

        /// <summary>
        /// If system environment variables are to be set, whether to mask the new system environment variables' values that
        /// match the original values of variables that are marked as sensitive.
        /// Note that if this is disabled, any sensitive variables will be visible to users of the new system environment variables.
        /// </summary>
        [PlugInProperty("Environment", "Mask sensitive variable values in system environment variables", Type = PlugInPropertyType.Boolean, Default = "True", Order = 1003, Group = "Environment")]
        [VisibilityRule("SendSystemEnvironmentVariables", PlugInRuleOperator.EqualTo, "True")]
        [DataMember(Order = 1003)]
        public override bool MaskSensitiveValuesInSystemEnvironmentVariables { get; set; }

        ///<inheritdoc/>
        protected override string[] GetEnvironmentVars() => EnvironmentVariables;
        #endregion

        ///<inheritdoc/>
        public override bool RequiresLicense()
        {
            return false;
        }

        /// <summary>
        /// Name used in XML for source control agent property requirements.
        /// </summary>
        public virtual string PropertyCollectorPattern => string.Empty;

        ///<inheritdoc/>
        public override IEnumerable<string> GetAgentRequirements()
        {
            // Defaults to the last property definition name in action.
            string requiredProperty = PropertyNamespace;
            // With no namespace chosen, the last default collector is used, so collector order
            // from GetDefaultCollectors matters.
            if (string.IsNullOrWhiteSpace(requiredProperty))
            {
                var defaultCollector = GetDefaultCollectors().LastOrDefault();
                if (defaultCollector == null)
                {
                    // With no namespace and no default collector, a requirement string describing
                    // the problem is returned instead of an empty list.
                    return new[] { $"'Using property is empty for action with name {SafeExpandedName()}'" };
                }
                requiredProperty = defaultCollector.Namespace;
            }
            if (!string.Equals(CustomNamespace, requiredProperty))
            {
                // For a namespace "X" the agent must report property "X.Path".
                return new[] { $"{requiredProperty}.Path" };
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Joins the selected namespace with ".Path"; for namespace "X" the agent property read is
        /// "$Agent.X.Path$".
        /// </summary>
        protected virtual string FullPropertyNamespace => $"{PropertyNamespace}.Path";

        /// <summary>
        /// Derived actions can return false to skip the file existence check, e.g. when the path
        /// names a command rather than a file.
        /// </summary>
        protected virtual bool TestExecutableExists => true;

        /// <summary>
        /// Expands and gets the executable path. Throws if path cannot be found or expanded with property.
        /// </summary>
        /// <returns>Executable path.</returns>
        protected override string GetExecutablePath(IBuildSteppingContext context) => GetExecutablePath(context, PropertyNamespace, FullPropertyNamespace, CustomProperty);

        /// <summary>
        /// Gets the executable path using custom collector names.
        /// </summary>
        protected virtual string GetExecutablePath(IBuildSteppingContext context, string propertyNamespace, string fullPropertyNamespace, string customProperty)
        {
            string actionPath = null;
            // Exceptions thrown inside either try block, including the blank-path ones, are caught
            // and rethrown with a wrapping message.
            if (propertyNamespace == BuildExecuteAction.CustomNamespace)
            {
                try
                {
                    actionPath = context.ExpandSafeString(customProperty, "Custom Path");
                    if (string.IsNullOrWhiteSpace(actionPath))
                    {
                        throw new SteppingException($"The custom Using Path '{customProperty}' expands to a blank string. Action cannot continue without an executable.");
                    }
                }
                catch (Exception ex)
                {
                    throw new SteppingException($"An error occurred while expanding the custom Using Path '{customProperty}'. Details: {ex.Message}. Action cannot continue without an executable.");
                }
            }
            else
            {
                try
                {
                    actionPath = context.ExpandSafeString($"$Agent.{fullPropertyNamespace}$");
                    if (string.IsNullOrWhiteSpace(actionPath))
                    {
                        throw new SteppingException($"The Using property collector '$Agent.{fullPropertyNamespace}$' expands to a blank string. Action cannot continue without an executable.");
                    }
                }
                catch (Exception ex)
                {
                    // Diagnostics only: lists agent properties whose key contains the namespace,
                    // compared case-insensitively, to help explain why the expansion failed.
                    var debugProps = context.AgentProperties?.Count ?? 0;
                    var matching = context.AgentProperties?.Where(x => x.Key.ToLower().Contains(fullPropertyNamespace.ToLower())) ?? new PropertyDTO[] { };
                    string matchingMessage;
                    var count = matching.Count();
                    if (count > 1)
                    {
                        matchingMessage = $"The {count} properties containing the string '{fullPropertyNamespace}' in {debugProps} agent properties have the values: {string.Join(",", matching.Select(p => p.Key + ":" + p.Value))}";
                    }
                    else if (count > 0)
                    {
                        matchingMessage = $"The single property '{matching.First().Key}' which contains the string '{fullPropertyNamespace}' in {debugProps} agent properties has the value: {matching.First().Value}";
                    }
                    else
                    {
                        matchingMessage = $"No property was found which contains the string '{fullPropertyNamespace}' in {debugProps} agent properties";
                    }
                    throw new SteppingException($"An error occurred while expanding the Using property collector. Details: {ex.Message}. {matchingMessage}. Action cannot continue without an executable.");
                }
            }
            // The existence check runs for both the custom and agent paths, after expansion.
            if (TestExecutableExists && !File.Exists(actionPath))
            {
                throw new SteppingException($"Could not find the installed executable at {actionPath}. Action cannot continue without an executable.");
            }
            return actionPath;
        }

        /// <summary>
        /// Takes array of values and joins values into a string using separator.
        /// If expandQueries is false, then maskedExpandedString will be null. Otherwise
        /// each element will be expanded and returned in maskedExpandedString.
        /// </summary>
        protected string ArrayToString(IBuildSteppingContext context, string[] valueArray, string separator, out string maskedExpandedString, bool expandQueries = true, string propertyName = null)
        {
            maskedExpandedString = null;
            string result;
            if (expandQueries)
            {
                // Each element is expanded once, giving the real value and a masked form for
                // logging; both are joined with the same separator.
                var expandedValues = context.ExpandStringsWithMask(valueArray, propertyName);
                valueArray = expandedValues.Select(v => v.Value).ToArray();
                maskedExpandedString = string.Join(separator, expandedValues.Select(v => v.MaskedValue).ToArray());
            }
            result = string.Join(separator, valueArray);
            // Without expansion the logged string is the plain joined text, so nothing is masked.
            if (!expandQueries)
            {
                maskedExpandedString = result;
            }
            // null instead of blank
            if (string.IsNullOrWhiteSpace(result))
            {
                result = null;
            }
            // null instead of blank
            if (string.IsNullOrWhiteSpace(maskedExpandedString))
            {
                maskedExpandedString = null;
            }
            return result;
        }

        /// <summary>
        /// Default is to show the PropertyNamespace field.
        /// </summary>
        public virtual bool PropertyNamespaceIsVisible()
        {
            return true;
        }

        public override bool Validate(IExpansionContext context)
        {
            // Javascript doesn't seem to process visibility, so do it here.
            if (PropertyNamespaceIsVisible() && PropertyNamespace == CustomNamespace)
            {
                if (string.IsNullOrWhiteSpace(CustomProperty))
                {
                    throw new ValidationException("Path is required");
                }
                CustomProperty.ValidateExpressionPathField("Path");
            }
            return base.Validate(context);
        }

        /// <summary>
        /// Returns true when the comparison version cannot be parsed, so an unreadable requirement
        /// never blocks. The action version is parsed once and cached; an unparseable action
        /// version counts as 0.0.0, which is below any real requirement.
        /// </summary>
        protected bool CheckVersionGreaterThanOrEqualTo(string comparisonVersionString, Func<string> getActionVersionString)
        {
            if (!SemanticVersionUtils.TryParseNonStrict(comparisonVersionString, out SemanticVersion comparisonSemanticVersion))
            {
                return true;
            }

            if (_actionSemanticVersion == null)
            {
                // attempt to convert action version string to semantic version
                if (!SemanticVersionUtils.TryParseNonStrict(getActionVersionString(), out _actionSemanticVersion))
                {
                    // version string was malformed so use default 0.0.0
                    _actionSemanticVersion = new SemanticVersion(0, 0, 0);
                }

                // If action version is still null, return false
                if (_actionSemanticVersion == null)
                {
                    return false;
                }
            }

            // Compare versions
            return _actionSemanticVersion >= comparisonSemanticVersion;
        }
    }
}
