using System.Threading;

namespace Continua.Shared.Utils.Threading
{
    /// <summary>
    /// Lets at most a given number of threads in at once. Once shutdown is signalled, waiters are
    /// let in at once so they can see IsShutDownSignalled and leave.
    /// </summary>
    public class DynamicSemaphore
    {
        private readonly object _lock = new object();
        private readonly int _maximumCount;
        private int _count;

        public DynamicSemaphore(int maximumCount)
        {
            _maximumCount = maximumCount;
        }

        public bool IsShutDownSignalled { get; private set; }

        public void WaitOne()
        {
            lock (_lock)
            {
                while (_count >= _maximumCount && !IsShutDownSignalled)
                {
                    Monitor.Wait(_lock);
                }
                _count++;
            }
        }

        public void Release()
        {
            lock (_lock)
            {
                _count--;
                Monitor.PulseAll(_lock);
            }
        }

        public void SignalShutDown()
        {
            lock (_lock)
            {
                IsShutDownSignalled = true;
                Monitor.PulseAll(_lock);
            }
        }
    }
}
