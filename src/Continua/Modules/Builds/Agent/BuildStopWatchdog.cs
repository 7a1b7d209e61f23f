/*
 * Arms a one-shot timer that, after a grace period, aborts a build's execution thread if it is
 * still running. The thread comes in through SetExecutionThread, and the isExecuting callback
 * decides whether the build still counts as running. Arm starts the countdown at most once, and
 * Dispose cancels a pending timer.
 */
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

using System;
using System.Threading;

namespace Continua.Modules.Builds.Agent
{
    internal sealed class BuildStopWatchdog : IDisposable
    {
        private readonly ILogger _log;
        private readonly int _buildId;
        private readonly int _gracePeriodSeconds;
        private readonly Func<bool> _isExecuting;
        private Thread _executionThread;
        private Timer _timer;
        private int _armed;

        public BuildStopWatchdog(ILogger log, int buildId, int gracePeriodSeconds, Func<bool> isExecuting)
        {
            _log = log;
            _buildId = buildId;
            _gracePeriodSeconds = gracePeriodSeconds;
            _isExecuting = isExecuting;
        }

        public void SetExecutionThread(Thread executionThread)
        {
            _executionThread = executionThread;
        }

        public void Arm()
        {
            // Only the first caller swaps _armed from 0 to 1. Later calls return here, so repeated
            // stop requests never start a second timer.
            if (Interlocked.CompareExchange(ref _armed, 1, 0) != 0)
                return;

            if (_gracePeriodSeconds <= 0)
            {
                _log.Debug("Agent Build Runner", "Force-terminate watchdog disabled (grace period <= 0) for build {0}.", _buildId);
                return;
            }

            // Due time is the grace period and the period is infinite, so the callback fires once;
            // for example, 30 gives a single check 30 seconds later.
            _timer = new Timer(_ => ForceTerminate(), null, TimeSpan.FromSeconds(_gracePeriodSeconds), Timeout.InfiniteTimeSpan);
        }

        private void ForceTerminate()
        {
            if (!_isExecuting())
                return;

            // The thread is read into a local so the null check, the IsAlive check and Abort all
            // act on the same reference.
            var thread = _executionThread;
            if (thread is null || !thread.IsAlive)
                return;

            _log.Warning("Agent Build Runner", "Build {0} did not stop within the grace period - force-terminating its execution thread.", _buildId);
            try
            {
                thread.Abort();
            }
            catch (Exception ex)
            {
                _log.Error("Agent Build Runner", "Force-terminate of build {0} failed: {1}", _buildId, ex.ToDetailedString());
            }
        }

        /// <summary>
        /// _armed stays 1 after this, so a later Arm call does nothing.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
