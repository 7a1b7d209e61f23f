/*
 * WCF callback contract through which a build agent reports to the server during a build. It
 * locks, loads and updates server variables, reports workspace and stage completion, streams log
 * events, and registers tags, pins, comments, versions, status, unit tests and coverage for a
 * build. Operations marked IsOneWay return void and return as soon as the message is sent, so the
 * caller gets no result or fault back; the rest are request-reply and mostly return
 * ServerActionResult or ServerActionWithLockResult. Completion and log calls are tied together by
 * an asyncCallId Guid, while build-level calls take the integer buildId.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IAgentCallbackService
    {
        #region Variables

        /// <summary>
        /// Acquire, update and load all return ServerActionWithLockResult and share the optional
        /// skipIfNotDefined flag and releaseStageId, which default to false and null.
        /// </summary>
        [OperationContract]
        ServerActionWithLockResult AcquireServerVariableLock(int buildId, string name, bool skipIfNotDefined = false, Guid? releaseStageId = default);

        /// <summary>
        /// appendOrIncrement must be given, while the regular-expression, masking and locking
        /// options are optional and default to null or false.
        /// </summary>
        [OperationContract]
        ServerActionWithLockResult UpdateServerVariable(int buildId, string variableName, string value, bool appendOrIncrement, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, string maskedValue = null, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = default);

        [OperationContract]
        ServerActionWithLockResult LoadServerVariable(int buildId, string variableName, bool expandExpressions, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = default);


        #endregion

        #region Workspace

        [OperationContract]
        void CompleteWorkspaceInitialisation(Guid asyncCallId, Result result, string errorMessage);

        #endregion

        #region Stage Processing

        /// <summary>
        /// Unlike the workspace completion call, this also reports hasWarnings alongside the Result
        /// and error message.
        /// </summary>
        [OperationContract]
        void CompleteStageExecution(Guid asyncCallId, Result result, string errorMessage, bool hasWarnings);

        /// <summary>
        /// One-way: the caller continues without waiting for the server to handle the call.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ProcessPending(Guid asyncCallId);

        #endregion

        #region Log Stepping Events

        /// <summary>
        /// processImmediately defaults to false; the List variants carry several messages or
        /// metrics in one call.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnMessage(Guid asyncCallId, Message message, bool processImmediately = false);

        [OperationContract(IsOneWay = true)]
        void OnMessageList(Guid asyncCallId, IList<Message> message, bool processImmediately = false);


        [OperationContract(IsOneWay = true)]
        void OnMetric(Guid asyncCallId, Metric metric, bool processImmediately = false);

        [OperationContract(IsOneWay = true)]
        void OnMetricList(Guid asyncCallId, IList<Metric> metric, bool processImmediately = false);

        /// <summary>
        /// Action and execution begin and complete events each carry the LogAction, and the
        /// execution events also carry the Execution.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnActionBegin(Guid asyncCallId, LogAction action);

        [OperationContract(IsOneWay = true)]
        void OnFirstChildActionBegin(Guid asyncCallId, LogAction action);

        [OperationContract(IsOneWay = true)]
        void OnActionComplete(Guid asyncCallId, LogAction action);

        [OperationContract(IsOneWay = true)]
        void OnExecutionBegin(Guid asyncCallId, LogAction action, Execution execution);

        [OperationContract(IsOneWay = true)]
        void OnExecutionComplete(Guid asyncCallId, LogAction action, Execution execution);

        /// <summary>
        /// Keyed by configuration, build and stage rather than by asyncCallId, and one-way, so no
        /// result or fault returns to the caller.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RegisterUnitTests(Guid configId, int buildId, Guid stageId, UnitTestResultsDTO unitTestResults, MetricTotalsDTO totals);

        [OperationContract]
        ServerActionResult RegisterBuildTags(int buildId, string[] tags, bool appendTags);

        [OperationContract]
        ServerActionResult UnregisterBuildTags(int buildId, string[] tags, bool removeAllTags, bool logMessage);

        [OperationContract]
        ServerActionResult RegisterBuildPin(int id, string comment, bool appendComment);

        [OperationContract]
        ServerActionResult UnregisterBuildPin(int id);

        /// <summary>
        /// Identified by the agent's hostname and port rather than any build or call id, and
        /// request-reply though it returns nothing.
        /// </summary>
        [OperationContract]
        void LogAgentError(string hostname, int port, string message);

        [OperationContract]
        ServerActionResult UpdateBuildVersion(int buildId, string value);

        [OperationContract]
        ServerActionResult UpdateBuildStatus(int buildId, LogAction action, string value);

        [OperationContract]
        ServerActionResult AddBuildComment(int buildId, string comment, bool appendComment);

        /// <summary>
        /// One-way like RegisterUnitTests, taking one stage's totals as a list of MetricTotalDTO.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RegisterCodeCoverageMetrics(int buildId, Guid stageId, IList<MetricTotalDTO> totals);

        /// <summary>
        /// This attribute still applies to ReleaseServerVariableLock below, since the #endregion
        /// directive does not detach an attribute from the next member. Its parameter order,
        /// variableName before buildId, is the reverse of the acquire call.
        /// </summary>
        [OperationContract]
        #endregion

        ServerActionWithLockResult ReleaseServerVariableLock(string variableName, int buildId, Guid? stageId = default);
    }
}
