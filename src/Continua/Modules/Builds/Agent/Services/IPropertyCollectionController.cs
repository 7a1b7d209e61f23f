using System;
using System.Collections.Generic;

using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.Agent.Services
{
    /// <summary>
    /// Drives the agent property collection cycle through the AgentPropertyCollectionState values.
    /// CheckForStateTimeout is meant to be polled, so that a cycle stuck waiting for collectors or
    /// confirmation can move on. totalCollectors and the hash come from the server and describe the
    /// full collector set, which may arrive in several batches.
    /// </summary>
    internal interface IPropertyCollectionController
    {
        /// <summary>
        /// Batches the update collectors and initiate collection.
        /// </summary>
        /// <param name="agentId">The agent identifier.</param>
        /// <param name="collectionId">The collection identifier.</param>
        /// <param name="collectors">The collectors.</param>
        /// <param name="totalCollectors">The total collectors.</param>
        /// <param name="propertyCollectorsHash">The property collectors hash.</param>
        void BatchUpdateCollectorsAndInitiateCollection(Guid agentId, Guid collectionId, List<PropertyCollectorDTO> collectors, int totalCollectors, string propertyCollectorsHash);

        /// <summary>
        /// Checks for state timeout.
        /// </summary>
        void CheckForStateTimeout();
    }
}
