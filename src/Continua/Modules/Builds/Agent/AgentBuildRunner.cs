/*
 * Runs one build stage action on an agent through a state machine that moves from Starting to
 * InitialisingWorkspace, Executing and SyncingWorkspace, and branches to Done, Error or
 * StopRequested, each of which reports the stage result to the server. A host calls
 * PrepareToStart, then Start on the thread that will do the work, and may call Stop or
 * ProcessPending from elsewhere while Start runs. The handlers share the stop flag, the result,
 * the error message, the warnings flag, and the variable namespace and root descriptor that
 * OnExecuting creates and OnSyncingWorkspace uses to expand workspace rules. Every stage result
 * goes through ReportStageExecutionComplete, and Start reports a fallback result if no handler has
 * reported one.
 */
using System;
using System.Linq;
using System.Threading;
using Continua.Shared.Application;
using Continua.Shared.Extensions;
using Continua.Shared.Configuration;
using Continua.Modules.Builds.Agent.Context;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Shared.Logging;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Stepping;
using Continua.Stepping.Variables;
using Continua.Stepping.Variables.Descriptors;
using Continua.StateMachine;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;

using Continua.Shared.Metrics;

using Action = Continua.Stepping.Common.Action;
using Environment = System.Environment;
using File = Alphaleonis.Win32.Filesystem.File;
using Continua.Stepping.Common;
using Continua.Querying;
using Continua.Shared.Descriptors;
namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Owns the state machine, the callback proxy, the cancellation source and the stop watchdog
    /// for a single stage run; Dispose releases the proxy and the cancellation source if Start has
    /// not already done so.
    /// </summary>
    class AgentBuildRunner : IDisposable
    {
        #region Fields
        readonly Action _action;
        readonly AgentExecutionContextDTO _agentExecutionContext;
        /// <summary>
        /// Set by Stop or Dispose, possibly from another thread, and checked by the handlers
        /// between steps, so a stop takes effect at the next check rather than at once.
        /// </summary>
        bool _stopRequested = false;
        /// <summary>
        /// Guards ReportStageExecutionComplete so the server gets exactly one completion callback
        /// per run; Start checks it to decide whether the fallback report is needed.
        /// </summary>
        bool _stageExecutionReported = false;
        /// <summary>
        /// Built with a delegate that reads _running, so the watchdog can tell whether the run is
        /// still in progress after Stop arms it.
        /// </summary>
        readonly BuildStopWatchdog _stopWatchdog;
        #endregion

        #region Properties
        public Guid AsyncCallId { get; }
        /// <summary>
        /// Has a public setter, and Dispose sets it to null, which makes a later Stop return before
        /// cancelling.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Wires the state machine's transitions to their handlers and builds the helper, proxy and
        /// watchdog; nothing runs until PrepareToStart and Start are called.
        /// </summary>
        public AgentBuildRunner(IApplicationState applicationState, ILogger log, Guid asyncCallId, Action action, AgentExecutionContextDTO actionContext, IAgentBuildController agentBuildController, IAgentDescriptorCache agentDescriptorCache)
        {
            _log = log;
            _agentBuildController = agentBuildController;
            _agentDescriptorCache = agentDescriptorCache;
            AsyncCallId = asyncCallId;
            _action = action;
            _agentExecutionContext = actionContext;

            // Deep copy metrics since the build execution overwrites the data which affects the metrics reporting when the bad build status warning check is enabled when requeuing
            _agentExecutionContext.Build.Metrics = _agentExecutionContext.Build.Metrics.ToList();

            // The build id is cached because every status update through the proxy is keyed by it.
            _buildId = actionContext.Build.Id;
            _logWorkspaceFiles = actionContext.LogWorkspaceFiles;

            // The same token source is given to the state machine, the build helper and the
            // stepping context, so one Cancel call in Stop reaches all of them.
            CancellationTokenSource = new CancellationTokenSource();
            _sm = new StateMachine<AgentBuildRunnerState>(AgentBuildRunnerState.StopRequested, CancellationTokenSource.Token, new[] { AgentBuildRunnerState.SyncingWorkspace });
            // Only Starting to InitialisingWorkspace, InitialisingWorkspace to Executing and
            // Executing to SyncingWorkspace move the stage forward; the other transitions lead to
            // the three reporting handlers.
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Starting, AgentBuildRunnerState.InitialisingWorkspace), OnInitialisingWorkspace);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.InitialisingWorkspace, AgentBuildRunnerState.Executing), OnExecuting);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Executing, AgentBuildRunnerState.SyncingWorkspace), OnSyncingWorkspace);
            // Done is reachable only from InitialisingWorkspace, when an expression error ends the
            // run, and from SyncingWorkspace after a normal run.
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.InitialisingWorkspace, AgentBuildRunnerState.Done), OnStageDone);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.SyncingWorkspace, AgentBuildRunnerState.Done), OnStageDone);
            // Any working phase can switch to Error; OnStageError always reports Result.Error,
            // whatever _result holds.
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.InitialisingWorkspace, AgentBuildRunnerState.Error), OnStageError);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Executing, AgentBuildRunnerState.Error), OnStageError);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.SyncingWorkspace, AgentBuildRunnerState.Error), OnStageError);
            // Starting is included here as well, so a stop can be handled before workspace
            // initialisation begins.
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.InitialisingWorkspace, AgentBuildRunnerState.StopRequested), OnStopRequested);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Executing, AgentBuildRunnerState.StopRequested), OnStopRequested);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.SyncingWorkspace, AgentBuildRunnerState.StopRequested), OnStopRequested);
            _sm.SetTransition(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Starting, AgentBuildRunnerState.StopRequested), OnStopRequested);

            // The helper gets the same cancellation source and descriptor cache, and later
            // supplies the workspace path, the variable namespace and the descriptors.
            _buildHelper = new AgentBuildHelper(applicationState, actionContext, CancellationTokenSource, _log, _agentDescriptorCache);
            _proxy = new AgentCallbackProxy(_log);
            _stopWatchdog = new BuildStopWatchdog(_log, _buildId, _agentExecutionContext.StopGracePeriodSeconds, () => _running);

            // Both stay null until OnExecuting fills them; OnSyncingWorkspace reads them to build
            // its expansion engine.
            _variableNamespace = null;
            _rootDescriptor = null;
        }
        #endregion Constructors

        private readonly AgentBuildHelper _buildHelper;
        /// <summary>
        /// Defaults to Failure, so a run that reaches Done without OnExecuting setting a result, as
        /// after an expression error in initialisation, reports Failure.
        /// </summary>
        private Result _result = Result.Failure;
        private readonly StateMachine<AgentBuildRunnerState> _sm;
        private bool _hasWarnings;
        private readonly int _buildId;
        /// <summary>
        /// Not readonly because Start and Dispose set it to null once it has been drained and
        /// disposed; null means those steps have already happened.
        /// </summary>
        private IAgentCallbackProxy _proxy;
        private string _errorMessage;
        /// <summary>
        /// True from PrepareToStart until the finally block of Start; Stop, ProcessPending and the
        /// watchdog all use it to see whether a run is in progress.
        /// </summary>
        private bool _running;
        private bool disposed;
        private VariableNamespace _variableNamespace;
        private Descriptor _rootDescriptor;
        private readonly ILogger _log;
        private readonly bool _logWorkspaceFiles;
        private readonly IAgentBuildController _agentBuildController;
        private readonly IAgentDescriptorCache _agentDescriptorCache;
        /// <summary>
        /// Created in PrepareToStart and set at the end of Start, so Stop(true) can block until
        /// execution has fully finished.
        /// </summary>
        private AutoResetEvent _executionWaitEvent;

        /// <summary>
        /// Prepares the agent workspace and tells the server through
        /// CompleteWorkspaceInitialisation how it went; the returned state selects the next
        /// handler.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnInitialisingWorkspace(Transition<AgentBuildRunnerState> inState)
        {

            try
            {
                // Runs first, because loading properties and preparing the workspace may depend on
                // the collected agent properties.
                CheckAgentPropertyCollectionIsComplete();

                _buildHelper.LoadProperties(_agentBuildController);

                _log.Debug("Agent Build Runner", "Initialising workspace");

                string machineName = Environment.MachineName?.ToLower() ?? string.Empty;

                _proxy.UpdateBuildStatus(_buildId, null, $"Initialising workspace on agent '{machineName}'");

                // A missing stage counts as zero requeues; for example, a RequeueCount of 2 gives
                // true, and 0 or null gives false.
                var isRequeue = (_agentExecutionContext.Stage?.RequeueCount ?? 0) > 0;

                _buildHelper.InitialiseWorkspaceOnAgent(_proxy, _agentExecutionContext.TransportContext, AsyncCallId, isRequeue);

                Result result = Result.Success;

                // A stop that arrives while the workspace is being prepared is reported to the
                // server as StopRequested instead of Success.
                if (_stopRequested)
                {
                    result = Result.StopRequested;
                }

                _log.Debug("Agent Build Runner", "Workspace initialisation complete. Result: {0}", result);
                _proxy.CompleteWorkspaceInitialisation(AsyncCallId, result, null);

                // Returns no next state after a stop, so none of the reporting handlers is reached
                // from here and the fallback in Start reports StopRequested.
                if (_stopRequested)
                {
                    return null;
                }
            }
            catch (ExpressionException ee)
            {
                // _result keeps its default Failure here, so the move to Done below reports
                // Failure to the server together with this expression message.
                _log.Error("Agent Build Runner", "Expression error while initialising workspace: {0}", ee.ToDetailedString());
                _errorMessage = $"Expression error while initialising workspace on agent '{Environment.MachineName.ToLower()}': {ee.Message}";

                _proxy.CompleteWorkspaceInitialisation(AsyncCallId, Result.Failure, _errorMessage);

                return AgentBuildRunnerState.Done;
            }
            catch (ProcessTerminatedException)
            {
                // Termination is treated as a stop: the initialisation is reported as
                // StopRequested and the machine moves on to OnStopRequested.
                _log.Debug("Agent Build Runner", "Terminated workspace initialisation");
                _proxy.CompleteWorkspaceInitialisation(AsyncCallId , Result.StopRequested, null);

                return AgentBuildRunnerState.StopRequested;
            }
            catch (Exception e)
            {
                // Other errors return no next state rather than Error, so OnStageError is not
                // reached from here; the fallback in Start then reports Error with this message.
                _log.Error("Agent Build Runner", "Error initialising workspace: {0}", e.ToDetailedString());
                _errorMessage = $"Error initialising workspace on agent '{Environment.MachineName.ToLower()}': {e.ToDetailedString()}";
                
                _proxy.CompleteWorkspaceInitialisation(AsyncCallId, Result.Error, _errorMessage);

                return null;
            }

            // Checked once more because a stop can arrive between the checks above and this point.
            return _stopRequested
                ? AgentBuildRunnerState.StopRequested
                : AgentBuildRunnerState.Executing;
        }


        /// <summary>
        /// Agent properties are collected asynchronously and must be complete before executing a build
        /// since they potentially contain information which the build depends upon. If they have not been 
        /// collected,  the build continues regardless but a warning is logged since the build may fail because
        /// required information wasn't collected.
        /// </summary>
        private void CheckAgentPropertyCollectionIsComplete()
        {
            // AgentBuildController.PropertiesCollected is read through the class, not through the
            // injected controller, so every runner in the process waits on the same flag.
            if (AgentBuildController.PropertiesCollected)
            {
                return;
            }

            using (var stepKeeper = new AgentSteppingLog(this.AsyncCallId, this._proxy, this._log, this._buildId))
            {
                // Waiting for max 60s on any slow agents to serialise and upload collected properties
                stepKeeper.OnMessage(new Message(MessageStatusType.Information, "Waiting up to 60 seconds for agent properties to be collected."));
                // Spins for at most 60000 ms and stops early as soon as the flag becomes true.
                SpinWait.SpinUntil(() => AgentBuildController.PropertiesCollected, 60000);

                // Read again rather than using the SpinWait result; if still false, the build goes
                // ahead with a warning both in the log and in the step log.
                if (AgentBuildController.PropertiesCollected)
                {
                    return;
                }

                _log.Warning("Agent Build Runner", "Executing action '{0}'. Agent properties have still not been collected after waiting 60 seconds. Continuing anyway. Build may fail if it relies on these properties.", _action.SafeExpandedName());

                stepKeeper.OnMessage(new Message(MessageStatusType.Warning, "Agent properties have still not been collected after waiting 60 seconds. Continuing anyway. Build may fail if it relies on these properties."));
            }
        }

        /// <summary>
        /// Runs the action tree with the stepping engine, turns the outcome into _result, then
        /// writes out the variable namespace; step failures still go on to syncing so the workspace
        /// is uploaded.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnExecuting(Transition<AgentBuildRunnerState> inState)
        {
            // An early stop skips all of the setup and goes straight to reporting.
            if (_stopRequested)
            {
                return AgentBuildRunnerState.StopRequested;
            }

            string actionName = _action.SafeExpandedName();
            try
            {
                using (var stepKeeper = new AgentSteppingLog(AsyncCallId, _proxy, _log, _buildId))
                {
                    _log.Debug("Agent Build Runner", "Executing action '{0}'. Creating variable namespaces", actionName);
                    // Kept in fields because OnSyncingWorkspace later builds its rule expansion
                    // engine from this namespace and the root descriptor.
                    _variableNamespace = _buildHelper.BuildVariableNamespace;

                    _log.Debug("Agent Build Runner", "Executing action '{0}'. Creating descriptors", actionName);
                    _rootDescriptor = _buildHelper.CreateDescriptors();

                    var steppingContext = new AgentStageSteppingContext(
                        stepKeeper,
                        _rootDescriptor,
                        _variableNamespace,
                        _proxy,
                        _agentExecutionContext.Build, 
                        _agentExecutionContext.BuildRepositories,
                        _agentExecutionContext.Stage, 
                        _buildHelper, 
                        CancellationTokenSource, 
                        _agentExecutionContext.ShelvedTestHashs, 
                        _agentExecutionContext.ShelvedFixtureHashs, 
                        _agentExecutionContext.ShelvedNamespaceHashs,
                        _agentExecutionContext.ErrorMessagePatterns, 
                        _agentExecutionContext.WarningMessagePatterns,
                        _agentExecutionContext.MaxEnvironmentVariableLength,
                        _log);

                    _log.Debug("Agent Build Runner", "Executing action '{0}'. Expanding action names", actionName);
                    // Names are expanded before the run; the Step handler below expands each
                    // action's name again against the live stepping context.
                    SteppingUtilities.ExpandActionNames(_action);

                    if (_log.Level == Level.Debug)
                    {
                        _log.Debug("Agent Build Runner", "There are {0} agent properties.", steppingContext.AgentProperties?.Count ?? 0);
                    }

                    // Last stop check before the engine starts running, so no action begins after
                    // a stop seen here.
                    if (_stopRequested)
                    {
                        return AgentBuildRunnerState.StopRequested;
                    }

                    var engine = new SteppingEngine<IBuildSteppingContext>(stepKeeper, steppingContext, _log);

                    // Runs for each stepped action: it makes that action current in the stepping
                    // context, then renames it when its expanded name is non-empty and differs
                    // ignoring case.
                    engine.Step += (sender, args) =>
                    {
                        try
                        {
                            steppingContext.SetCurrentAction(args.Action);

                            string existingName = args.Action.GetExpandedName();

                            string newName = steppingContext.ExpandStringWithMask(existingName).MaskedValue;
                            // A name whose expansion differs only in case keeps its existing name,
                            // and an empty expansion never replaces it.
                            if (!string.IsNullOrEmpty(newName) && !string.Equals(existingName, newName, StringComparison.OrdinalIgnoreCase))
                            {
                                args.Action.NameEx = newName;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An expansion failure puts the error text into the action's name
                            // instead of stopping the step.
                            args.Action.NameEx = "Error expanding action name : " + ex.Message;
                        }
                    };

                    _log.Debug("Agent Build Runner", "Executing action '{0}'. Expanded name: '{1}'", _action.Name, _action.NameEx);

                    try
                    {
                        _log.Debug("Agent Build Runner", "Executing action '{0}'. Running", actionName);

                        // RunFrom returns once the whole action tree has finished; cancellation
                        // through the shared token source is how Stop interrupts it.
                        var result = engine.RunFrom(_action);

                        if (result.HasWarnings)
                        {
                            _hasWarnings = true;
                        }

                        // When an action stopped the build, the result records both the outcome
                        // and the scope; for example, a successful run stopped with
                        // StopTarget.Stage gives StageSuccessStopRequestedByAction, and a failed
                        // one aimed at the build gives BuildFailureStopRequestedByAction.
                        if (steppingContext.BuildStoppedByAction)
                        {
                            _result = result.Success
                                ? steppingContext.StopTarget == StopTarget.Stage
                                    ? Result.StageSuccessStopRequestedByAction
                                    : Result.BuildSuccessStopRequestedByAction
                                : steppingContext.StopTarget == StopTarget.Stage
                                    ? Result.StageFailureStopRequestedByAction
                                    : Result.BuildFailureStopRequestedByAction;
                        }
                        else
                        {
                            // Without a stop from an action, the engine's Success flag maps
                            // straight to Success or Failure.
                            _result = result.Success ? Result.Success : Result.Failure;
                        }

                        _log.Debug("Agent Build Runner", "Executing action '{0}'. Run result: {1}", actionName, _result);
                    }
                    catch (Exception e)
                    {
                        // An error thrown by the engine is stored as Result.Error, but the method
                        // still goes on to serialise variables and sync, and OnStageDone later
                        // reports this Error.
                        _errorMessage = e.ToDetailedString();
                        _result = Result.Error;

                        _log.Error("Agent Build Runner", "Executing action '{0}'. An error occurred: '{1}'", actionName, _errorMessage);
                    }
                }

                _log.Debug("Agent Build Runner", "Executing action '{0}'. Serialising namespace hierarchy.", actionName);

                // Runs after the stepping log is disposed and even when the run failed; a failure
                // here falls into the outer catch and moves the machine to Error.
                VariableUtilities.SerialiseNamespaceHierarchy(_variableNamespace, _buildHelper.WorkspacePath);
            }
            catch (Exception e)
            {
                _errorMessage = e.ToDetailedString();
                _log.Error("Agent Build Runner", "Executing action '{0}'. An error occurred: '{1}'", actionName, _errorMessage);

                return AgentBuildRunnerState.Error;
            }

            _log.Debug("Agent Build Runner", "Executing action '{0}'. Done.", actionName);

            // On a stop, the workspace is still synced when action reports are meant to be stored,
            // so they reach the server; otherwise the machine goes straight to StopRequested.
            return _stopRequested && !_agentExecutionContext.RegisterArtifactsForResults.HasFlag(ResultFlag.StoreActionReports) 
                ? AgentBuildRunnerState.StopRequested 
                : AgentBuildRunnerState.SyncingWorkspace;
        }

        /// <summary>
        /// Creates the archive files for the archive workspace rules and adds replacement rules which pick up the generated archives.
        /// </summary>
        private IList<string> CreateServerArchiveFiles(IList<WorkspaceRuleDTO> validWorkspaceRules, AgentWorkspaceSyncContext workspaceCtx)
        {
            List<string> files = new List<string>();

            // Without an archive rule, the rule list is left unchanged and an empty list is
            // returned.
            if (!validWorkspaceRules.Any(r => r.ServerIsArchive))
            {
                return files;
            }

            var basePath = _buildHelper.WorkspacePath;

            List<WorkspaceRuleDTO> rulesToAdd = new List<WorkspaceRuleDTO>();
            // Each archive rule is handled in its own message group, and any error is logged and
            // rethrown, which stops the remaining rules from being processed.
            foreach (var rule in validWorkspaceRules)
            {
                if (!rule.ServerIsArchive)
                {
                    continue;
                }

                if (_logWorkspaceFiles)
                {
                    workspaceCtx.StartMessageGroup($"{rule}");
                }

                try
                {
                    // Only the rule's agent pattern is matched, with the workspace path as base
                    // and no exclude patterns.
                    List<string> inputPatterns = new List<string> { rule.AgentPattern };
                    List<string> filesToCompress;
                    using (FileMatcher matcher = new FileMatcher(false, Math.Min(1000, 1000)))
                    {
                        filesToCompress = matcher.GetMatches(inputPatterns, null, basePath).ToList();
                    }

                    // A pattern that matches nothing is skipped without creating an archive; the
                    // warning is only shown when workspace files are logged.
                    if (filesToCompress.Count < 1)
                    {
                        // Misses still considered a warning.
                        if (_logWorkspaceFiles)
                        {
                            workspaceCtx.LogMessage(MessageStatusType.Warning, $"0 files found matching archive rule pattern '{rule.AgentPattern}' .");
                        }

                        continue;
                    }

                    string destinationArchivePath = PathUtilities.Combine(basePath, rule.ServerPattern);
                    // A destination that does not fall under the workspace path is logged as an
                    // error and the rule is skipped rather than thrown.
                    if (!destinationArchivePath.PathIsSubPathOf(basePath))
                    {
                        workspaceCtx.LogMessage(MessageStatusType.Error, $"Server pattern '{rule.ServerPattern}' in workspace rule '{rule.Line}' contains a relative path which resolves to a path outside of the workspace.");

                        continue;
                    }

                    if (_logWorkspaceFiles)
                    {
                        workspaceCtx.LogMessage(MessageStatusType.Information, $"Adding {filesToCompress.Count} files to archive '{destinationArchivePath}'");
                    }
                    string leadingPathWithWildcards = rule.AgentPattern.GetDirectoryNameWithoutWildcard();
                    // Matches are made relative to the non-wildcard directory part of the agent
                    // pattern, so that directory becomes the root of paths inside the archive.
                    string outputBasePath = basePath.Combine(leadingPathWithWildcards);

                    // Filter out any files not respecting the outputBasePath, this is a shortcoming in how the match patterns are processed,
                    // but generally ignored
                    int removedFiles = filesToCompress.RemoveAll(f => !f.PathIsSubPathOf(outputBasePath));
                    // Matches outside that directory are dropped before compressing, and their
                    // count is logged only at debug level.
                    if (removedFiles > 0)
                    {
                        _log.Debug("Agent Build Runner", $"CreateServerArchiveFiles - File matcher return {removedFiles} file paths for pattern '{rule.AgentPattern}' with base path '{basePath}' which are not under the path '{outputBasePath}'");
                    }

                    // The callback receives each file path as it is added and logs it only when
                    // workspace file logging is on.
                    ZipCompression.CompressSetOfFiles(
                        filesToCompress,
                        destinationArchivePath,
                        outputBasePath,
                        rule.ServerFilter,
                        rule.PreservePaths,
                        rule.CleanTargetDirectory,
                        (string filePath) =>
                        {
                            if (_logWorkspaceFiles)
                            {
                                workspaceCtx.LogMessage(MessageStatusType.Information, filePath);
                            }
                        }
                    );

                    // The generated archive should be synced to the workspace later.
                    files.Add(destinationArchivePath);

                    // Create a replacement workspace rule which will pick up the archive once it has been generated
                    // These are separated here because the regular rules are processed in one batch and we can't
                    // rely on the generated archive files existing before that gets done.

                    string replacementServerDir, channel;
                    // When TryGetDirectoryName fails, everything before the last slash or
                    // backslash is used; for example, a server pattern of "out/build.zip" gives
                    // "out", and a pattern with no separator keeps the whole string.
                    if (!rule.ServerPattern.TryGetDirectoryName(out replacementServerDir, out channel))
                    {
                        var index = rule.ServerPattern.LastIndexOfAny(new[] { '/', '\\' });

                        replacementServerDir = index < 0
                            ? rule.ServerPattern
                            : rule.ServerPattern.Substring(0, index);
                    }

                    // An empty or whitespace directory is replaced by a single backslash.
                    if (string.IsNullOrWhiteSpace(replacementServerDir))
                    {
                        replacementServerDir = "\\";
                    }

                    // The replacement rule uploads the built archive itself: its agent pattern is
                    // the archive's server pattern, it cleans the target directory, and it is not
                    // an archive rule, so the later RemoveAll on ServerIsArchive keeps it.
                    WorkspaceRuleDTO replacementRule = new WorkspaceRuleDTO {
                        AgentPattern = rule.ServerPattern,
                        Operator = RuleOperator.ATSCleanThenPreserve,
                        ServerPattern = replacementServerDir,
                        CleanTargetDirectory = true,
                        IsValid = true,
                        IsExclude = false,
                        PreservePaths = true,
                        ServerIsArchive = false
                    };

                    rulesToAdd.Add(replacementRule);
                }
                catch ( Exception ex )
                {
                    workspaceCtx.LogMessage( MessageStatusType.Error, $"An error occurred while running archive workspace rule '{rule}': {ex.Message} " );

                    // Rethrown so OnSyncingWorkspace turns the failure into Result.Error and the
                    // Error state.
                    throw;
                }
                finally
                {
                    // Runs on every path, including continue and rethrow, so each message group
                    // started above is closed.
                    if (_logWorkspaceFiles)
                    {
                        workspaceCtx.EndMessageGroup();
                    }
                }
            }

            // Add all the entries in rulesToAdd to validWorkspaceRules
            foreach (var r in rulesToAdd)
            {
                // Added only after the loop, since adding to the list while enumerating it would
                // make the foreach throw InvalidOperationException.
                validWorkspaceRules.Add(r);
            }

            return files;
        }

        /// <summary>
        /// Reads the action report manifest that the run left under .ci_action_reports/&lt;stage
        /// id&gt; and adds upload rules for the manifest and for each report's files; a missing,
        /// unreadable or empty manifest adds no rules.
        /// </summary>
        private void AddWorkspaceRulesForActionReports(AgentWorkspaceSyncContext workspaceCtx, Guid stageId, List<WorkspaceRuleDTO> rules)
        {
            string reportsManifestFilename = _buildHelper.WorkspacePath
                .Combine(".ci_action_reports", stageId.ToQuarterString(), ".manifest.json");

            // No manifest file means no action reports were written for this stage, so nothing is
            // added.
            if (!File.Exists(reportsManifestFilename))
            {
                return;
            }

            List<ActionReportInfo> reports;
            try
            {
                // A manifest that cannot be parsed is logged as an error on the sync context, and
                // the sync goes on without report rules.
                reports = ObjectToJson.FromFile<List<ActionReportInfo>>(reportsManifestFilename);
            }
            catch (Exception ex)
            {
                workspaceCtx.LogMessage(MessageStatusType.Error, "An error occurred while reading the action reports manifest file '" + reportsManifestFilename + "': " + ex.Message);

                return;
            }

            if (reports == null || reports.Count < 1)
            {
                return;
            }

            // The leading path delimiter roots the server-side session directory; the manifest
            // rule and every report directory are built under it.
            string steppingSessionDir = ".ci_action_reports".Combine(stageId.ToQuarterString()).AddLeadingPathDelimiter();
            string serverReportsManifestPath = steppingSessionDir.Combine(".manifest.json");

            // The manifest rule cleans the session directory first, so report folders from an
            // earlier sync of the same stage are replaced.
            WorkspaceRuleDTO manifestSyncRule = new WorkspaceRuleDTO {
                AgentPattern = serverReportsManifestPath,
                CleanTargetDirectory = true,
                IsValid = true,
                Operator = RuleOperator.ATSCleanThenPreserve,
                PreservePaths = true,
                LogFiles = false,
                ServerPattern = steppingSessionDir
            };
            rules.Add(manifestSyncRule);

            // Each report gets its own server directory named from its id; only the first rule for
            // a report cleans that directory, so later rules do not wipe files already copied.
            foreach (var report in reports)
            {
                string syncReportServerDir = steppingSessionDir.Combine(report.Id.ToQuarterString());
                bool clean = true;

                // For example, with patterns "*.css" and "-*.tmp", the first becomes an include
                // rule using ATSCleanThenPreserve, the second an exclude rule for "*.tmp" using
                // ATSPreserve, and the main file rule below also uses ATSPreserve.
                if (report.MultipleFiles && report.FilePatterns != null)
                {
                    foreach (var filePatternOrig in report.FilePatterns)
                    {
                        // A leading minus marks an exclude pattern; the minus is removed before
                        // the pattern is joined to the report's relative path.
                        bool isExcludePattern = filePatternOrig.StartsWith("-");
                        var filePattern = isExcludePattern ? filePatternOrig.Substring(1) : filePatternOrig;
                        
                        string filePatternWithSubdir = report.RelativePath.Combine(filePattern);

                        WorkspaceRuleDTO copyFilesRule = new WorkspaceRuleDTO {
                            IsExclude = isExcludePattern,
                            AgentPattern = filePatternWithSubdir,
                            CleanTargetDirectory = clean,
                            IsValid = true,
                            Operator = clean ? RuleOperator.ATSCleanThenPreserve : RuleOperator.ATSPreserve,
                            PreservePaths = true,
                            ServerPattern = syncReportServerDir,
                            DisplayString = $"Copying included files for \"{report.Name}\" report to server matching pattern {filePattern}"
                        };
                        rules.Add(copyFilesRule);
                        // Cleared after the first pattern so later rules for the same report only
                        // preserve.
                        clean = false;
                    }
                }

                // When the report has no extra patterns, clean is still true here, so the main
                // file rule itself cleans the report directory.
                string mainFilePath = report.RelativePath.Combine(report.MainFilename);

                WorkspaceRuleDTO copyMainFileRule = new WorkspaceRuleDTO {
                    AgentPattern = mainFilePath,
                    CleanTargetDirectory = clean,
                    IsValid = true,
                    Operator = clean ? RuleOperator.ATSCleanThenPreserve : RuleOperator.ATSPreserve,
                    PreservePaths = true,
                    ServerPattern = syncReportServerDir,
                    DisplayString = $"Copying main report file for \"{report.Name}\" report to server"
                };
                rules.Add(copyMainFileRule);
            }
        }

        /// <summary>
        /// Uploads workspace results from agent to server: it picks the agent-to-server rules, adds
        /// action report rules, expands rule expressions, builds archive files, then syncs in two
        /// passes and deletes the archives.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnSyncingWorkspace(Transition<AgentBuildRunnerState> inState)
        {
            // Same condition as the end of OnExecuting, so a stop only skips syncing when action
            // reports are not being stored.
            if (!_agentExecutionContext.RegisterArtifactsForResults.HasFlag(ResultFlag.StoreActionReports) && _stopRequested)
            {
                return AgentBuildRunnerState.StopRequested;
            }

            _log.Debug("Agent Build Runner", "Syncing workspace");

            AgentWorkspaceSyncContext workspaceCtx = new AgentWorkspaceSyncContext(_proxy, AsyncCallId, WorkspaceSyncDirection.AgentToServer, CancellationTokenSource);

            // Rules that are invalid or run from server to agent are left out, since this pass
            // only copies from agent to server.
            var rules = _agentExecutionContext.WorkspaceRules.Where(x => x.IsValid && !WorkspaceRuleHelper.IsServerToAgent(x.Operator)).ToList();
            // Reads Stage.Id without a null check, unlike initialisation, which allows for a
            // missing Stage.
            AddWorkspaceRulesForActionReports(workspaceCtx, _agentExecutionContext.Stage.Id, rules);

            var logWorkspaceFiles = _agentExecutionContext.LogWorkspaceFiles;

            try
            {
                bool hasServerToAgentRule = false;

                workspaceCtx.StartSync();

                string msg = "Started syncing files from the agent '" +
                    Environment.MachineName.ToLower() +
                    "' to the server '" +
                    AppConfig.Current.Endpoints.ServerHostName + "'.";
                _log.Debug("Agent Build Runner", msg);
                workspaceCtx.LogMessage(MessageStatusType.Information, msg);

                // Warns when a remote, non-SSH transport uses a server path not starting with two
                // backslashes; for example, a path of D:\Share gives the warning and sets the flag
                // passed to EndSync.
                if (!_agentExecutionContext.TransportContext.LocalAgent && !_agentExecutionContext.TransportContext.UseSSH && !_agentExecutionContext.TransportContext.UncPath.StartsWith(@"\\"))
                {
                    workspaceCtx.LogMessage(MessageStatusType.Warning, $"The server workspace path '{_agentExecutionContext.TransportContext.UncPath}' is not a UNC path. It is unlikely to be accessible from a remote agent. Ensure that the Data Share path in the server configuration file is set to the UNC path of a share on the server.");
                    hasServerToAgentRule = true;
                }

                if (logWorkspaceFiles)
                {
                    workspaceCtx.StartMessageGroup("Workspace Syncing");
                }

                try
                {
                    // Expand pattern here since the expression are expanded on the agent via the workspace directory descriptors
                    // and the expression string property descriptors.
                    var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(this._variableNamespace, true), _rootDescriptor, null /*Resolver (Q:)*/);
                    // With throwOnError, a bad expression in any rule throws into the outer catch
                    // and the stage ends in Error.
                    rules = AgentBuildHelper.ExpandRules(expansionEngine, rules, true, throwOnError: true);

                    if (logWorkspaceFiles)
                    {
                        string transportMessage = _agentExecutionContext.TransportContext.UseSSH ? "Using SSH transport." : "Using UNC transport.";
                        workspaceCtx.LogMessage(MessageStatusType.Information, transportMessage);
                        if (rules == null || rules.Count < 1)
                        {
                            workspaceCtx.LogMessage(MessageStatusType.Warning, "0 rules");
                        }
                    }

                    _proxy.UpdateBuildStatus(_buildId, null, $"Creating archive files in workspace of agent '{Environment.MachineName.ToLower()}' ready to copy to server");
                    // Must run before the sync passes because it appends the replacement rules
                    // that upload the new archives.
                    IList<string> archiveFiles = CreateServerArchiveFiles(rules, workspaceCtx);

                    _proxy.UpdateBuildStatus(_buildId, null, $"Syncing workspace from agent '{Environment.MachineName.ToLower()}' to server");

                    // Remove all rules which match any existing archives in the workspace
                    // because these will be synced later in this function
                    rules.RemoveAll(x => x.ServerIsArchive);

                    // When a stop was requested through the sync context, the upload is skipped
                    // unless action reports are being stored; in that case the generated archives
                    // are also left undeleted.
                    if (_agentExecutionContext.RegisterArtifactsForResults.HasFlag(ResultFlag.StoreActionReports) || !workspaceCtx.StopRequested )
                    {
                        // The variables folder and changeset details files are sent first, without
                        // per-file logging; the second pass sends every other rule with logging as
                        // configured.
                        _buildHelper.SyncWorkspaceToServer(
                            _agentExecutionContext.TransportContext,
                            rules.Where(x => x.AgentPattern == @"__variables\*" || x.AgentPattern == @"**\_CI_ChangesetDetails.xml"),
                            workspaceCtx,
                            false);
                        _buildHelper.SyncWorkspaceToServer(
                            _agentExecutionContext.TransportContext,
                            rules.Where(x => x.AgentPattern != @"__variables\*" && x.AgentPattern != @"**\_CI_ChangesetDetails.xml"),
                            workspaceCtx,
                            _agentExecutionContext.LogWorkspaceFiles);

                        // The archives were built only for uploading, so they are deleted from the
                        // workspace once both passes have finished.
                        foreach (var fp in archiveFiles)
                        {
                            FileUtilities.DeleteFile(fp, 3, 10);
                        }
                    }
                }
                finally
                {
                    if (logWorkspaceFiles)
                    {
                        workspaceCtx.EndMessageGroup();
                    }
                }

                
                _log.Debug("Agent Build Runner", "Finished syncing files from the agent to the server.");

                msg = "Finished syncing files from the agent '" +
                    Environment.MachineName.ToLower() +
                    "' to the server '" +
                    AppConfig.Current.Endpoints.ServerHostName + "'.";
                workspaceCtx.LogMessage(MessageStatusType.Success, msg);
                // Ends the sync as successful and passes the flag set by the UNC path warning
                // above.
                workspaceCtx.EndSync(true, hasServerToAgentRule);

            }
            catch (Exception e)
            {
                // A sync failure overrides any earlier result with Error and ends the sync as
                // unsuccessful before moving to the Error state.
                _result = Result.Error;
                _errorMessage = "An error occurred while syncing files from the agent '" +
                    Environment.MachineName.ToLower() +
                    "' to the server '" +
                    AppConfig.Current.Endpoints.ServerHostName + "'. Details: " +
                    e.ToDetailedString() + ".";

                _log.Error("Agent Build Runner", _errorMessage);
                workspaceCtx.LogMessage(MessageStatusType.Error, _errorMessage);
                workspaceCtx.EndSync(false, false);

                return AgentBuildRunnerState.Error;
            }

            // A stop that arrived during syncing is reported as StopRequested even though the sync
            // finished.
            return _stopRequested
                ? AgentBuildRunnerState.StopRequested
                : AgentBuildRunnerState.Done;
        }


        /// <summary>
        /// Reports whatever _result holds, which may be Success, Failure, Error or one of the
        /// stop-by-action results set in OnExecuting.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnStageDone(Transition<AgentBuildRunnerState> inState)
        {
            _proxy.UpdateBuildStatus(_buildId, null, $"Stage done on agent '{Environment.MachineName.ToLower()}'.");

            _log.Debug("Agent Build Runner", "Calling back, stage done.");
            ReportStageExecutionComplete(_result, _errorMessage, _hasWarnings);

            return null;
        }

        /// <summary>
        /// Always reports Error, keeping any message and warnings flag gathered so far.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnStageError(Transition<AgentBuildRunnerState> inState)
        {
            _proxy.UpdateBuildStatus(_buildId, null, $"Stage error on agent '{Environment.MachineName.ToLower()}'.");

            _log.Debug("Agent Build Runner", "Calling back, stage error.");
            ReportStageExecutionComplete(Result.Error, _errorMessage, _hasWarnings);

            return null;
        }

        /// <summary>
        /// Reports StopRequested whichever phase was interrupted, along with any error message
        /// already recorded.
        /// </summary>
        private Nullable<AgentBuildRunnerState> OnStopRequested(Transition<AgentBuildRunnerState> inState)
        {
            _proxy.UpdateBuildStatus(_buildId, null, $"Stop requested on agent '{Environment.MachineName.ToLower()}'.");

            _log.Debug("Agent Build Runner", "Calling back, stage requested.");
            ReportStageExecutionComplete(Result.StopRequested, _errorMessage, _hasWarnings);

            return null;
        }

        private void ReportStageExecutionComplete(Result result, string errorMessage, bool hasWarnings)
        {
            // Report the stage completion at most once.
            if (_stageExecutionReported)
            {
                return;
            }

            // Set before the call, so a failing callback is not retried by the fallback in Start.
            _stageExecutionReported = true;
            _proxy.CompleteStageExecution(AsyncCallId, result, errorMessage, hasWarnings);
        }


        /// <summary>
        /// Must be called before Start, because Start returns at once unless _running is true and
        /// Stop waits on the event created here.
        /// </summary>
        public void PrepareToStart()
        {
            _log.Debug("Agent Build Runner", "Preparing to start.");

            _proxy.Start();
            _running = true;

            _executionWaitEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Runs the whole state machine on the calling thread and, in any case, releases the
        /// watchdog, drains and disposes the proxy, and wakes any Stop(true) caller.
        /// </summary>
        public void Start()
        {
            if (!_running)
            {
                return;
            }

            // The watchdog is told which thread to act on only once execution begins on it.
            _stopWatchdog.SetExecutionThread(Thread.CurrentThread);

            _log.Debug("Agent Build Runner", "Starting.");

            try
            {
                _sm.Execute(new Transition<AgentBuildRunnerState>(AgentBuildRunnerState.Starting, AgentBuildRunnerState.InitialisingWorkspace));
            }
            finally
            {
                // Cleared first, so ProcessPending and Stop stop using the proxy before it is
                // disposed below.
                _running = false;
                _stopWatchdog.Dispose();

                // Safety net: if the state machine exited without reporting the stage completion,
                // report it so the server is not left waiting.
                if (!_stageExecutionReported)
                {
                    _log.Warning("Agent Build Runner", "State machine exited without reporting stage completion - sending a completion callback so the server is not left waiting.");
                    // The fallback result is StopRequested when a stop was requested and Error
                    // otherwise; for example, an initialisation exception with no stop gives
                    // Error.
                    ReportStageExecutionComplete(_stopRequested ? Result.StopRequested : Result.Error, _errorMessage, _hasWarnings);
                }

                // Pending callbacks, including the completion report, are drained before the proxy
                // is disposed; a null proxy then tells Dispose this has already been done.
                _proxy.WaitForCompletion();
                _proxy.Dispose();
                _proxy = null;

                // Set last, so a Stop(true) caller only wakes once the proxy has been drained.
                _executionWaitEvent.Set();
            }
        }

        /// <summary>
        /// Lets the host pump queued proxy callbacks for this call id; it does nothing once the run
        /// has ended.
        /// </summary>
        public void ProcessPending()
        {
            if (_running)
            {
                _proxy.ProcessPending(AsyncCallId);
            }
        }

        /// <summary>
        /// Requests a stop through the shared flag and token, then arms the watchdog; with
        /// waitForCompletion it blocks until Start finishes, so it must not be called with true
        /// from the thread running Start.
        /// </summary>
        public void Stop(bool waitForCompletion)
        {
            if (!_running)
            {
                return;
            }

            // The flag is set before the null check, so handlers see the stop even after Dispose
            // has cleared the token source.
            _stopRequested = true;

            if (CancellationTokenSource == null)
            {
                return;
            }

            CancellationTokenSource.Cancel();

            // Armed only after cancelling, so the watchdog measures its grace period from the
            // moment the token was cancelled.
            _stopWatchdog.Arm();

            if (waitForCompletion)
            {
                _executionWaitEvent.WaitOne();
            }
        }

        /// <summary>
        /// Cancels a run still in progress, then drains and disposes the proxy and the token source
        /// unless Start already released the proxy.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_running)
                    {
                        // Handlers see the stop at their next check, while cancelling the token
                        // interrupts work that observes it.
                        _stopRequested = true;

                        if (CancellationTokenSource != null)
                        {
                            CancellationTokenSource.Cancel();
                        }
                    }

                    // Null after a finished Start, so the proxy is drained and disposed only once.
                    if (_proxy != null)
                    {
                        _proxy.WaitForCompletion();

                        _proxy.Dispose();
                        _proxy = null;
                    }
                    
                    // Cleared so a later Stop returns before calling Cancel on a disposed source.
                    if (CancellationTokenSource != null)
                    {
                        CancellationTokenSource.Dispose();
                        CancellationTokenSource = null;
                    }
                }

            }
            // Set whether or not disposing is true, so a second call does nothing.
            disposed = true;
        }

        /// <summary>
        /// Suppresses finalization after disposing managed resources, since the class has no
        /// finalizer work left to do.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
