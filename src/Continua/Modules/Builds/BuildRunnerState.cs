/*
 * States of a build runner, with fixed numeric values from Queued (0) to Error (9).
 */
namespace Continua.Modules.Builds
{
    internal enum BuildRunnerState
    {
        Queued = 0,
        Starting = 1,
        GetNextStage = 2,
        StageQueued = 3,
        ExecutingStage = 4,
        EvaluatingGateConditions = 5,
        Stopping = 6,
        Complete = 7,
        Failure = 8,
        Error = 9,
    }
}
