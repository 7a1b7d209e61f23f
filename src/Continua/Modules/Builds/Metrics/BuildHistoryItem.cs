/*
 * Holds succeeded and failed counts for one entry time as a plain data row.
 */
using System;

namespace Continua.Modules.Builds.Metrics
{
    public class BuildHistoryItem
    {
        public BuildHistoryItem()
        {
            
        }
        public BuildHistoryItem(int succeeded, int failed, DateTime entry)
        {
            Succeeded = succeeded;
            Failed = failed;
            Entry = entry;
        }
        /// <summary>
        /// The three-argument constructor takes int counts, which widen implicitly into these long
        /// properties.
        /// </summary>
        public long Succeeded { get; set; }
        public long Failed { get; set; }
        public DateTime Entry { get; set; }
    }
}
