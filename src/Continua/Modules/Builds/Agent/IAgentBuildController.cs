using System;
using System.Collections.Generic;

using Continua.Shared.PropertyCollectors.DTO;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Agent-side entry point for running, stopping and tracking build actions, and for holding the
    /// agent property list that collectors keep up to date. Updates are grouped by an update ID:
    /// each collector reports under the shared ID, then a purge with the same ID drops properties
    /// that no collector refreshed. PurgeOldCollectorsFromPropertyList takes the collector count as
    /// seen at call time, so it should run after every collector has reported, or properties still
    /// awaiting an update may be dropped as out of date. A cleanup error recorded for a build is
    /// reported once, because checking also removes it.
    /// </summary>
    public interface IAgentBuildController
    {
        /// <summary>
        /// Process Pending
        /// </summary>
        void ProcessPending();
        /// <summary>
        /// Execute
        /// </summary>
        void Execute(Guid executionId, string actionJson, AgentExecutionContextDTO actionContext);
        /// <summary>
        /// Stops an execution running by agent with specified ID if it exists. Otherwise, it does nothing.
        /// </summary>
        /// <param name="executionId">The ID of the execution which is to be stopped.</param>
        void Stop(Guid executionId);
        /// <summary>
        /// Stops all executing actions running.
        /// </summary>
        void StopAll();
        /// <summary>
        /// Records a build workspace cleanup error
        /// </summary>
        /// <param name="buildId">The ID of the build for which the cleanup error occured.</param>
        void RecordBuildWorkspaceCleanupError(int buildId);
        /// <summary>
        /// Checks whether the specified build ID has been recorded to have a workspace cleanup error, and removes it from the collection of errors if it has been.
        /// </summary>
        /// <param name="buildId">The ID of the build to check against the collection of cleanup errors.</param>
        /// <returns>True if the specified build ID has a workspace cleanup error stored, and has been removed from the collection of errors. False if the specified build ID has no error stored.</returns>
        bool CheckAndRemoveBuildWorkspaceCleanupError(int buildId);
        /// <summary>
        /// Gets the most recently collected list of all agent properties collected.
        /// </summary>
        IList<PropertyDTO> PropertyList { get; }
        /// <summary>
        /// Checks if the specified call ID has a running action.
        /// </summary>
        /// <param name="callId">The call ID to check</param>
        /// <returns>True if the action with the specified call ID is running, otherwise false.</returns>
        bool IsExecutingCall(Guid callId);
        /// <summary>
        /// Updates the specific collector's properties in the property list of the collector.
        /// </summary>
        /// <param name="collectorId">The ID of the collector for which the properties are to be updated.</param>
        /// <param name="newProperties">The new properties of the collector.</param>
        /// <returns>True if successfully updated, otherwise false.</returns>
        bool UpdateCollectorPropertyList(Guid collectorId, List<PropertyDTO> newProperties, Guid updateId);
        /// <summary>
        /// Deletes any properties which were not updated by a property collector. These we assume are now out of date and will be removed from the property list.
        /// </summary>
        /// <param name="updateId">The ID of the property update</param>
        /// <param name="totalCollectors">The number of collectors running update, as the agent sees it at the time this function is called.</param>
        void PurgeOldCollectorsFromPropertyList(Guid updateId, int totalCollectors);
    }
}
