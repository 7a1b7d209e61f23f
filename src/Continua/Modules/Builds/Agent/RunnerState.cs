/*
 * Defines three named states, with implicit underlying values zero, one and two.
 */
namespace Continua.Modules.Builds.Agent
{
    internal enum RunnerState
    {
        InitialisingWorkspace,
        ExecutingWorkflow,
        SyncingWorkspace,
    }
}
