/*
 * Plain data row of unit test counts for one build: total cases, passed, failed, error, fixed
 * tests, new failures and shelved, plus finish time and version.
 */
using System;

namespace Continua.Modules.Builds.Metrics
{
    public class BuildUnitTestItem
    {
        public int BuildId { get; set; }
        public DateTime Finished { get; set; }

        public string Version { get; set; }
        public int CaseCount { get; set; }
        public int Passed { get; set; }
        public int Failed { get; set; }
        public int Error { get; set; }
        public int FixedTests { get; set; }
        public int NewFailures { get; set; }
        public int Shelved { get; set; }
    }
}
