/*
 * Lists the states a build summary can report, from queueing and running through outcomes such as
 * failed, crashed or cancelled.
 */
namespace Continua.Modules.Builds.Common
{
    public enum BuildSummaryState
    {
        Queued,
        Running,
        Finished,
        Discarded,
        Initial,
        Successful,
        Failed,
        Errored,
        Crashed,
        Pending,
        Retained,
        Completing,
        Succeeded,
        Waiting,
        Queuing,
        Paused,
        Stopped,
        Cancelled
    }
}
