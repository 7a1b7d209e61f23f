/*
 * Declares read access to a build log organised as stages, actions, executions and messages. Most
 * queries accept an optional lastUpdate time, messages are read in row windows, and Walk feeds an
 * ILogVisitor within a timeout and returns a bool.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
    public interface ILogReaderSession : ILogSession
    {
        IList<Message> GetTailMessages(Guid executionId, long? parentId);
        IList<LogMessageDTO> GetLastXMessages(int messageCount);
        IList<LogMessageDTO> GetAllErrorAndWarningMessages();
        StageDTO GetNamedStage(string stageName);
        Guid GetNamedStageId(string stageName);

        IList<StageDTO> GetStages(bool unFinishedOnly = false,
            DateTime? lastUpdate = null);

        IList<ActionDTO> GetActions(Guid stageId, Guid? parentId, Guid? parentExecutionId,
            DateTime? lastUpdate = null);

        /// <summary>
        /// With the defaults, a read starts at row 0 and asks for 500 rows. The next window of the
        /// same size would pass startRow 500.
        /// </summary>
        IList<Message> GetMessages(Guid executionId, long? parentId, int startRow = 0,
            int totalRows = 500, DateTime? lastUpdate = null);

        IList<ExecutionDTO> GetExecutions(Guid actionId, Guid? parentExecutionId,
            DateTime? lastUpdate = null);

        bool Walk(ILogVisitor visitor, TimeSpan timeout);
    }
}
