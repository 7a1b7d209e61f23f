/*
 * Settable bag of aggregate counts, total time and per-test records for a unit test report; it
 * holds no logic, so nothing here keeps the counts in step with the UnitTests list.
 */
using Continua.Modules.Builds.API.Actions;
using System.Collections.Generic;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    public class ReportStatistics
    {
        public int TestFixtureCount { get; set; }
        public int TestTotal { get; set; }
        public int TestPassCount { get; set; }
        public int TestFailCount { get; set; }
        public int TestErrors { get; set; }
        public int TestInconclusive { get; set; }
        public int TestNotRunCount { get; set; }
        public int TestIgnored { get; set; }
        public int TestSkipped { get; set; }
        public int TestInvalid { get; set; }
        public int TestsShelved { get; set; }
        public decimal TestTotalTime { get; set; }

        public List<IUnitTestInfo> UnitTests { get; set; }
    }
}
