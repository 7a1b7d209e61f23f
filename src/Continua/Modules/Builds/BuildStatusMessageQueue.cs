/*
 * Collects build status changes from any thread and applies them to builds on one long-running
 * background task, using one database session per pass. Add enqueues a message and wakes the task,
 * but the task only works the queue after EnableProcessing has set the flag and while the database
 * reports itself available. A message leaves the queue only after it has been applied, or after it
 * has failed with an error that is not a database outage. During an outage the message stays at
 * the head for a later pass. Start creates the task, and Stop drains what is queued, cancels the
 * task and releases its handles.
 */
using Continua.Modules.Builds;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Responsible for processing batches of status messages.
    /// </summary>
    public sealed class BuildStatusMessageQueue : IBuildStatusMessageQueue, IDisposable
    {
        private const string _logCategory = "Build Status Message Queue";

        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;

        /// <summary>
        /// Add writes to this from caller threads, but only ProcessQueue dequeues, and it always
        /// runs under _processQueueLock.
        /// </summary>
        private readonly ConcurrentQueue<BuildStatusMessage> _buildStatusMessageQueue;
        private readonly object _processQueueLock = new object();
        /// <summary>
        /// Run reads this without the lock, hence volatile; while it is false, queued messages
        /// wait, and only CompleteProcessing drains them.
        /// </summary>
        private volatile bool _processQueue;

        /// <summary>
        /// Created in Start; until then Add enqueues without signalling anything.
        /// </summary>
        private AutoResetEvent _waitEvent;
        private CancellationTokenSource _cancelSource;

        private Task _task;

        public BuildStatusMessageQueue(ISessionFactory sessionFactory, ILogger log)
        {
            _log = log;
            _sessionFactory = sessionFactory;
            _buildStatusMessageQueue = new ConcurrentQueue<BuildStatusMessage>();
            _cancelSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Perform the work of the background process.
        /// </summary>
        private void Run()
        {
            try
            {
                // Kept in a local so the loop still holds the source after Stop sets the field to
                // null.
                var cancelSource = _cancelSource;
                while (cancelSource != null && !cancelSource.IsCancellationRequested)
                {
                    try
                    {
                        // These checks are made outside the lock so an idle pass opens no session;
                        // with processing disabled, messages simply accumulate.
                        if (_processQueue && _buildStatusMessageQueue.Count > 0 && DatabaseHealthState.IsAvailable)
                        {
                            // The lock keeps this pass and CompleteProcessing from working the
                            // same queue head at the same time.
                            lock (_processQueueLock)
                            {
                                ProcessQueue();
                            }
                        }
                    }
                    catch (Exception ex) when (ex.IsDatabaseUnavailable())
                    {
                        _log.Debug(_logCategory, "Deferred processing the build status queue - database unavailable: {0}", ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(_logCategory, "An error has occurred while processing the message queue: {0}", ex.ToDetailedString());
                    }

                    if (cancelSource.IsCancellationRequested)
                        break;

                    // Sleeps until Add signals, cancellation fires, or 5000 ms pass; the timeout
                    // retries messages deferred by a database outage even when nothing new
                    // arrives.
                    WaitHandle.WaitAny(new WaitHandle[] { _waitEvent, cancelSource.Token.WaitHandle }, 5000);
                }
            }
            catch (Exception ex)
            {
                _log.Fatal(_logCategory, "A fatal error has occurred while running task: {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Add a new status message to the queue.
        /// </summary>
        public void Add(BuildStatusMessage buildStatusMessage)
        {
            _buildStatusMessageQueue.Enqueue(buildStatusMessage);
            // The event is null before Start and after Stop; the message then stays queued until a
            // later pass or drain.
            _waitEvent?.Set();
        }

        /// <summary>
        /// Process all messages on the current queue.
        /// </summary>
        private void ProcessQueue()
        {
            var timer = Stopwatch.StartNew();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>(false);
                    // Per-pass cache keyed by build id: for messages on builds 7, 7 and 9, build 7
                    // is loaded once; a build that is not found is not cached and is looked up
                    // again for each of its messages.
                    var builds = new Dictionary<int, Build>();
                    // Peeks rather than dequeues so a message stays queued if the pass ends early;
                    // the health check repeats for each message, so an outage mid-drain ends the
                    // pass without an error.
                    while (DatabaseHealthState.IsAvailable && _buildStatusMessageQueue.TryPeek(out var message))
                    {
                        var logCategory = message.Category ?? _logCategory;
                        timer.Restart();
                        int buildId;
                        Build queueBuild;
                        string logMessage;
                        try
                        {
                            buildId = message.BuildId;
                            if (builds.ContainsKey(buildId))
                                queueBuild = builds[buildId];
                            else
                            {
                                queueBuild = buildManager.GetBuildById(message.BuildId, false, true);
                                if (queueBuild != null)
                                    builds.Add(buildId, queueBuild);
                            }

                            logMessage = message.Message;
                            _log.Debug(logCategory, "Updating build status to {0}: {1}", message.NewState, logMessage);

                            // A DatabaseUnavailable result is handled like an outage exception:
                            // the pass ends with the message still at the head.
                            if (buildManager.TryUpdateStatus(queueBuild, message.NewState, message.ForceStateChange, message.UpdateStatusHistory, logMessage) == BuildStatusUpdateResult.DatabaseUnavailable)
                            {
                                _log.Debug(_logCategory, "Deferred build status for build {0} - database unavailable; left on queue.", message.BuildId);
                                return;
                            }
                        }
                        catch (Exception ex) when (ex.IsDatabaseUnavailable())
                        {
                            _log.Debug(_logCategory, "Deferred processing the build status queue - database unavailable: {0}", ex.Message);
                            return;
                        }
                        catch (Exception ex)
                        {
                            var elapsed = timer.ElapsedMilliseconds;
                            // Any other failure falls through to the dequeue below, so one bad
                            // message cannot hold up the rest of the queue.
                            _log.Error(_logCategory, "An error occurred processing a build status message for build {0}; discarding it: {1}. Timing: {2}ms", message.BuildId, ex.ToDetailedString(), elapsed);
                        }

                        // The result is discarded because only this method dequeues, and it runs
                        // under the lock, so the head is still the message just handled.
                        _buildStatusMessageQueue.TryDequeue(out _);
                    }

                }
            }
            catch (Exception ex) when (ex.IsDatabaseUnavailable())
            {
                // The outer handlers catch failures outside a single message, such as creating the
                // session or resolving the manager; everything still queued waits for the next
                // pass.
                _log.Debug(_logCategory, "Deferred processing the build status queue - database unavailable: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                var elapsedtime = timer.ElapsedMilliseconds;
                _log.Error(_logCategory, "An error has occurred while processing the message queue: {0}. Timing: {1}ms", ex.ToDetailedString(), elapsedtime);
            }
        }

        /// <summary>
        /// Process all messages on the current queue and stop receiving new messages.
        /// </summary>
        public void CompleteProcessing()
        {
            lock (_processQueueLock)
            {
                // Cleared before draining so the background loop skips later passes; messages
                // added after this wait until EnableProcessing.
                _processQueue = false;
                // Drains synchronously on the caller's thread and stops early if the database
                // becomes unavailable.
                ProcessQueue();
            }
        }

        /// <summary>
        /// Enable or resume receiving new queued messages.
        /// </summary>
        public void EnableProcessing()
        {
            lock (_processQueueLock)
            {
                _processQueue = true;
            }
        }

        /// <summary>
        /// Start the background thread.
        /// </summary>
        public void Start()
        {
            _waitEvent = new AutoResetEvent(false);
            // LongRunning asks for a dedicated thread, since Run loops until cancelled.
            _task = Task.Factory.StartNew(() => Run(), _cancelSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Stop the background thread, first allow all queued status messages to be completed.
        /// </summary>
        public void Stop()
        {
            if (_task != null)
                CompleteProcessing();

            _log.Debug(_logCategory, "Stopping background process.");
            if (_cancelSource != null && !_cancelSource.IsCancellationRequested)
                _cancelSource.Cancel();

            // release any wait handle
            _waitEvent?.Set();

            // block Stop until background process is completed
            if (_task != null && !_task.IsCompleted)
            {
                try
                {
                    // Waits up to 60000 ms, one minute, for Run to see the cancellation, either at
                    // the check after a pass or when its wait wakes.
                    _task.Wait(60000);
                }
                catch (Exception ex)
                {
                    _log.Error(_logCategory, "An error occurred while waiting for background process to stop: {0}", ex.ToDetailedString());
                }

                // Still?
                if (!_task.IsCompleted)
                    _log.Error(_logCategory, "Background process did not stop after waiting one minute");
            }

            // Each field is nulled after disposal, so Dispose, which calls Stop only while any of
            // them is set, does nothing the second time.
            _cancelSource?.Dispose();
            _cancelSource = null;

            _waitEvent?.Dispose();
            _waitEvent = null;

            _task?.Dispose();
            _task = null;
        }

        public void Dispose()
        {
            if (_task != null || _cancelSource != null || _waitEvent != null)
                Stop();
        }
    }
}
