using System;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// The allowed validation types that can be set on Plugin properties
    /// </summary>
    public enum PluginValidationType
    {
        /// <summary>
        /// No validation
        /// </summary>
        None = 0,
        /// <summary>
        /// Property is required
        /// </summary>
        Required = 1,
        /// <summary>
        /// Property can only contain alphanumeric characters (and capitalized, lowercased, hyphens)
        /// </summary>
        AlphaNumeric = 2,
        /// <summary>
        /// Property is a file or directory path - cannot contain &lt;, &gt;, ?
        /// </summary>
        Path = 3,
        /// <summary>
        /// Property can contain alphanumeric characters as well as spaces, but must start with a number or character
        /// </summary>
        NameWithSpaces = 4,
        /// <summary>
        /// Can only contain letters, numbers, underscores, and hyphens, must start with a letter, number or underscore
        /// </summary>
        Slug = 5,
        /// <summary>
        /// Property is a server name and port
        /// </summary>
        ServerAndPort = 6,
        /// <summary>
        /// Property must be a positive integer
        /// </summary>
        PositiveInteger = 7,
        /// <summary>
        /// Property must be an integer greater than or equal to 0
        /// </summary>
        PositiveIntegerOr0 = 8,
        /// <summary>
        /// Property must be an integer between 1 and 31
        /// </summary>
        DayOfMonth = 9,
        /// <summary>
        /// Property must use the specified regex pattern in HTML5
        /// </summary>
        RegexPattern = 10,
        /// <summary>
        /// Property must be an integer greater than or equal to 0 or can be "*"
        /// </summary>
        ExpandablePositiveIntegerOr0 = 11,
        /// <summary>
        /// In addition to allowing NameWithSpaces, this validation type generates a URL Safe slug that is guaranteed not to conflict with any other
        /// plugin of the same Plugin Type and Type Name. #Note: this validation can only be used once per Plugin Type.
        /// </summary>
        NameWithSpacesUrlSafe = 12
    }
}
