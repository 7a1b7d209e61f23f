using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.Agents;

/// <summary>
/// Interface for managing batch property collection operations.
/// </summary>
internal interface IPropertyBatchCollectionManager
{
    /// <summary>
    /// Adds properties from a batch to the collection state for a specific agent.
    /// </summary>
    /// <param name="agentId">ID of the agent whose properties are being collected</param>
    /// <param name="collectionId">Unique identifier for this collection operation</param>
    /// <param name="properties">Dictionary mapping IDs to lists of PropertyDTO</param>
    /// <param name="batchNumber">Current batch number</param>
    /// <param name="totalBatches">Total number of batches in this collection</param>
    void AddCollectedPropertiesBatch(Guid agentId, Guid collectionId, Dictionary<Guid, List<PropertyDTO>> properties, Int32 batchNumber, Int32 totalBatches);

	/// <summary>
	/// Completes the property collection process for a specific agent and collection ID.
	/// </summary>
	/// <param name="agentId">ID of the agent completing the collection</param>
	/// <param name="collectionId">Collection ID to complete</param>
	/// <param name="agentVersion">Version string of the agent</param>
	PropertyCollectionConfirmation CompletePropertyCollection(Guid agentId, Guid collectionId, String agentVersion);

	/// <summary>
	/// Cleans up any orphaned batches
	/// </summary>
	void CleanupOrphanedBatches();
}
