using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Shared.Logging;
using Continua.Stepping.Common;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Continua.Shared.Extensions;
#pragma warning disable CS0472

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// The agent steppinglog instance
    /// </summary>
    /// <remarks>
    /// This is the version for the server and each agent.  An instance of this
    /// is given to a Stepping to log progess on what it is doing
    /// </remarks>
    internal class AgentSteppingLog : ISteppingLog, IDisposable
    {
        private readonly Guid _executionId;
        private readonly int _buildId;
        private readonly ConcurrentQueue<Message> _messageQueue;
        private readonly ConcurrentQueue<Metric> _metricQueue;
        private readonly IAgentCallbackService _serviceClient;
        private readonly ILogger _log;

        public Guid ExecutionId => _executionId;

        private readonly object _flushLock = new object();
        /// <summary>
        /// A batch is flushed when it reaches 50 items, or when more than 5 seconds have passed
        /// since the last flush and another message arrives.
        /// </summary>
        private const int _flushTimeoutInSeconds = 5;
        private const int _maxBatchSize = 50;
        private DateTime? _lastQueueFlush;

        public AgentSteppingLog(Guid executionId, IAgentCallbackService agentCallbackSvc, ILogger log, int buildId)
        {
            _executionId = executionId;
            _buildId = buildId;
            _serviceClient = agentCallbackSvc;
            _log = log;
            _messageQueue = new ConcurrentQueue<Message>();
            _metricQueue = new ConcurrentQueue<Metric>();
        }

        public void OnMessage(Message message, bool beforeExecution = false, MessageLocationType location = MessageLocationType.Stage, bool processImmediately = false)
        {
            _messageQueue.Enqueue(message);
            // Flush right away when the caller asks for it, when a group is closed, when the batch
            // is full, or when the last flush is stale. Otherwise a delayed flush is scheduled
            // below.
            if (processImmediately ||
                (message is MessageGroup group && group.GroupType == MessageGroupType.End) ||
                _messageQueue.Count >= _maxBatchSize ||
                (_lastQueueFlush.HasValue && (DateTime.UtcNow - _lastQueueFlush.Value).TotalSeconds > _flushTimeoutInSeconds))
            {
                ProcessMessagesAndMetrics(processImmediately);
            }
            else
            {
                // Each message that does not flush schedules its own delayed check. A burst of
                // messages starts many timers, and most of them return early once one timer has
                // flushed.
                Task.Delay(_flushTimeoutInSeconds * 1000).ContinueWith(t =>
                {
                    ProcessMessagesAndMetricsAfterTimeout();
                });
            }
        }

        /// <summary>
        /// When no flush has happened yet, _lastQueueFlush is null and the first timer to fire
        /// always flushes.
        /// </summary>
        private void ProcessMessagesAndMetricsAfterTimeout()
        {
            // Check both before and after taking the lock so that queued timers skip the lock once
            // a recent flush has happened.
            if (_lastQueueFlush.HasValue && (DateTime.UtcNow - _lastQueueFlush.Value).TotalSeconds <= _flushTimeoutInSeconds)
                return;

            lock (_flushLock)
            {
                if (_lastQueueFlush.HasValue && (DateTime.UtcNow - _lastQueueFlush.Value).TotalSeconds <= _flushTimeoutInSeconds)
                    return;

                ProcessQueue(
                    _messageQueue,
                    ExecutionId,
                    _serviceClient.OnMessage,
                    _serviceClient.OnMessageList,
                    false);
                ProcessQueue(
                    _metricQueue,
                    ExecutionId,
                    _serviceClient.OnMetric,
                    _serviceClient.OnMetricList,
                    false);

                _lastQueueFlush = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Metrics are only queued here and are never flushed on their own. They go out with the
        /// next message flush, action event or Dispose.
        /// </summary>
        public void OnMetric(Metric metric)
        {
            _metricQueue.Enqueue(metric);
        }

        private void ProcessMessagesAndMetrics(bool processImmediately = false)
        {
            lock (_flushLock)
            {
                ProcessQueue(
                    _messageQueue,
                    ExecutionId,
                    _serviceClient.OnMessage,
                    _serviceClient.OnMessageList,
                    processImmediately);
                ProcessQueue(
                    _metricQueue,
                    ExecutionId,
                    _serviceClient.OnMetric,
                    _serviceClient.OnMetricList,
                    processImmediately);
                
                _lastQueueFlush = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Drains the queue one item at a time when a single item is left, or in batches of at most
        /// 50. Items queued while draining are picked up by the same loop.
        /// </summary>
        private void ProcessQueue<T>(ConcurrentQueue<T> queue, Guid executionId, Action<Guid, T, bool> onItem, Action<Guid, List<T>, bool> onItemList, bool processImmediately)
        {
            List<T> itemBatch = null;

            // Process while we have items in the queue, Count is O(1) so it takes basically no time.
            while (queue.Count > 0)
            {
                // If there is only one item, then take the approach
                // in the old Cruise plugin.
                //
                // Originally when the Cruise plugin was written, 
                // the steps would execute and stream back the messages and 
                // metrics immediately.
                if (queue.Count == 1)
                {
                    // TryDequeue can fail when another thread drained the item after the Count
                    // check, so a failure is simply skipped.
                    if (queue.TryDequeue(out T item))
                    {
                        onItem(
                            executionId,
                            item,
                            processImmediately);
                    }
                }

                // Multiple Messages or Metrics.
                // This is the code path to batch up the items.
                else
                {
                    if (itemBatch is null)
                        itemBatch = new List<T>();

                    // While there is something in the queue and the size of the batch is below the max walk the queue
                    while (queue.Count > 0 && itemBatch.Count < _maxBatchSize)
                    {
                        if (queue.TryDequeue(out T item))
                        {
                            itemBatch.Add(item);
                        }
                    }

                    // Pass the batch off to the listener
                    onItemList(
                        executionId,
                        itemBatch.ToList(),
                        processImmediately);

                    itemBatch.Clear();
                }
            }
        }

        public void OnFirstChildActionBegin(LogAction action)
        {
            // Pending messages are flushed before the action event so that the server receives
            // them in order ahead of the action boundary.
            ProcessMessagesAndMetrics();
            //Set the RunId explicitly here.
            action.RunId = _buildId;
            _serviceClient.OnFirstChildActionBegin(ExecutionId, action);
        }

        public void OnActionBegin(LogAction action)
        {
            ProcessMessagesAndMetrics();
            action.RunId = _buildId;
            _serviceClient.OnActionBegin(ExecutionId, action);
        }

        public void OnActionComplete(LogAction action)
        {
            ProcessMessagesAndMetrics();
            action.RunId = _buildId;
            _serviceClient.OnActionComplete(ExecutionId, action);
        }

        public void OnExecutionBegin(LogAction action, Execution execution)
        {
            // No flush happens here, unlike the other action events.
            action.RunId = _buildId;
            _serviceClient.OnExecutionBegin(ExecutionId, action, execution);
        }

        public void OnExecutionComplete(LogAction action, Execution execution)
        {
            ProcessMessagesAndMetrics();
            action.RunId = _buildId;
            _serviceClient.OnExecutionComplete(ExecutionId, action, execution);
        }

        public void ProcessPending()
        {
            //We don't process pending, because we don't know what it will send next.
        }

        /// <summary>
        /// Dispose keeps flushing with processImmediately set until both queues are empty, so it
        /// blocks while other threads keep enqueuing.
        /// </summary>
        public void Dispose()
        {
            //Run until both queues are empty
            while (_metricQueue.Count > 0 || _messageQueue.Count > 0)
            {
                ProcessMessagesAndMetrics(true);
            }
        }
    }
}
