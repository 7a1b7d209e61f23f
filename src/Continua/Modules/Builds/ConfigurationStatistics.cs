/*
 * Keeps build counters for one configuration, keyed by a Guid: total, completed, successful,
 * failed and the current failure streak.
 */
namespace Continua.Modules.Builds
{
    using System;

    public class ConfigurationStatistics
    {
        public ConfigurationStatistics()
        {

        }

        public virtual Guid Id { get; set; }

        public virtual int Total { get; set; }

        public virtual int Completed { get; set; }

        public virtual int Success { get; set; }

        public virtual int Failure { get; set; }

        public virtual int FailStreak { get; set; }

        /// <summary>
        /// Sets all five counters back to 0 and leaves Id unchanged.
        /// </summary>
        public virtual void Reset()
        {
            this.Total = 0;
            this.Completed = 0;
            this.Success = 0;
            this.Failure = 0;
            this.FailStreak = 0;
        }
    }
}
