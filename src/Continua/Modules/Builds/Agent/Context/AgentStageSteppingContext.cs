/*
 * Runs one build stage on the agent and turns the stage's log output and step callbacks into local
 * bookkeeping and server calls. SendLogMessage splits output into lines. Lines with no "@@" or
 * "##" prefix go to the base SteppingContext. Prefixed lines are parsed into metrics, server
 * variable locks and loads, variable sets, unit test imports, or version, status, pin, tag and
 * comment requests, and each request is sent through the agent callback service using the build
 * and stage ids. Metric totals are kept on the build and stage DTOs under _buildMetricsLock. The
 * unit test summary metrics stay at zero until AdjustMetricsForShelvedUnitTests adds values with
 * shelved tests taken out. Error and warning lines are kept in capped "latest" lists, each
 * prefixed with its message group path, and a failing server action can abort the rest of a
 * message by throwing ContinuaException.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Continua.DTO;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Info;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.SSH;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping;
using Continua.Stepping.Common;
using Alphaleonis.Win32.Filesystem;
using MessageParser = Continua.Stepping.Common.MessageParser;

#endregion

namespace Continua.Modules.Builds.Agent.Context
{
    /// <summary>
    /// The build and stage DTOs given to the constructor are changed in place: metric totals, the
    /// build Version and the stage HasWarnings flag. Whoever holds those DTOs sees these changes.
    /// </summary>
    public class AgentStageSteppingContext : SteppingContext, IBuildSteppingContext
    {
        /// <summary>
        /// UpdateLatestMessages removes entries from the front of each list until it is below its
        /// cap, then appends. At most 20 error lines and 10 warning lines are kept, oldest first.
        /// </summary>
        private const int _maxLatestErrorMessages = 20;
        private const int _maxLatestWarningMessages = 10;

        /// <summary>
        /// The message patterns, environment variable length limit and cancellation source go to
        /// the base class. Everything else is stored for the server calls and metric updates below.
        /// The shelved hash lists may be null, because AdjustMetricsForShelvedUnitTests treats null
        /// as empty.
        /// </summary>
        public AgentStageSteppingContext(ISteppingLog steppingLog, Shared.Descriptors.Descriptor rootDescriptor,
            VariableNamespace variableNamespace, IAgentCallbackService callbackSvc, BuildDTO build,
            IList<BuildRepositoryDTO> buildRepos, StageDTO stage,
            IAgentBuildHelper buildHelper, CancellationTokenSource cancellationTokenSource,
            IList<int> shelvedTestHashes, IList<int> shelvedFixtureHashes, IList<int> shelvedNamespaceHashes,
            IList<MessagePattern> errorMessagePatterns, IList<MessagePattern> warningMessagePatterns, int maxEnvironmentVariableLength,
            ILogger log)
            : base(steppingLog, rootDescriptor, variableNamespace, errorMessagePatterns, warningMessagePatterns, maxEnvironmentVariableLength, cancellationTokenSource)
        {
            _agentCallbackSvc = callbackSvc;
            _build = build;
            _buildRepos = buildRepos;
            _stage = stage;
            _buildHelper = buildHelper;
            _shelvedTestHashes = shelvedTestHashes;
            _shelvedFixtureHashes = shelvedFixtureHashes;
            _shelvedNamespaceHashes = shelvedNamespaceHashes;
            _log = log;
        }

        /// <summary>
        /// SetBuildStatus wraps whatever action was last stored here in the LogAction it sends to
        /// the server. Set the current action before a step can issue a build status request.
        /// </summary>
        public void SetCurrentAction(Continua.Stepping.Common.Action value)
        {
            _currentAction = value;
        }

        /// <summary>
        /// default(MetricType) is the enum member with the value zero, so this overload records the
        /// metric with that type.
        /// </summary>
        public void SendMetric(string category, string name, decimal value)
        {
            SendMetric(category, name, value, default(MetricType));
        }

        public void SendMetric(string category, string name, decimal value, MetricType type)
        {
            SendMetric(new Metric(category, name, value, type));
        }

        /// <summary>
        /// The local build and stage totals are updated before the metric is handed to the base
        /// class. The DTO totals therefore already include this value when the base class processes
        /// it.
        /// </summary>
        public override void SendMetric(Metric metric)
        {
            //  Update the metrics related properties on the BuildDTO and StageDTO

            UpdateMetricTotalOnBuildAndStageDTOs(metric.Category, metric.Name, metric.Value, metric.Type);

            base.SendMetric(metric);
        }

        /// <summary>
        /// The lock serialises the read-modify-write of both metric lists, since metrics can arrive
        /// from several callers. A context built without a build or stage DTO skips that DTO but
        /// still forwards the metric.
        /// </summary>
        private void UpdateMetricTotalOnBuildAndStageDTOs(string category, string name, decimal value, MetricType type)
        {
            lock (_buildMetricsLock)
            {
                if (_build != null)
                {
                    UpdateMetricTotal(category, name, value, type, _build.Metrics);
                }

                if (_stage != null)
                {
                    UpdateMetricTotal(category, name, value, type, _stage.Metrics);
                }
            }
        }

        /// <summary>
        /// Looks up an existing total by category and name, both compared case-insensitively, and
        /// by exact type. If one is found the value is summed; otherwise a new entry is created.
        /// Example: a stored ("Coverage","Lines",Integer)=5 and an incoming
        /// ("coverage","LINES",Integer,3) give 8. The same name with a different MetricType creates
        /// a separate entry.
        /// </summary>
        private static void UpdateMetricTotal(string category, string name, decimal value, MetricType type,
            IList<MetricTotalDTO> metrics)
        {
            var metric = metrics.FirstOrDefault(x =>
                string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)
                && x.Type == type);

            // Captured before metric is replaced with a new DTO, so the two branches below can
            // tell a new entry from an existing one.
            var adding = metric == null;
            if (metric == null)
            {
                metric = new MetricTotalDTO(category, name, value, type);
            }

            // Summary test metrics are Integer metrics in the "UnitTests" category named Failed,
            // Error, Inconclusive or Shelved. Category is compared with ==, which is
            // case-sensitive, unlike the lookup above. These four totals are filled in later by
            // UpdateShelveAdjustedUnitTestMetricTotals.
            var isSummaryTestResultMetric = metric.Category == "UnitTests" && metric.Type == MetricType.Integer &&
                                            metric.Name.In("Failed", "Error", "Inconclusive", "Shelved");

            if (adding)
            {
                //	If this is a summary test result metric then ignore any incoming value and zero it.  We don't know the true positive value 
                //	until any ShelvedTests/Fixtures/Namespaces adjustments are applied at the end of an import of unit tests.
                if (isSummaryTestResultMetric)
                {
                    metric.Value = 0;
                }

                // A new entry starts with the incoming value as is (or zero for a summary metric)
                // and is not summed with anything. The method returns here so that value is not
                // added a second time below.
                metrics.Add(metric);
                return;
            }

            //	If this is a summary test result metric then ignore any incominv value. For example if running tests
            //	in parallel then a FAIL summary metric ##⟦FAIL|1⟧## will be issued for each test assembly. We don't
            //	however want to add those up to get the true positive value until the end of an import of unit tests.
            if (isSummaryTestResultMetric)
            {
                // An existing summary metric is frozen. Every incoming value is dropped, so only
                // the shelve-adjusted addition made after a unit test import changes it.
                return;
            }

            // Any other existing metric is summed. Example: 5 + 3 = 8.
            metric.Value += value;
        }

        /// <summary>
        /// Handles each line separately and returns a combined status: Error outranks Warning, and
        /// Warning outranks Information or Success. A line that throws ends processing of the
        /// remaining lines; the catch block below reports it.
        /// </summary>
        public override MessageStatusType SendLogMessage(string message, bool isError, bool isWarning, string actionTypeName,
            bool backSlashesAreEscapedInCustomMessages = true, bool isExternal = false)
        {
            // An empty or null message sends one blank line and returns Information without
            // touching HasWarnings.
            if (string.IsNullOrEmpty(message))
            {
                SendLogMessage(Message.Blank, false);
                return MessageStatusType.Information;
            }

            // The UTF-16 repair is applied to the whole message before splitting, so the newline
            // characters it yields are the ones split on.
            var adjusted = TextEncoding.DetectAndFixMisreadUtf16(message);

            // HasWarnings is set once per call when the caller flags a warning, even if no line
            // turns out to be a warning. The property setter also marks the stage.
            if (isWarning)
            {
                HasWarnings = true;
            }

            var retVal = MessageStatusType.Information;
            // The split is on "\n" only, and each piece has trailing and leading "\r" trimmed.
            // Example: "a\r\nb\n" yields "a", "b" and a final empty line, which goes to the base
            // class through the short-line branch.
            foreach (var variable in adjusted.Split(new[] { "\n" }, StringSplitOptions.None))
            {
                var adjustedMessage = variable.Trim('\r');
                var singleLineMessage = adjustedMessage;

                // Holds the name of the server action being run on this line. The catch block uses
                // it when a ContinuaException is caught.
                var customMessageActionName = string.Empty;
                try
                {
                    // Lines shorter than two characters cannot carry a prefix and go straight to
                    // the base class. The continue skips UpdateLatestMessages, so such lines never
                    // enter the latest error or warning lists.
                    if (singleLineMessage.Length < 2)
                    {
                        base.SendLogMessage(singleLineMessage, isError, isWarning, actionTypeName, true, true);
                        continue;
                    }

                    var customMessageCheck = singleLineMessage.Substring(0, 2);
                    var messageStatus = MessageStatusType.Information;

                    // A line with no "@@" or "##" prefix is matched against the base class's error
                    // and warning patterns. Only an Error or Warning result is carried into
                    // messageStatus, which decides at the end of the loop whether the line is
                    // recorded as a latest message.
                    if (!customMessageCheck.Equals("@@") && !customMessageCheck.Equals("##"))
                    {
                        var result = base.SendLogMessage(singleLineMessage, isError, isWarning, actionTypeName, true, true);
                        if (result == MessageStatusType.Error)
                        {
                            messageStatus = MessageStatusType.Error;
                        }
                        else if (result == MessageStatusType.Warning)
                        {
                            messageStatus = MessageStatusType.Warning;
                        }
                    }
                    else
                    {
                        // The flag tells the parser whether backslashes in the custom message are
                        // escape characters.
                        var details = Stepping.MessageParser.Parse(singleLineMessage, backSlashesAreEscapedInCustomMessages);

                        var processedMetricsOrLocksOrVariables = false;
                        foreach (var metric in details.Metrics)
                        {
                            SendMetric(metric);
                            processedMetricsOrLocksOrVariables = true;
                        }

                        // A line carrying any metric ends here. Any lock, variable or other
                        // request parsed from the same line is not acted on.
                        if (processedMetricsOrLocksOrVariables)
                        {
                            continue;
                        }

                        // Requests in one line run in a fixed order: acquire locks, load
                        // variables, set build variables, set server variables, release locks. One
                        // line can therefore lock a variable, read or update it, and release it.
                        // Each lock result goes through HandleServerActionResult, which can throw
                        // when FailBuildOnError is set.
                        foreach (var variableLockToAcquireNameAndInfoPair in details.VariableLocksToAcquire)
                        {
                            var variableName = variableLockToAcquireNameAndInfoPair.Key;
                            var releaseLockOnStageEnd =
                                variableLockToAcquireNameAndInfoPair.Value != null
                                && variableLockToAcquireNameAndInfoPair.Value.ReleaseLockOnStageEnd;

                            // When the parsed info for a lock is null, releaseLockOnStageEnd is
                            // false. A false value sends no stage id, so the lock is not tied to
                            // this stage's end.
                            var lockedResult =
                                AcquireServerVariableLock(variableName, details.Verbose, releaseLockOnStageEnd: releaseLockOnStageEnd);

                            retVal = HandleServerActionResult(lockedResult, retVal,
                                details.FailBuildOnError);

                            processedMetricsOrLocksOrVariables = true;
                        }

                        // Each option below is false when the parsed info for the variable is
                        // null, so a bare variable name loads with every option off.
                        foreach (var variableToLoadNameAndInfoPair in details.VariablesToLoad)
                        {
                            var variableName = variableToLoadNameAndInfoPair.Key;
                            var skipIfNotDefined = variableToLoadNameAndInfoPair.Value != null &&
                                                   variableToLoadNameAndInfoPair.Value.SkipIfNotDefined;
                            var expandExpressions = variableToLoadNameAndInfoPair.Value != null &&
                                                    variableToLoadNameAndInfoPair.Value.ExpandExpressions;
                            var skipTrailingAgentVariableNamespace =
                                variableToLoadNameAndInfoPair.Value != null &&
                                variableToLoadNameAndInfoPair.Value.SkipAgentVariable;

                            var lockVariableForWriting = variableToLoadNameAndInfoPair.Value != null &&
                                                 variableToLoadNameAndInfoPair.Value.AcquireBuildWriteLock;

                            var releaseLockOnStageEnd =
                                variableToLoadNameAndInfoPair.Value != null &&
                                variableToLoadNameAndInfoPair.Value.ReleaseLockOnStageEnd;

                            // LoadVariable reads the server value and writes it into the build
                            // variable, and into the parent namespace unless
                            // skipTrailingAgentVariableNamespace is true.
                            var updateResult = LoadVariable(variableName, expandExpressions, skipIfNotDefined,
                                skipTrailingAgentVariableNamespace, details.Verbose, lockVariableForWriting,
                                releaseLockOnStageEnd);

                            retVal = HandleServerActionResult(updateResult, retVal,
                                details.FailBuildOnError);

                            processedMetricsOrLocksOrVariables = true;
                        }

                        // Build variables are set locally only. The value, regex options and flags
                        // come from the parsed info, and a null info gives a null value with every
                        // flag off.
                        foreach (var buildVariablePair in details.BuildVariables)
                        {
                            var buildVariableName = buildVariablePair.Key;
                            var value = buildVariablePair.Value?.Value;

                            var skipIfNotDefined = buildVariablePair.Value != null &&
                                                   buildVariablePair.Value.SkipIfNotDefined;
                            var regExPattern = buildVariablePair.Value?.RegExPattern;
                            var regExIgnoreCase = buildVariablePair.Value?.RegExIgnoreCase ?? false;
                            var regExFirstMatchOnly = buildVariablePair.Value?.RegExFirstMatchOnly ?? false;

                            var expandExpressions = buildVariablePair.Value != null &&
                                                    buildVariablePair.Value.ExpandExpressions;
                            var appendOrIncrement = buildVariablePair.Value != null &&
                                                    buildVariablePair.Value.AppendOrIncrement;
                            var updateResult = SetBuildVariable(buildVariableName, value, expandExpressions, null,
                                appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, skipIfNotDefined,
                                details.Verbose);

                            // The messages SetBuildVariable returns are logged whether or not the
                            // update succeeded.
                            foreach (var message2 in updateResult.Item2)
                            {
                                SendLogMessage(message2, false);
                            }

                            if (!updateResult.Item1)
                            {
                                messageStatus = MessageStatusType.Error;
                            }

                            processedMetricsOrLocksOrVariables = true;
                        }

                        // Server variable sets go through SetServerVariables. That method catches
                        // its own exceptions and reports failure as false instead of throwing.
                        foreach (var serverVariablePair in details.ServerVariables)
                        {
                            var variableName = serverVariablePair.Key;
                            var value = serverVariablePair.Value?.Value;

                            var skipIfNotDefined = serverVariablePair.Value != null &&
                                                   serverVariablePair.Value.SkipIfNotDefined;
                            var appendOrIncrement = serverVariablePair.Value != null &&
                                                    serverVariablePair.Value.AppendOrIncrement;
                            var updateBuildVariable = serverVariablePair.Value != null &&
                                                      serverVariablePair.Value.UpdateBuildVariable;
                            var updateAgentVariable = serverVariablePair.Value != null &&
                                                      serverVariablePair.Value.UpdateAgentVariable;
                            var expandExpressions = serverVariablePair.Value != null &&
                                                    serverVariablePair.Value.ExpandExpressions;
                            var keepSetterVariableLocked = serverVariablePair.Value != null &&
                                                serverVariablePair.Value.KeepBuildWriteLock;

                            var releaseLockOnStageEnd = serverVariablePair.Value != null &&
                                          serverVariablePair.Value.ReleaseLockOnStageEnd;

                            var regExPattern = serverVariablePair.Value?.RegExPattern;
                            var regExIgnoreCase = serverVariablePair.Value?.RegExIgnoreCase ?? false;
                            var regExFirstMatchOnly = serverVariablePair.Value?.RegExFirstMatchOnly ?? false;

                            var setProcessResult = SetServerVariables(variableName, value, appendOrIncrement,
                                updateBuildVariable, updateAgentVariable,
                                regExPattern, regExIgnoreCase, regExFirstMatchOnly, null, skipIfNotDefined,
                                expandExpressions, keepSetterVariableLocked, releaseLockOnStageEnd, details.Verbose);

                            if (!setProcessResult)
                            {
                                messageStatus = MessageStatusType.Error;
                            }

                            processedMetricsOrLocksOrVariables = true;
                        }

                        // Releases run last, so a lock acquired or kept earlier in the same line
                        // is released only after the sets above.
                        foreach (var lockedVariableToReleaseName in details.VariableLocksToRelease)
                        {
                            var releasedResult =
                                ReleaseServerVariableLock(lockedVariableToReleaseName, details.Verbose);

                            retVal = HandleServerActionResult(releasedResult, retVal,
                                details.FailBuildOnError);

                            processedMetricsOrLocksOrVariables = true;
                        }

                        // A line that carried any lock, load, set or release request ends here.
                        // None of the single-action requests below are then acted on.
                        if (processedMetricsOrLocksOrVariables)
                        {
                            continue;
                        }

                        // The remaining requests are mutually exclusive and are checked in
                        // priority order: unit test import, build version, build status, pin, tag
                        // removal, tag addition, comment. The first one present is run and the
                        // line ends.
                        if (details.UnitTestType != MessageParser.UnitTestParserType.None &&
                            !string.IsNullOrWhiteSpace(details.UnitTestFilePatterns))
                        {
                            customMessageActionName = "Import Unit Test Results";
                            var importResult = ImportUnitTestResults(details);
                            // The import result replaces retVal when it is Error, or when retVal
                            // is not yet Error or Warning. Example: retVal Warning with import
                            // Success stays Warning; retVal Information with import Success
                            // becomes Success.
                            if (importResult == MessageStatusType.Error || !retVal.In(MessageStatusType.Error, MessageStatusType.Warning))
                            {
                                retVal = importResult;
                            }
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(details.BuildVersionString))
                        {
                            customMessageActionName = "Set Build Version";
                            var setResult = SetBuildVersionString(details.BuildVersionString, details.Verbose);
                            retVal = HandleServerActionResult(setResult, retVal, details.FailBuildOnError);
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(details.BuildStatus))
                        {
                            customMessageActionName = "Set Build Status";
                            var setResult = SetBuildStatus(details.BuildStatus, details.Verbose);
                            retVal = HandleServerActionResult(setResult, retVal, details.FailBuildOnError);
                            continue;
                        }

                        // PinBuild is a nullable bool. Null means no pin request, true pins the
                        // build with the comment (appended if Append is set), and false unpins it.
                        if (details.PinBuild != null)
                        {
                            ServerActionResult result;
                            if (details.PinBuild.Value)
                            {
                                customMessageActionName = "Register Build Pin";
                                result = RegisterBuildPin(details.Comment, details.Append, details.Verbose);
                            }
                            else
                            {
                                customMessageActionName = "Unregister Build Pin";
                                result = UnregisterBuildPin(details.Verbose);
                            }

                            retVal = HandleServerActionResult(result, retVal, details.FailBuildOnError);
                            continue;
                        }

                        // A removal needs a tag or the remove-all flag. Remove without either
                        // falls through to the tag and comment checks below, and with a blank tag
                        // it can only reach the comment.
                        if (details.Remove)
                        {
                            if (!string.IsNullOrWhiteSpace(details.Tag) || details.RemoveAllTags)
                            {
                                customMessageActionName = "Unregister Build Tags";
                                // A null tag is sent as an empty string, which is what a
                                // remove-all request without a tag carries.
                                var result = UnregisterBuildTags(new[] { details.Tag ?? string.Empty }, details.RemoveAllTags, details.Verbose);
                                retVal = HandleServerActionResult(result, retVal, details.FailBuildOnError);
                                continue;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(details.Tag))
                        {
                            customMessageActionName = "Register Build Tags";
                            // ReplaceExisting is inverted into the append flag, so tags are
                            // appended unless replacement is requested. AddBuildComment below uses
                            // the same rule.
                            var result = RegisterBuildTags(new[] { details.Tag }, !details.ReplaceExisting, details.Verbose);
                            retVal = HandleServerActionResult(result, retVal, details.FailBuildOnError);
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(details.Comment))
                        {
                            customMessageActionName = "Add Build Comment";
                            var result = AddBuildComment(details.Comment, !details.ReplaceExisting, details.Verbose);
                            retVal = HandleServerActionResult(result, retVal, details.FailBuildOnError);
                            continue;
                        }

                        // A custom message with no action is logged as a normal message. The
                        // caller's isError forces Error, and isWarning raises it to Warning unless
                        // it is already Error.
                        if (isError)
                        {
                            details.Message.MessageType = MessageStatusType.Error;
                        }

                        if (isWarning && details.Message.MessageType != MessageStatusType.Error)
                        {
                            details.Message.MessageType = MessageStatusType.Warning;
                        }

                        messageStatus = details.Message.MessageType;
                        // Once sent, the parsed message's text, with the prefix handled by the
                        // parser, is what gets recorded in the latest message lists.
                        details.Message.CheckForSensitiveVariableMatches = true;
                        SendLogMessage(details.Message, false);
                        singleLineMessage = details.Message.Text;
                    }

                    // Records the line in the latest error or warning lists when messageStatus is
                    // Error or Warning, and folds that status into retVal.
                    retVal = UpdateLatestMessages(retVal, singleLineMessage, messageStatus);
                }
                catch (ThreadAbortException)
                {
                    // A thread abort is logged and rethrown so the stage unwind can continue.
                    _log.Warning("Agent Stepping", "Handling of log message line '" + singleLineMessage + "' was aborted.");
                    throw;
                }
                catch (Exception e)
                {
                    // The error text depends on the exception type. ContinuaException mostly comes
                    // from HandleServerActionResult when FailBuildOnError is set, and its text
                    // names the action, or "unknown" if none was chosen yet. The text becomes
                    // BuildFailedMessage and is logged as an error line. The break drops the
                    // remaining lines, and retVal keeps the status gathered before the failure.
                    string failedMessage;
                    if (e is ValidationException)
                    {
                        failedMessage = "A validation error occurred while handling log message line '" + singleLineMessage + "'. Error message is: " + e.Message;
                    }
                    else if (e is VariableNotFoundException)
                    {
                        failedMessage = "A variable not found error occurred while handling log message line '" + singleLineMessage + "'. Error message is: " + e.Message;
                    }
                    else if (e is ContinuaException)
                    {
                        if (string.IsNullOrWhiteSpace(customMessageActionName))
                        {
                            customMessageActionName = "unknown";
                        }
                        failedMessage = "The server action " + customMessageActionName + " failed: " + e.Message;
                    }
                    else
                    {
                        failedMessage = "A unexpected error occurred while handling log message line '" + singleLineMessage + "'. Error message is: " + e.Message;
                    }
                    _log.Debug("AgentStageSteppingContext", "Build failed message set");
                    BuildFailedMessage = failedMessage;
                    _log.Error("Agent Stepping", failedMessage);
                    var failedLogMessage = new Message(MessageStatusType.Error, failedMessage, true);
                    SendLogMessage(failedLogMessage, false);
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lines that are neither Error nor Warning leave both lists and the status untouched. An
        /// Error line forces the returned status to Error; a Warning line never lowers an existing
        /// Error.
        /// </summary>
        private MessageStatusType UpdateLatestMessages(MessageStatusType messageStatusType, string message, MessageStatusType newMessageStatusType)
        {
            if (!newMessageStatusType.In(MessageStatusType.Error, MessageStatusType.Warning))
            {
                return messageStatusType;
            }

            //	Note: This is a hack to only include messages from a certain group in the summary of errors and warnings.
            //	This is done by surrounding the message in the ##🍞group > sub-group > ...🍞## token so that the agent-side
            //	can subsequently extract and match with the appropriate LogMessageGroup identified by the group name(s).
            //
            //	A weakness with this approach is that the ##🍞group > sub-group > ...🍞## token will also show if
            //	the message appears in the build log, however we think that this is a reasonable compromise for the simplicity
            //	of this approach (without being invasive), and the only usage at the moment is to capture unit test build failures
            //	which generage the ## token anyway, and these appear in the log anyway too.

            var groups = _messageGroupStack.Reverse().ToList();
            if (groups.Count > 0 && _messageGroupStack.First() == "Output")
            {
                groups.RemoveAt(0);
            }

            // A group prefix is built only when more than one group remains. Example: groups
            // ["Build","Tests"] give "Build > Tests > ", which is trimmed and wrapped as "##🍞Build
            // > Tests🍞## " before the message. A single group gives no prefix.
            var groupIdentifier = groups.Count > 1 ? string.Join(" > ", groups) + " > " : string.Empty;

            if (!string.IsNullOrWhiteSpace(groupIdentifier))
            {
                groupIdentifier = "##🍞" + groupIdentifier.TrimEnd() + "🍞## ";
            }

            if (newMessageStatusType == MessageStatusType.Error)
            {
                messageStatusType = MessageStatusType.Error;

                //	The max count is small so no concern about using break on an lock object - however, still, this can generate
                //	'Thread was being aborted' when this function continues during a stage unwind.
                lock (_latestWarningAndErrorMessagesLock)
                {
                    // Removes the oldest entries first. Example: with 20 errors stored, one is
                    // removed and the new one is appended, leaving 20.
                    while (LatestErrorMessages.Count >= _maxLatestErrorMessages)
                    {
                        LatestErrorMessages.RemoveAt(0);
                    }

                    LatestErrorMessages.Add(groupIdentifier + message);
                }
            }
            else
            {
                // A warning is stored even when the status is already Error, but it does not
                // replace that status.
                if (messageStatusType != MessageStatusType.Error)
                {
                    messageStatusType = newMessageStatusType;
                }

                //	The max count is small so no concern about using break on an lock object - however, still, this can generate
                //	'Thread was being aborted' when this function continues during a stage unwind.
                lock (_latestWarningAndErrorMessagesLock)
                {
                    while (LatestWarningMessages.Count >= _maxLatestWarningMessages)
                    {
                        LatestWarningMessages.RemoveAt(0);
                    }

                    LatestWarningMessages.Add(groupIdentifier + message);
                }
            }

            return messageStatusType;
        }

        /// <summary>
        /// Logs the result's messages and records each in the latest lists. On failure the status
        /// becomes Error. When FailBuildOnError is set and there is failure text, the failure is
        /// recorded and a ContinuaException is thrown; SendLogMessage's catch block turns it into
        /// the build failed message. Without FailBuildOnError a failed action only makes the status
        /// Error.
        /// </summary>
        private MessageStatusType HandleServerActionResult(ServerActionResult serverActionResult, MessageStatusType messageStatusType, bool failBuildOnError)
        {
            //  Log the accumulated messages (containing preparatory, or whatever comes before an error message, and the error message itself) but 
            //  where an error message is present filter out message intended for the build log (i.e Error | True), since the equivalent
            //  FailureMessage is also part of the collection of messages.

            var messages = !serverActionResult.Success && failBuildOnError && !string.IsNullOrWhiteSpace(serverActionResult.FailureMessage?.Text) 
                ? serverActionResult.NonFailureMessages : serverActionResult.Messages;

            // When the exception path below will run, NonFailureMessages is logged instead of
            // Messages. The failure text then appears only once, through the exception handler,
            // rather than twice.
            foreach (var message in messages)
            {
                SendLogMessage(message, false);
                messageStatusType = UpdateLatestMessages(messageStatusType, message.Text, message.MessageType);
            }
            if (!serverActionResult.Success)
            {
                if (messageStatusType != MessageStatusType.Error)
                {
                    messageStatusType = MessageStatusType.Error;
                }

                if (failBuildOnError && !string.IsNullOrWhiteSpace(serverActionResult?.FailureMessage?.Text))
                {
                    // The returned status is ignored because the method throws next. This call
                    // only adds the failure text to the latest lists.
                    UpdateLatestMessages(messageStatusType, serverActionResult.FailureMessage.Text, serverActionResult.FailureMessage.MessageType);
                    throw new ContinuaException(serverActionResult?.FailureMessage?.Text);
                }
            }
            return messageStatusType;
        }

        /// <summary>
        /// The group stack is cleared under the same lock that guards the latest message lists, and
        /// then the base class clears its own state. Group prefixes built afterwards start from an
        /// empty stack.
        /// </summary>
        public override void ClearErrorAndWarningMessages() 
        {
            lock (_latestWarningAndErrorMessagesLock)
            {
                _messageGroupStack.Clear();
            }

            base.ClearErrorAndWarningMessages();
        }

        /// <summary>
        /// Set only by Stop(StopTarget, bool), which lets StopRequested tell a stop raised by an
        /// action apart from the base class's own stop state.
        /// </summary>
        public bool BuildStoppedByAction { get; private set; }

        /// <summary>
        /// OverrideStopRequest suppresses both sources. Otherwise a stop raised by an action or by
        /// the base class counts as a stop request.
        /// </summary>
        public override bool StopRequested
        {
            get { return !OverrideStopRequest && (BuildStoppedByAction || base.StopRequested); }
        }

        public StopTarget StopTarget { get; private set; }

        /// <summary>
        /// The target and flag are set before the base Stop runs, so StopRequested is already true
        /// while that stop proceeds.
        /// </summary>
        public void Stop(StopTarget target, bool treatStopFailureResultAsError)
        {
            StopTarget = target;
            BuildStoppedByAction = true;
            Stop(treatStopFailureResultAsError);
        }

        /// <summary>
        /// A NotRunWithDescription result uses the caller's text as the description, and any other
        /// result uses the enum's description. The ids come from _build.Configuration, _build and
        /// _stage, so all three must be set. The last argument passed is false.
        /// </summary>
        public IUnitTestInfo CreateUnitTest(string assemblyName, string @namespace, string fixture,
            string test, bool success, BuildStepUnitTestResult testResult, bool executed, decimal time, string messages, string stackTrace, string notRunDescription)
        {
            var description = testResult == BuildStepUnitTestResult.NotRunWithDescription ? notRunDescription : testResult.ToDescription();
            return new UnitTestInfo(_build.Configuration.Id, _build.Id, _stage.Id, assemblyName, @namespace, fixture, test, success, description, messages, stackTrace, executed,
                time, false);
        }

        public IMetricTotalInfo CreateMetricTotal(string category, string name, decimal value, MetricType type)
        {
            return new MetricTotalInfo(category, name, value, type);
        }

        /// <summary>
        /// The raw counts are kept in the Total* properties. Unique tests matching a shelved test,
        /// fixture or namespace hash are counted by result, and those counts are subtracted from
        /// Failures, Errors and Inconclusive. Example: 5 failures, 2 of them in a shelved fixture:
        /// TotalFailures is 5, Failures is 3, and the build and stage "Failed" totals each get 3
        /// added.
        /// </summary>
        public void AdjustMetricsForShelvedUnitTests(UnitTestParseResult parseResult)
        {
            //	Set the out-of-the box output as 'total' values (before shelving, if any, is taken into account).
            parseResult.TotalFailures = parseResult.Failures;
            parseResult.TotalErrors = parseResult.Errors;
            parseResult.TotalInconclusive = parseResult.Inconclusive;

            //	When no shelves are specified, or if no unit tests are marked for execution, the out-of-box results will be used for
            //	the adjusted metrics at the end of this method.
            var shelvedTestsCount = 0;

            var shelvedErrorsCount = 0;
            var shelvedFailuresCount = 0;
            var shelvedInconclusivesCount = 0;

            // Null shelve lists count as empty, so with no shelves the adjusted counts equal the
            // raw ones.
            var shelvedTests = ShelvedTestHashes ?? new List<int>();
            var shelvedFixtures = ShelvedFixtureHashes ?? new List<int>();
            var shelvedNamespaces = ShelvedNamespaceHashes ?? new List<int>();

            if (parseResult.UnitTests != null)
            {
                //	Update adjusted metrics only when necessary.
                if (shelvedTests.Count > 0 || shelvedFixtures.Count > 0 || shelvedNamespaces.Count > 0)
                {
                    // The key combines the test, fixture and namespace hashes with the result, so
                    // repeated entries for the same test and result are counted once. The
                    // comparison is case-insensitive.
                    var uniqueTests = parseResult.UnitTests.DistinctCI(ut => $"t{ut.TestHash}_f_{ut.FixtureHash}_n_{ut.NamespaceHash}_r_{ut.Result}");

                    //	This algorithm is efficient for just a few shelved tests/fixtures/namespaces.
                    foreach (var test in uniqueTests)
                    {
                        // Each Contains is a linear scan of its list, which suits the short shelve
                        // lists the comment above expects.
                        if (shelvedTests.Contains(test.TestHash) 
                            || shelvedFixtures.Contains(test.FixtureHash) 
                            || shelvedNamespaces.Contains(test.NamespaceHash))
                        {
                            shelvedTestsCount++;

                            // Results are compared as description strings. A shelved test whose
                            // result matches none of the three still counts toward
                            // shelvedTestsCount, which decides whether the log messages below are
                            // written.
                            if (test.Result == BuildStepUnitTestResult.Failure.ToDescription())
                            {
                                shelvedFailuresCount++;
                            }
                            else if (test.Result == BuildStepUnitTestResult.Error.ToDescription())
                            {
                                shelvedErrorsCount++;
                            }
                            else if (test.Result == BuildStepUnitTestResult.Inconclusive.ToDescription())
                            {
                                shelvedInconclusivesCount++;
                            }
                        }
                    }

                    // Example: TotalErrors 4 with 1 shelved error gives Errors 3.
                    parseResult.Failures = parseResult.TotalFailures - shelvedFailuresCount;
                    parseResult.Errors = parseResult.TotalErrors - shelvedErrorsCount;
                    parseResult.Inconclusive = parseResult.TotalInconclusive - shelvedInconclusivesCount;
                }
            }

            //	Metrics can be registered on several occasions, however only the 'last' occasion of registering
            //	metrics includes the adjusted metrics. By the time unit tests are parsed (in a TestStep) we
            //	expect any Metric values to be included in the parseResult.Metrics, and we therefore update the
            //	build and stage DTO MetricTotals with any adjusted results depending on the ShelvedTests,
            //	ShelvedFixtures, and ShelvedNamespaces set.
            UpdateDTOsWithShelveAdjustedUnitTestMetricTotals(parseResult);

            _log.Debug("AgentStageSteppingContext",
				"UnitTests - Errors = {0}; Failures = {1}; Inconclusive = {2}; Shelved Errors = {3}; Shelved Failures = {4}; Shelved Inconclusive = {5}; Adjusted Errors = {6}; Adjusted Failures = {7}; Adjusted Inconclusive = {8}",
                parseResult.TotalErrors,
                parseResult.TotalFailures,
                parseResult.TotalInconclusive,
                shelvedErrorsCount,
                shelvedFailuresCount,
                shelvedInconclusivesCount,
                parseResult.Errors,
                parseResult.Failures,
                parseResult.Inconclusive
            );

            // When nothing was shelved the method returns here, after the DTO totals have been
            // updated and the debug line written, so those steps run on every call.
            if (shelvedTestsCount < 1)
            {
                return;
            }

            if (shelvedFailuresCount > 0)
            {
                // Format example: 1 shelved failure with 3 remaining gives "1 failed test was
                // shelved. Adjusted Failures: 3."; 2 shelved failures give "2 failed tests were
                // shelved. ...".
                var message = new Message(MessageStatusType.Information, "{0} failed test{1} shelved. Adjusted Failures: {2}.",
                (shelvedFailuresCount), shelvedFailuresCount > 1 ? "s were" : " was", parseResult.Failures);
                SendLogMessage(message, false);
            }

            if (shelvedErrorsCount > 0)
            {
                var message = new Message(MessageStatusType.Information, "{0} tests with error{1} shelved. Adjusted Errors: {2}.",
                (shelvedErrorsCount), shelvedErrorsCount > 1 ? "s were" : " was", parseResult.Errors);
                SendLogMessage(message, false);
            }

            if (shelvedInconclusivesCount > 0)
            {
                var message = new Message(MessageStatusType.Information, "{0} inconclusive test{1} shelved. Adjusted Inconclusive: {2}.",
                (shelvedInconclusivesCount), shelvedInconclusivesCount > 1 ? "s were" : " was", parseResult.Inconclusive);
                SendLogMessage(message, false);
            }
        }

        /// <summary>
        /// Unlike UpdateMetricTotalOnBuildAndStageDTOs there is no null check here, so both _build
        /// and _stage must be set when unit test metrics are adjusted.
        /// </summary>
        private void UpdateDTOsWithShelveAdjustedUnitTestMetricTotals(UnitTestParseResult parseResult)
        {
            lock (_buildMetricsLock)
            {
                UpdateShelveAdjustedUnitTestMetricTotals(_build.Metrics, parseResult);
                UpdateShelveAdjustedUnitTestMetricTotals(_stage.Metrics, parseResult);
            }
        }

        /// <summary>
        /// Adds the adjusted counts to summary metrics that UpdateMetricTotal created at zero and
        /// then froze. A summary metric that was never registered is not created here. Example:
        /// "Failed" at 0 plus Failures 3 gives 3. "Shelved" receives parseResult.Shelved, which is
        /// not set in this method.
        /// </summary>
        private void UpdateShelveAdjustedUnitTestMetricTotals(IList<MetricTotalDTO> metrics, UnitTestParseResult parseResult)
        {
            //	Find the test result summary metrics and add adjusted values.
            foreach (var metric in metrics)
            {
                if (metric.Category != "UnitTests" || metric.Type != MetricType.Integer)
                {
                    continue;
                }

                switch (metric.Name)
                {
                    case "Failed":
                        metric.Value += parseResult.Failures;
                        break;
                    case "Error":
                        metric.Value += parseResult.Errors;
                        break;
                    case "Inconclusive":
                        metric.Value += parseResult.Inconclusive;
                        break;
                    case "Shelved":
                        metric.Value += parseResult.Shelved;
                        break;
                }
            }
        }

        /// <summary>
        /// Null inputs become empty lists. The metric totals are merged into the build and stage
        /// DTOs (where summary test metrics stay frozen) and are sent to the server only with the
        /// first call. Tests are sorted, split into batches of 1000, and each batch is sent as an
        /// assembly, namespace, fixture and test tree.
        /// </summary>
        public void RegisterUnitTests(IList<IUnitTestInfo> tests, IList<IMetricTotalInfo> metricTotals)
        {
            //	Allow tests to be null (this could be easy to do if there are no unit tests found)
            if (tests == null)
            {
                tests = new List<IUnitTestInfo>();
            }

            if (metricTotals == null)
            {
                metricTotals = new List<IMetricTotalInfo>();
            }

            var dtoMetricTotals = new List<MetricTotalDTO>();

            foreach (var metricTotal in metricTotals)
            {
                // Each metric total must implement IMetricTotalInfoAsDTO, or the cast throws
                // InvalidCastException.
                var dtoMetricTotal = ((IMetricTotalInfoAsDTO)metricTotal).AsDTO;
                dtoMetricTotals.Add(dtoMetricTotal);

                UpdateMetricTotalOnBuildAndStageDTOs(dtoMetricTotal.Category, dtoMetricTotal.Name, dtoMetricTotal.Value, dtoMetricTotal.Type);
            }

            var sent = false;
            // Sorting brings tests of the same assembly, namespace and fixture together, so the
            // tree below opens a new node only when one of these names changes. Batches are cut
            // after sorting, so one fixture can span two batches and appear in both.
            foreach (var batch in tests.OrderBy(x => x.AssemblyName)
                .ThenBy(x => x.Namespace)
                .ThenBy(x => x.Fixture)
                .Batch(1000)
                .Select(x => x.ToList()))
            {
                UnitTestAssemblyDTO assembly = null;
                UnitTestNamespaceDTO namespaceItem = null;
                UnitTestFixtureDTO fixture = null;
                var unitTestResults = new UnitTestResultsDTO();

                // Only the first batch carries the totals with Register set to true. Later batches
                // send an empty list with Register false, so the totals are registered once per
                // call.
                var metricTotals2 = new MetricTotalsDTO()
                {
                    Totals = sent ? new List<MetricTotalDTO>() : dtoMetricTotals,
                    Register = !sent
                };
                // Every test must be a UnitTestInfo, the type CreateUnitTest returns, or Cast
                // throws InvalidCastException.
                foreach (var unitTest in batch.Cast<UnitTestInfo>())
                {
                    // Names are compared case-insensitively with the previous test's. A new
                    // assembly resets the namespace and fixture, so a namespace name repeated
                    // under another assembly gets its own node.
                    if (assembly == null || !string.Equals(assembly.AssemblyName, unitTest.AssemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        assembly = new UnitTestAssemblyDTO { AssemblyName = unitTest.AssemblyName };
                        unitTestResults.Assemblies.Add(assembly);
                        fixture = null;
                        namespaceItem = null;
                    }

                    if (namespaceItem == null || !string.Equals(namespaceItem.Namespace, unitTest.Namespace, StringComparison.OrdinalIgnoreCase))
                    {
                        namespaceItem = new UnitTestNamespaceDTO { Namespace = unitTest.Namespace };
                        assembly.Namespaces.Add(namespaceItem);
                        fixture = null;
                    }

                    // A fixture node is reused only while consecutive tests share the same fixture
                    // name within the current namespace.
                    if (fixture == null || !string.Equals(fixture.Fixture, unitTest.Fixture, StringComparison.OrdinalIgnoreCase))
                    {
                        fixture = new UnitTestFixtureDTO { Fixture = unitTest.Fixture };
                        namespaceItem.Fixtures.Add(fixture);
                    }

                    var test = new UnitTestInfoDTO(unitTest.Name, unitTest.Success, unitTest.Result, unitTest.Messages,
                        unitTest.StackTrace, unitTest.Executed, unitTest.TestTime, unitTest.Shelved, unitTest.TestHash);
                    fixture.Tests.Add(test);
                }

                _agentCallbackSvc.RegisterUnitTests(_build.Configuration.Id, _build.Id, _stage.Id,
                                                    unitTestResults, metricTotals2);
                sent = true;
            }

            //	If there are no batches (i.e. no tests) then always send metrics across.
            if (!sent)
            {
                // When there are no tests at all, one call with an empty result set still
                // registers the metric totals.
                var unitTestResults = new UnitTestResultsDTO();

                var metricTotals2 = new MetricTotalsDTO()
                {
                    Totals = dtoMetricTotals,
                    Register = true
                };

                _agentCallbackSvc.RegisterUnitTests(_build.Configuration.Id, _build.Id, _stage.Id,
                                                    unitTestResults, metricTotals2);
            }
        }

        /// <summary>
        /// Merges the coverage totals into the build DTO only; the stage DTO is left alone. A
        /// matching total (case-insensitive category and name, exact type) is summed, and otherwise
        /// a clone is added. The uncloned list is then sent to the server. metricTotals must not be
        /// null and each item must implement IMetricTotalInfoAsDTO.
        /// </summary>
        public void RegisterCodeCoverageMetrics(IList<IMetricTotalInfo> metricTotals)
        {
            var dtoMetricTotals = new List<MetricTotalDTO>();

            foreach (var metricTotal in metricTotals)
            {
                var dtoMetricTotal = ((IMetricTotalInfoAsDTO)metricTotal).AsDTO;
                dtoMetricTotals.Add(dtoMetricTotal);
            }

            //	Update Build Metrics.
            lock (_buildMetricsLock)
            {
                foreach (var metricTotalDto in dtoMetricTotals)
                {
                    var metricTotalToUpdate = _build.Metrics.FirstOrDefault(x =>
                            string.Equals(x.Category, metricTotalDto.Category, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(x.Name, metricTotalDto.Name, StringComparison.OrdinalIgnoreCase)
                            && x.Type == metricTotalDto.Type
                    );

                    if (metricTotalToUpdate != null)
                    {
                        metricTotalToUpdate.Value += metricTotalDto.Value;
                    }
                    else
                    {
                        var newMetric = metricTotalDto.Clone() as MetricTotalDTO;
                        _build.Metrics.Add(newMetric);
                    }
                }
            }

            _agentCallbackSvc.RegisterCodeCoverageMetrics(_build.Id, _stage.Id, dtoMetricTotals);
        }

        public ServerActionResult RegisterBuildTags(string[] tags, bool appendTags, bool logMessage = false)
        {
            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Removing all existing tags.", true), false);

                // Uses "tag" for a single tag and "tags" otherwise, followed by a single-quoted,
                // comma-delimited list of the tags.
                var s = tags.Length > 1 ? "tags" : "tag";
                var list = tags.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single, true);
                SendLogMessage(new Message(MessageStatusType.Information, "Adding " + s + " " + list + " to build.", true), false);
            }

            return _agentCallbackSvc.RegisterBuildTags(_build.Id, tags, appendTags);
        }

        /// <summary>
        /// Unlike the other server actions here, logging defaults to on. The logMessage flag is
        /// also passed on to the server call.
        /// </summary>
        public ServerActionResult UnregisterBuildTags(string[] tags, bool removeAllTags, bool logMessage = true)
        {
            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, 
                    removeAllTags ? "Removing all build tags" : "Removing build tags " + tags.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Single, true), true), false);
            }

            return _agentCallbackSvc.UnregisterBuildTags(_build.Id, tags, removeAllTags, logMessage);
        }

        /// <summary>
        /// The log text reads "appending" or "with" depending on whether the comment is added to an
        /// existing pin comment.
        /// </summary>
        public ServerActionResult RegisterBuildPin(string comment, bool appendComment, bool logMessage = false)
        {
            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Pinning build " + (appendComment ? "appending" : "with") + " pin comment '" + comment + "'", true), false);
            }

            return _agentCallbackSvc.RegisterBuildPin(_build.Id, comment, appendComment);
        }

        public ServerActionResult UnregisterBuildPin(bool logMessage = false)
        {
            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Unpinning build", true), false);
            }

            return _agentCallbackSvc.UnregisterBuildPin(_build.Id);
        }

        public string AnchorPathToWorkspace(string path)
        {
            // Anchoring is done against the workspace path that the build helper reports when this
            // is called.
            return PathUtilities.AnchorPathToWorkspace(path, _buildHelper.WorkspacePath);
        }

        /// <summary>
        /// The prefix test uses String.StartsWith with no comparison argument, so it is
        /// case-sensitive. A path inside the workspace loses the workspace prefix and gets a
        /// leading backslash; any other path is returned unchanged.
        /// </summary>
        public string GetPathRelativeToWorkspace(string path)
        {
            var relative = path;
            //	Make the path relative to the workspace.
            if (path.StartsWith(_buildHelper.WorkspacePath))
            {
                relative = path.Substring(_buildHelper.WorkspacePath.Length);
                relative = relative.AddLeadingPathDelimiter("\\");
            }
            return relative;
        }

        public string GetWorkspacePath()
        {
            return _buildHelper.WorkspacePath;
        }

        /// <summary>
        /// Bad requests throw ValidationException, which SendLogMessage reports as a validation
        /// error. Patterns are split on '|' with empty entries dropped: "a.xml||b.xml" gives
        /// ["a.xml","b.xml"]. FailBuildOnError also turns on FailIfTestErrors. A failed import sets
        /// BuildFailedMessage and returns Error without throwing.
        /// </summary>
        public MessageStatusType ImportUnitTestResults(MessageParser.ParseResult messageDetails)
        {
            if (messageDetails.UnitTestType == MessageParser.UnitTestParserType.Vsts2015TrxFile)
            {
                throw new ValidationException("An unsupported unit test type was specified in custom message for importing unit tests.");
            }

            if (string.IsNullOrWhiteSpace(messageDetails.UnitTestFilePatterns))
            {
                throw new ValidationException("No file patterns in custom message for importing unit tests.");
            }

            var filePatterns = messageDetails.UnitTestFilePatterns.Split(
                new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            var action = UnitTestActionFactory(messageDetails.UnitTestType);

            action.FailIfTestErrors = messageDetails.FailIfTestErrors || messageDetails.FailBuildOnError;
            action.FailIfTestFails = messageDetails.FailIfTestFails;
            action.FilePatterns = filePatterns;

            // Example: with both flags set the log line ends in " failing stage if any test errors
            // or fails"; with only FailIfTestFails it ends in " failing stage if any test fails.".
            if (!messageDetails.Quiet)
            {
                var failureOutput = string.Empty;
                if (action.FailIfTestErrors)
                {
                    failureOutput = " failing stage if any test errors";
                    if (action.FailIfTestFails)
                    {
                        failureOutput += " or fails";
                    }
                }
                else if (action.FailIfTestFails)
                {
                    failureOutput = " failing stage if any test fails.";
                }

                SendLogMessage(new Message(MessageStatusType.Information, string.Format("Importing {0} unit tests from files matching the pattern(s) '{1}'{2}", messageDetails.UnitTestType, messageDetails.UnitTestFilePatterns, failureOutput), true), false);
            }

            // The action receives this context, so it reports tests and metrics back through
            // RegisterUnitTests and the metric methods. It returns a success flag and the failure
            // text.
            var (success, failureMessage) = action.Execute(this, messageDetails.Verbose, messageDetails.Quiet);

            if (success)
            {
                if (messageDetails.Verbose)
                {
                    SendLogMessage(new Message(MessageStatusType.Information, string.Format("Successfully imported {0} unit tests from files matching the pattern(s) '{1}'.", messageDetails.UnitTestType, messageDetails.UnitTestFilePatterns), true), false);
                }
                return MessageStatusType.Success;
            }

            BuildFailedMessage = failureMessage;
            return MessageStatusType.Error;
        }

        /// <summary>
        /// Virtual so that a derived context can supply its own actions. JUnit imports use fixed
        /// assembly-mapping options and treat output containing "Error:" as a match. Any other
        /// type, including None, throws ValidationException.
        /// </summary>
        protected virtual Actions.ImportTestsBaseAction UnitTestActionFactory(MessageParser.UnitTestParserType unitTestType)
        {
            Actions.ImportTestsBaseAction action;
            switch (unitTestType)
            {
                case MessageParser.UnitTestParserType.JUnit:
                    action = new Actions.ImportJUnitTestsAction
                    {
                        AssemblyMappingOption = Actions.JUnitAssemblyMapping.UseFileName,
                        AlternativeAssemblyMappingOption = Actions.JUnitAssemblyMapping.UseSpecificValue,
                        SystemOutErrorMatch = "Error:"
                    };
                    break;

                case MessageParser.UnitTestParserType.NUnit:
                    action = new Actions.ImportNUnitTestsAction();
                    break;

                case MessageParser.UnitTestParserType.XUnit:
                    action = new Actions.ImportXUnitTestsAction();
                    break;
                
                case MessageParser.UnitTestParserType.MSTest:
                    action = new Actions.ImportMSTestTestsAction();
                    break;

                default:
                    throw new ValidationException("Unknown unit test type in custom message for importing unit tests.");
            }

            return action;
        }

        public ServerActionResult SetBuildVersionString(string value, bool logMessage = false)
        {
            // The local DTO version is set before the server call and is kept even if that call
            // fails. The confirmation is logged only when the call succeeds and logging was asked
            // for.
            _build.Version = value;

            var result = _agentCallbackSvc.UpdateBuildVersion(_build.Id, value);

            if (result.Success & logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Build version has been set to '{0}'.", value), false);
            }

            return result;
        }

        public ServerActionResult SetBuildStatus(string value, bool logMessage = false)
        {
            // The LogAction is built from the action last passed to SetCurrentAction, with its
            // RunId set to the build id.
            var action = new LogAction(_currentAction) { RunId = _build.Id };

            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Setting Build Status to '{0}'.", value), false);
            }

            return _agentCallbackSvc.UpdateBuildStatus(_build.Id, action, value);
        }

        public ServerActionWithLockResult UpdateServerVariable(string name, string value, bool appendOrIncrement,
            string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
            string maskedValue = null, bool skipIfNotDefined = false, bool lockVariableForWriting = false, bool releaseLockOnStageEnd = false, bool verbose = false)
        {
            //	Don't log messages unless verbose messages have been requested.
            if(verbose)
            {
                LogSetVariableIntention(name, "server", value, maskedValue, appendOrIncrement, regExPattern, lockVariableForWriting, releaseLockOnStageEnd);
            }

            // A stage id is sent only when the lock should be released at stage end; null leaves
            // the lock's release to the server. GetServerVariableValue and
            // AcquireServerVariableLock use the same rule.
            var releaseLockOnStageId = default(Guid?);
            if (releaseLockOnStageEnd)
            {
                releaseLockOnStageId = _stage.Id;
            }

            return _agentCallbackSvc.UpdateServerVariable(_build.Id, name, value, appendOrIncrement,
                regExPattern, regExIgnoreCase, regExFirstMatchOnly, maskedValue, skipIfNotDefined, lockVariableForWriting, releaseLockOnStageId);
        }

        public ServerActionResult ReleaseServerVariableLock(string variableName, bool verbose)
        {
            if (verbose)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Releasing write lock for variable '" + variableName + "'.", true), false);
            }

            // A null stage id is sent when the context has no stage.
            return _agentCallbackSvc.ReleaseServerVariableLock(variableName, _build.Id, _stage?.Id);
        }

        /// <summary>
        /// Optionally expands expressions in the value, keeping a masked copy for display, then
        /// updates the server variable. If that fails, any lock message is logged and false is
        /// returned. On success the server's result can be copied into the parent (agent) variable
        /// and then into the build variable. Any exception is logged as an error and gives false.
        /// </summary>
        public bool SetServerVariables(string variableName, string newValue, bool appendOrIncrement,
            bool updateBuildVariable, bool updateAgentVariable,
            string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false,
            string maskedValue = null, bool skipIfNotDefined = false, bool expandExpressions = false, bool lockVariableForWriting = false, bool releaseLockOnStageEnd = false, bool verbose = false)
        {
            try
            {
                // Without a caller-supplied mask, the plain value doubles as its own masked form.
                var maskedValue2 = maskedValue ?? newValue;

                if (expandExpressions)
                {
                    var maskedString = ExpandStringWithMask(newValue);
                    newValue = maskedString?.Value;
                    maskedValue2 = maskedString?.MaskedValue;
                }

                var updateResult = UpdateServerVariable(variableName, newValue, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, maskedValue2, skipIfNotDefined, lockVariableForWriting, releaseLockOnStageEnd, verbose);
                foreach (var message in updateResult.Messages)
                {
                    SendLogMessage(message, false);
                }
                var setProcessResult = updateResult.Success;

                if (!setProcessResult)
                {
                    if (updateResult.Locked)
                    {
                        SendLogMessage(new Message(MessageStatusType.Error, updateResult.LockedMessage, true), false);
                    }
                    return false;
                }

                if (updateAgentVariable)
                {
                    // A null value from the server logs a warning and returns true, which also
                    // skips the build variable update.
                    if (updateResult.MaskedReturnValue == null)
                    {
                        SendLogMessage(new Message(MessageStatusType.Warning, "The server variable update is complete but the resultant value is null. Not updating build variable.", true), false);
                        return true;
                    }

                    newValue = updateResult.MaskedReturnValue.Value;
                    maskedValue2 = updateResult.MaskedReturnValue.MaskedValue;
                    // The server has already applied any append, increment or regex, so the
                    // returned value is written as is.
                    appendOrIncrement = false;
                    regExPattern = null;

                    var updateResult2 = SetBuildParentVariable(variableName, newValue, maskedValue2, appendOrIncrement, regExPattern, verbose, skipIfNotDefined: skipIfNotDefined);
                    setProcessResult = updateResult2.Item1;
                    foreach (var message2 in updateResult2.Item2)
                    {
                        SendLogMessage(message2, false);
                    }
                }

                if (!updateBuildVariable)
                {
                    return setProcessResult;
                }

                // When the agent variable was not updated, newValue and the append and regex
                // options here are still the caller's (possibly expanded) ones, so the build
                // variable gets the same update the server got.
                var updateResult3 = SetBuildVariable(variableName, newValue, maskedValue2, appendOrIncrement, regExPattern, verbose, skipIfNotDefined: skipIfNotDefined);
                setProcessResult = updateResult3.Item1;
                foreach (var message3 in updateResult3.Item2)
                {
                    SendLogMessage(message3, false);
                }

                return setProcessResult;
            }
            catch (Exception ex)
            {
                SendLogMessage(new Message(MessageStatusType.Error, ex.Message, true), false);
                return false;
            }
        }

        /// <summary>
        /// Reads the server value, writes it into the build variable, and then into the parent
        /// namespace variable unless skipping was requested or the first write failed. The server's
        /// messages come first in the result, followed by those from each write.
        /// </summary>
        private ServerActionWithLockResult LoadVariable(string name, bool expandExpressions, bool skipIfNotDefined = false,
            bool skipSynchronisingAgentNamespace = false, bool verbose = false, bool lockVariableForWriting = false, bool releaseLockOnStageEnd = false)
        {
            var serverVariableValueResult = GetServerVariableValue(name, expandExpressions, verbose, skipIfNotDefined, lockVariableForWriting, releaseLockOnStageEnd);
            if (!serverVariableValueResult.Success)
            {
                return serverVariableValueResult;
            }

            // A null value logs a warning and returns the server result unchanged, so the build
            // variable is not touched.
            if (serverVariableValueResult.MaskedReturnValue == null)
            {
                SendLogMessage(new Message(MessageStatusType.Warning, "Server variable '" + name + "' is null.", true), false);
                return serverVariableValueResult;
            }

            //	This makes sure that the global (in namespace terms) variable slot is updated.
            var value = serverVariableValueResult.MaskedReturnValue.Value;
            var maskedValue = serverVariableValueResult.MaskedReturnValue.MaskedValue;

            var thisResult = SetBuildVariable(name, value, maskedValue, false, null, false, false, skipIfNotDefined, verbose);
            var success = thisResult.Item1;
            var messages = thisResult.Item2;

            var updateResult = new ServerActionWithLockResult(success)
            {
                Messages = serverVariableValueResult.Messages.ToList()
            };

            updateResult.Messages.AddRange(messages);

            //	Set parent namespace build variable, unless not required.
            if (!success || skipSynchronisingAgentNamespace)
            {
                return updateResult;
            }

            //	Make sure parent level variables are updated since the agent Variable will work from there
            thisResult = SetBuildParentVariable(name, value, maskedValue, false, null, false, false, false, verbose);
            success = thisResult.Item1;
            messages = thisResult.Item2;
            updateResult.Messages.AddRange(messages);
            // The overall success is the result of the parent write, which runs only after the
            // build variable write has succeeded.
            updateResult.Success = success;
            return updateResult;
        }

        public ServerActionWithLockResult GetServerVariableValue(string variableName, bool expandExpressions,
            bool logMessage = false, bool skipIfNotDefined = false, bool lockVariableForWriting = false, bool releaseLockOnStageEnd = false)
        {
            // Logged only when asked; the server call happens either way.
            if(logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Loading value of variable '" + variableName + "' from server into build variable", true), false);
            }

            var releaseLockOnStageId = default(Guid?);
            if (releaseLockOnStageEnd)
            {
                releaseLockOnStageId = _stage.Id;
            }
            return _agentCallbackSvc.LoadServerVariable(_build.Id, variableName, expandExpressions, skipIfNotDefined, lockVariableForWriting, releaseLockOnStageId);
        }

        public ServerActionWithLockResult AcquireServerVariableLock(string variableName, bool logMessage = false, 
            bool skipIfNotDefined = false, bool releaseLockOnStageEnd = false)
        {
            // Logged only when asked. skipIfNotDefined is passed to the server unchanged.
            if (logMessage)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Acquiring write lock on server variable '" + variableName + "'", true), false);
            }

            var releaseLockOnStageId = default(Guid?);
            if (releaseLockOnStageEnd)
            {
                releaseLockOnStageId = _stage.Id;
            }

            return _agentCallbackSvc.AcquireServerVariableLock(_build.Id, variableName, skipIfNotDefined, releaseLockOnStageId);
        }


        /// <summary>
        /// Guid.Empty stands for "no stage" when the context has no stage DTO.
        /// </summary>
        public Guid StageId => _stage?.Id ?? Guid.Empty;

        /// <summary>
        /// A new BuildInfo wrapper is built on every access.
        /// </summary>
        public IBuildInfo Build => new BuildInfo(_build);

        public IList<IRepositoryInfo> BuildRepositories
        {
            get
            {
                // Built once on first access from the repositories enabled at that moment. Later
                // changes to _buildRepos or to a repository's Enabled flag are not picked up, and
                // the same list instance is returned each time.
                if (_reposWrapper == null)
                {
                    _reposWrapper = new List<IRepositoryInfo>();
                    foreach (var repo in _buildRepos)
                    {
                        //	Only add enabled repositories
                        if (repo.Enabled)
                        {
                            _reposWrapper.Add(new RepositoryInfo(repo));
                        }
                    }
                }

                return _reposWrapper;
            }
        }

        /// <summary>
        /// A null list from the helper is replaced by a new empty list on each access, so anything
        /// added to that list is lost.
        /// </summary>
        public IList<PropertyDTO> AgentProperties => _buildHelper.AgentProperties ?? new List<PropertyDTO>();

        public IList<int> ShelvedTestHashes => _shelvedTestHashes;

        public IList<int> ShelvedFixtureHashes => _shelvedFixtureHashes;

        public IList<int> ShelvedNamespaceHashes => _shelvedNamespaceHashes;

        public ILogger Log => _log;

        public ServerActionResult AddBuildComment(string comment, bool appendComment, bool verbose = false)
        {
            if (verbose)
            {
                SendLogMessage(new Message(MessageStatusType.Information, "Adding comment '" + comment + "' to build." + (appendComment ? string.Empty : " Replacing existing comments."), true), false);
            }

            return _agentCallbackSvc.AddBuildComment(_build.Id, comment, appendComment);
        }

        public void RegisterReportFiles(IList<ActionReportInfo> newReportFiles)
        {
            // A null or empty list leaves the workspace untouched, and no directory or manifest is
            // created.
            if (newReportFiles == null || newReportFiles.Count < 1)
            {
                return;
            }

            // Reports are listed in ".manifest.json" inside a per-stage folder under
            // ".ci_action_reports" in the workspace. The folder is created if needed, which has no
            // effect when it already exists.
            var reportsPath = PathUtilities.Combine(_buildHelper.WorkspacePath, ".ci_action_reports", _stage.Id.ToQuarterString());
            Directory.CreateDirectory(reportsPath);

            var manifestFilePath = PathUtilities.Combine(reportsPath, ".manifest.json");

            List<ActionReportInfo> existingReportFiles = null;
            try
            {
                // If reading fails, a warning is logged and the manifest is rewritten with only
                // the new entries.
                existingReportFiles = ObjectToJson.FromFile<List<ActionReportInfo>>(manifestFilePath);
            }
            catch (Exception ex)
            {
                SendLogMessage(new Message(MessageStatusType.Warning, "An error occurred while reading the existing reports manifest file '" + manifestFilePath + "': " + ex.Message, true), false);
            }

            if (existingReportFiles == null)
            {
                existingReportFiles = new List<ActionReportInfo>();
            }

            // New entries are appended without checking for duplicates, so registering the same
            // report twice lists it twice.
            existingReportFiles.AddRange(newReportFiles);

            ObjectToJson.ToFile(manifestFilePath, existingReportFiles);
        }

        /// <summary>
        /// Reads the OutputEncoding and OutputCodePage properties in the "Agent.Process" namespace,
        /// and the last occurrence of each wins. Returns null when no encoding is given, when it is
        /// "default" (any case), or when neither the name nor the code page resolves.
        /// "othercodepage" skips the name lookup and uses the code page. A name that fails to
        /// resolve falls back to the code page. AgentProperties is read from the helper directly
        /// here, so it must not be null.
        /// </summary>
        public Encoding GetAgentProcessOutputEncoding()
        {
            string specifiedEncoding = null;
            string specifiedCodePage = null;

            foreach (var property in _buildHelper.AgentProperties.Where(p=>p.Namespace == "Agent.Process"))
            {
                switch(property.PropertyName)
                {
                    case "OutputEncoding":
                        specifiedEncoding = property.Value;
                        break;
                    case "OutputCodePage":
                        specifiedCodePage = property.Value;
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(specifiedEncoding) || specifiedEncoding.ToLower() == "default") // Other who's to say specifying this correctly is the responsibility of the configuration author.
            { 
                return null;
            }

            Encoding encoding = null;

            if(specifiedEncoding.ToLower() != "othercodepage")
            {
                try
                {
                    encoding = Encoding.GetEncoding(specifiedEncoding);
                }
                catch
                {
                    //	no-op
                }
            }

            // A code page that is missing or not an integer fails TryParse, so the name lookup
            // result, possibly null, is returned.
            if (encoding == null && int.TryParse(specifiedCodePage, out int codePage))
            {
                try
                {
                    encoding = Encoding.GetEncoding(codePage);
                }
                catch
                {
                    //	no-op
                }
            }

            return encoding;
        }

        /// <summary>
        /// The passed messages are changed in place: each Error becomes a Warning before it is
        /// sent. Other types are sent unchanged.
        /// </summary>
        public void LogMessagesWithErrorsAsWarnings(List<Message> messages)
        {
            foreach (var message in messages)
            {
                if (message.MessageType == MessageStatusType.Error)
                {
                    message.MessageType = MessageStatusType.Warning;
                }
                SendLogMessage(message, false);
            }
        }

        /// <summary>
        /// Setting true also marks the stage DTO. Setting false clears only this context's flag and
        /// leaves the stage flag as it was.
        /// </summary>
        public override bool HasWarnings {
            get
            {
                return _hasWarnings;
            }
            set
            {
                _hasWarnings = value;
                if (value && _stage != null)
                {
                    _stage.HasWarnings = value;
                }
            }
        }

        #region Fields

        /// <summary>
        /// Guards the build and stage metric lists, which UpdateMetricTotalOnBuildAndStageDTOs,
        /// UpdateDTOsWithShelveAdjustedUnitTestMetricTotals and RegisterCodeCoverageMetrics all
        /// change.
        /// </summary>
        private readonly object _buildMetricsLock = new object();
        
        private readonly BuildDTO _build;
        private readonly StageDTO _stage;
        private readonly IAgentCallbackService _agentCallbackSvc;
        private readonly IAgentBuildHelper _buildHelper;
        private readonly IList<BuildRepositoryDTO> _buildRepos;
        private readonly IList<int> _shelvedTestHashes;
        private readonly IList<int> _shelvedFixtureHashes;
        private readonly IList<int> _shelvedNamespaceHashes;
        private readonly ILogger _log;
        /// <summary>
        /// Lazily filled cache behind BuildRepositories; null until its first access.
        /// </summary>
        private IList<IRepositoryInfo> _reposWrapper;
        /// <summary>
        /// The action last passed to SetCurrentAction; SetBuildStatus sends it to the server.
        /// </summary>
        private Continua.Stepping.Common.Action _currentAction;
        private bool _hasWarnings;

        #endregion
    }
}
