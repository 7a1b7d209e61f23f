/*
 * Runs a derived class's Monitor work again and again on one dedicated background thread, which
 * OnApplicationStarting starts and OnApplicationStopping stops. Each pass can first check the
 * shared database health state, then calls Monitor, logs any exception without ending the loop,
 * and waits on an auto-reset event for SleepTime, or 2000 ms while paused for the database.
 * Signalling that event through ForcePoll or a stop request cuts the wait short, and ForcePoll
 * also lets the loop skip its next wait.
 */
using Continua.Shared.Exceptions;
using System;
using System.Threading;
using Continua.Shared.Logging;

namespace Continua.Shared.Application
{
    public abstract class BackgroundMonitor: IStartableSingleton, IStoppableSingleton, IDisposable
    {
        private const string _logName = "Background Monitor";

        protected readonly ILogger _log;
        protected const int DatabaseUnavailableSleepTime = 2000;

        public int SleepTime { get; protected set; }
        public abstract string Name { get; }
        public bool IsRunning => _thread.IsAlive;

        public bool IsStopping => _cancellationPending;

        private readonly Thread _thread;
        private readonly AutoResetEvent _waitEvent;
        private readonly object _lock = new object();

        private bool _cancellationPending;
        private bool _loggedDatabaseUnavailable;
        protected bool RunAgainWithoutWaiting;

        public BackgroundMonitor(ILogger log)
        {
            _log = log;
            // The thread is a background thread, so it does not keep the process alive by itself.
            _thread = new Thread(Run) { Name = Name, IsBackground = true };
            // Starts unsignalled; each Set releases one WaitOne and then resets, so a ForcePoll
            // made while no wait is pending still cuts the next wait short.
            _waitEvent = new AutoResetEvent(false);
        }

        private void Run()
        {
            try
            {
                _log.Debug(_logName, "Running background monitor '{0}'", Name);

                while (!_cancellationPending)
                {
                    // Only monitors that override PauseWhenDatabaseUnavailable to true check the
                    // database; a paused pass skips Monitor entirely.
                    var pauseForDatabase = PauseWhenDatabaseUnavailable && IsDatabaseUnavailable();

                    if (!pauseForDatabase)
                    {
                        try
                        {
                            Monitor();
                        }
                        catch (Exception ex) when (ex.IsDatabaseUnavailable())
                        {
                            // A database outage from Monitor is logged only at debug level, other
                            // exceptions as errors, and in both cases the loop keeps running.
                            _log.Debug(_logName, "The background process {0} deferred work - database unavailable: {1}", Name, ex.Message);
                        }
                        catch (Exception exception)
                        {
                            _log.Error(_logName, "The background process {0} threw the following exception: {1}", Name, exception.ToDetailedString());
                        }
                    }

                    // Checked again so that a stop requested during Monitor exits without
                    // sleeping.
                    if (_cancellationPending)
                        break;

                    // A ForcePoll during Monitor runs Monitor again at once; clearing the flag
                    // first limits this to one extra pass.
                    if (!pauseForDatabase && RunAgainWithoutWaiting)
                    {
                        RunAgainWithoutWaiting = false;
                        continue;
                    }

                    // For example, with SleepTime 30000 and the database down the loop waits 2000
                    // ms, so recovery is noticed within about two seconds.
                    var sleepTime = pauseForDatabase
                        ? DatabaseUnavailableSleepTime
                        : SleepTime;

                    _log.Debug(_logName, "Background monitor '{0}' now waiting for {1} milliseconds", Name, sleepTime);
                    _waitEvent.WaitOne(sleepTime);
                    // Clears a ForcePoll flag whose Set has already ended this wait.
                    RunAgainWithoutWaiting = false;
                }
            }
            catch (Exception exception)
            {
                // Only errors outside the per-pass handlers reach here, and they end the thread
                // for good.
                _log.Fatal(_logName, "A fatal error has occurred while running background monitor '{0}': {1}", Name, exception.ToDetailedString());
            }
        }

        /// <summary>
        /// Wait for a specific time
        /// </summary>
        /// <param name="millisecondsToWait">Time to wait</param>
        protected void WaitOne(int millisecondsToWait)
        {
            // Uses the same event as the main wait, so ForcePoll or a stop request also ends this
            // wait early.
            _waitEvent.WaitOne(millisecondsToWait);
        }

        protected abstract void Monitor();

        /// <summary>
        /// Force the BackGroundMonitor to check again
        /// </summary>
        protected void ForcePoll()
        {
            RunAgainWithoutWaiting = true;
            _waitEvent.Set();
        }

        protected virtual bool PauseWhenDatabaseUnavailable => false;

        private bool IsDatabaseUnavailable()
        {
            // _loggedDatabaseUnavailable remembers the last logged state, so the pause and the
            // resume are each logged once per change, not on every pass.
            if (!DatabaseHealthState.IsAvailable)
            {
                if (!_loggedDatabaseUnavailable)
                {
                    _log.Information(_logName, "'{0}' is paused because the database is unavailable. It will resume automatically once the database connection is restored.", Name);
                    _loggedDatabaseUnavailable = true;
                }

                return true;
            }

            if (_loggedDatabaseUnavailable)
            {
                _log.Information(_logName, "Database connection restored - '{0}' is resuming.", Name);
                _loggedDatabaseUnavailable = false;
            }

            return false;
        }

        public virtual void OnApplicationStarting()
        {
            lock (_lock)
                _cancellationPending = false;

            _thread.Start();
        }

        public virtual void OnApplicationStopping()
        {
            _log.Debug(_logName, "Stopping background process {0}", Name);
            lock (_lock)
                _cancellationPending = true;
            // Set wakes the loop so it sees the cancel flag without waiting out SleepTime; Join
            // then blocks until the loop exits, including any Monitor call in progress.
            _waitEvent.Set();
            if (_thread.IsAlive)
            {
                try
                {
                    // Exceptions from Join are swallowed so stopping carries on.
                    _thread.Join();
                }
                catch (Exception)
                {
                }
            }
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the event is released; the finalizer path does nothing.
            if (!disposing) return;

            _waitEvent?.Dispose();
        }

        #endregion
    }
}
