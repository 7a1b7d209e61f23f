namespace Continua.Modules.Builds.Common
{
    using Continua.Modules.Builds.Enums;
    using Continua.Plugins.DTO;
    using Continua.Shared.Logging;
    using System;

    #region Public Enumerations

    /// <summary>
    /// Validation messages reported when a workspace rule mapping a server folder to an agent
    /// folder is checked. Each member has an explicit number, and the type is Serializable, so a
    /// stored or transmitted value depends on these numbers rather than on member order.
    /// Renumbering or reusing a number would change the meaning of values already saved. New
    /// members should take unused numbers. Because NoOperator is 0, a default or uninitialized
    /// field of this type reads as NoOperator.
    /// </summary>
    [Serializable]
    public enum WorkspaceRuleParseMessages
    {
        /// <summary>
        /// Occurs if in the string there is no operator detected.
        /// </summary>
        NoOperator = 0,
        /// <summary>
        /// Occurs when 2(or more) operators are found in the string. For example: "server:>agent:<", etc.
        /// </summary>
        TwoOperators = 1,
        /// <summary>
        /// Occurs when the server definition for the rule is empty.
        /// </summary>
        ServerPatternEmpty = 2,
        /// <summary>
        /// Occurs when the agent definition for the rule is empty.
        /// </summary>
        AgentPatternEmtpy = 3,
        /// <summary>
        /// Occurs when a acceptable agent pattern is missing.
        /// </summary>
        NoAgentPattern = 4,
        /// <summary>
        /// Occurs when a acceptable server pattern is missing.
        /// </summary>
        NoServerPattern = 5,
        /// <summary>
        /// Occurs when the agents pattern contains character that are not valid to be in a directory name.
        /// </summary>
        AgentPatternInvalidPathChar = 6,
        /// <summary>
        /// Occurs when the agents pattern contains a wildcat (*) or (?).
        /// </summary>
        AgentPatternWildcard = 7,
        /// <summary>
        /// Occurs when the server pattern contains character that are not valid to be in a directory name.
        /// </summary>
        ServerPatternInvalidPathChar = 8,
        /// <summary>
        /// Occurs when the server pattern contains a wildcat (*) or (?).
        /// </summary>
        ServerPatternWildcard = 9,
        /// <summary>
        /// Occurs when the agents pattern is a file name.
        /// </summary>
        AgentPatternIsAFile = 10,
        /// <summary>
        /// Occurs when the server pattern is a file name.
        /// </summary>
        ServerPatternIsAFile = 11,
        /// <summary>
        /// Occurs when the agents pattern does not contain a drive letter at the start, i.e. 'c:\'.
        /// </summary>
        AgentPatternHasDriveLetter = 12,
        /// <summary>
        /// Occurs when the server pattern does not contain a drive letter at the start, i.e. 'c:\'.
        /// </summary>
        ServerPatternHasDriveLetter = 13
    }

    #endregion

}
