/*
 * Carries one finished build's duration, time spent on queue, finish time, integer success value
 * and version as a plain data row.
 */
using System;

namespace Continua.Modules.Builds.Metrics
{
    public class BuildDurationItem
    {
        public BuildDurationItem()
        {
        }

        public long Duration { get; set; }

        public long TimeOnQueue { get; set; }
        public DateTime Finished { get; set; }

        public int BuildSuccess { get; set; }
        public string Version { get; set; }
    }
}
