/*
 * Runs a delegate while holding a named system mutex, so callers that derive the same name, even
 * in other processes, run it one at a time. Both overloads build the name the same way and poll
 * the mutex in 500 ms waits, so a stop request can end the wait. Once the mutex is acquired, the
 * delegate runs once and the mutex is released. If a stop is requested before the mutex is
 * acquired, the method returns without running the delegate.
 */
namespace Continua.Shared.Utils
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Continua.Shared.Logging;

    public static class MutexUtilities
    {
        /// <summary>
        /// Returns false when the timeout passes without ownership.
        /// </summary>
        private static bool TryAcquire(Mutex mutex, int millisecondsTimeout)
        {
            try
            {
                return mutex.WaitOne(millisecondsTimeout);
            }
            catch (AbandonedMutexException)
            {
                // Ownership is granted even though the previous holder ended without releasing.
                return true;
            }
        }

        public static void WithMutex<T>(IStoppable context, string mutexName, Action<T> action, T x)
        {
            // A backslash is only allowed in a mutex name as a namespace prefix, so separators
            // become '_'. For example, "C:\Work" becomes "Rentarel_C:_Work".
            string correctedMuexName = "Rentarel_" + mutexName.Replace(Path.DirectorySeparatorChar, '_');
            Log.Write.Debug(
                "[Mutex - thread: {0}] Creating mutex '{1}'.",
                Thread.CurrentThread.ManagedThreadId,
                correctedMuexName);

            // Created unowned, so ownership comes only from a successful wait; disposing at the
            // end closes this process's handle.
            using (var mutex = new Mutex(false, correctedMuexName))
            {
                // Checked before every wait, so a stop request takes effect within about 500 ms
                // even while another holder keeps the mutex.
                while (context.IsStopRequested != true)
                {
                    Log.Write.Debug(
                        "[Mutex - thread: {0}] Waiting to acquire mutex '{1}'.",
                        Thread.CurrentThread.ManagedThreadId,
                        correctedMuexName);

                    if (TryAcquire(mutex, 500))
                    {
                        Log.Write.Debug(
                            "[Mutex - thread: {0}] acquired mutex '{1}'.",
                            Thread.CurrentThread.ManagedThreadId,
                            correctedMuexName);

                        try
                        {
                            action(x);
                        }
                        finally
                        {
                            // Released in finally so an exception from the action still frees the
                            // mutex. ReleaseMutex must run on the thread that acquired it, which
                            // holds here because the action is called synchronously on the same
                            // thread.
                            mutex.ReleaseMutex();
                            Log.Write.Debug(
                                "[Mutex - thread: {0}] Releasing mutex '{1}'.",
                                Thread.CurrentThread.ManagedThreadId,
                                correctedMuexName);
                        }

                        // Leaves the loop so the action runs at most once per call.
                        break;
                    }
                }
            }
        }

        public static void WithMutex(IStoppable context, string mutexName, Action action)
        {
            // Same name rule as the generic overload, so both overloads given one name share one
            // mutex.
            string correctedMuexName = "Rentarel_" + mutexName.Replace(Path.DirectorySeparatorChar, '_');
            Log.Write.Debug(
                "[Mutex - thread: {0}] Creating mutex '{1}'.",
                Thread.CurrentThread.ManagedThreadId,
                correctedMuexName);

            using (var mutex = new Mutex(false, correctedMuexName))
            {
                while (context.IsStopRequested != true)
                {
                    Log.Write.Debug(
                        "[Mutex - thread: {0}] Waiting to acquire mutex '{1}'.",
                        Thread.CurrentThread.ManagedThreadId,
                        correctedMuexName);
                    if (mutex.WaitOne(500))
                    {
                        Log.Write.Debug(
                            "[Mutex - thread: {0}] acquired mutex '{1}'.",
                            Thread.CurrentThread.ManagedThreadId,
                            correctedMuexName);

                        try
                        {
                            action();
                        }
                        finally
                        {
                            mutex.ReleaseMutex();
                            Log.Write.Debug(
                                "[Mutex - thread: {0}] Releasing mutex '{1}'.",
                                Thread.CurrentThread.ManagedThreadId,
                                correctedMuexName);
                        }

                        break;
                    }
                }
            }
        }
    }
}
