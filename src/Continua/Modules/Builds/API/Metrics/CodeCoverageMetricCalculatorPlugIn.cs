/*
 * Produces the OpenCover build totals. Calculate filters the incoming metrics by this category and
 * by name, ignoring case, and turns each name into one total: counts are summed, coverage is
 * visited points over total points, and complexity keeps the highest or lowest value.
 * GetMetricTypes names the same twelve totals in the same order, each at zero. CombineMetrics
 * merges two computed totals that share a name, using each side's count to weight the coverage
 * values. Summing and percentage merging come from the base class.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;
using Continua.Shared.Metrics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.API.Metrics
{
    /// <summary>
    /// Totals OpenCover metrics by plain summation, except coverage percentages, which are visited
    /// over total points, and complexity extremes, which are the highest and lowest of the sources.
    /// </summary>
    [PlugIn("Builds", "OpenCover Metrics")]
    public class CodeCoverageMetricCalculatorPlugIn : MetricCalculatorPlugIn
    {
        /// <summary>
        /// Only metrics whose category matches this text, ignoring case, count toward any total
        /// here.
        /// </summary>
        public override string Category => "OpenCover";

        /// <summary>
        /// Sequence point counts weight the coverage percentages when CombineMetrics merges them.
        /// </summary>
        public override string ValueCountMetricName => "NumberOfSequencePoints";

        /// <summary>
        /// Coverage totals are built from the raw visited and point sums, not from the summed
        /// totals added next to them, so the order of these calls only sets the order of the
        /// returned list.
        /// </summary>
        public override IEnumerable<MetricTotalDTO> Calculate(IEnumerable<Metric> metrics)
        {
            var metricTotals = new List<MetricTotalDTO>();

            AddCoverageTotal(metricTotals, metrics, "BranchCoverage", "VisitedBranchPoints", "NumberOfBranchPoints");
            AddExtremeTotal(metricTotals, metrics, "MaxCyclomaticComplexity", values => values.Max());
            AddExtremeTotal(metricTotals, metrics, "MinCyclomaticComplexity", values => values.Min());
            AddMetricTotal(metricTotals, metrics, "NumberOfMethods");
            AddMetricTotal(metricTotals, metrics, "NumberOfBranchPoints");
            AddMetricTotal(metricTotals, metrics, "NumberOfClasses");
            AddMetricTotal(metricTotals, metrics, "NumberOfSequencePoints");
            AddCoverageTotal(metricTotals, metrics, "SequenceCoverage", "VisitedSequencePoints", "NumberOfSequencePoints");
            AddMetricTotal(metricTotals, metrics, "VisitedBranchPoints");
            AddMetricTotal(metricTotals, metrics, "VisitedClasses");
            AddMetricTotal(metricTotals, metrics, "VisitedMethods");
            AddMetricTotal(metricTotals, metrics, "VisitedSequencePoints");

            return metricTotals;
        }

        /// <summary>
        /// A name with no matching metrics gives a total of zero.
        /// </summary>
        private void AddMetricTotal(List<MetricTotalDTO> metricTotals, IEnumerable<Metric> metrics, string metricName)
        {
            metricTotals.Add(new MetricTotalDTO(Category, metricName, CalculateSumOf(metrics, Category, metricName)));
        }

        private void AddCoverageTotal(List<MetricTotalDTO> metricTotals, IEnumerable<Metric> metrics, string metricName, string visitedName, string totalName)
        {
            var visited = CalculateSumOf(metrics, Category, visitedName);
            var total = CalculateSumOf(metrics, Category, totalName);
            // For example, 30 visited of 40 points gives 30 * 100 / 40 = 75; with no points the
            // percentage is 0 instead of a division by zero.
            metricTotals.Add(new MetricTotalDTO(Category, metricName, total == 0 ? 0.0M : visited * 100 / total));
        }

        private void AddExtremeTotal(List<MetricTotalDTO> metricTotals, IEnumerable<Metric> metrics, string metricName, Func<IEnumerable<decimal>, decimal> extreme)
        {
            // Building a list lets the empty check and the extreme function both work on the same
            // collected values.
            var values = metrics.Where(x => x.Category.Equals(Category, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(metricName, StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).ToList();
            // Max and Min throw on an empty sequence, so a run with no complexity metrics reports
            // 0.
            metricTotals.Add(new MetricTotalDTO(Category, metricName, values.Count == 0 ? 0.0M : extreme(values)));
        }

        public override IEnumerable<MetricTotalDTO> GetMetricTypes()
        {
            // Keep these names in step with Calculate: this list declares the metric types the
            // plug-in offers, each at 0.
            return new List<MetricTotalDTO>
            {
                new MetricTotalDTO(Category, "BranchCoverage", 0.0M),
                new MetricTotalDTO(Category, "MaxCyclomaticComplexity", 0.0M),
                new MetricTotalDTO(Category, "MinCyclomaticComplexity", 0.0M),
                new MetricTotalDTO(Category, "NumberOfMethods", 0.0M),
                new MetricTotalDTO(Category, "NumberOfBranchPoints", 0.0M),
                new MetricTotalDTO(Category, "NumberOfClasses", 0.0M),
                new MetricTotalDTO(Category, "NumberOfSequencePoints", 0.0M),
                new MetricTotalDTO(Category, "SequenceCoverage", 0.0M),
                new MetricTotalDTO(Category, "VisitedBranchPoints", 0.0M),
                new MetricTotalDTO(Category, "VisitedClasses", 0.0M),
                new MetricTotalDTO(Category, "VisitedMethods", 0.0M),
                new MetricTotalDTO(Category, "VisitedSequencePoints", 0.0M)
            };
        }

        /// <summary>
        /// Adds every metric but the coverage percentages, which are weighted by sequence points (branch
        /// coverage too, as its branch point counts are not given here), so 80 and 60 percent stay within both,
        /// and the complexity extremes, which keep the higher and lower; a stage with no sequence points has
        /// no minimum to give.
        /// </summary>
        public override decimal CombineMetrics(string metricName, decimal value1, decimal value2, decimal count1, decimal count2)
        {
            // Names are compared exactly here, unlike the case-insensitive matching in Calculate.
            if (metricName == "BranchCoverage" || metricName == "SequenceCoverage")
            {
                return CombinePercentages(value1, value2, count1, count2);
            }

            if (metricName == "MaxCyclomaticComplexity")
            {
                return Math.Max(value1, value2);
            }

            if (metricName == "MinCyclomaticComplexity")
            {
                // A side whose count is zero is ignored, so counts 0 and 50 with values 0 and 3
                // give 3, not 0.
                return count1 == 0 ? value2 : count2 == 0 ? value1 : Math.Min(value1, value2);
            }

            // Counts such as NumberOfMethods simply add, so 10 and 15 give 25.
            return value1 + value2;
        }
    }
}
