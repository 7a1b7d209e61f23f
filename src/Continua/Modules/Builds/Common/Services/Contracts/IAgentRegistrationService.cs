/*
 * WCF contract for managing build agents: registering them, authorizing or deauthorizing them
 * singly or by status, reading and editing their properties and conditions, and reporting which
 * configurations they are compatible with. Status filters are passed as arrays of the AgentStatus
 * flags enum. Collected properties arrive in batches under a collectionId, and
 * CompletePropertyCollection takes that same id.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Expressions.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IAgentRegistrationService
    {
        /// <summary>
        /// Each array element is a flags value, so one element can combine bits, e.g. Online |
        /// Authorized = 1 | 4 = 5.
        /// </summary>
        [OperationContract]
        void DeauthorizeAll(AgentStatus[] agentStatusFlags);

        [OperationContract]
        void AuthorizeAll(AgentStatus[] agentStatusFlags);

        /// <summary>
        /// Three registration versions coexist: Register takes hostname, port and version,
        /// RegisterV2 adds propertiesCollected, and RegisterV3 also adds a collectorsHash; each
        /// returns a Guid.
        /// </summary>
        [OperationContract]
        Guid RegisterV3(string hostname, int port, string version, bool propertiesCollected, string collectorsHash);

        [OperationContract]
        Guid RegisterV2(string hostname, int port, string version, bool propertiesCollected);

        [OperationContract]
        Guid Register(string hostname, int port, string version);

        [OperationContract]
        void Delete(Guid agentId);

        /// <summary>
        /// Compatibility can be listed for all agents with paging, or unpaged for one agent, one
        /// configuration by project slug and name, or one project.
        /// </summary>
        [OperationContract]
        PageableEnumeration<AgentCompatibilityDTO> GetAgentCompatibilityList(Paging paging);

        [OperationContract]
        IList<AgentCompatibilityDTO> GetAgentCompatibilityListForAgent(Guid id);

        [OperationContract]
        IList<AgentCompatibilityDTO> GetAgentCompatibilityListForConfiguration(string projectSlug, string configurationName);

        [OperationContract]
        IList<AgentCompatibilityDTO> GetAgentCompatibilityListForProject(string projectSlug);

        /// <summary>
        /// All three parameters are optional; the count flags default to false and filter to null.
        /// </summary>
        [OperationContract]
        IList<RegisteredAgentDTO> GetRegisteredAgents(bool getPropertyCount = false, bool getSharedResourcesCount = false, string filter = null);

        [OperationContract]
        RegisteredAgentDTO GetRegisteredAgentById(Guid id);

        [OperationContract]
        int GetAgentConcurrentStages(Guid agentId);

        /// <summary>
        /// Takes conditionsEnabled together with the conditions and returns a list of
        /// ExpressionDTO; SetConditionsAvailability takes just the enabled flag.
        /// </summary>
        [OperationContract]
        List<ExpressionDTO> UpdateAgentConditions(Guid agentId, List<ExpressionDTO> agentConditions, bool conditionsEnabled);

        [OperationContract]
        PropertyDTO SetAgentProperty(Guid id, PropertyDTO property);

        [OperationContract]
        IList<RegisteredAgentSlimDTO> GetRegisteredAgentsWithStatus(AgentStatus[] flags);

        [OperationContract]
        RegisteredAgentSlimDTO Authorize(Guid registeredAgentId);

        [OperationContract]
        RegisteredAgentSlimDTO Deauthorize(Guid registeredAgentId);

        /// <summary>
        /// value is a plain int, the same type GetAgentConcurrentStages returns.
        /// </summary>
        [OperationContract]
        RegisteredAgentSlimDTO SetConcurrentStages(Guid agentId, int value);

        [OperationContract]
        IList<Suggestion> GetQuerySuggestions(string query);

        [OperationContract]
        PropertyDTO UnsetAgentProperty(Guid id, Guid propertyId);

        [OperationContract]
        void RefreshAgentProperties(Guid agentId);

        [OperationContract]
        PropertyDTO GetAgentProperty(Guid id, Guid propertyId);

        [OperationContract]
        bool SetConditionsAvailability(Guid agentId, bool enabled);

        /// <summary>
        /// batchNumber and totalBatches place the batch in its sequence, e.g. batch 2 of 3; the
        /// properties map is keyed by Guid.
        /// </summary>
        [OperationContract]
        void SendCollectedPropertiesBatch(Guid agentId, Guid collectionId, Dictionary<Guid, List<PropertyDTO>> properties, int batchNumber, int totalBatches);

        /// <summary>
        /// Takes the collectionId used for the batches plus the agentVersion, and returns a
        /// PropertyCollectionConfirmation.
        /// </summary>
        [OperationContract]
        PropertyCollectionConfirmation CompletePropertyCollection(Guid agentId, Guid collectionId, string agentVersion);
    }
}
