using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Extensions to build state enum
    /// </summary>
    public static class BuildStateExtensions
    {
        /// <summary>
        /// Gets a value indicating whether the current state is a finished state.
        /// </summary>
        public static bool IsFinished(this BuildState state)
        {
            // Finished means no further work will happen. Unlike IsTerminated, it includes
            // StagePendingPromotion, and unlike IsCompleted, it includes BuildDiscarded.
            return state.In(BuildState.BuildCompleted, BuildState.BuildFailed, BuildState.BuildError, BuildState.BuildStoppedByUser, BuildState.BuildDiscarded, BuildState.StagePendingPromotion);
        }


        /// <summary>
        /// Gets a value indicating whether the current state is a completed state.
        /// </summary>
        public static bool IsCompleted(this BuildState state)
        {
            // This is the same as IsFinished except that a discarded build is not counted as
            // completed.
            return state.In(BuildState.BuildCompleted, BuildState.BuildFailed, BuildState.BuildError, BuildState.BuildStoppedByUser, BuildState.StagePendingPromotion);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is a terminated state.
        /// </summary>
        public static bool IsTerminated(this BuildState state)
        {
            // This is the same as IsFinished except that StagePendingPromotion is not terminal
            // here, since the build can still be promoted to its next stage.
            return state.In(BuildState.BuildCompleted, BuildState.BuildFailed, BuildState.BuildError, BuildState.BuildStoppedByUser, BuildState.BuildDiscarded);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is a <see cref="BuildState.BuildCompleted"/> or <see cref="BuildState.StagePendingPromotion"/>.
        /// </summary>
        public static bool IsSuccess(this BuildState state)
        {
            // A build waiting for promotion counts as successful so far, because every stage it
            // has run has succeeded.
            return state.In(BuildState.BuildCompleted, BuildState.StagePendingPromotion);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is a build state which has been queued but has not finished yet (includes pending states).
        /// </summary>
        public static bool IsQueued(this BuildState state)
        {
            // This covers everything from initialisation up to and including BuildStarted. Stage
            // execution states are counted by IsRunning instead, so the two sets do not overlap.
            return state.In(BuildState.BuildInitialising, BuildState.BuildQueued, BuildState.BuildAwaitingQueueConditions,
                BuildState.BuildAwaitingSharedResources, BuildState.StageAwaitingAgent, BuildState.StageAwaitingLicence, BuildState.BuildStarting,
                BuildState.BuildStarted, BuildState.StageQueuedAfterPromotion);
        }

        /// <summary>
        /// Gets a value indicating whether the specified state is a stage success state (<see cref="BuildState.BuildCompleted"/>, <see cref="BuildState.StageCompleted"/> or <see cref="BuildState.StagePendingPromotion"/>)
        /// </summary>
        public static bool IsStageSuccess(this BuildState state)
        {
            // BuildCompleted is included so that the final build state also reads as a successful
            // last stage.
            return state.In(BuildState.BuildCompleted, BuildState.StageCompleted, BuildState.StagePendingPromotion);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is a build state which either failed or stopped by the user.
        /// </summary>
        /// <param name="state"> The state. </param>
        /// <returns> <c>true</c> if the state is a failed or stopped by the user state, <c>false</c> otherwise. </returns>
        public static bool IsFailureOrStopped(this BuildState state)
        {
            // This adds BuildStoppedByUser to IsFailureOrStageStopped. A stop requested by the
            // user is grouped with failures here.
            return state.In(BuildState.BuildError, BuildState.BuildFailed, BuildState.StageError, BuildState.StageFailed, BuildState.StageStopped, BuildState.BuildStoppedByUser);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is a build state which either failed or stopped by a stage.
        /// </summary>
        /// <param name="state"> The state. </param>
        /// <returns> <c>true</c> if the state is a build failed or stopped by a stage state, <c>false</c> otherwise. </returns>
        public static bool IsFailureOrStageStopped(this BuildState state)
        {
            // StageStopped is included, but a stop requested by the user at build level is not.
            return state.In(BuildState.BuildError, BuildState.BuildFailed, BuildState.StageError, BuildState.StageFailed, BuildState.StageStopped);
        }

        /// <summary>
        /// Gets a value indicating whether the current state is considered an error.
        /// </summary>
        /// <param name="state"> The state. </param>
        /// <returns> <c>true</c> if the state is an error state, <c>false</c> otherwise. </returns>
        public static bool IsFailure(this BuildState state)
        {
            // Stopped states are not counted as failures here.
            return state.In(BuildState.BuildError, BuildState.BuildFailed, BuildState.StageError, BuildState.StageFailed);
        }

        /// <summary>
        /// Gets a value indicating whether the specified <see cref="BuildState"/> variable is an error (<see cref="BuildState.BuildError"/> or <see cref="BuildState.StageError"/>).
        /// </summary>
        /// <param name="state"></param>
        /// <returns>
        /// true if <paramref name="state"/> is <see cref="BuildState.BuildError"/> or <see cref="BuildState.StageError"/>; otherwise, false.
        /// </returns>
        public static bool IsError(this BuildState state)
        {
            return state.In(BuildState.BuildError, BuildState.StageError);
        }

        /// <summary>
        /// Gets a value indicating whether the specified state is a stage finished state.
        /// </summary>
        public static bool IsStageFinished(this BuildState state)
        {
            // StagePendingPromotion counts as a finished stage even though the build goes on after
            // promotion.
            return state.In(BuildState.StageCompleted, BuildState.StageError, BuildState.StageFailed, BuildState.StageStopped, BuildState.StagePendingPromotion);
        }

        /// <summary>
        /// Determines whether the specified state is stage finished not error.
        /// </summary>
        public static bool IsStageFinishedNotError(this BuildState state)
        {
            // StageFailed is kept and only the error states are dropped. A failure (for example,
            // failing tests) is treated differently from an error.
            return state.In(BuildState.StageCompleted, BuildState.StageFailed, BuildState.StagePendingPromotion);
        }

        /// <summary>
        /// Gets a value indicating whether the specified state is a running state.
        /// </summary>
        public static bool IsRunning(this BuildState state)
        {
            // The stopping and completing states count as running because work is still being
            // wound down.
            return state.In(
                BuildState.StageReady,
                BuildState.StageInitialising,
                BuildState.StageExecuting,
                BuildState.BuildStopping,
                BuildState.BuildCancellingPromotion,
                BuildState.BuildCompleting);
        }

        /// <summary>
        /// Gets a value indicating whether the specified state is stopping.
        /// </summary>
        public static bool IsStopping(this BuildState state)
        {
            // Every state listed here is also in IsRunning.
            return state.In(BuildState.BuildStopping, BuildState.BuildCancellingPromotion, BuildState.BuildCompleting);
        }

        /// <summary>
        /// Gets a value indicating whether the specified state is a stage terminated state.
        /// </summary>
        public static bool IsStageTerminated(this BuildState state)
        {
            // This is the same as IsStageFinished without StagePendingPromotion.
            return state.In(BuildState.StageCompleted, BuildState.StageError, BuildState.StageFailed, BuildState.StageStopped);
        }
    }
}
