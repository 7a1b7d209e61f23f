/*
 * Holds the server's in-memory state about agents: stage-to-agent reservations guarded by
 * _reservationLock, cached requirement results per stage and agent, and the stage executions
 * waiting on agents, keyed by call id. SelectBestAgent filters the cached agents through
 * IsAvailable and orders them, ReserveAgent rechecks the pick under the reservation lock and
 * records it, and ReleaseReservation undoes it. Execute starts the serialised action on the
 * reserved agent and waits on its Execution, which the callbacks CompleteInitialisation and
 * CompleteStageExecution signal; cancellation and StopBuild go through RequestStop. Every call to
 * an agent goes through CallAgent, which turns failures into a false result with a message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Services;
using Continua.Modules.Builds.Variables;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Plugins.DTO;
using Continua.Server.Utils;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using Continua.Shared.WCF.Client;
using Continua.Stepping.Common;
using Newtonsoft.Json;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// The server's side of its agents for the whole application: which agent each queued stage
    /// has reserved, the requirement results worked out while selecting, the stage executions
    /// running on agents (their completion comes back through AgentCallbackService), and the calls
    /// the server makes on an agent's IAgentService and IAgentExecutionService.
    /// </summary>
    internal class ServerAgentController : IServerAgentController
    {
        private const string LogName = "Agent Controller";
        /// <summary>
        /// Collectors are sent this many per call; for example, 45 collectors go in 3 calls of 20,
        /// 20 and 5.
        /// </summary>
        private const int CollectorBatchSize = 20;
        /// <summary>
        /// Minimum time between the running-state checks Execute makes while it waits for a stage
        /// to complete.
        /// </summary>
        private static readonly TimeSpan LivenessInterval = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Identity the service clients are created with for every call to an agent.
        /// </summary>
        private static readonly IIdentity ServerIdentity = new GenericIdentity("System", "Continua");

        /// <summary>
        /// One stage running on an agent, from the Execute call to its completion callback.
        /// </summary>
        private sealed class Execution
        {
            public Execution(int buildId, Guid stageId, IAgentInfo agent)
            {
                BuildId = buildId;
                StageId = stageId;
                Agent = agent;
            }

            public int BuildId { get; }
            public Guid StageId { get; }
            public IAgentInfo Agent { get; }
            /// <summary>
            /// Execute waits on Completed. Initialised is set by both callbacks, and Completed is
            /// set only by the stage-completion callback or by a stop request that could not reach
            /// the agent.
            /// </summary>
            public ManualResetEventSlim Initialised { get; } = new ManualResetEventSlim(false);
            public ManualResetEventSlim Completed { get; } = new ManualResetEventSlim(false);
            /// <summary>
            /// Stays Success unless CompleteInitialisation reports otherwise, because Execute reads
            /// it even when no initialisation callback arrived.
            /// </summary>
            public Result InitialisationResult { get; set; } = Result.Success;
            public Result Result { get; set; } = Result.Error;
            public string ErrorMessage { get; set; }
            public bool HasWarnings { get; set; }
            /// <summary>
            /// Set once a stop is asked for, so Execute does not repeat the request every second,
            /// and so a stage that then reports Success is returned as StopRequested.
            /// </summary>
            public bool StopRequested { get; set; }
        }

        /// <summary>
        /// Cached outcome of checking one stage's requirements against one agent, including the
        /// priority text the check produced.
        /// </summary>
        private sealed class RequirementsResult
        {
            public bool Met { get; set; }
            public IList<string> Messages { get; set; }
            public string Priority { get; set; }
        }

        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;
        private readonly object _reservationLock = new object();
        /// <summary>
        /// Stage id to agent id. The number of entries pointing at an agent is its load, which is
        /// compared with its concurrent stage limit and used to order candidates.
        /// </summary>
        private readonly Dictionary<Guid, Guid> _reservations = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Stage id to agent id to result. Once computed, a result is reused by later selection
        /// passes until one of the Remove methods drops it, so agent property changes are not seen
        /// before then.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, RequirementsResult>> _requirementsResults =
            new ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, RequirementsResult>>();
        /// <summary>
        /// Call id to running execution; an entry lives from just before the agent is asked to
        /// execute until Execute returns.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Execution> _executions = new ConcurrentDictionary<Guid, Execution>();
        /// <summary>
        /// System.Random is not thread-safe, so Order locks on this instance while shuffling.
        /// </summary>
        private readonly System.Random _random = new System.Random();

        public ServerAgentController(ISessionFactory sessionFactory, ILogger log)
        {
            _sessionFactory = sessionFactory;
            _log = log;
        }

        #region Communication

        public (bool wasSuccessful, string lastErrorMessage) SendKeysToAgent(RegisteredAgent agent)
        {
            // The agent's UpdateAgentKeys return value is discarded; success means only that the
            // call completed without an exception.
            var keys = JsonConvert.SerializeObject(new
            {
                k = EncryptionKeys.SymmetricEncryptionKey,
                h = EncryptionKeys.SymmetricEncryptionVector,
                v = Constants.ProductVersion.ToString()
            });
            return CallAgent<IAgentService, bool>(agent, service => service.UpdateAgentKeys(keys), "sending keys to");
        }

        public (bool wasSuccessful, string lastErrorMessage) CanCommunicateWithAgent(IAgentInfo agent, int numberOfRetries, Guid callId = default(Guid),
            TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null, TimeSpan? operationTimeout = null)
        {
            // At least one attempt is made even for a retry count of zero or less, with a 500 ms
            // pause between attempts but not after the last. For example, 3 gives up to 3 calls
            // and 2 pauses.
            var attempts = Math.Max(1, numberOfRetries);
            string lastError = null;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                // Only reachability matters here; the returned version is not used. The defaults
                // are 10 s to open, 10 s to send and 20 s for the operation.
                var (success, error) = CallAgent<IAgentService, string>(agent, service => service.CheckRunningState(callId).version, "checking",
                    openTimeout ?? TimeSpan.FromSeconds(10), sendTimeout ?? TimeSpan.FromSeconds(10), operationTimeout ?? TimeSpan.FromSeconds(20));
                if (success)
                    return (true, null);

                lastError = error;
                if (attempt < attempts)
                    Thread.Sleep(500);
            }

            // The text goes into a status message that is used as a format string.
            return (false, $"The agent did not answer at {GetHost(agent)}:{agent.Port} after {attempts} attempts: {lastError}".Replace("{", "(").Replace("}", ")"));
        }

        public bool SendPropertyCollectorsToAgent(RegisteredAgent agent, IEnumerable<Continua.Properties.PropertyCollector> collectors, string propertyCollectorsHash)
        {
            var collectionId = Guid.NewGuid();
            // Collectors that run on the server are not sent, and null collectors count as none.
            var dtos = collectors == null ? new List<PropertyCollectorDTO>() : collectors.Where(c => c.RunOn != PropertyCollectorRunOn.Server).Select(ToDTO).ToList();
            if (dtos.Count == 0)
            {
                // No collectors: the agent collects again with the ones it holds.
                return CallAgent<IAgentService, bool>(agent, service =>
                {
                    service.BatchUpdateCollectorsAndInitiateCollection(agent.Id, collectionId, null, 0, propertyCollectorsHash);
                    return true;
                }, "requesting property collection from").wasSuccessful;
            }

            // All batches share one collection id and the total count, so the agent can tell when
            // it holds the full set. For 45 collectors, index runs 0, 20 and 40. Sending stops at
            // the first failed batch.
            for (var index = 0; index < dtos.Count; index += CollectorBatchSize)
            {
                var batch = dtos.Skip(index).Take(CollectorBatchSize).ToList();
                var (success, _) = CallAgent<IAgentService, bool>(agent, service =>
                {
                    service.BatchUpdateCollectorsAndInitiateCollection(agent.Id, collectionId, batch, dtos.Count, propertyCollectorsHash);
                    return true;
                }, "sending property collectors to");
                if (!success)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The hash the agent reports for the collectors it holds, worked out the same way for the
        /// server's.
        /// </summary>
        internal static string GetCollectorsHash(IEnumerable<Continua.Properties.PropertyCollector> collectors)
        {
            // Ordering by id makes the hash independent of input order; each collector's JSON is
            // joined with newlines and hashed with SHA-256, giving upper-case hex with the dashes
            // removed.
            var text = string.Join("\n", collectors.Where(c => c.RunOn != PropertyCollectorRunOn.Server).Select(ToDTO)
                .OrderBy(c => c.Id).Select(c => c.ToJson()));
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
            }
        }

        private static PropertyCollectorDTO ToDTO(Continua.Properties.PropertyCollector collector)
        {
            // The plug-in name falls back to the plug-in's type name when no description is found.
            var manager = new PlugInManager<PropertyCollectorPlugIn>();
            var description = manager.GetPlugInDescriptionFromInstance(collector.PlugIn);
            var properties = manager.GetPlugInPropertiesFromInstance(collector.PlugIn, null, true)
                .Select(p => new PlugInPropertyDTO(p.Key, p.Value)).ToList();
            return new PropertyCollectorDTO(collector.Namespace, collector.PlugIn.GetPropertyNames().ToList(), collector.Description,
                new PlugInDTO(description?.Name ?? collector.PlugIn.GetType().Name, properties))
            {
                Id = collector.Id,
                RunOn = collector.RunOn,
                UserCreated = collector.UserCreated
            };
        }

        #endregion

        #region Selection and reservation

        /// <summary>
        /// Returns null with no messages when the build is on the cancel queue, checked before and
        /// between agents. Each unavailable agent's reasons are gathered into errMessages, so an
        /// empty result can be explained.
        /// </summary>
        public CachedAgent SelectBestAgent(ISession session, Stage stage, Func<int, bool> checkIfBuildIsOnCancelQueue, bool randomiseAgentOrder, out IList<string> errMessages)
        {
            errMessages = new List<string>();
            var build = stage.Build;
            if (checkIfBuildIsOnCancelQueue(build.Id))
                return null;

            var manager = session.Resolve<IServerAgentManager>();
            var agents = manager.GetCachedAgents();
            if (agents.Count == 0)
            {
                errMessages.Add("No agents are registered with the server.");
                return null;
            }

            // Built once per call and shared by every agent check.
            var requirements = GetRequirements(stage);
            var candidates = new List<CachedAgent>();
            foreach (var agent in agents)
            {
                if (checkIfBuildIsOnCancelQueue(build.Id))
                    return null;

                if (IsAvailable(manager, agent, stage, requirements))
                    candidates.Add(agent);
                else
                    foreach (var message in agent.AvailabilityMessages)
                        errMessages.Add(message);
            }

            return Order(candidates, stage.StageDefinition, randomiseAgentOrder).FirstOrDefault();
        }

        public CachedAgent ReserveAgent(ISession session, CachedAgent selectedAgent, Stage stage, Func<int, bool> checkIfBuildIsOnCancelQueue,
            bool randomiseAgentOrder, out IList<string> errMessages)
        {
            errMessages = new List<string>();
            // The whole reservation runs under the lock, so two stages cannot both count the same
            // free slot on an agent.
            lock (_reservationLock)
            {
                if (checkIfBuildIsOnCancelQueue(stage.Build.Id))
                    return null;

                // The pick may have been taken by another stage since it was selected.
                var manager = session.Resolve<IServerAgentManager>();
                // Re-reads the cached agent by id so the availability check sees its current
                // state, not the one captured at selection.
                var agent = selectedAgent == null ? null : manager.GetCachedAgents().FirstOrDefault(a => a.Id == selectedAgent.Id);
                if (agent == null || !IsAvailable(manager, agent, stage, GetRequirements(stage)))
                {
                    // Falls back to a full new selection; its error messages replace the empty
                    // list.
                    agent = SelectBestAgent(session, stage, checkIfBuildIsOnCancelQueue, randomiseAgentOrder, out errMessages);
                    if (agent == null)
                        return null;
                }

                // A stage holds at most one reservation; reserving again overwrites its previous
                // agent.
                _reservations[stage.Id] = agent.Id;
                _log.Debug(LogName, "Agent '{0}' reserved for stage '{1}' of build {2}", agent.Hostname, stage.Name, stage.Build.Id);
                return agent;
            }
        }

        public void ReleaseReservation(Guid stageId)
        {
            lock (_reservationLock)
            {
                _reservations.Remove(stageId);
            }
        }

        public void RemoveValidRequirementsResults(Guid stageId)
        {
            // Forces requirements to be checked again the next time this stage is placed.
            _requirementsResults.TryRemove(stageId, out _);
        }

        public void RemoveAllValidRequirementsResults()
        {
            _requirementsResults.Clear();
        }

        public void ReleaseSharedResourceAndVariableLocks(Stage stage)
        {
            var buildId = stage.Build.Id;
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                // Each release has its own try block, so a failure releasing variable locks still
                // lets shared resource locks be released; failures are only logged.
                try
                {
                    session.Resolve<IVariableController>().ReleaseLocks(buildId, stage.Id);
                }
                catch (Exception ex)
                {
                    _log.Error(LogName, "An error occurred while releasing variable locks for stage '{0}' of build {1}. {2}", stage.Name, buildId, ex.ToDetailedString());
                }

                try
                {
                    session.Resolve<ISharedResourceLockController>().ReleaseLocks(buildId, stage.Id);
                }
                catch (Exception ex)
                {
                    _log.Error(LogName, "An error occurred while releasing shared resource locks for stage '{0}' of build {1}. {2}", stage.Name, buildId, ex.ToDetailedString());
                }
            }
        }

        private static List<Shared.Expressions.Expression> GetRequirements(Stage stage)
        {
            // Stage-specific requirements are added to those of the stage definition, and both are
            // checked.
            var requirements = stage.StageDefinition.GetAllRequirements();
            if (stage.Requirements != null)
                requirements.AddRange(stage.Requirements);
            return requirements;
        }

        /// <summary>
        /// Whether the agent can take the stage now; when not, the agent's availability messages
        /// say why.
        /// </summary>
        private bool IsAvailable(IServerAgentManager manager, CachedAgent agent, Stage stage, List<Shared.Expressions.Expression> requirements)
        {
            // Cleared first so reasons left from checking this agent for another stage do not leak
            // into this result.
            agent.ClearAvailabilityMessages();
            var status = agent.Status;
            // A limit of zero or less is treated as 1.
            var limit = Math.Max(1, agent.ConcurrentStageLimit);
            int running;
            lock (_reservationLock)
            {
                // The stage's own reservation is excluded, so rechecking an agent already reserved
                // for it does not count it twice. With a limit of 2 and one other stage reserved
                // on the agent, running is 1 and the agent stays available.
                running = _reservations.Count(r => r.Value == agent.Id && r.Key != stage.Id);
            }

            // Checks run in this order, and only the first failing reason is recorded.
            if (!agent.IsAuthorized)
                agent.SetToUnavailable("Agent is not authorised.");
            else if (status.HasFlag(AgentStatus.Offline))
                agent.SetToUnavailable("Agent is offline.");
            else if (!agent.Licensed)
                agent.SetToUnavailable("Agent is not licensed: agents that are not on the server need a licence for more than one concurrent build.");
            else if (!agent.PropertiesCollected)
                agent.SetToUnavailable("Agent properties have not been collected yet.");
            else if (running >= limit)
                agent.SetToUnavailable($"Agent is running {running} stages, its concurrent stage limit.");
            else
            {
                // The requirements check, which reads the agent's properties, runs only when no
                // cached result exists for this stage and agent.
                var results = _requirementsResults.GetOrAdd(stage.Id, id => new ConcurrentDictionary<Guid, RequirementsResult>());
                var result = results.GetOrAdd(agent.Id, id =>
                {
                    var properties = Mapping<AgentProperty, PropertyDTO>.Map(manager.GetAgentProperties(agent.Id));
                    var met = manager.CheckRequirements(agent, properties, requirements, stage.StageDefinition.AgentPriorityExpression, stage.Build,
                        out var messages, out var priority);
                    return new RequirementsResult { Met = met, Messages = messages, Priority = priority };
                });

                if (!result.Met)
                    agent.SetToUnavailable(result.Messages);
                else
                {
                    // The priority is stored on the agent so Order can rank candidates by it.
                    agent.Priority = result.Priority;
                    agent.AvailableForStage = true;
                }
            }

            return agent.AvailableForStage;
        }

        /// <summary>
        /// The least busy agents first; with a priority expression, the highest priority first
        /// (lowest when reversed), ahead of load when priority overrides capacity.
        /// </summary>
        private IEnumerable<CachedAgent> Order(List<CachedAgent> candidates, StageDefinition stageDefinition, bool randomise)
        {
            // Shuffling first spreads work across equal agents: the later sorts are stable, so
            // agents tied on load and priority keep the shuffled order.
            IEnumerable<CachedAgent> agents = candidates;
            if (randomise)
            {
                lock (_random)
                {
                    agents = candidates.OrderBy(a => _random.Next()).ToList();
                }
            }

            // Counts every reservation on the agent, evaluated when the ordering is enumerated.
            Func<CachedAgent, int> load = a =>
            {
                lock (_reservationLock)
                {
                    return _reservations.Count(r => r.Value == a.Id);
                }
            };

            if (string.IsNullOrWhiteSpace(stageDefinition.AgentPriorityExpression))
                return agents.OrderBy(load);

            // A priority that does not parse as a number becomes double.MinValue.
            Func<CachedAgent, double> priority = a => double.TryParse(a.Priority, out var value) ? value : double.MinValue;
            Func<CachedAgent, double> ranked = a => stageDefinition.ReversePriorityOrder ? -priority(a) : priority(a);
            // For example, with priorities 5 and 2 and loads 1 and 0, PriorityOverridesCapacity
            // picks the priority-5 agent; otherwise the idle priority-2 agent comes first.
            return stageDefinition.PriorityOverridesCapacity
                ? agents.OrderByDescending(ranked).ThenBy(load)
                : agents.OrderBy(load).ThenByDescending(ranked);
        }

        #endregion

        #region Execution

        public Result Execute(ISession session, CancellationToken cancellationToken, Stepping.Common.Action action, Stage stage, BuildLogWriter log,
            out string errorMessage, out Result initWorkspaceResult, out string agentHostName)
        {
            var agent = stage.ReservedAgent;
            agentHostName = agent?.Hostname;
            initWorkspaceResult = Result.Error;
            if (agent == null)
            {
                errorMessage = $"No agent has been reserved for stage '{stage.Name}'.";
                return Result.Error;
            }

            var callId = Guid.NewGuid();
            var execution = new Execution(stage.Build.Id, stage.Id, agent);
            // The execution and the log are registered before the agent is called, so callbacks
            // that arrive straight away find them.
            _executions[callId] = execution;
            AgentCallbackService.RegisterLog(callId, log);
            try
            {
                var context = CreateExecutionContext(session, stage, agent);
                var actionJson = ActionSerializer.Serialize(action);
                var (started, error) = CallAgent<IAgentExecutionService, bool>(agent, service =>
                {
                    service.Execute(callId, actionJson, context);
                    return true;
                }, "starting stage '" + stage.Name + "' on");
                if (!started)
                {
                    errorMessage = error;
                    return Result.Error;
                }

                _log.Debug(LogName, "Stage '{0}' of build {1} is executing on agent '{2}' with call id {3}", stage.Name, execution.BuildId, agent.Hostname, callId);
                var lastCheck = DateTime.UtcNow;
                // Wakes every second to pass on cancellation, and checks liveness only once per
                // LivenessInterval.
                while (!execution.Completed.Wait(TimeSpan.FromSeconds(1)))
                {
                    if (cancellationToken.IsCancellationRequested && !execution.StopRequested)
                        RequestStop(callId, execution);

                    if (DateTime.UtcNow - lastCheck < LivenessInterval)
                        continue;

                    lastCheck = DateTime.UtcNow;
                    var stillExecuting = false;
                    // stillExecuting stays false when the call fails, so an unreachable agent and
                    // one that no longer holds the call are treated alike.
                    var (reached, reason) = CallAgent<IAgentService, bool>(agent, service => stillExecuting = !service.CheckRunningState(callId).callCompleted, "checking");
                    // The agent answers whether it still holds the call; one it lost never completes.
                    if (!reached || !stillExecuting)
                    {
                        // The 5-second grace lets a completion callback that is already on its way
                        // arrive before contact is declared lost.
                        if (execution.Completed.Wait(TimeSpan.FromSeconds(5)))
                            break;
                        errorMessage = $"Lost contact with agent '{agent.Hostname}' while it was executing stage '{stage.Name}'. {reason}";
                        initWorkspaceResult = execution.InitialisationResult;
                        return Result.Error;
                    }
                }

                initWorkspaceResult = execution.InitialisationResult;
                errorMessage = execution.ErrorMessage;
                if (execution.Result == Result.Success && execution.HasWarnings)
                    log.OnMessage(new Message(MessageStatusType.Warning, $"Stage '{stage.Name}' completed with warnings."));
                // A stage that was asked to stop but still reports Success is returned as
                // StopRequested; any other result is returned as the agent reported it.
                return execution.StopRequested && execution.Result == Result.Success ? Result.StopRequested : execution.Result;
            }
            catch (Exception ex)
            {
                errorMessage = $"An error occurred while executing stage '{stage.Name}' on agent '{agent.Hostname}': {ex.Message}";
                _log.Error(LogName, "{0} {1}", errorMessage, ex.ToDetailedString());
                return Result.Error;
            }
            finally
            {
                // Once the execution is removed, later callbacks for this call id find nothing and
                // only log a warning.
                AgentCallbackService.DeregisterLog(callId);
                _executions.TryRemove(callId, out _);
            }
        }

        public void CompleteStageExecution(Guid asyncCallId, Result result, string errorMessage, bool hasWarnings)
        {
            if (!_executions.TryGetValue(asyncCallId, out var execution))
            {
                _log.Warning(LogName, "Stage execution with call id {0} completed, but the server is not waiting for it", asyncCallId);
                return;
            }

            execution.Result = result;
            execution.ErrorMessage = errorMessage;
            execution.HasWarnings = hasWarnings;
            // Initialised is set as well, so anything waiting for initialisation is released even
            // if the initialisation callback never arrived.
            execution.Initialised.Set();
            execution.Completed.Set();
        }

        public void CompleteInitialisation(Guid asyncCallId, Result result, string errorMessage)
        {
            if (!_executions.TryGetValue(asyncCallId, out var execution))
            {
                _log.Warning(LogName, "Workspace initialisation with call id {0} completed, but the server is not waiting for it", asyncCallId);
                return;
            }

            // The error message is kept only on failure, and Completed is not set, so Execute
            // keeps waiting for the stage result.
            execution.InitialisationResult = result;
            if (result != Result.Success)
                execution.ErrorMessage = errorMessage;
            execution.Initialised.Set();
        }

        public void StopBuild(int buildId)
        {
            // A snapshot is taken so the dictionary can change while stops are sent.
            foreach (var pair in _executions.Where(e => e.Value.BuildId == buildId).ToList())
                RequestStop(pair.Key, pair.Value);
        }

        private void RequestStop(Guid callId, Execution execution)
        {
            // Set before the call so Execute does not ask again while this request is in progress.
            execution.StopRequested = true;
            var (stopped, error) = CallAgent<IAgentExecutionService, bool>(execution.Agent, service =>
            {
                service.Stop(callId);
                return true;
            }, "stopping a stage on");
            if (!stopped)
            {
                // An agent that cannot be told to stop will not report back either.
                execution.Result = Result.StopRequested;
                execution.ErrorMessage = error;
                execution.Completed.Set();
            }
        }

        private AgentExecutionContextDTO CreateExecutionContext(ISession session, Stage stage, RegisteredAgent agent)
        {
            var build = stage.Build;
            var definition = stage.StageDefinition;
            var serverInfo = session.Resolve<IServerInfo>();
            var manager = session.Resolve<IServerAgentManager>();
            // Null workspace rule text is treated as empty, and rules that fail to parse as valid
            // are dropped. UseSSH is true when SSH is forced, or when UNC is unavailable and SSH
            // is available, because && binds tighter than ||. For example, ForceSSH false, UNC
            // false and SSH true gives SSH.
            var context = new AgentExecutionContextDTO
            {
                Build = Mapping<Build, BuildDTO>.Map(build),
                Configuration = Mapping<Configuration, ConfigurationDTO>.Map(build.Configuration),
                Project = Mapping<Project, ProjectDTO>.Map(build.Configuration.Project),
                BuildRepositories = Mapping<BuildRepository, BuildRepositoryDTO>.Map(build.BuildRepositories),
                Stage = Mapping<Stage, StageDTO>.Map(stage),
                AgentProperties = Mapping<AgentProperty, PropertyDTO>.Map(manager.GetAgentProperties(agent.Id)),
                WorkspaceRules = Mapping<WorkspaceRule, WorkspaceRuleDTO>.Map(WorkspaceRule.Parse(definition.WorkspaceRules ?? string.Empty).Where(r => r.IsValid)),
                WorkspaceRepositoryRules = Mapping<WorkspaceRule, WorkspaceRuleDTO>.Map(WorkspaceRule.Parse(definition.WorkspaceRepositoryRules ?? string.Empty, true).Where(r => r.IsValid)),
                LogWorkspaceFiles = definition.LogWorkspaceFiles,
                LogRepositoryFiles = definition.LogRepositoryFiles,
                RegisterArtifactsForResults = definition.RegisterArtifactsForResults,
                ErrorMessagePatterns = new List<MessagePattern>(),
                WarningMessagePatterns = new List<MessagePattern>(),
                HostUrl = serverInfo.HostUrl,
                HostName = serverInfo.HostName,
                ServerTimeOffset = 0,
                TransportContext = new TransportContextDTO
                {
                    UncPath = BuildConstants.DataSharePath,
                    UseSSH = agent.ForceSSH || !agent.UNCAvailable && agent.SSHAvailable,
                    LocalAgent = new CachedAgent(agent).IsLocal,
                    CloneTimeoutInSeconds = serverInfo.RepoCacheCloneTimeoutInSeconds,
                    PullTimeoutInSeconds = serverInfo.RepoCachePullTimeoutInSeconds,
                    ExportTimeoutInSeconds = serverInfo.RepoCacheExportTimeoutInSeconds
                }
            };
            return context;
        }

        #endregion

        #region Workspaces and caches

        public void DeleteRepositoryCache(Guid repositoryId) => throw new NotSupportedException();

        /// <summary>
        /// Asks each agent that ran a stage of the builds to delete their workspaces (the agent
        /// deletes them in the background); an agent that cannot be reached fails the call.
        /// </summary>
        public void DeleteWorkspaces(List<int> buildIds)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                // Only stages that had an agent reserved are included; they are grouped by agent,
                // so each agent gets one call with its distinct build ids.
                var stages = session.Database.Query<Stage>().Where(s => buildIds.Contains(s.Build.Id) && s.ReservedAgent != null).ToList();
                var errors = new List<string>();
                foreach (var agentStages in stages.GroupBy(s => s.ReservedAgent.Id))
                {
                    var ids = agentStages.Select(s => s.Build.Id).Distinct().ToList();
                    var (success, error) = CallAgent<IAgentService, bool>(agentStages.First().ReservedAgent, service => { service.DeleteWorkspaces(ids); return true; },
                        "deleting workspaces on");
                    if (!success)
                        errors.Add(error);
                }
                // Every agent is tried before the collected errors are thrown together as one
                // ServiceException.
                if (errors.Count > 0)
                    throw new ServiceException(string.Join(Environment.NewLine, errors));
            }
        }

        public AgentWorkspaceCleanupStatus GetWorkspaceCleanupStatus(int buildId) => throw new NotSupportedException();

        public void DeleteWorkspace(Build build, bool waitForCompletion = false) => throw new NotSupportedException();

        #endregion

        #region Calls

        private static string GetHost(IAgentInfo agent)
        {
            // The configured address is used when set; otherwise the agent's hostname.
            return string.IsNullOrEmpty(agent.Address) ? agent.Hostname : agent.Address;
        }

        /// <summary>
        /// One call on one of the agent's services (the agent's port). Any failure to reach the
        /// agent or of the call itself is the agent's communication error: it is logged and
        /// comes back as the error message, never as an exception.
        /// </summary>
        private (bool wasSuccessful, string lastErrorMessage) CallAgent<TService, TResult>(IAgentInfo agent, Func<TService, TResult> call, string what,
            TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null, TimeSpan? operationTimeout = null)
            where TService : class
        {
            try
            {
                // A client is created and disposed for each call. The call's return value is
                // discarded, so callers that need data capture it in the lambda, as the
                // running-state check in Execute does.
                using (var client = ServiceClientFactory<TService>.CreateIPClientWithCachedFactory(ServerIdentity, GetHost(agent), agent.Port, true,
                           openTimeout, sendTimeout, operationTimeout))
                {
                    call(client.Proxy);
                }
                return (true, null);
            }
            catch (Exception ex)
            {
                // The exception's type name and message become the error text returned to the
                // caller.
                var message = $"{ex.GetType().Name}: {ex.Message}";
                _log.Debug(LogName, "Communication error {0} agent '{1}' at {2}:{3}. {4}", what, agent.Hostname, GetHost(agent), agent.Port, message);
                return (false, message);
            }
        }

        #endregion
    }
}
