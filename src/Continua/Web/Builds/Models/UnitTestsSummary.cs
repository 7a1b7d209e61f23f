using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Represents a summary of all unit test results
    /// </summary>
    public class UnitTestsSummary
    {
        /// <summary>
        /// Constructor for <see cref="UnitTestsSummary"/> using metrics
        /// </summary>
        /// <param name="metrics"></param>
        public UnitTestsSummary(IEnumerable<MetricTotalDTO> metrics)
        {
            // Each total is looked up by the "UnitTests" category and an exact metric name; when a
            // metric is absent its value becomes zero, and only the first match counts if there
            // are duplicates.
            MetricTotalDTO total = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "CaseCount");
            // The decimal value is cast to int, which drops any fraction, so 12.9 gives 12. A
            // value outside the int range raises an OverflowException at run time.
            TotalTests = total == null ? 0 : (int)total.Value;

            MetricTotalDTO errors = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "Error");
            ErroredTests = errors == null ? 0 : (int)errors.Value;

            MetricTotalDTO failed = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "Failed");
            FailedTests = failed == null ? 0 : (int)failed.Value;

            MetricTotalDTO notRun = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "NotRun");
            NotRunTests = notRun == null ? 0 : (int)notRun.Value;

            MetricTotalDTO inconclusive = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "Inconclusive");
            InconclusiveTests = inconclusive == null ? 0 : (int)inconclusive.Value;

            MetricTotalDTO passed = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "Passed");
            PassedTests = passed == null ? 0 : (int)passed.Value;

            MetricTotalDTO totalTime = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "TotalTime");
            // TotalTime is kept as a decimal so that fractional times survive.
            TotalTime = totalTime == null ? Decimal.Zero : totalTime.Value;

            // New failures and fixed tests are taken from their own metrics rather than worked out
            // from the other counts.
            MetricTotalDTO newFailed = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "NewFailures");
            NewFailedTests = newFailed == null ? 0 : (int)newFailed.Value;

            MetricTotalDTO fixedTests = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "FixedTests");
            FixedTests = fixedTests == null ? 0 : (int)fixedTests.Value;

            MetricTotalDTO shelved = metrics.FirstOrDefault(x => x.Category == "UnitTests" && x.Name == "Shelved");
            ShelvedTests = shelved == null ? 0 : (int)shelved.Value;
        }

        /// <summary>
        /// Constructor for <see cref="UnitTestsSummary"/> using <see cref="UnitTestSummaryDTO"/>
        /// </summary>
        /// <param name="unitTest"></param>
        public UnitTestsSummary(UnitTestSummaryDTO unitTest)
        {
            // Assembly, namespace and fixture names are only set by this constructor; the metrics
            // constructor leaves them null, so Name is empty there.
            AssemblyName = unitTest.AssemblyName;
            Namespace = unitTest.Namespace;
            Fixture = unitTest.Fixture;
            // The total is the sum of passed, failed, errored, not run and inconclusive results,
            // leaving out shelved, new failures and fixed tests, since those last two are counts
            // that overlap the others. For example, 5 + 1 + 0 + 2 + 1 gives 9. TotalTime is not
            // set here and stays zero.
            TotalTests = unitTest.Passed + unitTest.Failed + unitTest.Errors + unitTest.NotRun + unitTest.Inconclusive;
            ErroredTests = unitTest.Errors;
            FailedTests = unitTest.Failed;
            NewFailedTests = unitTest.NewFailures;
            FixedTests = unitTest.Fixed;
            NotRunTests = unitTest.NotRun;
            PassedTests = unitTest.Passed;
            InconclusiveTests = unitTest.Inconclusive;
            ShelvedTests = unitTest.Shelved;
        }

        /// <summary>
        /// Constructor for <see cref="UnitTestsSummary"/>
        /// </summary>
        public UnitTestsSummary()
        {
            
        }

        /// <summary>
        /// Name of the summary item
        /// </summary>
        public string Name
        {
            // The most specific name that is present wins: fixture first, then namespace, then
            // assembly. An empty string counts as missing.
            get
            {
                if (!string.IsNullOrEmpty(Fixture))
                    return Fixture;
                if (!string.IsNullOrEmpty(Namespace))
                    return Namespace;
                if (!string.IsNullOrEmpty(AssemblyName))
                    return AssemblyName;
                // Callers always receive a string from this getter, never null.
                return string.Empty;
            }
        }

        /// <summary>
        /// Name of Assembly grouping test results
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Name of Namespace grouping test results
        /// </summary>
        public string Namespace { get; set; }

        /// <summary>
        /// Name of Fixture grouping test results
        /// </summary>
        public string Fixture { get; set; }

        /// <summary>
        /// Total number of tests available in the summary
        /// </summary>
        public int TotalTests { get; private set; }

        /// <summary>
        /// Total number of tests where an error occured
        /// </summary>
        public int ErroredTests { get; private set; }

        /// <summary>
        /// Total number of failed tests
        /// </summary>
        public int FailedTests { get; private set; }

        /// <summary>
        /// Total number of newly failed tests
        /// </summary>
        public int NewFailedTests { get; private set; }

        /// <summary>
        /// Total number of fixed tests
        /// </summary>
        public int FixedTests { get; private set; }

        /// <summary>
        /// Total number of not run tests
        /// </summary>
        public int NotRunTests { get; private set; }

        /// <summary>
        /// Total number of inconclusive tests
        /// </summary>
        public int InconclusiveTests { get; private set; }

        /// <summary>
        /// Total number of tests that passed
        /// </summary>
        public int PassedTests { get; private set; }

        /// <summary>
        /// Total number of shelved tests
        /// </summary>
        public int ShelvedTests { get; private set; }

        /// <summary>
        /// Total time taken by the tests
        /// </summary>
        public decimal TotalTime { get; private set; }
    }
}
