namespace Continua.Modules.Builds.Common
{
    using System.Collections.Generic;
    using System.Linq;

    using Continua.Modules.Builds.Common.Services.DataTransferObjects;
    using Continua.Shared.Extensions;

    /// <summary>
    /// Helper methods for the workspace rule
    /// </summary>
    public static class WorkspaceRuleHelper
    {
        /// <summary>
        /// Temporary folder prefix to deal with archives that end up here and need to get extracted during populate
        /// </summary>
        public const string ArchiveTempFolderPrefix = "__ci_archive_";

        /// <summary>
        /// Indicates whether or not the given operator is for a rule that flows from server to agent
        /// </summary>
        public static bool IsServerToAgent(RuleOperator op)
        {
            // Only the four STA operators count as server to agent. Invalid and all ATS operators
            // return false, so they are treated as agent to server by callers.
            bool isServerToAgent = false;
            switch (op)
            {
                case RuleOperator.STAFlatten:
                case RuleOperator.STACleanThenFlatten:
                case RuleOperator.STAPreserve:
                case RuleOperator.STACleanThenPreserve:
                    isServerToAgent = true;
                    break;
            }
            return isServerToAgent;
        }

        /// <summary>
        /// Indicates whether or not the paths should be preserved
        /// </summary>
        public static bool IsPreserve(RuleOperator op)
        {
            bool isPreserve = false;
            switch (op)
            {
                case RuleOperator.STAPreserve:
                case RuleOperator.STACleanThenPreserve:
                case RuleOperator.ATSPreserve:
                case RuleOperator.ATSCleanThenPreserve:
                    isPreserve = true;
            break;
            }
            return isPreserve;
        }

        /// <summary>
        /// Indicates whether or not the agent directory will need to be cleaned out before populating
        /// </summary>
        public static bool IsCleanTarget(RuleOperator op)
        {
            bool isCleanTarget = false;
            switch (op)
            {
                case RuleOperator.STACleanThenFlatten:
                case RuleOperator.STACleanThenPreserve:
                case RuleOperator.ATSCleanThenFlatten:
                case RuleOperator.ATSCleanThenPreserve:
                    isCleanTarget = true;
                    break;
            }
            return isCleanTarget;
        }

        /// <summary>
        /// Determines if the given operator is an empty directory operator
        /// </summary>
        /// <param name="op">The operator</param>
        public static bool IsEmptyDirectoryOperator(RuleOperator op)
        {
            bool isEmptyDirectoryOperator = false;
            switch (op)
            {
                case RuleOperator.STACleanThenFlatten:
                case RuleOperator.STACleanThenPreserve:
                case RuleOperator.ATSCleanThenFlatten:
                case RuleOperator.ATSCleanThenPreserve:
                    isEmptyDirectoryOperator = true;
                    break;
            }
            return isEmptyDirectoryOperator;
        }

        /// <summary>
        /// Gets an operator as it would typed in as part of the operator
        /// </summary>
        public static string GetOperator(RuleOperator @operator)
        {
            // Gives the operator text that OperatorsMap maps back to the same value. An unknown or
            // Invalid operator gives an empty string.
            string oper = string.Empty;
            switch (@operator)
            {
                case RuleOperator.ATSFlatten:
                    oper = "<-";
                    break;
                case RuleOperator.ATSPreserve:
                    oper = "<";
                    break;
                case RuleOperator.STAFlatten:
                    oper = "->";
                    break;
                case RuleOperator.STAPreserve:
                    oper = ">";
                    break;
                case RuleOperator.ATSCleanThenFlatten:
                    oper = "<<-";
                    break;
                case RuleOperator.ATSCleanThenPreserve:
                    oper = "<<";
                    break;
                case RuleOperator.STACleanThenFlatten:
                    oper = "->>";
                    break;
                case RuleOperator.STACleanThenPreserve:
                    oper = ">>";
                    break;
            }
            return oper;
        }

        /// <summary>
        /// Converts an archive rule in the format serverzipfile:**#serverinternalpath# -> * to a regular populate rule serverFolder -> $Workspace$\relativeFolder
        /// </summary>
        /// <param name="archiveWorkspaceRule">The workspace rule</param>
        /// <param name="addRelativeFolder">true if the relative folder should also be added</param>
        public static WorkspaceRuleDTO ConvertArchiveRuleToWorkspaceRule(WorkspaceRuleDTO archiveWorkspaceRule, bool addRelativeFolder = true)
        {
            // For example, ServerPattern "a\b\c.zip" with Id 7 gives AgentPattern
            // "__ci_archive_7\a\b". Without the relative folder it gives "__ci_archive_7".
            var folder = addRelativeFolder ? Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(archiveWorkspaceRule.ServerPattern) : string.Empty;

            if (!string.IsNullOrEmpty(folder))
            {
                folder = folder.AddLeadingPathDelimiter("\\");
            }

            WorkspaceRuleDTO newRule = WorkspaceRuleDTO.Clone(archiveWorkspaceRule);

            // Id is copied explicitly so that the temporary folder name is tied to the original
            // rule.
            newRule.Id = archiveWorkspaceRule.Id;
            newRule.AgentPattern = $"{ArchiveTempFolderPrefix}{newRule.Id}{folder}";
            newRule.ServerIsArchive = false;
            // STAPreserve keeps paths as they are under the temporary folder. LogFiles is off so
            // the intermediate copy is not logged.
            newRule.Operator = RuleOperator.STAPreserve;
            newRule.LogFiles = false;

            return newRule;
        }

