/*
 * WCF contract for reading a build's log: stages, actions and paged messages, incremental updates,
 * and an exported log file with its contents. LogDatabaseStatus and LogFileStatus let callers
 * check what exists before reading; GenerateLogFile takes regenerateIfErrored, false by default.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Stepping.Common;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IBuildLogService
    {
        [OperationContract]
        IList<Message> GetTailMessages(int buildId, Guid executionId, int? parentId);

        [OperationContract]
        LogDatabaseStatus CheckLogDataBase(int buildId);

        [OperationContract]
        IList<StageDTO> GetStages(int buildId);

        [OperationContract]
        IList<ActionDTO> GetActions(int buildId, Guid stageId, Guid? parentActionId, Guid? parentExecutionId);

        /// <summary>
        /// startRow and totalRows select a window of messages for one execution; parentId is
        /// nullable as in GetTailMessages.
        /// </summary>
        [OperationContract]
        IList<Message> GetMessages(int buildId, Guid executionId, int? parentId, int startRow, int totalRows);

        [OperationContract]
        LogUpdatesDTO GetUpdates(int buildId, LogItemsToUpdateDTO itemsToUpdate, int messageBatchSize);

        [OperationContract]
        string GenerateLogFile(int buildId, bool regenerateIfErrored = false);

        /// <summary>
        /// Returns the file's status together with its size as a long.
        /// </summary>
        [OperationContract]
        (LogFileStatus status, long size) CheckLogFile(int buildId);

        [OperationContract]
        (string localLogFilename, long lengthInBytes, string exportFilename) GetLogFileDetails(int buildId);

        [OperationContract]
        string GetLogFileContents(int buildId);

        [OperationContract]
        string GetPluginLogFileContents(int buildId);
    }
}
