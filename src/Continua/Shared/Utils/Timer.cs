/*
 * Start returns a new Guid and Stop accepts one; neither touches a stopwatch or writes to the log.
 * The private Begin and End pair times work with a Stopwatch, and End logs the elapsed
 * milliseconds and the message under the type and method two stack frames above it.
 */
using Continua.Shared.Logging;
using System;
using System.Diagnostics;

namespace Continua.Shared.Utils
{
    public sealed class Timer
    {
        private readonly Stopwatch _watch;
        private readonly string _message;

        private Timer(string message)
        {
            _watch = new Stopwatch();
            _message = message;
        }

        private void Begin()
        {
            _watch.Start();
        }

        private void End()
        {
            _watch.Stop();
            var sf = new StackFrame(2);
            Log.Write.Debug("TIMER", "{0}.{1}: {2}ms. {3}",
                sf.GetMethod().DeclaringType.Name, sf.GetMethod().Name, _watch.ElapsedMilliseconds, _message);
        }

        public static Guid Start(string message = null)
        {
            return Guid.NewGuid();
        }

        public static void Stop(Guid instanceId)
        {
        }
    }
}
