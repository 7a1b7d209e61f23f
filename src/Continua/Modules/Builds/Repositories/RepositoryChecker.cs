/*
 * Polls a single repository for new changesets on a background thread and then persists what it
 * found. The public Check() is called repeatedly: one call tests ReadyToCheck and starts the
 * protected Check(Repository) through a delegate's BeginInvoke, and a later call collects the
 * result with EndInvoke, stores it in RepositoryChanges and moves the checker to Persisting.
 * PersistChanges then writes that result on a Task and returns the checker to Idle, while
 * ResetState waits for, or asks to terminate, a poll that is still running. Checker state changes
 * go through _stateLock, the pending async result is guarded by _asyncResultLock, and the
 * DynamicSemaphore passed in limits how many polls run at once.
 */
namespace Continua.Modules.Builds.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Continua;
    using Continua.Modules.Builds.API.Repositories;
    using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.Repositories.Caching;
    using Continua.Shared.Application;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Shared.Messaging;
    using Continua.Shared.Utils;
    using Continua.Shared.Utils.Threading;

    /// <summary>
    /// Tracks the poll cycle for the one Repository passed to its constructor; Priority and
    /// IsInDowntimePeriod describe the checker to its caller, and the remaining methods drive the
    /// poll.
    /// </summary>
    internal class RepositoryChecker : IAsyncChecker
    {
        /// <summary>
        /// UTC time recorded by SetFinished, starting at the minimum SQL date.
        /// </summary>
        private DateTime _lastFinished;
        /// <summary>
        /// Local time, not UTC, recorded by SetLastReset.
        /// </summary>
        private DateTime _lastReset;
        private readonly IApplicationState _applicationState;
        private readonly IMessageBroker _messaging;
        private readonly IRepositoryExecutionContext _context;
        private readonly ILogger _log;
        private readonly IServerInfo _serverInfo;
        private readonly object _stateLock = new object();

        /// <summary>
        /// Non-null from the moment a poll is started until a Check() or ResetState call collects
        /// it with EndInvoke; null means no poll is outstanding.
        /// </summary>
        private IAsyncResult _asyncRepositoryCheckResult;
        private readonly object _asyncResultLock = new object();
        /// <summary>
        /// Bound to the virtual Check(Repository) so that it can be started with BeginInvoke; an
        /// override in a derived class is what runs.
        /// </summary>
        private readonly Func< Repository, RepositoryChanges > _repositoryCheckDelegate;
        private readonly string _logCategory;
        private readonly string _repositoryName;
        /// <summary>
        /// When true, ReadyToCheck skips the interval test and Priority uses its higher tier
        /// (30/20/10 instead of 3/2/1).
        /// </summary>
        private bool _ignoreRepositoryInterval;
        /// <summary>
        /// Set when a poll returns a partially initialised result; it raises Priority to 60 and
        /// stops SetFinished from clearing _ignoreRepositoryInterval.
        /// </summary>
        private bool _partiallyInitialised;
        /// <summary>
        /// Shared with other checkers: each poll holds one slot, and its shutdown flag cancels
        /// polls that have not started yet.
        /// </summary>
        private readonly DynamicSemaphore _sem;
        /// <summary>
        /// Poll interval in seconds, used whenever Repository.Interval is -1.
        /// </summary>
        private readonly int _defaultRepositoryInterval;

        /// <summary>
        /// Starts Idle with the interval ignored, so the first Check() call starts a poll without
        /// looking at LastChecked.
        /// </summary>
        public RepositoryChecker( IApplicationState applicationState, IMessageBroker messaging, IServerInfo serverInfo, IRepositoryExecutionContext context, Repository repository, ILogger logger, DynamicSemaphore sem, int defaultRepositoryInterval )
        {
            _log = logger;
            _logCategory = "Repository Checker";
            _repositoryName = repository.Name;
            _asyncRepositoryCheckResult = null;
            _repositoryCheckDelegate = Check;
            _applicationState = applicationState;
            _messaging = messaging;
            _context = context;
            _serverInfo = serverInfo;
            Repository = repository;
            _lastFinished = Continua.Shared.Constants.Constants.MinSqlDateTimeUtc;
            _lastReset = Continua.Shared.Constants.Constants.MinSqlDateTimeLocal;
            // The list is a snapshot taken here, so entries added to repository.DisabledTimes
            // later are not seen by IsInDowntimePeriod.
            DisabledTimes = new List<RepositoryDisabledTime>( repository.DisabledTimes );
            _sem = sem;
            State = RepositoryCheckerState.Idle;
            _ignoreRepositoryInterval = true;
            _partiallyInitialised = false;
            _defaultRepositoryInterval = defaultRepositoryInterval;
        }

        #region Public Properties
 
		public DateTime LastFinished
        {
            get
            {
               return _lastFinished;
            }
            private set
            {
                _lastFinished = value;
            }
        }

        public DateTime LastReset
        {
            get
            {
                return _lastReset;
            }
            private set
            {
                _lastReset = value;
            }
        }

        public IList<RepositoryDisabledTime> DisabledTimes
        {
            get;
        }

        /// <summary>
        /// Holds the result of the latest poll collected by Check() and is read by PersistChanges.
        /// </summary>
        public RepositoryChanges RepositoryChanges
        {
            get;
            set;
        }

        public Repository Repository
        {
            get;
            set;
        }

        /// <summary>
        /// SetState and its conditional variants change this under _stateLock; reads do not take
        /// the lock.
        /// </summary>
        public RepositoryCheckerState State
        {
            get;
            private set;
        }

        public void SetState( RepositoryCheckerState state )
        {
            lock (_stateLock)
            {
                _log.Debug(_logCategory, "Setting state of repository '{0}' checker to {1}", _repositoryName, Enum.GetName(typeof(RepositoryCheckerState), state));
                State = state;
            }
        }

        /// <summary>
        /// Test-and-set: checking conditionalStates and assigning happen inside the same lock, so
        /// no other SetState call can slip in between them.
        /// </summary>
        public void SetStateIf( RepositoryCheckerState state, params RepositoryCheckerState[] conditionalStates )
        {
            lock (_stateLock)
            {
                if ( State.In( conditionalStates ) )
                {
                    _log.Debug( _logCategory, "Setting state of repository '{0}' checker to {1}", _repositoryName, Enum.GetName( typeof ( RepositoryCheckerState ), state ) );
                    State = state;
                }
            }
        }

        /// <summary>
        /// Check() uses this to move to Persisting unless the state is Resetting, so a reset that
        /// began during the poll is not overwritten.
        /// </summary>
        public void SetStateIfNot( RepositoryCheckerState state, params RepositoryCheckerState[] conditionalStates )
        {
            lock ( _stateLock )
            {
                if ( State.In( conditionalStates ) ) return;
                _log.Debug( _logCategory, "Setting state of repository '{0}' checker to {1}", _repositoryName, Enum.GetName( typeof ( RepositoryCheckerState ), state ) );
                State = state;
            }
        }

        /// <summary>
        /// The tests run in a fixed order and the first match wins. For example, an enabled,
        /// initialised repository with Interval -1, a default of 300, LastChecked 400 seconds ago
        /// and the interval not ignored returns 2; checked 100 seconds ago, it returns 1.
        /// </summary>
        public int Priority
        {
            get
            {
                if (Repository == null || !Repository.Enabled) return 0;
                // This test comes before the repository-state tests, so a partially initialised
                // repository scores 60 even while the checker is Busy.
                if (_partiallyInitialised) return 60;
                var repositoryState = Repository.GetState();
                if (repositoryState == RepositoryState.ErroredInitialising) return 0;
                if (State == RepositoryCheckerState.Busy) return 50;
                if (repositoryState == RepositoryState.Uninitialised) return 40;
                // Manual repositories that are initialised score 0; uninitialised ones have
                // already returned 40 above.
                if (Repository.PollingType == RepositoryPollingType.Manual) return 0;
                // A repository that has never been checked ranks above an overdue one within the
                // same tier.
                if (!(Repository.RepoData.LastChecked.HasBeenSet()))
                {
                    return _ignoreRepositoryInterval ? 30 : 3;
                }
                var interval = Repository.Interval;
                if (interval == -1)
                    interval = _defaultRepositoryInterval;
                // The comparison is strict: with an interval of 300, a gap of exactly 300 seconds
                // still falls through to the lowest tier.
                if ((DateTime.UtcNow - Repository.RepoData.LastChecked.Value).TotalSeconds > interval)
                {
                    return _ignoreRepositoryInterval ? 20 : 2;
                }
                return _ignoreRepositoryInterval ? 10 : 1;
            }
        }

        /// <summary>
        /// Makes the next Check() start a poll regardless of the interval. With startManual, a
        /// Manual repository is switched to Once, because Check(Repository) cancels polls of
        /// initialised Manual repositories.
        /// </summary>
        public void IgnoreRepositoryIntervalOnce(bool startManual = true)
        {
            _ignoreRepositoryInterval = true;
            if (startManual)
                if (Repository.PollingType == RepositoryPollingType.Manual)
                {
                    _log.Debug(_logCategory, "Setting manual polling repository '{0}' to check once for changes.", _repositoryName );
                    Repository.PollingType = RepositoryPollingType.Once;
                }
        }

        /// <summary>
        /// Undoes IgnoreRepositoryIntervalOnce for a repository in Once mode; it does nothing for
        /// any other polling type.
        /// </summary>
        public void ResetManualPolling()
        {
            if (Repository.PollingType == RepositoryPollingType.Once)
            {
                _ignoreRepositoryInterval = false;
                _log.Debug(_logCategory, "Resetting repository '{0}' to manual polling.", _repositoryName );
                Repository.PollingType = RepositoryPollingType.Manual;
            }
        }

        #endregion


        #region Private method   

        /// <summary>
        /// Resetting vetoes even an ignore-interval request, because it is tested first. After
        /// that, any of these lets the poll run: the ignore flag, an uninitialised repository, a
        /// LastChecked with no value, or more than the interval elapsed. For example, an interval
        /// of 60 with the last check 61 seconds ago returns true.
        /// </summary>
        private bool ReadyToCheck(Repository repository)
        {
            if (repository.IsResetting)
            {
                _log.Debug(_logCategory, "Repository '{0}' is resetting - will not check for changes", _repositoryName);
                return false;
            }
            if (_ignoreRepositoryInterval)
            {
                _log.Debug(_logCategory, "Repository '{0}' is ignoring the interval - will check for changes", _repositoryName);
                return true;
            }
            if (repository.IsUninitialised)
            {
                _log.Debug(_logCategory, "Repository '{0}' is uninitialised - will check for changes", _repositoryName);
                return true;
            }
            if (!repository.RepoData.LastChecked.HasValue)
            {
                _log.Debug(_logCategory, "Repository '{0}' has never been checked - will check for changes", _repositoryName);
                return true;
            }
            // Reads the Repository property rather than the parameter; Check() passes Repository
            // itself, so both refer to the same object there.
            var interval = Repository.Interval;
            if (interval == -1)
                interval = _defaultRepositoryInterval;
            if ((DateTime.UtcNow - repository.RepoData.LastChecked.Value).TotalSeconds > interval)
            {
                _log.Debug(_logCategory, "Repository '{0}' has not been checked for {1} seconds - will check for changes", _repositoryName, interval);
                return true;
            }

            _log.Debug(_logCategory, "Repository '{0}' has been checked recently - will not check for changes", _repositoryName);
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread through BeginInvoke. The semaphore slot is taken before the
        /// try and released in the finally, so a poll that throws still frees its slot. Exceptions
        /// are logged and not rethrown, so the method returns whatever repoChanges holds at that
        /// point.
        /// </summary>
        protected virtual RepositoryChanges Check(Repository repository)
        {
            _sem.WaitOne();

            // Starts with empty lists and null maps, so HasChanges is false and PersistChanges
            // treats an early return as "no changes".
            var repoChanges = new RepositoryChanges();

            try
            {
                _log.Debug(_logCategory, "Checking repository '{0}'", _repositoryName);
                if (_sem.IsShutDownSignalled)
                {
                    _log.Debug(_logCategory, "Cancelling repository '{0}' check as shutdown was signalled", _repositoryName);
                    return repoChanges;
                }
                // Manual repositories are polled only while uninitialised, unless
                // IgnoreRepositoryIntervalOnce has switched them to Once.
                if (repository.PollingType == RepositoryPollingType.Manual
                    && !repository.IsUninitialised)
                {
                    _log.Debug(_logCategory, "Cancelling repository '{0}' check as polling type is manual and repository has been initialised", _repositoryName);
                    return repoChanges;
                }

                // A new cache object is built for each poll from the repository's id, local
                // location and include/ignore patterns.
                var cache = new RepositoryCache(repository.Id, repository.LocalCacheLocation, _applicationState, _messaging, _log, _serverInfo, repository.GetCacheIncludePatterns(), repository.GetCacheIgnorePatterns());

                // childContext is the same object as _context, so the using block disposes the
                // checker's shared context when the poll ends.
                using (var childContext = _context)
                {
                    childContext.SetCancellationTokens();
                    _log.Debug(_logCategory, "Checking repository '{0}' with cache lock", _repositoryName);
                    // The whole runner call runs while the repository cache's write lock is held.
                    cache.WithLock(LockType.Write, repoCache =>
                    {
                        var runner = new RepositoryRunner(_log, childContext, repository, repoCache);
                        repoChanges = runner.GetRepositoryChanges();
                        // A partial result keeps the interval ignored and raises Priority, so the
                        // next Check() starts another poll straight away to continue initialising.
                        if (repoChanges != null && repoChanges.PartiallyInitialised)
                        {
                            _ignoreRepositoryInterval = true;
                            _partiallyInitialised = true;
                        }
                    });
                }
            }
            catch (Exception e)
            {
                _log.Error(_logCategory, "Error while checking repository '{0}': {1}", _repositoryName, e.ToDetailedString());
            }
            finally
            {
                _sem.Release();
            }

            _log.Debug(_logCategory, "Finished checking repository '{0}'", _repositoryName);
            return repoChanges;
        }

        /// <summary>
        /// Returns true only on the call that collects a finished poll, meaning RepositoryChanges
        /// now holds a new result. Starting a poll, finding one still running, or having nothing to
        /// do all return false.
        /// </summary>
        public bool Check()
        {
            // No poll is started or collected while persisting or resetting; a finished poll stays
            // pending until a later call or ResetState picks it up.
            if (State == RepositoryCheckerState.Persisting || State == RepositoryCheckerState.Resetting)
            {
                _log.Debug(_logCategory, "Repository '{0}' checker is busy persisting or resetting (state = {1}) - exiting check method", _repositoryName, Enum.GetName( typeof( RepositoryCheckerState ), State ) );
                return false;
            }

            if (_asyncRepositoryCheckResult == null && ReadyToCheck(Repository))
            {
                _log.Debug(_logCategory, "Repository '{0}' is ready to check - running checker and setting state to Busy", _repositoryName);
                // Both flags are cleared before the poll starts, so they end up true only if this
                // poll sets them again through a partial result.
                _ignoreRepositoryInterval = false;
                _partiallyInitialised = false;
                SetState( RepositoryCheckerState.Busy );
                _asyncRepositoryCheckResult = _repositoryCheckDelegate.BeginInvoke( Repository, null, null );
            }
            else if (_asyncRepositoryCheckResult != null)
            {
                if (_asyncRepositoryCheckResult.IsCompleted)
                {
                    try
                    {
                        // The null test is repeated inside the lock because ResetState may have
                        // collected and cleared the result after the IsCompleted test above.
                        lock(_asyncResultLock){
                            if(_asyncRepositoryCheckResult == null)
                                return false;
                            _log.Debug(_logCategory, "Repository '{0}' checker has finished checking - getting check result", _repositoryName);
                                // EndInvoke rethrows any exception that escaped the poll delegate.
                                RepositoryChanges = _repositoryCheckDelegate.EndInvoke(_asyncRepositoryCheckResult);
                            _asyncRepositoryCheckResult = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // As shown, HandleCheckException logs and returns true, so the exception
                        // is not rethrown and the state still moves to Persisting.
                        if(!HandleCheckException(e))
                            throw;
                    }
                    _log.Debug(_logCategory, "Setting state of repository '{0}' to Persisting", _repositoryName);
                    SetStateIfNot(RepositoryCheckerState.Persisting, RepositoryCheckerState.Resetting );
                    return true;
                }
                else
                {
                    _log.Debug(_logCategory, "Repository '{0}' checker is still running - exiting check method", _repositoryName);
                }
            }

            return false;
        }

        /// <summary>
        /// If no poll is outstanding, or the outstanding one has already completed, nothing is done
        /// and true is returned; a completed result is left for Check() to collect. Otherwise the
        /// method waits and returns false when the poll is still running after the wait.
        /// </summary>
        public bool ResetState(bool terminate = false, bool resetting = false)
        {
            var initialState = State;

            _log.Debug(_logCategory, "Resetting repository '{0}' checker state - initialState = {1}, terminate = {2}, resetting = {3}", _repositoryName, Enum.GetName( typeof( RepositoryCheckerState ), initialState ), terminate, resetting );

            if (_asyncRepositoryCheckResult != null && !_asyncRepositoryCheckResult.IsCompleted)
            {
                _log.Debug(_logCategory, "Repository '{0}' checker is running", _repositoryName);

                if (terminate)
                {
                    _log.Debug(_logCategory, "Terminating checking for repository '{0}'", _repositoryName);
                    _context.RequestTerminate(resetting);
                }
                _log.Debug(_logCategory, "Waiting for repository '{0}' checker check to complete", _repositoryName);
                // The loop sleeps one second per pass for at most 60 passes. With terminate set, a
                // request is sent before the loop and again when seconds reaches 10, 20, 30, 40,
                // 50 and 60.
                var seconds = 0;
                while (_asyncRepositoryCheckResult != null && !_asyncRepositoryCheckResult.IsCompleted && seconds < 60)
                {
                    if (seconds > 0)
                    {
                        _log.Debug(_logCategory, "Have waited {0} seconds for repository '{1}' checker to complete", seconds, _repositoryName);
                    }
                    Thread.Sleep(1000);
                    seconds++;
                    
                    if (terminate && seconds % 10 == 0)
                    {
                        _context.RequestTerminate(resetting);
                    }
                }

                try
                {
                    lock(_asyncResultLock){
                        // Null here means a concurrent Check() call has already collected the
                        // result.
                        if(_asyncRepositoryCheckResult == null)
                            _log.Debug(_logCategory, "Repository '{0}' checking is no longer running", _repositoryName);
                        else{
                        if (!_asyncRepositoryCheckResult.IsCompleted)
                        {
                            _log.Debug(_logCategory, "Repository '{0}' checking is still not complete after {1} seconds", _repositoryName, seconds);
                            return false;
                        }

                        _log.Debug(_logCategory, "Repository '{0}' checking has completed", _repositoryName);
                            // The result is discarded; EndInvoke only finishes the call, and any
                            // exception it raises goes to the catch below.
                            _repositoryCheckDelegate.EndInvoke(_asyncRepositoryCheckResult);
                        }
                        _asyncRepositoryCheckResult = null;
                    }

                    _log.Debug(_logCategory, "Setting repository '{0}' checker state to Idle", _repositoryName);
                    // A checker that was Resetting when the call began stays Resetting; any other
                    // state becomes Idle.
                    if (initialState == RepositoryCheckerState.Resetting)
                        SetState(RepositoryCheckerState.Resetting);
                    else
                        SetState(RepositoryCheckerState.Idle);

                    // The context is disposed only once no poll is running.
                    _context.Dispose();
                }
                catch (Exception e)
                {
                    _log.Debug(_logCategory, "An exception occurred while resetting the repository check: " + e.FullMessage());
                    // After an exception, false is returned only when a poll is still pending and
                    // unfinished; a null or completed result falls through to true.
                    if(!_asyncRepositoryCheckResult?.IsCompleted ?? false)
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Does nothing until the repository is initialised. While partially initialised, the
        /// ignore flag stays set so the next poll is not delayed by the interval.
        /// </summary>
        public void SetFinished()
        {
            if (!Repository.IsInitialised)
            {
                return;
            }

            LastFinished = DateTime.UtcNow;
            if (_partiallyInitialised) return;
            _ignoreRepositoryInterval = false;
        }


        public void SetLastReset()
        {
            LastReset = DateTime.Now;
        }

        /// <summary>
        /// Logs a warning that refers to the repository by id and name, and always reports the
        /// exception as handled.
        /// </summary>
        public bool HandleCheckException(Exception ex)
        {
            _log.Warning( "Repository Monitor", "The repository, {0}, encountered an error while checking for new changesets.{1}{2}", Link.Tag( 2002, Repository.Id, _repositoryName ), Environment.NewLine, ex.Message );
            return true;
        }

        public bool NeedsReload { get; set; }

        /// <summary>
        /// Set by IsInDowntimePeriod to the time of day, as a short string, at which the latest
        /// matching range ends, or to the current time if none matches.
        /// </summary>
        public string DowntimePeriodEndTime { get; set; }

        /// <summary>
        /// For each range, today's date is combined with the range's local from and to hour and
        /// minute, and both are converted to UTC; the end uses second 59, so the end minute counts
        /// as inside. The result is also pushed to the repository with SetInDowntimePeriod.
        /// </summary>
        public bool IsInDowntimePeriod()
        {
            //Get the current time
            var inDowntimePeriod = false;
            // Starts at the current time, so with no matching range DowntimePeriodEndTime shows
            // the time now.
            var disabledToTime = DateTime.Now.ToLocalTime();

            if (DisabledTimes != null)
            {
                //Work out whether we are in downtime period (restrictedText is set with reason) 
                var localNow = DateTime.Now.ToLocalTime();
                var utcNow = DateTime.Now.ToUniversalTime();
                var nowLocalDay = localNow.DayOfWeek;

                foreach (var disabledTimeRange in DisabledTimes)
                {
                    var localFromTime = disabledTimeRange.FromTime.ToLocalTime();
                    var localToTime = disabledTimeRange.ToTime.ToLocalTime();

                    var fromTime = new DateTime(localNow.Year, localNow.Month, localNow.Day, localFromTime.Hour, localFromTime.Minute, 0).ToUniversalTime();
                    var toTime = new DateTime(localNow.Year, localNow.Month, localNow.Day, localToTime.Hour, localToTime.Minute, 59).ToUniversalTime();

                    // True when FromTime is later than ToTime, compared as full DateTime values.
                    // If both share a date, a range such as 22:00 to 02:00 counts as crossing
                    // midnight, and the range is skipped only when now falls between its end and
                    // its start, for example 14:00.
                    var onSecondDay = localFromTime > localToTime;
                    if (onSecondDay && (utcNow < fromTime) && (utcNow > toTime))
                        continue;
                    if (!onSecondDay && (utcNow < fromTime || utcNow > toTime))
                        continue;
                    // Before the end time on a range that crosses midnight means now is in the
                    // after-midnight part, so the day test looks at the day on which the range
                    // began. For example, a Weekdays range from 22:00 to 02:00 matches at 01:00 on
                    // Saturday, as the tail of Friday night.
                    var fromTimePostMidnight = onSecondDay && (utcNow < toTime);
                    if (IsInDowntimeDay(nowLocalDay, disabledTimeRange, fromTimePostMidnight))
                    {
                        inDowntimePeriod = true;
                        // Keeps the later of the current value and this range's local ToTime; only
                        // its time of day is displayed.
                        disabledToTime = disabledToTime > localToTime ? disabledToTime : localToTime;
                    }
                }
            }

            //Get the restricted to time in the local server time and format as string. 
            DowntimePeriodEndTime = disabledToTime.ToShortTimeString();
            Repository.SetInDowntimePeriod(inDowntimePeriod);
            return inDowntimePeriod;
        }

        /// <summary>
        /// With onSecondDay set, each day option matches the following weekday: Weekdays matches
        /// Tuesday to Saturday, Weekends matches Sunday and Monday, and a single day such as Friday
        /// matches Saturday. Any other enum value returns false.
        /// </summary>
        private static bool IsInDowntimeDay(DayOfWeek nowLocalDay, RepositoryDisabledTime disabledTimeRange, bool onSecondDay)
        {
            var isInDowntimeDay = false;
            switch (disabledTimeRange.DisabledDays)
            {
                case RepositoryDisabledDays.Everyday:
                    isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Weekdays:
                    if ((!onSecondDay && nowLocalDay != DayOfWeek.Saturday && nowLocalDay != DayOfWeek.Sunday) ||
                        (onSecondDay && nowLocalDay != DayOfWeek.Sunday && nowLocalDay != DayOfWeek.Monday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Weekends:
                    if ((!onSecondDay && (nowLocalDay == DayOfWeek.Saturday || nowLocalDay == DayOfWeek.Sunday)) ||
                        (onSecondDay && (nowLocalDay == DayOfWeek.Sunday || nowLocalDay == DayOfWeek.Monday)))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Sunday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Sunday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Monday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Monday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Monday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Tuesday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Tuesday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Tuesday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Wednesday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Wednesday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Wednesday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Thursday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Thursday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Thursday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Friday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Friday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Friday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Saturday))
                        isInDowntimeDay = true;
                    break;

                case RepositoryDisabledDays.Saturday:
                    if ((!onSecondDay && nowLocalDay == DayOfWeek.Saturday) ||
                        (onSecondDay && nowLocalDay == DayOfWeek.Sunday))
                        isInDowntimeDay = true;
                    break;
            }
            return isInDowntimeDay;
        }

        /// <summary>
        /// Returns without waiting for the write: it runs on a Task, and the checker's state is not
        /// changed until that task sets Idle. The repository, the changes and the context are
        /// copied into locals first, so the task works on the values from the time of this call.
        /// </summary>
        public void PersistChanges(ISessionFactory sessionFactory)
        {
            var repository = Repository;
            var repositoryName = repository.Name;
            _log.Debug(_logCategory, "Repository '{0}' has been checked for new changesets. Checking if there are any results to persist. LastChangeSetID is '{1}'", _repositoryName, repository.RepoData.LastChangeSetID);

            var repositoryId = repository.Id;
            var repoChanges = RepositoryChanges;
            if (repoChanges == null || !repoChanges.HasChanges)
            {
                _log.Debug(_logCategory, "Setting repository '{0}' checker state to Idle", _repositoryName);
                State = RepositoryCheckerState.Idle;
                var state = repository.GetState();

                _log.Debug(_logCategory, "No new changesets for repository '{0}' - exiting persist changes method. LastChangeSetID is '{1}'", _repositoryName, repository.RepoData.LastChangeSetID);
                // An errored, resetting, uninitialising or waiting-to-reset repository is left as
                // it is rather than being marked finished and Initialised.
                if (state == RepositoryState.Errored || state == RepositoryState.ErroredInitialising || state == RepositoryState.Resetting || state == RepositoryState.Uninitialising
                       || state == RepositoryState.WaitingToReset)
                    return;

                SetFinished();
                SetLastReset();
                repository.SetState(RepositoryState.Initialised);
                return;
            }
            _log.Debug(_logCategory, "Repository '{0}' has changes. Persisting results. LastChangeSetID is '{1}'. Number of changesets is {2}.", _repositoryName, repository.RepoData.LastChangeSetID, repoChanges.Changesets.Count);
            var innerCtx = _context;

            Task
                .Run(() =>
                {
                    try
                    {
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        if (repoChanges != null && repoChanges.HasChanges)
                        {
                            using (var session = sessionFactory.CreateSessionAsSystem())
                            {
                                //Make sure we reload the Repository entity from the database before persisting any new changes
                                var latestRepository = session.Resolve<IRepositoryManager>().GetRepositoryById(repositoryId, true);
                                // A deleted repository (null) or a disabled one drops the changes;
                                // the null-conditional call below skips SetState when it is null.
                                if (latestRepository != null && latestRepository.Enabled)
                                {
                                    try
                                    {
                                        var changesets = repoChanges.Changesets;
                                        var tags = repoChanges.Tags;
                                        var branches = repoChanges.OpenBranches;
                                        var orderingUpdates = repoChanges.ChangesetOrderingUpdates;
                                        session.Resolve<Changesets.IChangesetUpdateManager>().AddChangesets(latestRepository, changesets, tags, branches, orderingUpdates, repoChanges.OrderingRevisionLength);
                                    }
					                catch (Exception e)
					                {
                                        _log.Warning(_logCategory, "Failed to persist the retrieved changeset data for repository {0}{1}{2}", latestRepository.Name, Environment.NewLine, e.ToString());
                                        // After the rollback, the LastChangeSet fields on both the
                                        // reloaded entity and the context are set back to the
                                        // context's Previous values and saved, so the recorded
                                        // last-changeset position does not include the rolled-back
                                        // batch.
                                        session.Database.RollbackTransaction(true);

                                        latestRepository.RepoData.LastChangeSetID = innerCtx.PreviousLastChangeSetID;
                                        latestRepository.RepoData.LastChangeSetRevision = innerCtx.PreviousLastChangeSetRevision;
                                        latestRepository.RepoData.LastChangeSetDateTime = innerCtx.PreviousLastChangeSetDateTime;
                                        // Only the entity's branch is cut to 1024 characters with
                                        // an ellipsis; the context keeps the full value.
                                        latestRepository.RepoData.LastChangeSetBranch = innerCtx.PreviousLastChangeSetBranch.Truncate(1024, "…");
                                        innerCtx.LastChangeSetID = innerCtx.PreviousLastChangeSetID;
                                        innerCtx.LastChangeSetRevision = innerCtx.PreviousLastChangeSetRevision;
                                        innerCtx.LastChangeSetDateTime = innerCtx.PreviousLastChangeSetDateTime;
                                        innerCtx.LastChangeSetBranch = innerCtx.PreviousLastChangeSetBranch;
                                        session.Database.SaveChanges();
					                }
                                }
                                // The repository is marked Initialised even when the write was
                                // rolled back.
                                latestRepository?.SetState(RepositoryState.Initialised);
                            }
                        }


                        _log.Debug(_logCategory, "Setting repository '{0}' checker state to Idle", _repositoryName);
                        // These steps are reached only when nothing above threw; an exception
                        // skips them and goes to the catch.
                        SetState(RepositoryCheckerState.Idle);
                        SetFinished();
                        SetLastReset();

                        var time = timer.ElapsedMilliseconds;
                        _log.Debug(_logCategory, "Repository '{0}' results persisted. Time taken is {1}ms", repositoryName, time);
                    }
                    catch (Exception e)
                    {
                        _log.Error(_logCategory, "Error while persisting repository checker results : " + e.ToDetailedString());
                        // The finally block below still returns the checker to Idle after marking
                        // the repository Errored.
                        repository.SetState(RepositoryState.Errored);
                    }
                    finally
                    {
                        _log.Debug(_logCategory, "Setting repository '{0}' checker state to Idle", _repositoryName);
                        SetState(RepositoryCheckerState.Idle);
                    }
                }).ContinueWith((task) =>
                {
                    // The task body catches its own exceptions, so this faulted branch covers
                    // anything that escapes it; Idle is set again either way.
                    if (task.IsFaulted || task.Exception != null)
                    {
                        _log.Error(_logCategory, "Error while persisting repository checker results: {0}", task.Exception?.ToDetailedString());
                        _log.Debug(_logCategory, "Setting repository '{0}' checker state to Errored", _repositoryName);
                        repository.SetState(RepositoryState.Errored);
                    }
                    SetState(RepositoryCheckerState.Idle);
                });
        }
        #endregion
    }
}
