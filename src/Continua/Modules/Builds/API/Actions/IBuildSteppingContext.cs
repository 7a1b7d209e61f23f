/*
 * Declares what a build action can call while it runs on an agent: build commands sent to the
 * server, reads, writes and locks on server variables, workspace path helpers, unit test and
 * metric registration, logging, and read-only build properties. It extends ISteppingContext, so
 * the members declared there are reachable through it too. The server calls return a
 * ServerActionResult, and the variable calls that can take a lock return a
 * ServerActionWithLockResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// Everything a build action can reach while it runs on an agent: the build, the workspace,
    /// unit test and metric reporting, and the server calls for tags, pins and variables.
    /// </summary>
    public interface IBuildSteppingContext : ISteppingContext
    {
        #region Build Commands

        /// <summary>
        /// Takes a StopTarget, plus a flag for whether a failed stop result counts as an error.
        /// </summary>
        void Stop(StopTarget target, bool treatStopFailureResultAsError);
        /// <summary>
        /// The logMessage defaults differ between these calls: false for registering tags, pins and
        /// the version string, true for unregistering tags.
        /// </summary>
        ServerActionResult RegisterBuildTags(string[] tags, bool appendTags, bool logMessage = false);
        ServerActionResult UnregisterBuildTags(string[] tags, bool removeAllTags = false, bool logMessage = true);
        ServerActionResult RegisterBuildPin(string comment, bool appendComment, bool logMessage = false);
        ServerActionResult UnregisterBuildPin(bool logMessage = false);
        ServerActionResult SetBuildVersionString(string value, bool logMessage = false);
        /// <summary>
        /// This overload takes no MetricType; the next one takes it explicitly.
        /// </summary>
        void SendMetric(string category, string name, decimal value);
        void SendMetric(string category, string name, decimal value, Continua.Shared.Metrics.MetricType type);
        void RegisterReportFiles(IList<ActionReportInfo> newReportFiles);

        #endregion

        #region Server Variables

        /// <summary>
        /// Every argument after appendOrIncrement is optional and defaults to null or false, so a
        /// caller names only the regex, mask, skip, lock or verbose options it needs.
        /// </summary>
        ServerActionWithLockResult UpdateServerVariable(string name, string value, bool appendOrIncrement,
            string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
            string maskedValue = null, bool skipIfNotDefined = false, bool lockVariableForWriting = false, bool releaseLockOnStageEnd = false, bool verbose = false);
        ServerActionWithLockResult GetServerVariableValue(string variableName, bool expandExpressions,
            bool logMessage = false, bool skipIfNotDefined = false, bool lockForWriting = false, bool releaseLockOnStageEnd = false);
        ServerActionWithLockResult AcquireServerVariableLock(string variableName, bool logMessage = false,
            bool skipIfNotDefined = false, bool releaseLockOnStageEnd = false);
        /// <summary>
        /// Unlike the other server variable calls, verbose has no default here.
        /// </summary>
        ServerActionResult ReleaseServerVariableLock(string variableName, bool verbose);

        #endregion

        #region Workspace Helpers

        /// <summary>
        /// The workspace path is returned by GetWorkspacePath, and the two other helpers convert a
        /// path against it in each direction.
        /// </summary>
        string AnchorPathToWorkspace(string path);
        string GetPathRelativeToWorkspace(string path);
        string GetWorkspacePath();

        #endregion

        #region Unit Tests and Metrics

        IUnitTestInfo CreateUnitTest(string assemblyName, string @namespace, string fixture, string test, bool success,
            BuildStepUnitTestResult testResult, bool executed, decimal time, string messages, string stackTrace, string notRunDescription);
        /// <summary>
        /// The metric type defaults to Integer when it is not given.
        /// </summary>
        IMetricTotalInfo CreateMetricTotal(string category, string name, decimal value, Continua.Shared.Metrics.MetricType type = Continua.Shared.Metrics.MetricType.Integer);
        /// <summary>
        /// Takes a whole UnitTestParseResult, so the shelved counts and the lists of tests and
        /// totals reach the adjustment together.
        /// </summary>
        void AdjustMetricsForShelvedUnitTests(UnitTestParseResult parseResult);
        /// <summary>
        /// Tests and their metric totals are registered in one call, which matches the UnitTests
        /// and UnitTestTotals lists of UnitTestParseResult.
        /// </summary>
        void RegisterUnitTests(IList<IUnitTestInfo> tests, IList<IMetricTotalInfo> metricTotals);
        void RegisterCodeCoverageMetrics(IList<IMetricTotalInfo> metricTotals);

        #endregion

        #region Logging

        ILogger Log { get; }
        Encoding GetAgentProcessOutputEncoding();
        /// <summary>
        /// Errors are logged as warnings.
        /// </summary>
        void LogMessagesWithErrorsAsWarnings(List<Message> messages);

        #endregion

        #region Properties

        IBuildInfo Build { get; }
        Guid StageId { get; }

        /// <summary>
        /// One entry for each enabled repository attached to the build.
        /// </summary>
        IList<IRepositoryInfo> BuildRepositories { get; }
        IList<PropertyDTO> AgentProperties { get; }
        /// <summary>
        /// The shelved tests, fixtures and namespaces are each given as a list of int hashes, not
        /// as names.
        /// </summary>
        IList<int> ShelvedTestHashes { get; }
        IList<int> ShelvedFixtureHashes { get; }
        IList<int> ShelvedNamespaceHashes { get; }

        #endregion
    }
}
