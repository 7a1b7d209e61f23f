/*
 * Declares write access to a build log. Stage, action and execution entries are opened with Begin
 * calls and closed with End calls, messages are appended to an execution, and metrics are appended
 * per stage or updated by id.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
    public interface ILogWriterSession : ILogSession
    {
        void BeginStage(Stage stage);
        void EndStage(Stage stage, BuildState state);
        void BeginAction(Guid stageId, LogAction parent, LogAction action);
        void EndAction(LogAction action);
        void BeginExecution(LogAction action, Execution execution, Execution parentExecution);
        void EndExecution(Execution execution);
        void AppendMessages(Execution execution, List<Message> messages);
        void AppendMetrics(Guid stageId, List<Stepping.Common.Metric> metrics);
        /// <summary>
        /// Each tuple pairs an integer metric id with its new decimal value.
        /// </summary>
        void UpdateMetrics(List<(int metricId, decimal value)> metricIdValues);
    }

    public enum LogAccessType
    {
        ForReading,
        ForWriting
    }
}
