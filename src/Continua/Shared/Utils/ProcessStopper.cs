/*
 * Creates or signals a named auto-reset event in the Global\ namespace that a running program can
 * wait on as a shutdown request. Both methods open the event, act on it and close their handle at
 * once, and report the result as a status flag and message instead of throwing.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Continua.Shared.Utils
{
    public static class ProcessStopper
    {
        /// <summary>
        /// Opens the event named Global\ plus the key, creating it if needed, with full control for
        /// the Everyone SID so processes under other accounts can open it. The created flag tells
        /// whether this call made it.
        /// </summary>
        private static EventWaitHandle GetOrCreateShutdownHandle(string key, out bool created)
        {
            // Global\ Objects are named kernel objects that are visible across user sessions
            var eventWaitHandleAccessRule = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow);

            var eventWaitHandleSecurity = new EventWaitHandleSecurity();
            eventWaitHandleSecurity.AddAccessRule(eventWaitHandleAccessRule);

            // Auto-reset means that each Set releases a single waiter and then resets itself. This
            // is why RunProcess signals repeatedly until the program exits.
            return new EventWaitHandle(false, EventResetMode.AutoReset, $@"Global\{key}", out created, eventWaitHandleSecurity);
        }

        public static (bool Status, string StatusMessage) CreateGlobalProcessShutdownEvent(string key)
        {
            try
            {
                // Only makes sure the event exists and reports whether it was new; the handle is
                // not kept.
                using var handle = GetOrCreateShutdownHandle(key, out var created);
                handle.Close();
                var statusMessage = created
                                        ? $"Created new global process shutdown event with key '{key}'"
                                        : $"Found existing new global process shutdown event with key '{key}'";
                return (true, statusMessage);
            }
            catch (Exception e)
            {
                var statusMessage = $"An error occurred while creating a global process shutdown event for key '{key}': {e.Message}";
                return (false, statusMessage);
            }
        }

        public static (bool Status, string StatusMessage) SignalGlobalProcessShutdownEvent(string key)
        {
            try
            {
                using var handle = GetOrCreateShutdownHandle(key, out var created);
                // Sets the event once; if the event did not exist it is created here and
                // signalled.
                handle.Set();
                handle.Close();
                var statusMessage = created
                                        ? $"Created and signalled new global process shutdown event with key '{key}'"
                                        : $"Signalled existing new global process shutdown event with key '{key}'";
                return (true, statusMessage);
            }
            catch (Exception e)
            {
                var statusMessage = $"An error occurred while signalling process shutdown event with key '{key}': {e.Message}";
                return (false, statusMessage);
            }
        }

    }
}
