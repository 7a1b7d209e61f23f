/*
 * Declares the server-side contract for driving build agents: checking reachability, pushing keys
 * and property collectors, choosing and then reserving an agent for a stage, running an action on
 * it, completing asynchronous calls by Guid, and releasing reservations, locks and workspaces.
 * SelectBestAgent and ReserveAgent take the same session, stage, cancel-queue check by build id
 * and randomise flag. SelectBestAgent returns a CachedAgent, which is the type ReserveAgent
 * accepts as the selected agent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Configurations;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Logging;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Agents
{
    public interface IServerAgentController
    {
        (bool wasSuccessful, string lastErrorMessage) SendKeysToAgent(RegisteredAgent agent);
        (bool wasSuccessful, string lastErrorMessage) CanCommunicateWithAgent(IAgentInfo agent, int numberOfRetries,
            Guid callId = default(Guid), TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null,
            TimeSpan? operationTimeout = null);

        void ReleaseSharedResourceAndVariableLocks(Stage stage);
        /// <summary>
        /// Besides its Result, it reports three things through out parameters: an error message,
        /// the result of workspace initialisation and the host name of the agent that was used.
        /// </summary>
        Result Execute(ISession session, CancellationToken cancellationToken, Stepping.Common.Action action, Stage stage,
            BuildLogWriter log, out string errorMessage, out Result initWorkspaceResult, out string agentHostName);

        CachedAgent SelectBestAgent(ISession session, Stage stage, Func<int, bool> checkIfBuildIsOnCancelQueue,
            bool randomiseAgentOrder, out IList<string> errMessages);

        CachedAgent ReserveAgent(ISession session, CachedAgent selectedAgent, Stage stage,
            Func<int, bool> checkIfBuildIsOnCancelQueue,
            bool randomiseAgentOrder, out IList<string> errMessages);

        void CompleteStageExecution(Guid asyncCallId, Result result, string errorMessage, bool hasWarnings);
        void CompleteInitialisation(Guid asyncCallId, Result result, string errorMessage);
        void StopBuild(int buildId);
        void ReleaseReservation(Guid stageId);
        void RemoveValidRequirementsResults(Guid stageId);
        void DeleteRepositoryCache(Guid repositoryId);
        void DeleteWorkspaces(List<int> buildIds);
        AgentWorkspaceCleanupStatus GetWorkspaceCleanupStatus(int buildId);
        void DeleteWorkspace(Build build, bool waitForCompletion = false);
        bool SendPropertyCollectorsToAgent(RegisteredAgent agent,
            IEnumerable<Continua.Properties.PropertyCollector> collectors, string propertyCollectorsHash);
        void RemoveAllValidRequirementsResults();
    }
}
