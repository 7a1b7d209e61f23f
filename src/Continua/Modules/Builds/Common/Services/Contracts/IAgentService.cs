/*
 * WCF contract for agent-side operations: liveness checks, pushing property collectors, reading
 * environment variables, managing repository caches and workspaces, and updating keys.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Variables.Common;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IAgentService
    {
        [OperationContract]
        string Ping();

        /// <summary>
        /// Reports the agent version, whether the agent has collected its properties, and whether
        /// the call has completed.
        /// </summary>
        [OperationContract]
        (string version, bool agentOnline, bool callCompleted) CheckRunningState(Guid callId);

        /// <summary>
        /// Collectors go in a list with totalCollectors and a hash, under an agentId and
        /// collectionId of the same kind that property batches later carry.
        /// </summary>
        [OperationContract]
        void BatchUpdateCollectorsAndInitiateCollection(Guid agentId, Guid collectionId, List<PropertyCollectorDTO> collectors, int totalCollectors, string propertyCollectorsHash);

        [OperationContract]
        List<VariableDTO> GetEnvironmentVariables();

        /// <summary>
        /// The cache and workspace operations here are one-way, so the caller gets no result;
        /// GetWorkspaceCleanupStatus is request-reply and returns an AgentWorkspaceCleanupStatus
        /// for one build.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UpdateRepositoryCache(string repositoryShortId, TransportContextDTO source);

        [OperationContract(IsOneWay = true)]
        void DeleteRepositoryCache(string repositoryShortId);

        [OperationContract(IsOneWay = true)]
        void DeleteWorkspace(int buildId, bool waitForCompletion = false);

        [OperationContract(IsOneWay = true)]
        void DeleteWorkspaces(List<int> buildIds);

        [OperationContract]
        AgentWorkspaceCleanupStatus GetWorkspaceCleanupStatus(int buildId);

        /// <summary>
        /// keysJson is passed as a JSON string and the call returns a bool.
        /// </summary>
        [OperationContract]
        bool UpdateAgentKeys(string keysJson);
    }
}
