/*
 * Declares what a running build event handler can use on the server for its build: logging and
 * status updates, its own stored state, a typed cache, configuration and build variables, and the
 * build and repository managers. Unlike the matching IBuildEventBuildManager calls, none of these
 * calls takes a build id or a handler id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Modules.Builds.Enums;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using ISession = Continua.ISession;

namespace Continua.Modules.Builds.API.EventHandlers.Context
{
    /// <summary>
    /// What a running build event handler may do on the server for its build: log, keep state,
    /// read and set variables, and reach the build and repository managers.
    /// </summary>
    public interface IBuildEventHandlerExecutionContext
    {
        /// <summary>
        /// Takes a session and a stepping log and returns another context of the same interface.
        /// </summary>
        IBuildEventHandlerExecutionContext Clone(ISession session, ISteppingLog log);

        IBuildEventBuildManager BuildManager { get; }
        IBuildEventRepositoryManager RepositoryManager { get; }
        CancellationToken CancellationToken { get; }
        bool IsStopRequested { get; }

        void SendLogMessage(Message message);
        void UpdateBuildStatus(string message, bool completed);
        string GetBuildWorkspacePath();
        string GetStageName(Guid stageDefinitionEditId);

        List<string> GetAllBuildEventStatesForBuild(string key);
        string GetBuildEventState(string key);
        /// <summary>
        /// State can be set either as a whole dictionary or as a single name and value.
        /// </summary>
        void SetBuildEventState(Dictionary<string, string> states);
        void SetBuildEventState(string name, string value);
        void ResetBuildEventState();

        /// <summary>
        /// The key and the cache duration are both optional.
        /// </summary>
        T GetItemFromBuildEventHandlerCache<T>(string key = null, TimeSpan? cacheDuration = null);
        void StoreItemInBuildEventHandlerCache<T>(T item, string key = null);

        string GetCurrentConfigurationVariableValue(string name);
        string GetCurrentBuildVariableValue(string name);
        void ValidateServerVariable(string variableName);
        /// <summary>
        /// A lock is reported through the locked and lockedMessage out parameters. The
        /// expandNewValue parameter here has no counterpart in the manager's PersistVariable.
        /// </summary>
        Result PersistVariable(string variableName, bool failIfNotChanged, string checkValue, string newValue, SetVariableOperation newValueOperation, bool expandNewValue, bool updateWorkspaceVariables, out bool locked, out string lockedMessage);
        Result LoadVariable(string variableName, bool logWarningIfNotChanged, string checkValue, bool updateWorkspaceVariables);
        bool SetBuildVariableValue(string variableName, string value, out bool isSecure);
    }
}
