/*
 * Declares the build services that sit behind a build event handler's context on the server. Each
 * call names its build by an explicit id, and the event state calls also name the handler by its
 * id. The calls that log take the ISteppingLog to write to, and the variable calls mirror the
 * context's own, with that log and the build id added.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Enums;
using Continua.Querying;
using Continua.Stepping.Common;
using Continua.Variables.Common;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// The build services a build event handler's context calls on the server.
    /// </summary>
    public interface IBuildEventBuildManager
    {
        /// <summary>
        /// Keyed by configuration id, not by build id, unlike the other members.
        /// </summary>
        QueryExpansionEngine GetDesignTimeQueryExpansionEngine(Guid configurationId);
        /// <summary>
        /// throwOnError defaults to true, so a caller must pass false to get no exception on a bad
        /// expression.
        /// </summary>
        string ExpandQueryExpressionForBuild(int buildId, string expression, bool throwOnError = true);
        string GetBuildWorkspacePathById(int buildId);

        void SendLogMessage(Message message, ISteppingLog steppingLog);
        void UpdateBuildStatus(int buildId, LogAction action, string message, bool completed);

        /// <summary>
        /// Event state is keyed by both build and handler, while GetAllBuildEventStatesForBuild
        /// takes no handler id.
        /// </summary>
        void ResetBuildEventState(int buildId, Guid buildEventHandlerId);
        void SetBuildEventState(int buildId, Guid buildEventHandlerId, Dictionary<string, string> states);
        string GetBuildEventState(int buildId, Guid buildEventHandlerId, string key);
        List<string> GetAllBuildEventStatesForBuild(int buildId, string key);

        bool SetBuildVariableValue(ISteppingLog steppingLog, int buildId, string name, string value, out bool isSecure);
        string GetCurrentConfigurationVariableValue(ISteppingLog steppingLog, int buildId, string name);
        string GetCurrentBuildVariableValue(ISteppingLog steppingLog, int buildId, string name);
        /// <summary>
        /// Takes no expandNewValue argument, unlike the context's PersistVariable.
        /// </summary>
        Result PersistVariable(ISteppingLog steppingLog, int buildId, string variableName, bool failIfNotChanged, string checkValue, string newValue, SetVariableOperation variableUpdateOperation, bool updateWorkspaceVariables, out bool locked, out string lockedMessage);
        Result LoadVariable(ISteppingLog steppingLog, int buildId, string name, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables);
    }
}
