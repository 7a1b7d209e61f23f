using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// An enum containing the types of plugin rules available.
    /// </summary>
    [Serializable]
    public enum RuleType
    {
        /// <summary>
        /// A rule that alters a plugin's property value depending on the output.
        /// </summary>
        ConditionalValueRule,
        /// <summary>
        /// A rule that alters a plugin's visibility depending on the output.
        /// </summary>
        VisibilityRule,
        /// <summary>
        /// A rule that alters a plugin property's disabled state depending on the output.
        /// </summary>
        DisabledRule,
        /// <summary>
        /// A rule that alters a plugin property's default value depending on the output.
        /// </summary>
        ConditionalDefaultRule,
    }
}
