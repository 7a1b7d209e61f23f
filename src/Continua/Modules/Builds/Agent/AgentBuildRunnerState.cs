/*
 * Enumerates the agent build runner's states, from Starting through StopRequested.
 */
namespace Continua.Modules.Builds.Agent
{
    internal enum AgentBuildRunnerState
    {
        Starting,
        InitialisingWorkspace,
        Executing,
        SyncingWorkspace,
        Error,
        Done,
        StopRequested
    }
}
