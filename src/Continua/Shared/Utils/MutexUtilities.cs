using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Continua.Shared.Logging;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Provides a cross-process mutex around work units, using named mutexes with SHA256-derived names.
    /// </summary>
    public static class MutexUtilities
    {
        /// <summary>
        /// Creates a stable mutex name from the provided path string using SHA256.
        /// The result avoids issues with special characters and max length.
        /// The output is prefixed with "Local\" to scope to the current user session.
        /// </summary>
        public static string CreateMutexName(string filePath)
        {
            using (var sha = SHA256.Create())
            {
                // Lower-casing first gives paths that differ only in letter case the same mutex,
                // e.g. "C:\Work" and "c:\work".
                var bytes = Encoding.UTF8.GetBytes(filePath.ToLowerInvariant());
                // The hash always yields 64 hex characters, so the name has no backslashes and its
                // length does not depend on the path.
                var hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", String.Empty);

                return @"Local\ContinuaBuild_" + hash;
            }
        }

        /// <summary>
        /// Executes an action within a cross-process mutex. Use for void operations.
        /// </summary>
        public static void WithMutex(this string mutexName, Action action, IStoppable context = null, TimeSpan? timeout = null)
            => WithMutexCore(mutexName, () => { action(); return true; }, context, timeout ?? TimeSpan.FromSeconds(30));

        /// <summary>
        /// Executes a function within a cross-process mutex. Use for operations that return a value.
        /// </summary>
        public static T WithMutex<T>(this string mutexName, Func<T> func, IStoppable context = null, TimeSpan? timeout = null)
            => WithMutexCore(mutexName, func, context, timeout ?? TimeSpan.FromSeconds(30));

        private static T WithMutexCore<T>(string mutexName, Func<T> func, IStoppable context, TimeSpan totalTimeout)
        {
            // The argument is hashed here, so callers pass the path itself, not a name from
            // CreateMutexName.
            var mutexActualName = CreateMutexName(mutexName);

            var sw = Stopwatch.StartNew();
            Log.Write.Debug("Mutex", "Creating mutex '{0}'.", mutexActualName);

            // Passing false means opening or creating the mutex never takes ownership. Ownership
            // comes only from WaitOne below.
            using (var mutex = new Mutex(false, mutexActualName))
            {
                // Retry loop to emulate cancellation support while waiting
                while ((context == null || !context.IsStopRequested) && sw.Elapsed < totalTimeout)
                {
                    Log.Write.Debug("Mutex", "Waiting to acquire mutex '{0}'.", mutexActualName);

                    bool gotLock;
                    try
                    {
                        // Waits are short so the loop can re-check the stop request and the total
                        // timeout. A stop is seen within about 500ms, and the total wait can
                        // overrun by up to that much.
                        gotLock = mutex.WaitOne(500);
                    }
                    catch (AbandonedMutexException)
                    {
                        // The mutex was abandoned; we own it now.
                        Log.Write.Warning("Mutex", "The mutex '{0}' was abandoned. Continuing.", mutexActualName);
                        // The previous owner exited without releasing, and this thread now holds
                        // the mutex. It still has to be released in the finally block.
                        gotLock = true;
                    }

                    if (gotLock)
                    {
                        var elapsed = sw.ElapsedMilliseconds;
                        try
                        {
                            Log.Write.Debug("Mutex", "Acquired mutex '{0}' after {1}ms.", mutexActualName, elapsed);
                            // The restart makes the release log report only the work time, not the
                            // wait.
                            sw.Restart();
                            return func();
                        }
                        finally
                        {
                            var elapsedWork = sw.ElapsedMilliseconds;
                            try
                            {
                                // This runs even if func throws. Mutex ownership belongs to the
                                // acquiring thread, so release happens on that same thread.
                                mutex.ReleaseMutex();
                                Log.Write.Debug("Mutex", "Released mutex '{0}' after {1}ms.", mutexActualName, elapsedWork);
                            }
                            catch (ApplicationException e)
                            {
                                // If not owned by us, ignore
                                Log.Write.Warning("Mutex", "Failed to release mutex '{0}': {1}", mutexActualName, e.Message);
                            }
                        }
                    }
                }

                // If we didn't get the lock or we were cancelled, return default
                Log.Write.Warning("Mutex", "Failed to acquire mutex '{0}' (timeout or cancelled).", mutexActualName);
                // This is reached only after a stop request or when totalTimeout is used up. In
                // that case func never ran.
                return default;
            }
        }
    }
}
