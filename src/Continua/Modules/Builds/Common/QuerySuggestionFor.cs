/*
 * Names the context a query suggestion is requested for, such as agent requirements, triggers,
 * variables or notification conditions.
 */
namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Members take implicit values in declaration order from zero, so inserting one mid-list
    /// shifts the number of every later member.
    /// </summary>
    public enum QuerySuggestionFor
    {
        Agents,
        AgentRequirements,
        StageGate,
        ConfigurationConditions,
        Actions,
        VersionFormat,
        WorkspaceRules,
        Reports,
        PromoteConditions,
        BuildEventHandlers,
        SkipConditions,
        Triggers,
        TriggerVariables,
        ExpressionVariables,
        Variables,
        AgentShareResourceLockLabel,
        ServerShareResourceLockLabel,
        ConfigurationDefaultRepositoryBranch,
        ServerAgentAddons,
        ManualAgentAddons,
        ActivationQuery,
        NotificationQuery,
        Changesets,
        Build,
        BuildCondition,
        NotificationCondition,
        NotificationGroupConditions,
        Trigger,
        RegularExpression
    }
}
