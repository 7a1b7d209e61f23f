using System;
using System.Collections.Generic;
using System.Threading;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Shared.Application
{
    /// <summary>
    /// Each task has its own timer. A run is never overlapped by the next one: the timer is set
    /// again only when the run ends, and a failing run is logged and tried again at the next interval.
    /// </summary>
    public class ApplicationScheduler : IApplicationScheduler
    {
        private const string _logName = "Scheduler";

        private readonly ILogger _log;
        private readonly List<ScheduledTask> _tasks = new List<ScheduledTask>();
        private readonly object _lock = new object();
        private bool _started;

        public ApplicationScheduler(ILogger log)
        {
            _log = log;
        }

        public void AddTask(string name, TimeSpan interval, Action task, TimeSpan initialDelay)
        {
            var scheduledTask = new ScheduledTask(name, interval, task, initialDelay, _log);

            lock (_lock)
            {
                _tasks.Add(scheduledTask);

                // A task added while the scheduler runs starts at once.
                if (_started)
                    scheduledTask.Start();
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                _started = true;
                foreach (var task in _tasks)
                    task.Start();
            }
        }

        /// <summary>
        /// Returns once no task is running, so nothing scheduled runs after this.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                _started = false;
                foreach (var task in _tasks)
                    task.Stop();
            }
        }

        private class ScheduledTask
        {
            private readonly string _name;
            private readonly TimeSpan _interval;
            private readonly Action _action;
            private readonly TimeSpan _initialDelay;
            private readonly ILogger _log;
            private readonly object _runLock = new object();
            private Timer _timer;
            private bool _stopped;

            public ScheduledTask(string name, TimeSpan interval, Action action, TimeSpan initialDelay, ILogger log)
            {
                _name = name;
                _interval = interval;
                _action = action;
                _initialDelay = initialDelay;
                _log = log;
            }

            public void Start()
            {
                lock (_runLock)
                {
                    _stopped = false;
                    _timer = new Timer(Run, null, _initialDelay, Timeout.InfiniteTimeSpan);
                }
            }

            public void Stop()
            {
                // Taking the lock waits for a run in progress to end.
                lock (_runLock)
                {
                    _stopped = true;
                    _timer?.Dispose();
                    _timer = null;
                }
            }

            private void Run(object state)
            {
                lock (_runLock)
                {
                    if (_stopped)
                        return;

                    try
                    {
                        _log.Debug(_logName, "Running scheduled task '{0}'.", _name);
                        _action();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(_logName, "Scheduled task '{0}' failed: {1}", _name, ex.ToDetailedString());
                    }

                    if (!_stopped)
                        _timer.Change(_interval, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }
}
