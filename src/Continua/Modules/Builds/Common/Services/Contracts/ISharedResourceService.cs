namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Continua.Common.Enums;
    using Continua.Common.Services.Faults;
    using DTO = Continua.Common.Services.DataTransferObjects;

    /// <summary>
    ///     The contract interface for shared resource services
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface ISharedResourceService
    {
        /// <summary>
        ///     Retrieves a list of shared resources on the server.
        /// </summary>
        /// <returns>A list of resource names to values.</returns>
        [OperationContract]
        IList<DTO.SharedResourceDTO> GetServerSharedResources();

        /// <summary>
        ///     Retrieves a list of shared resources on the specified agent.
        /// </summary>
        /// <returns>A list of resource names to values.</returns>
        [OperationContract]
        IList<DTO.SharedResourceDTO> GetAgentSharedResources(Guid agentId);

        /// <summary>
        ///     Saves the specified shared resource.
        /// </summary>
        /// <param name="sharedResource">a shared resource dto</param>
        /// <param name="agentId">id of the agent</param>
        [OperationContract]
        DTO.SharedResourceDTO SaveSharedResource(DTO.SharedResourceDTO sharedResource, Guid? agentId);

        /// <summary>
        ///     Retrieves the specified shared resource.
        /// </summary>
        /// <param name="id">The id of the shared resource</param>
        /// <param name="agentId">id of the agent</param>
        [OperationContract]
        DTO.SharedResourceDTO GetSharedResource(Guid id, Guid? agentId);

        /// <summary>
        ///     Deletes the shared resource with the specified id.
        /// </summary>
        /// <param name="id">The ID of the shared resource to delete.</param>
        /// <param name="agentId">id of the agent</param>
        [OperationContract]
        DTO.SharedResourceDTO DeleteSharedResource(Guid id, Guid? agentId);

        /// <summary>
        ///     Gets a list of shared resources that match a given query.
        /// </summary>
        /// <param name="query">The query string.</param>
        /// <param name="serverResourceLocation">The location of the shared resources.</param>
        /// <returns>A dictionary keyed by the shared resource ID containg the resource name.</returns>
        [OperationContract]
        Dictionary<Guid, string> GetSharedResourceNameMatches(string query, SharedResourceLocation serverResourceLocation);

        /// <summary>
        ///     Get remaining shared resource quota by id.
        /// </summary>
        /// <param name="id">Id of the shared resource.</param>
        /// <returns>The remaining quota.</returns>
        [OperationContract]
        int GetSharedResourceQuota(Guid id);

        /// <summary>
        /// Gets the shared resource quota list.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>A list of idenity and remaining quota pairs.</returns>
        [OperationContract]
        Dictionary<string, int> GetSharedResourceQuotaList(Guid id);
    }
}
