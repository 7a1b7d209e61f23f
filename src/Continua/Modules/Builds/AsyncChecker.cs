/*
 * Runs the abstract Check(T) on a background delegate and lets a caller poll for the result. Each
 * call to the parameterless Check() either starts a run, when none is pending and DoCheck allows
 * it, or collects a completed run, storing its result in Output or passing its exception to
 * HandleCheckException. Reset waits up to about 15 seconds for a pending run, discards its outcome
 * and clears the handle so that the next Check() can start a new run.
 */
using System;
using System.Threading;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds
{
    internal abstract class AsyncChecker<T, O>
    {
        protected ILogger _logger;

        private IAsyncResult _asyncResult;
        private readonly Func<T, O> _chkDelegate;

        private readonly string _logCategory;
        private readonly string _logName;

		protected abstract O Check(T obj);

        public AsyncChecker(T checkObject, string logCategory, string logName, ILogger logger)
        {
            _logger = logger;
            _logCategory = logCategory;
            _logName = logName;

            CheckObject = checkObject;
            _asyncResult = null;
            // This binds to the abstract Check(T) overload, because only that overload matches
            // Func<T, O>.
            _chkDelegate = Check;
        }

        public T CheckObject { get; set; }

        public O Output { get; set; }

        public bool Busy { get; protected set; }

        protected virtual bool DoCheck(T obj)
        {
            return true;
        }

        public bool Check()
        {
            // A new run starts only when none is outstanding, and DoCheck lets a subclass skip it,
            // in which case the call returns false.
            if(_asyncResult == null && DoCheck(CheckObject))
            {
                Busy = true;
                _asyncResult = _chkDelegate.BeginInvoke(CheckObject, null, null);
            }
            else if(_asyncResult != null && _asyncResult.IsCompleted)
            {
                try
                {
					// EndInvoke rethrows any exception raised by Check(T) on the worker, so it is
					// handled here on the polling thread.
					Output = _chkDelegate.EndInvoke(_asyncResult);
                    Busy = false;
                }
                catch(Exception e)
                {
                    Busy = false;
                    // The default handler logs a warning and returns true, so the error is
                    // absorbed and Output keeps its earlier value.
                    if(!HandleCheckException(e))
                        throw;
                }

                // True means the run has finished, whether it succeeded or failed.
                return true;
            }

            return false;
        }

        public virtual void Reset()
        {
            if(_asyncResult != null && !_asyncResult.IsCompleted)
            {
                OnResetBeginWait();

                // Wait at most 15 seconds for it to complete
                for(var i = 0; _asyncResult != null && !_asyncResult.IsCompleted && i < 15; i++)
                    Thread.Sleep(1000);

                try
                {
                    // EndInvoke blocks until the run ends, even when the 15-second wait ran out.
                    if(_asyncResult != null)
                        _chkDelegate.EndInvoke(_asyncResult);
                }
                catch
                {
                    /* EndInvoke may return bad data here, just swallow */
                }

                OnResetWaitComplete();
            }

            _asyncResult = null;
        }

        protected virtual void OnResetBeginWait()
        {
        }

        protected virtual void OnResetWaitComplete()
        {
        }

        public virtual bool HandleCheckException(Exception ex)
        {
            _logger.Warning(_logCategory, "Checking {0} {1} failed with error {2}{3}{4}", typeof(T).Name, _logName, ex.Message,
                            Environment.NewLine, ex.ToString());
            return true;
        }
    }
}
