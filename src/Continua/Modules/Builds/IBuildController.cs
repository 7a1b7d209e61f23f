using System;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Starts, continues and stops builds and their stages, and tracks build licences.
    /// </summary>
    interface IBuildController
    {
        int ExecutingBuildCount { get; }
        int TotalBuildLicences { get; set; }
        int NumberOfLicencesAvailable();
        bool LicencesAvailable();
        void AssociateRepositoryCacheRevision(int buildId);
        /// <summary>
        /// Passing true for skipQueueConditions skips the queue conditions for this build.
        /// </summary>
        void Initialise(int buildId, bool skipQueueConditions = false);
        /// <summary>
        /// Starts the build with the given information.
        /// </summary>
        /// <param name="buildId">Id of the build to start.</param>
        void StartBuild(int buildId);
        /// <summary>
        /// Continues executing the build.
        /// </summary>
        /// <param name="buildId">Id of the build to start.</param>
        void ContinueBuild(int buildId);
        /// <summary>
        /// Stops the currently executing build.
        /// </summary>
        /// <param name="buildId">Id of the build to stop.</param>
        void StopBuild(int buildId, StoppedBy stoppedBy, bool waitUntilStopped = true, string msg = null, params object[] args);
        /// <summary>
        /// Queues the stage to be started when appropriate.
        /// </summary>
        /// <param name="stageId">Id of the stage to start when appropriate.</param>
        void QueueStage(Guid stageId);
        /// <summary>
        /// Starts the stage with the given id or the next stage.
        /// </summary>
        /// <param name="stageId">Id of stage to start. Can be left blank</param>
        void StartStage(int buildId, Guid stageId);
        /// <summary>
        /// Ends the build with the given id, setting the build to the correct state.
        /// </summary>
        /// <param name="buildId">Id of build to end.</param>
        void EndBuild(int buildId);
        string GetBuildWorkspaceFolder(int buildId);
        /// <summary>
        /// Nullable result, so there is a third outcome besides true and false.
        /// </summary>
        bool? AllocateLicence(int buildId);
        /// <summary>
        /// Gives back the licence held by the build.
        /// </summary>
        void FreeLicence(int buildId);
    }
}
