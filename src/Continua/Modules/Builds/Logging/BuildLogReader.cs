/*
 * Wraps one log reader session and passes each query for stages, actions, executions, messages and
 * metrics straight through to it, returning the session's results unchanged. Only the named-stage
 * lookup checks that a session was given. Every other method calls the session directly, so a null
 * session fails there with a NullReferenceException.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
    internal sealed class BuildLogReader
    {
        private readonly ILogReaderSession _logReader;

        /// <summary>
        /// Set once by the constructor and read only by callers. None of the forwarding methods
        /// pass it to the session.
        /// </summary>
        public int BuildId { get; private set; }

        public BuildLogReader(int buildId, ILogReaderSession log)
        {
            BuildId = buildId;
            _logReader = log;
        }

        public IList<StageDTO> GetStages(bool unFinishedOnly = false, DateTime? lastUpdate = null) => _logReader.GetStages(unFinishedOnly, lastUpdate);

        public IList<ActionDTO> GetActions(Guid stageId, Guid? parent, Guid? parentExecutionId, DateTime? lastUpdate = null) => _logReader.GetActions(stageId, parent, parentExecutionId, lastUpdate);

        public IList<Message> GetMessages(Guid executionId, int? parentId, int startRow, int totalRows, DateTime? lastUpdate = null) => _logReader.GetMessages(executionId, parentId, startRow, totalRows, lastUpdate);

        public IList<Message> GetTailMessages(Guid executionId, int? parentId) => _logReader.GetTailMessages(executionId, parentId);

        public IList<LogMessageDTO> GetAllErrorAndWarningMessages() => _logReader.GetAllErrorAndWarningMessages();

        public IList<LogMessageDTO> GetLastXMessages(int messageCount) => _logReader.GetLastXMessages(messageCount);

        public IList<ExecutionDTO> GetExecutions(Guid actionId, Guid? parentExecutionId, DateTime? lastUpdate = null) => _logReader.GetExecutions(actionId, parentExecutionId, lastUpdate);

        public IList<Metric> GetMetrics(Guid stageId) => _logReader.GetMetrics(stageId);

        public StageDTO GetNamedStage(string stageName)
        {
            // A null session gives a clear InvalidOperationException here instead of a null
            // dereference.
            if (_logReader == null)
                throw new InvalidOperationException("Get named stage called without a log reader session");

            return _logReader.GetNamedStage(stageName);
        }
    }
}
