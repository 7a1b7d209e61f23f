/*
 * Turns the unit-test metrics recorded for a build into one fixed set of nineteen named totals.
 * Each total carries a display type: numeric, timespan or percentage. Calculate produces the
 * totals by passing the group name and the source metric names to helpers inherited from
 * MetricCalculatorPlugIn. GetMetricTypes describes the expected totals up front with zero values.
 * Nothing ties the two lists together except the repeated string literals, so a total added,
 * renamed or retyped in one list has to be changed in the other by hand.
 */
using System.Collections.Generic;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.Metrics.PlugIns
{
    /// <summary>
    /// Plug-in that totals the "UnitTests" metric group across all steps of a build into
    /// build-level figures.
    /// </summary>
    [PlugIn(Category = "Builds", Name = "Unit Testing Metrics")]
    public class UnitTestingMetricCalculatorPlugIn : MetricCalculatorPlugIn
    {
        /// <summary>
        /// Every helper call in Calculate receives this name alongside the metric name, and every
        /// total produced is filed under it. Renaming it changes both what is passed to the helpers
        /// and the group the totals appear under. The name is a plain string, so it must match
        /// exactly what the recording steps write.
        /// </summary>
        private const string MetricGroup = "UnitTests";

        /// <summary>
        /// A new array is built on every call, and the totals come back in the order written here.
        /// Only the names passed as the last helper arguments are read from the input; AverageTime
        /// and the four percentages are derived from the TotalTime, CaseCount, Passed, Failed,
        /// Error and NotRun inputs and are not read directly. The output name does not always equal
        /// its source: PercentErrors is computed from the "Error" metric. A spelling change to any
        /// of these string literals silently changes which recorded metric feeds a total, so keep
        /// them in step with the names the steps record.
        /// </summary>
        public override IEnumerable<MetricTotal> Calculate(IEnumerable<Metric> metrics)
        {
            // Counts and TotalTime are plain sums over every metric in the group; AverageTime and
            // the percentages are ratios against the summed CaseCount, e.g. 30 passed of 40 cases
            // gives 75 percent.
            return new[] { new MetricTotal(MetricGroup, "FixtureCount", CalculateSumOf(metrics, MetricGroup, "FixtureCount"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "CaseCount", CalculateSumOf(metrics, MetricGroup, "CaseCount"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "Passed", CalculateSumOf(metrics, MetricGroup, "Passed"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "Error", CalculateSumOf(metrics, MetricGroup, "Error"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "Failed", CalculateSumOf(metrics, MetricGroup, "Failed"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "NotRun", CalculateSumOf(metrics, MetricGroup, "NotRun"), MetricType.Numeric),
						   new MetricTotal(MetricGroup, "FixedTests", CalculateSumOf(metrics, MetricGroup, "FixedTests"), MetricType.Numeric),
						   new MetricTotal(MetricGroup, "NewFailures", CalculateSumOf(metrics, MetricGroup, "NewFailures"), MetricType.Numeric),
						   new MetricTotal(MetricGroup, "Inconclusive", CalculateSumOf(metrics, MetricGroup, "Inconclusive"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "Ignored", CalculateSumOf(metrics, MetricGroup, "Ignored"), MetricType.Numeric),
						   new MetricTotal(MetricGroup, "Invalid", CalculateSumOf(metrics, MetricGroup, "Invalid"), MetricType.Numeric),
						   new MetricTotal(MetricGroup, "Skipped", CalculateSumOf(metrics, MetricGroup, "Skipped"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "Shelved", CalculateSumOf(metrics, MetricGroup, "Shelved"), MetricType.Numeric),
                           new MetricTotal(MetricGroup, "TotalTime", CalculateSumOf(metrics, MetricGroup, "TotalTime"), MetricType.Timespan),
                           new MetricTotal(MetricGroup, "AverageTime", CalculateMeanOf(metrics, MetricGroup, "TotalTime", "CaseCount"), MetricType.Timespan),
                           new MetricTotal(MetricGroup, "PercentPassed", CalculatePercentageOf(metrics, MetricGroup, "Passed", "CaseCount"), MetricType.Percentage),
                           new MetricTotal(MetricGroup, "PercentFailed", CalculatePercentageOf(metrics, MetricGroup, "Failed", "CaseCount"), MetricType.Percentage),
                           new MetricTotal(MetricGroup, "PercentErrors", CalculatePercentageOf(metrics, MetricGroup, "Error", "CaseCount"), MetricType.Percentage),
                           new MetricTotal(MetricGroup, "PercentNotRun", CalculatePercentageOf(metrics, MetricGroup, "NotRun", "CaseCount"), MetricType.Percentage),
                         };
        }

        /// <summary>
        /// Lists the totals this plug-in can produce, each seeded with zero; names and types here
        /// should match what Calculate returns.
        /// </summary>
        public override IEnumerable<MetricTotalDTO> GetMetricTypes()
        {
            // FixedTests and NewFailures are calculated but not listed here, so any consumer that
            // relies on this list will not see them.
            return new List<MetricTotalDTO>
                       {
                           new MetricTotalDTO(MetricGroup, "FixtureCount", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "CaseCount", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Passed", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Failed", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Error", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "NotRun", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Inconclusive", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Ignored", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Invalid", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Skipped", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "Shelved", 0M, MetricType.Numeric),
                           new MetricTotalDTO(MetricGroup, "TotalTime", 0M, MetricType.Timespan),
                           new MetricTotalDTO(MetricGroup, "AverageTime", 0M, MetricType.Timespan),
                           new MetricTotalDTO(MetricGroup, "PercentPassed", 0M, MetricType.Percentage),
                           new MetricTotalDTO(MetricGroup, "PercentFailed", 0M, MetricType.Percentage),
                           new MetricTotalDTO(MetricGroup, "PercentErrors", 0M, MetricType.Percentage),
                           new MetricTotalDTO(MetricGroup, "PercentNotRun", 0M, MetricType.Percentage),
                       };
        }
    }
}
