/*
 * Produces the unit-test metric totals for a build and merges totals from separate sources.
 * Calculate reads only raw counts and TotalTime from the reported metrics, summing each and
 * deriving AverageTime and the four percentages from those sums through the base helpers.
 * GetMetricTypes lists the same twenty names with their types, and CombineMetrics says how two
 * finished totals of one name are merged. All three members repeat the same twenty names, so a new
 * metric must be added to each of them, and the merge rule must match how Calculate derives it.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;
using Continua.Shared.Metrics;
using System.Collections.Generic;

namespace Continua.Modules.Builds.API.Metrics
{
    /// <summary>
    /// Test counts and times add across sources, while averages and percentages are reweighted by
    /// case count.
    /// </summary>
    [PlugIn("Builds", "Unit Testing Metrics")]
    public class UnitTestingMetricCalculatorPlugIn : MetricCalculatorPlugIn
    {
        /// <summary>
        /// Passed as the category argument to every helper call in Calculate and stamped on every
        /// total, so all totals produced or listed here share this one category.
        /// </summary>
        public override string Category => "UnitTests";

        /// <summary>
        /// CaseCount is the weight passed as the counts when merging AverageTime and the Percent
        /// metrics.
        /// </summary>
        public override string ValueCountMetricName => "CaseCount";

        /// <summary>
        /// No helper call reads a reported AverageTime or Percent metric; those inputs are ignored
        /// and rebuilt from the summed TotalTime, Passed, Failed, Error, NotRun and CaseCount. The
        /// derived totals come from the same input sequence as the sums, so they are consistent
        /// with the CaseCount and TotalTime totals returned in the same array. Metrics of another
        /// category, or with unlisted names, contribute nothing to these figures.
        /// </summary>
        public override IEnumerable<MetricTotalDTO> Calculate(IEnumerable<Metric> metrics)
        {
            // Each count must be summed before the derived figures are right; AverageTime and the
            // percentages are recomputed from the summed totals rather than summed themselves.
            return new[]
            {
                new MetricTotalDTO(Category, "FixtureCount", CalculateSumOf(metrics, Category, "FixtureCount"), MetricType.Integer),
                new MetricTotalDTO(Category, "CaseCount", CalculateSumOf(metrics, Category, "CaseCount"), MetricType.Integer),
                new MetricTotalDTO(Category, "Passed", CalculateSumOf(metrics, Category, "Passed"), MetricType.Integer),
                new MetricTotalDTO(Category, "Error", CalculateSumOf(metrics, Category, "Error"), MetricType.Integer),
                new MetricTotalDTO(Category, "Failed", CalculateSumOf(metrics, Category, "Failed"), MetricType.Integer),
                new MetricTotalDTO(Category, "NotRun", CalculateSumOf(metrics, Category, "NotRun"), MetricType.Integer),
                new MetricTotalDTO(Category, "FixedTests", CalculateSumOf(metrics, Category, "FixedTests"), MetricType.Integer),
                new MetricTotalDTO(Category, "NewFailures", CalculateSumOf(metrics, Category, "NewFailures"), MetricType.Integer),
                new MetricTotalDTO(Category, "Inconclusive", CalculateSumOf(metrics, Category, "Inconclusive"), MetricType.Integer),
                new MetricTotalDTO(Category, "Ignored", CalculateSumOf(metrics, Category, "Ignored"), MetricType.Integer),
                new MetricTotalDTO(Category, "Invalid", CalculateSumOf(metrics, Category, "Invalid"), MetricType.Integer),
                new MetricTotalDTO(Category, "Skipped", CalculateSumOf(metrics, Category, "Skipped"), MetricType.Integer),
                new MetricTotalDTO(Category, "Shelved", CalculateSumOf(metrics, Category, "Shelved"), MetricType.Integer),
                new MetricTotalDTO(Category, "TotalTime", CalculateSumOf(metrics, Category, "TotalTime"), MetricType.Time),
                new MetricTotalDTO(Category, "AverageTime", CalculateMeanOf(metrics, Category, "TotalTime", "CaseCount"), MetricType.Time),
                new MetricTotalDTO(Category, "PercentPassed", CalculatePercentageOf(metrics, Category, "Passed", "CaseCount"), MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentFailed", CalculatePercentageOf(metrics, Category, "Failed", "CaseCount"), MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentErrors", CalculatePercentageOf(metrics, Category, "Error", "CaseCount"), MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentNotRun", CalculatePercentageOf(metrics, Category, "NotRun", "CaseCount"), MetricType.Percentage),
                new MetricTotalDTO(Category, "NewTests", CalculateSumOf(metrics, Category, "NewTests"), MetricType.Integer)
            };
        }

        /// <summary>
        /// Describes the available metrics rather than measuring anything: each entry carries only
        /// a name and a type, with 0.0M as the value. The entries are the same twenty names and
        /// types that Calculate returns, listed in a different order.
        /// </summary>
        public override IEnumerable<MetricTotalDTO> GetMetricTypes()
        {
            // A new list is built on each call, so callers may change the result without affecting
            // later calls.
            return new List<MetricTotalDTO>
            {
                new MetricTotalDTO(Category, "FixtureCount", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "CaseCount", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Passed", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Failed", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Error", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "NotRun", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Inconclusive", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Ignored", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Invalid", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Skipped", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "Shelved", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "TotalTime", 0.0M, MetricType.Time),
                new MetricTotalDTO(Category, "AverageTime", 0.0M, MetricType.Time),
                new MetricTotalDTO(Category, "PercentPassed", 0.0M, MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentFailed", 0.0M, MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentErrors", 0.0M, MetricType.Percentage),
                new MetricTotalDTO(Category, "PercentNotRun", 0.0M, MetricType.Percentage),
                new MetricTotalDTO(Category, "FixedTests", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "NewFailures", 0.0M, MetricType.Integer),
                new MetricTotalDTO(Category, "NewTests", 0.0M, MetricType.Integer)
            };
        }

        /// <summary>
        /// Each name here must agree with how Calculate derives it; moving a percentage or average
        /// into the summing branch would add, for example, 90 and 80 percent into 170.
        /// </summary>
        public override decimal CombineMetrics(string metricName, decimal value1, decimal value2, decimal count1, decimal count2)
        {
            // Matching is exact and case-sensitive; a name with different casing or spelling falls
            // through to the default branch and is summed. A null metricName also reaches the
            // default branch, because no case matches null.
            switch (metricName)
            {
                // These fifteen names are additive, so count1 and count2 play no part here. For
                // example, Passed values of 7 and 5 merge to 12, and TotalTime values of 12 and 8
                // merge to 20.
                case "FixtureCount":
                case "CaseCount":
                case "Passed":
                case "Failed":
                case "Error":
                case "NotRun":
                case "Inconclusive":
                case "Ignored":
                case "Invalid":
                case "Skipped":
                case "Shelved":
                case "TotalTime":
                case "NewFailures":
                case "FixedTests":
                case "NewTests":
                    return value1 + value2;

                case "PercentPassed":
                case "PercentFailed":
                case "PercentErrors":
                case "PercentNotRun":
                    // count1 and count2 are the two case counts, so each percentage is weighted by
                    // its own number of cases.
                    return CombinePercentages(value1, value2, count1, count2);

                case "AverageTime":
                    // Average times are weighted by case counts, not averaged plainly.
                    return CombineAverages(value1, value2, count1, count2);

                // Unlisted names are summed, so any new derived metric must be given its own case
                // here.
                default:
                    // This gives the same result as the summing branch above, so an unlisted count
                    // merges correctly, while an unlisted ratio would be added like a count.
                    return value1 + value2;
            }
        }
    }
}