        /// <summary>
        /// Mapping from textual operators to operator enum
        /// </summary>
        public static Dictionary<string, RuleOperator> OperatorsMap = new Dictionary<string, RuleOperator>
        {
            { "->", RuleOperator.STAFlatten },
            { ">", RuleOperator.STAPreserve },
            { "->>", RuleOperator.STACleanThenFlatten },
            { ">>", RuleOperator.STACleanThenPreserve },

            /* Also create mappings for agent-to-server as this will help us with parsing. This
                doesn't change the fact that these rules are invalid for projects. */
            { "<-", RuleOperator.ATSFlatten },
            { "<", RuleOperator.ATSPreserve },
            { "<<-", RuleOperator.ATSCleanThenFlatten },
            { "<<", RuleOperator.ATSCleanThenPreserve },
        };

        /// <summary>
        /// Dictionary containing WorkspaceMessage string values for WorkspaceRuleParseMessage enum
        /// </summary>
        public static IDictionary<WorkspaceRuleParseMessage, string> WorkspaceMessage = new Dictionary<WorkspaceRuleParseMessage, string>
        {
            { WorkspaceRuleParseMessage.NoOperator, "Rule does not contain an operator" },
            { WorkspaceRuleParseMessage.TwoOperators, "Rule contains two operators" },
            { WorkspaceRuleParseMessage.ServerPatternEmpty, "ServerPattern cannot be empty" },
            { WorkspaceRuleParseMessage.AgentPatternEmtpy, "AgentPattern cannot be empty" },
            { WorkspaceRuleParseMessage.NoAgentPattern, "Rule does not contain an AgentPattern" },
            { WorkspaceRuleParseMessage.NoServerPattern, "Rule does not contain a ServerPattern" },
            { WorkspaceRuleParseMessage.AgentPatternInvalidPathChar, "AgentPattern contains an invalid path character" },
            { WorkspaceRuleParseMessage.AgentPatternWildcard, "AgentPattern contains a wildcard character" },
            { WorkspaceRuleParseMessage.ServerPatternInvalidPathChar, "ServerPattern contains an invalid path character" },
            { WorkspaceRuleParseMessage.ServerPatternWildcard, "ServerPattern contains a wildcard character" },
            { WorkspaceRuleParseMessage.AgentPatternIsAFile, "AgentPattern has a file extension, patterns can only be directories" },
            { WorkspaceRuleParseMessage.ServerPatternIsAFile, "ServerPattern has a file extension, patterns can only be directories" },
            { WorkspaceRuleParseMessage.AgentPatternHasDriveLetter, "AgentPattern contains a drive letter or share name" },
            { WorkspaceRuleParseMessage.ServerPatternHasDriveLetter, "ServerPattern contains a drive letter or share name" },
            { WorkspaceRuleParseMessage.AgentArchiveFilterNotAllowed, "Agent archive filters or internal paths not allowed" },
            { WorkspaceRuleParseMessage.ServerArchiveFilterNotAllowed, "Server archive filters or internal paths not allowed when agent path is zip file" },
            { WorkspaceRuleParseMessage.ExcludeNotAllowedWithArchiveFilter, "Exclude is not allowed with an archive filter" },
            { WorkspaceRuleParseMessage.InvalidServerArchiveRule, "ServerPattern contains a colon character which is not preceded by a valid archive extension" },
            { WorkspaceRuleParseMessage.InvalidAgentArchiveRule, "AgentPattern contains a colon character which is not preceded by a valid archive extension" },
            { WorkspaceRuleParseMessage.ServerArchiveFilterWildcard, "Server archive filter contains a wildcard character" },
            { WorkspaceRuleParseMessage.ServerArchiveFilterInvalidPathChar, "Server Archive filter contains an invalid path character" },
            { WorkspaceRuleParseMessage.RepositoryRulesCannotBeAgentToServerRules, "Repository rules cannot be agent to server rules" }
        };
    }
}
