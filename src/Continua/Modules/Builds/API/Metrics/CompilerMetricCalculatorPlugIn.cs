/*
 * Totals compiler warnings and errors by summing each name within the "Compiler" category, and
 * merges two totals by plain addition.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;
using Continua.Shared.Metrics;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Continua.Modules.Builds.API.Metrics
{
    /// <summary>
    /// The Guid attribute gives this plug-in type a fixed identifier.
    /// </summary>
    [PlugIn("Builds", "Compiler Metrics")]
    [Guid("F74F29B8-9095-4B17-9B84-2090F6963676")]
    public class CompilerMetricCalculatorPlugIn : MetricCalculatorPlugIn
    {
        public override string Category => "Compiler";

        /// <summary>
        /// No count metric is needed, because merging here ignores counts.
        /// </summary>
        public override string ValueCountMetricName => null;

        /// <summary>
        /// Returns exactly two totals, Warning then Error, each zero when no metrics match.
        /// </summary>
        public override IEnumerable<MetricTotalDTO> Calculate(IEnumerable<Metric> metrics)
        {
            return new[]
            {
                new MetricTotalDTO(Category, "Warning", CalculateSumOf(metrics, Category, "Warning")),
                new MetricTotalDTO(Category, "Error", CalculateSumOf(metrics, Category, "Error"))
            };
        }

        public override IEnumerable<MetricTotalDTO> GetMetricTypes()
        {
            return new List<MetricTotalDTO>
            {
                new MetricTotalDTO(Category, "Warning", 0.0M),
                new MetricTotalDTO(Category, "Error", 0.0M)
            };
        }

        public override decimal CombineMetrics(string metricName, decimal value1, decimal value2, decimal count1, decimal count2)
        {
            // For example, 3 warnings and 4 warnings combine to 7.
            return value1 + value2;
        }
    }
}
