using System;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Receives trace events for actions, process executions, messages and metrics.
    /// </summary>
    public interface ISteppingLog
    {
        #region Properties

        Guid ExecutionId { get; }

        #endregion

        #region Public Methods

        // trace point for each individual action
        void OnActionBegin(LogAction action);
        void OnActionComplete(LogAction action);
        void OnFirstChildActionBegin(LogAction action);

        // trace point for each individual os/child process executon
        void OnExecutionBegin(LogAction action, Execution execution);
        void OnExecutionComplete(LogAction action, Execution execution);
        /// <summary>
        /// Flushes queued events.
        /// </summary>
        void ProcessPending();

        // usually used for outbound connections that need to retry until the server acknowledges receipt
        void OnMessage(Message message, bool beforeExecution = false, MessageLocationType location = MessageLocationType.Stage, bool processImmediately = false);

        /// <summary>
        /// Records a single metric for the current execution.
        /// </summary>
        void OnMetric(Metric metric);

        #endregion
    }
}
