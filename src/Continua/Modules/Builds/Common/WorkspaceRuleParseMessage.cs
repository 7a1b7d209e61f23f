using System;

namespace Continua.Modules.Builds.Common {
    /// <summary>
    /// Defines a workspace rule parse message, which indicates a success or failure of parsing a workspace rule and further indicates which error occurred.
    /// </summary>
    [Serializable]
    public enum WorkspaceRuleParseMessage {
        /// <summary>
        /// The mapping does not contain an operator.
        /// </summary>
        NoOperator,

        /// <summary>
        /// The mapping contains two operators.
        /// </summary>
        TwoOperators,

        /// <summary>
        /// The server pattern is empty.
        /// </summary>
        ServerPatternEmpty,

        /// <summary>
        /// The agent pattern is empty.
        /// </summary>
        AgentPatternEmtpy,

        /// <summary>
        /// There is no agent pattern.
        /// </summary>
        NoAgentPattern,

        /// <summary>
        /// There is no serve pattern.
        /// </summary>
        NoServerPattern,

        /// <summary>
        /// The agent pattern contains an invalid path character.
        /// </summary>
        AgentPatternInvalidPathChar,

        /// <summary>
        /// The agent pattern contains a wildcard.
        /// </summary>
        AgentPatternWildcard,

        /// <summary>
        /// The server pattern contains an invalid path character.
        /// </summary>
        ServerPatternInvalidPathChar,

        /// <summary>
        /// The server pattern contains a wildcard.
        /// </summary>
        ServerPatternWildcard,

        /// <summary>
        /// The agent pattern is a file.
        /// </summary>
        AgentPatternIsAFile,

        /// <summary>
        /// The server pattern is a file.
        /// </summary>
        ServerPatternIsAFile,

        /// <summary>
        /// The agent pattern contains a drive letter.
        /// </summary>
        AgentPatternHasDriveLetter,

        /// <summary>
        /// The server pattern contains a drive letter.
        /// </summary>
        ServerPatternHasDriveLetter,

        /// <summary>
        /// The agent path contains an archive filter.
        /// </summary>
        AgentArchiveFilterNotAllowed,

        /// <summary>
        /// The server path contains an archive filter.
        /// </summary>
        ServerArchiveFilterNotAllowed,

        /// <summary>
        /// The mapping contains an exclude symbol and an archive filter -  this is not allowed.
        /// </summary>
        ExcludeNotAllowedWithArchiveFilter,

        /// <summary>
        /// The server archive rule is invalid.
        /// </summary>
        InvalidServerArchiveRule,

        /// <summary>
        /// The agent archive rule is invalid.
        /// </summary>
        InvalidAgentArchiveRule,

        /// <summary>
        /// The server path contains a wildcard.
        /// </summary>
        ServerArchiveFilterWildcard,

        /// <summary>
        /// The server path contains an invalid path character.
        /// </summary>
        ServerArchiveFilterInvalidPathChar,

        /// <summary>
        /// Repository rules cannot be agent to server rules.
        /// </summary>
        RepositoryRulesCannotBeAgentToServerRules
    }
}
