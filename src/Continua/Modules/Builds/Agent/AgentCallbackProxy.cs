/*
 * Relays an agent's reports and requests to the server's IAgentCallbackService over one shared
 * client, in two ways. Notification-style calls (messages, metrics, action and execution events,
 * code coverage, agent errors, and completions whose result is not Failure) are wrapped as
 * QueueItem closures on _callQueue and sent in order by Monitor on the background thread. An item
 * leaves the queue only after its call succeeds, so a failed send is retried on a later pass.
 * Calls that need an answer are made at once, and any exception becomes a failed result object.
 * Every use of _service runs inside _servicelock, with CreateService called first so a broken
 * client is replaced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Application;
using Continua.Shared.Configuration;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.WCF.Client;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Agent
{
	/// <summary>
	/// Combines the background polling loop inherited from BackgroundMonitor with a client-side
	/// implementation of the callback contract. Callers on build threads can keep reporting while
	/// the server is briefly unreachable.
	/// </summary>
	internal class AgentCallbackProxy : BackgroundMonitor, IAgentCallbackService, IAgentCallbackProxy
	{
		/// <summary>
		/// Guards every read, replacement and use of _service, so queued and direct calls never
		/// share the client at the same moment. Without it, one thread could dispose the client
		/// while another is mid-call.
		/// </summary>
		private readonly object _servicelock = new object();
		/// <summary>
		/// Set at the end of every Monitor pass, whether the queue drained or a call failed.
		/// WaitForCompletion uses it to re-check the queue after each pass instead of spinning.
		/// Being auto-reset, each Set releases a single waiter.
		/// </summary>
		private readonly AutoResetEvent _doneEvent =  new AutoResetEvent(false);
		/// <summary>
		/// Created lazily by CreateService and set back to null whenever it is disposed after a
		/// failure. A null here simply means the next call builds a new client.
		/// </summary>
		private IServiceClient<IAgentCallbackService> _service;
        /// <summary>
        /// FIFO list of deferred calls. Items are peeked, sent, and only then dequeued, so the head
        /// stays in place until the server accepts it. The failure-path completions can empty it.
        /// </summary>
        private readonly ConcurrentQueue<QueueItem> _callQueue;

        public AgentCallbackProxy(ILogger log) : base(log)
        {
            // Sets the base monitor's SleepTime to 10000. Each enqueuing method also calls
            // ForcePoll, so queued work does not have to wait for that interval.
            SleepTime = 10000;
            _callQueue = new ConcurrentQueue<QueueItem>();
        }

        public override string Name => "Agent Callback Proxy";

        /// <summary>
        /// Hands off to the inherited OnApplicationStarting, which begins the background work that
        /// runs Monitor.
        /// </summary>
        public void Start()
        {
            OnApplicationStarting();
        }

        /// <summary>
        /// Blocks until a Monitor pass ends with nothing left on the queue, then stops the monitor.
        /// An empty queue returns at once. If a pass ends with items still queued (a failed send),
        /// the loop waits for the next pass and checks again.
        /// </summary>
        public void WaitForCompletion()
        {
	        while (_callQueue.Any()) _doneEvent.WaitOne();

	        OnApplicationStopping();
        }

        /// <summary>
        /// One pass over the queue, sending items in arrival order until the queue is empty or a
        /// call throws.
        /// </summary>
        protected override void Monitor()
        {
            _log.Debug("AgentCallbackProxy", "Monitoring call queue. There are {0} items on queue.", _callQueue.Count);

            QueueItem item = null;
            // TryPeek rather than TryDequeue keeps the item on the queue while it is being sent. A
            // failure therefore leaves it at the head for the next pass, and later items never
            // overtake it.
            while (_callQueue.TryPeek(out item))
            {
                try
                {
                    // Held across client creation and the call, so direct methods such as
                    // UpdateServerVariable wait for this send to finish before touching the
                    // client.
                    lock (_servicelock)
                    {
                        var start = DateTime.Now;
                        CreateService();

                        // The closure receives the current client rather than capturing one. Items
                        // queued before a reconnect therefore use whichever client exists when
                        // they are finally sent.
                        item.Action.Invoke(_service);

                        // The time includes any client creation in CreateService. For example, a
                        // call starting at 10 seconds and finishing at 75 seconds measures 65,
                        // which is over 60, so a warning is logged. The item is still treated as
                        // sent.
                        if ((DateTime.Now - start).TotalSeconds > 60)
                        {
                            _log.Warning("AgentCallbackProxy", "Calling service for {0} method took more than 60 seconds.  This could be due to a large load on the server - try moving local agents to a separate server.", item.MethodName);
                        }
                    }

                    // Only reached after a successful Invoke, so the item removed here is the one
                    // just sent. Clearing item afterwards means the catch never reports a stale
                    // name.
                    _callQueue.TryDequeue(out item);
                    item = null;
                }
                catch (Exception ex)
                {
                    // The client is not disposed here. On the next pass, CreateService checks its
                    // State and replaces it if it is no longer Opened or Opening.
                    _log.Warning("AgentCallbackProxy", "A call to '{0}' from the agent to the server failed, it will be re-tried again after the connection has been re-established. \n{1}", item == null ? "(null)" : item.MethodName, ex.Message);

                    // The one-second pause plus the break end this pass after the first failure.
                    // The rest of the queue keeps its order and waits for a later pass.
                    Thread.Sleep(1000);
                    break;
                }
            }

            _log.Debug("AgentCallbackProxy", "Finished monitoring call queue");
            // Signalled even when the pass stopped on a failure, so WaitForCompletion wakes, sees
            // items remain, and waits again.
            _doneEvent.Set();
        }

        /// <summary>
        /// Callers must hold _servicelock. Any existing client whose State is neither Opened nor
        /// Opening, such as Faulted or Closed, is disposed and replaced. An open client is reused
        /// as is.
        /// </summary>
        private void CreateService()
        {
	        if (_service != null && (_service.State != CommunicationState.Opened && _service.State != CommunicationState.Opening))
	        {
		        _service.Dispose();
		        _service = null;
	        }

	        // Only the configured ServerHostName and ServerPort decide the transport, and both are
	        // read again on every creation.
	        if (_service == null)
	        {
		        _log.Debug("AgentCallbackProxy", "Creating Agent Callback service");
		
		        // If server is running on machine make sure we go via name pipes otherwise it has issues
		        if (string.Equals(AppConfig.Current.Endpoints.ServerHostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
		            string.Equals(AppConfig.Current.Endpoints.ServerHostName, "localhost", StringComparison.OrdinalIgnoreCase))
		        {
			        _log.Debug("AgentCallbackProxy", "Creating Agent Callback service, Create IP Client. Hostname: '{0}', No port specified.", AppConfig.Current.Endpoints.ServerHostName);
			        // Chosen when ServerHostName equals this machine's name or "localhost",
			        // compared ignoring case. For example, "LOCALHOST" takes this branch. No port
			        // is passed to this factory method.
			        _service = ServiceClientFactory<IAgentCallbackService>.CreateClientWithCachedFactory(new AgentSystemIdentity(), AppConfig.Current.Endpoints.ServerHostName);
		        }
		        else
		        {
			        _log.Debug("AgentCallbackProxy", "Creating Agent Callback service, Create IP Client. Hostname: '{0}', Port: '{1}'.", AppConfig.Current.Endpoints.ServerHostName, AppConfig.Current.Endpoints.ServerPort);
			        // Any other host name, including an IP address of this same machine, goes
			        // through the IP client with the configured ServerPort.
			        _service = ServiceClientFactory<IAgentCallbackService>.CreateIPClientWithCachedFactory(new AgentSystemIdentity(), AppConfig.Current.Endpoints.ServerHostName, AppConfig.Current.Endpoints.ServerPort);
		        }
	        }
        }

        /// <summary>
        /// Fills in this machine's name and the agent's own configured port, then queues the call
        /// like the three-argument overload.
        /// </summary>
        public void LogAgentError(string message)
        {
            LogAgentError(Environment.MachineName, AppConfig.Current.Endpoints.Port, message);
        }

        /// <summary>
        /// The client is disposed under the lock so a send in progress finishes first. Only then
        /// are the wait handle and base resources released.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
	        if (disposing)
	        {
		        lock (_servicelock)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }
		        }
		        // Disposing the event while WaitForCompletion is still waiting on it would make
		        // its WaitOne throw, so shutdown should finish waiting first.
		        _doneEvent.Dispose();
	        }

	        base.Dispose(disposing);
        }

        /// <summary>
        /// Made directly rather than queued, because the caller needs the server's result. The lock
        /// means this call waits for any queued send in progress. Queued items still waiting are
        /// not sent first, so this request can reach the server ahead of earlier queued
        /// notifications.
        /// </summary>
        public ServerActionWithLockResult UpdateServerVariable(int buildId, string variableName, string value, bool appendOrIncrement, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, string maskedValue = null, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = null)
		{
			lock (_servicelock)
			{
				try
				{
					var start = DateTime.Now;
					// May build a new client, and any exception from doing so is caught below like
					// a failed call.
					CreateService();

					var result = _service.Proxy.UpdateServerVariable(buildId, variableName, value,
						appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, maskedValue, skipIfNotDefined, lockVariableForWriting, releaseStageId);

					// The same 60-second threshold used for queued calls. Only a warning is
					// logged, and the result is still returned.
					if ((DateTime.Now - start).TotalSeconds > 60)
					{
						_log.Warning("AgentCallbackProxy", "Calling service to update server variable took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
					}

					return result;

				}
				catch (Exception ex)
				{
					// The broken client is dropped so the next call of any kind builds a fresh one
					// instead of reusing a faulted channel.
					if (_service != null)
					{
						_service.Dispose();
						_service = null;
					}

					// ToDetailedString is used here, so the message carries more than ex.Message.
					// That text is both logged and returned to the caller.
					var str = "A call from the agent to the server to update server variable failed: " + ex.ToDetailedString();

					_log.Error("AgentCallbackProxy", str);
					// Failure is reported through the result rather than an exception. Callers
					// must check the result, which is built with false, plus its single error
					// message.
					return new ServerActionWithLockResult(false)
					{
						Messages = { new Message(MessageStatusType.Error, str, true) }
					};
				}
			}
		}

		/// <summary>
		/// Same direct pattern as UpdateServerVariable. The server's result is returned unchanged
		/// on success; on any exception the client is discarded and a failed
		/// ServerActionWithLockResult comes back.
		/// </summary>
		public ServerActionWithLockResult LoadServerVariable(int buildId, string variableName, bool expandExpressions, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = null)
		{
			lock (_servicelock)
			{
				try
				{
					var start = DateTime.Now;
					CreateService();

					var result = _service.Proxy.LoadServerVariable(buildId, variableName, expandExpressions, skipIfNotDefined, lockVariableForWriting, releaseStageId);

					if ((DateTime.Now - start).TotalSeconds > 60)
					{
						_log.Warning("AgentCallbackProxy", "Calling service to load server variable took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
					}

					return result;

				}
				catch (Exception ex)
				{
					if (_service != null)
					{
						_service.Dispose();
						_service = null;
					}

					var str = "A call from the agent to the server to load server variable failed: " + ex.ToDetailedString();

					_log.Error("AgentCallbackProxy", str);
					return new ServerActionWithLockResult(false)
					{
						Messages = { new Message(MessageStatusType.Error, str, true) }
					};
				}
			}
		}

		/// <summary>
		/// Direct call with the same error handling as the other server-variable methods, so a lock
		/// request never throws to the caller.
		/// </summary>
		public ServerActionWithLockResult AcquireServerVariableLock(int buildId, string variableName, bool skipIfNotDefined = false, Guid? releaseStageId = null)
		{
			lock (_servicelock)
			{
				try
				{
					var start = DateTime.Now;
					CreateService();

					var result = _service.Proxy.AcquireServerVariableLock(buildId, variableName, skipIfNotDefined, releaseStageId);

					if ((DateTime.Now - start).TotalSeconds > 60)
					{
						_log.Warning("AgentCallbackProxy", "Calling service to acquire server variable lock took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
					}

					return result;

				}
				catch (Exception ex)
				{
					if (_service != null)
					{
						_service.Dispose();
						_service = null;
					}

					var str = "A call from the agent to the server to server variable lock failed: " + ex.ToDetailedString();

					_log.Error("AgentCallbackProxy", str);
					return new ServerActionWithLockResult(false)
					{
						Messages = { new Message(MessageStatusType.Error, str, true) }
					};
				}
			}
		}

        /// <summary>
        /// A Failure result is sent straight away, but only after emptying the queue. Any other
        /// result is queued behind earlier notifications so it arrives after them.
        /// </summary>
        public void CompleteWorkspaceInitialisation(Guid asyncCallId, Result result, string errorMessage)
        {
            // On the Failure path, everything still waiting on the queue is thrown away before
            // this completion goes out.
            if (result == Result.Failure)
            {
                lock (_servicelock)
                {
                    try
                    {
                        var start = DateTime.Now;
                        CreateService();

                        // Clearing happens after CreateService. If creating the client throws, the
                        // queue is left intact and the retry item below is added at its end.
                        while (!_callQueue.IsEmpty)
                        {
                            _callQueue.TryDequeue(out var _);
                        }

                        // Sent while still holding the lock, so Monitor cannot slip a queued item
                        // in between the clearing and this call.
                        _service.Proxy.CompleteWorkspaceInitialisation(asyncCallId, result, errorMessage);

                        if ((DateTime.Now - start).TotalSeconds > 60)
                        {
                            _log.Warning("AgentCallbackProxy", "Calling service to complete workspace initialisation took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        if (_service != null)
                        {
                            _service.Dispose();
                            _service = null;
                        }

                        // The failed completion is queued, so the monitor sends it again once the
                        // connection is back.
                        _callQueue.Enqueue(new QueueItem(
                            (service) => service.Proxy.CompleteWorkspaceInitialisation(asyncCallId, result, errorMessage),
                            nameof(IAgentCallbackService.CompleteWorkspaceInitialisation)));
                        _log.Warning("AgentCallbackProxy", "A call from the agent to the server to complete workspace initialisation failed, it will be re-tried again after the connection has been re-established. \n{0}", ex.Message);
                        return;
                    }
                }
            }

            // Any non-Failure result is queued after everything already queued, preserving order
            // with earlier messages for the same call.
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.CompleteWorkspaceInitialisation(asyncCallId, result, errorMessage),
                nameof(IAgentCallbackService.CompleteWorkspaceInitialisation)));
            ForcePoll();
        }

        /// <summary>
        /// Mirrors CompleteWorkspaceInitialisation. A Failure result clears the queue and is sent
        /// at once, or queued for retry if that send throws. Every other result is queued in order.
        /// </summary>
        public void CompleteStageExecution(Guid asyncCallId, Result result, string errorMessage, bool hasWarnings)
        {
            if (result == Result.Failure)
            {
                lock (_servicelock)
                {
                    try
                    {
                        var start = DateTime.Now;
                        CreateService();

                        // Items queued from earlier are dropped, even ones unrelated to this
                        // asyncCallId, because the whole queue is emptied.
                        while (!_callQueue.IsEmpty)
                        {
                            _callQueue.TryDequeue(out var _);
                        }

                        _service.Proxy.CompleteStageExecution(asyncCallId, result, errorMessage, hasWarnings);

                        if ((DateTime.Now - start).TotalSeconds > 60)
                        {
                            _log.Warning("AgentCallbackProxy", "Calling service to complete stage execution took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        if (_service != null)
                        {
                            _service.Dispose();
                            _service = null;
                        }

                        // The call is queued again, so the monitor retries the completion.
                        _callQueue.Enqueue(new QueueItem(
                            (service) => service.Proxy.CompleteStageExecution(asyncCallId, result, errorMessage, hasWarnings),
                            nameof(IAgentCallbackService.CompleteStageExecution)));
                        _log.Warning("AgentCallbackProxy", "A call from the agent to the server to complete stage execution failed, it will be re-tried again after the connection has been re-established. \n{0}", ex.Message);
                        return;
                    }
                }
            }

            // Queued after earlier events, so the server sees the stage's messages and actions
            // before its completion.
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.CompleteStageExecution(asyncCallId, result, errorMessage, hasWarnings),
                nameof(IAgentCallbackService.CompleteStageExecution)));
            ForcePoll();
        }

        /// <summary>
        /// Queued, not sent, so this returns at once even if the server is down. The
        /// processImmediately flag is simply passed through to the server when the item is
        /// eventually sent.
        /// </summary>
        public void OnMessage(Guid asyncCallId, Message message, bool processImmediately = false)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnMessage(asyncCallId, message, processImmediately),
                nameof(IAgentCallbackService.OnMessage)));
            ForcePoll();
        }

        /// <summary>
        /// The list itself is captured by the closure, not copied, so what is sent is its contents
        /// at send time.
        /// </summary>
        public void OnMessageList(Guid asyncCallId, IList<Message> messageList, bool processImmediately = false)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnMessageList(asyncCallId, messageList, processImmediately),
                nameof(IAgentCallbackService.OnMessageList)));
            ForcePoll();
        }

        public void OnMetric(Guid asyncCallId, Metric metric, bool processImmediately = false)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnMetric(asyncCallId, metric, processImmediately),
                nameof(IAgentCallbackService.OnMetric)));
            ForcePoll();
        }

        public void OnMetricList(Guid asyncCallId, IList<Metric> metricList, bool processImmediately = false)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnMetricList(asyncCallId, metricList, processImmediately),
                nameof(IAgentCallbackService.OnMetricList)));
            ForcePoll();
        }

        public void OnActionBegin(Guid asyncCallId, LogAction action)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnActionBegin(asyncCallId, action),
                nameof(IAgentCallbackService.OnActionBegin)));
            ForcePoll();
        }

        public void OnFirstChildActionBegin(Guid asyncCallId, LogAction action)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnFirstChildActionBegin(asyncCallId, action),
                nameof(IAgentCallbackService.OnFirstChildActionBegin)));
            ForcePoll();
        }

        public void OnActionComplete(Guid asyncCallId, LogAction action)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnActionComplete(asyncCallId, action),
                nameof(IAgentCallbackService.OnActionComplete)));
            ForcePoll();
        }

        public void OnExecutionBegin(Guid asyncCallId, LogAction action, Execution execution)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnExecutionBegin(asyncCallId, action, execution),
                nameof(IAgentCallbackService.OnExecutionBegin)));
            ForcePoll();
        }

        public void OnExecutionComplete(Guid asyncCallId, LogAction action, Execution execution)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.OnExecutionComplete(asyncCallId, action, execution),
                nameof(IAgentCallbackService.OnExecutionComplete)));
            ForcePoll();
        }

        /// <summary>
        /// Sent directly under the lock with no result. On failure the client is discarded and only
        /// a warning is logged; the caller sees no exception and nothing is added to the queue.
        /// </summary>
        public void RegisterUnitTests(Guid configId, int buildId, Guid stageId, UnitTestResultsDTO unitTestResults, Modules.Builds.Common.Services.DataTransferObjects.MetricTotalsDTO totals)
        {
            lock (_servicelock)
            {
                try
                {
                    var start = DateTime.Now;
                    CreateService();
                    _service.Proxy.RegisterUnitTests(configId, buildId, stageId, unitTestResults, totals);
                    if ((DateTime.Now - start).TotalSeconds > 60)
                    {
                        _log.Warning("AgentCallbackProxy", "Calling service to register unit tests took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    if (_service != null)
                    {
                        _service.Dispose();
                        _service = null;
                    }

                    // The exception is swallowed here, so the caller cannot tell that registration
                    // failed.
                    _log.Warning("AgentCallbackProxy", "A call from the agent to the server to register unit tests failed, it will be re-tried again after the connection has been re-established. \n{0}", ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Queued like the event notifications, so code coverage totals keep their order relative
        /// to earlier queued calls.
        /// </summary>
        public void RegisterCodeCoverageMetrics(int buildId, Guid stageId, IList<MetricTotalDTO> totals)
        {
            _callQueue.Enqueue(new QueueItem(
                (service) => service.Proxy.RegisterCodeCoverageMetrics(buildId, stageId, totals),
                nameof(IAgentCallbackService.RegisterCodeCoverageMetrics)));
            ForcePoll();
        }

        /// <summary>
        /// Queued rather than sent, so reporting an agent error does not depend on the server being
        /// reachable at that moment.
        /// </summary>
        public void LogAgentError(string hostname, int port, string message)
        {
            _callQueue.Enqueue(new QueueItem(
	               (service) => service.Proxy.LogAgentError(hostname, port, message),
	               nameof(IAgentCallbackService.LogAgentError)));
            ForcePoll();
        }

        /// <summary>
        /// Direct call returning the server's ServerActionResult. The failure text uses ex.Message
        /// only, unlike the variable methods that use ToDetailedString.
        /// </summary>
        public ServerActionResult RegisterBuildTags(int buildId, string[] tags, bool appendTags)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.RegisterBuildTags(buildId, tags, appendTags);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to register build tags took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to register build tags failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }
        
        /// <summary>
        /// Same direct pattern as RegisterBuildTags, returning a failed ServerActionResult carrying
        /// the error text if the call or client creation throws.
        /// </summary>
        public ServerActionResult UnregisterBuildTags(int buildId, string[] tags, bool removeAllTags, bool logMessage)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.UnregisterBuildTags(buildId, tags, removeAllTags, false);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to remove build tags took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to remove build tags failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }

        /// <summary>
        /// Direct call. On any exception the client is discarded and a ServerActionResult built
        /// with false is returned holding one error message.
        /// </summary>
        public ServerActionResult RegisterBuildPin(int buildId, string comment, bool appendComment)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.RegisterBuildPin(buildId, comment, appendComment);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to register a build pin took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to register a build pin failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }

        /// <summary>
        /// Same direct pattern with only the build id. The result is either the server's own or a
        /// failed one built from ex.Message.
        /// </summary>
        public ServerActionResult UnregisterBuildPin(int buildId)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.UnregisterBuildPin(buildId);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to remove build pin took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to remove build pin failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }

        /// <summary>
        /// Direct call with the shared timing warning and failure handling. The new version value
        /// reaches the server only if this call succeeds; nothing is queued for retry.
        /// </summary>
        public ServerActionResult UpdateBuildVersion(int buildId, string value)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.UpdateBuildVersion(buildId, value);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to update build version took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to update build version failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }
        
        /// <summary>
        /// Direct call. Its failure text uses ToDetailedString, so callers get the fuller exception
        /// detail than the tag, pin and comment methods return.
        /// </summary>
        public ServerActionResult UpdateBuildStatus(int buildId, LogAction action, string value)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.UpdateBuildStatus(buildId, action, value);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to update build status took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to update build status failed: " + ex.ToDetailedString();
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }

        /// <summary>
        /// Direct call following the same lock, create, call, time and catch sequence as the other
        /// build-property updates.
        /// </summary>
        public ServerActionResult AddBuildComment(int buildId, string comment, bool appendComment)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        var result = _service.Proxy.AddBuildComment(buildId, comment, appendComment);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to add a build comment took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }
			        return result;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        var str = "A call from the agent to the server to add a build comment failed: " + ex.Message;
			        _log.Error("AgentCallbackProxy", str);

			        return new ServerActionResult(false)
			        {
				        Messages  = { new Message(MessageStatusType.Error, str, true) }
			        };
		        }
	        }
        }

        /// <summary>
        /// Sent directly rather than queued, so it can reach the server before notifications still
        /// on the queue. Failures are logged as warnings and swallowed, with no result returned.
        /// </summary>
        public void ProcessPending(Guid asyncCallId)
        {
	        lock (_servicelock)
	        {
		        try
		        {
			        var start = DateTime.Now;
			        CreateService();
			        _service.Proxy.ProcessPending(asyncCallId);

			        if ((DateTime.Now - start).TotalSeconds > 60)
			        {
				        _log.Warning("AgentCallbackProxy", "Calling service to process pending messages took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
			        }

			        return;
		        }
		        catch (Exception ex)
		        {
			        if (_service != null)
			        {
				        _service.Dispose();
				        _service = null;
			        }

			        _log.Warning("AgentCallbackProxy", "A call from the agent to the server to process pending messages failed, it will be re-tried again after the connection has been re-established. \n{0}", ex.Message);
			        return;
		        }
	        }
        }

        /// <summary>
        /// Direct counterpart to AcquireServerVariableLock. Note that the parameter order here puts
        /// variableName before buildId.
        /// </summary>
        public ServerActionWithLockResult ReleaseServerVariableLock(string variableName, int buildId, Guid? stageId = null)
		{
			lock (_servicelock)
			{
				try
				{
					var start = DateTime.Now;
					CreateService();

					var result = _service.Proxy.ReleaseServerVariableLock(variableName, buildId, stageId);

					if ((DateTime.Now - start).TotalSeconds > 60)
					{
						_log.Warning("AgentCallbackProxy", "Calling service to release server variable lock took more than 60 seconds. This could be due to a large load on the server - try moving local agents to a separate server.");
					}

					return result;

				}
				catch (Exception ex)
				{
					if (_service != null)
					{
						_service.Dispose();
						_service = null;
					}

					var str = "A call from the agent to the server to release server variable lock failed: " + ex.ToDetailedString();

					_log.Error("AgentCallbackProxy", str);
					return new ServerActionWithLockResult(false)
					{
						Messages = { new Message(MessageStatusType.Error, str, true) }
					};
				}
			}
		}
        
        /// <summary>
        /// One deferred call: a closure that makes the call on whichever client it is given, plus
        /// the contract method name used in log messages.
        /// </summary>
        private class QueueItem
        {
            public QueueItem(Action<IServiceClient<IAgentCallbackService>> action, string methodName)
            {
                Action = action;
                MethodName = methodName;
            }

            /// <summary>
            /// Set from nameof on the contract method, so it stays correct if the method is
            /// renamed.
            /// </summary>
            public string MethodName { get; }
            /// <summary>
            /// Holds the call's arguments captured at enqueue time. It may be invoked more than
            /// once if earlier attempts threw.
            /// </summary>
            public Action<IServiceClient<IAgentCallbackService>> Action { get; }
        }
    }
}
