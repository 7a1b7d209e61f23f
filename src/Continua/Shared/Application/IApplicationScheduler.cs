using System;

namespace Continua.Shared.Application
{
    /// <summary>
    /// Runs named tasks again and again at their interval while the application runs.
    /// </summary>
    public interface IApplicationScheduler
    {
        /// <summary>
        /// The task first runs initialDelay after Start, then interval after each run ends.
        /// </summary>
        void AddTask(string name, TimeSpan interval, Action task, TimeSpan initialDelay);

        void Start();

        void Stop();
    }
}
