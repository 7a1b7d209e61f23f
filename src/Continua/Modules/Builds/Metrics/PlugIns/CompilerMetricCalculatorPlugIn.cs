/*
 * Totals compiler metrics by summing the Warning, Error and Hint values of the Compiler category,
 * and lists compiler metric types with zero values.
 */
using System.Collections.Generic;
using Continua.Common.Stepping;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.API.PlugIns;

namespace Continua.Modules.Builds.Metrics.PlugIns
{
	[PlugIn("Builds", "Compiler Metrics")]
    public class CompilerMetricCalculatorPlugIn : MetricCalculatorPlugIn
    {
		public override IEnumerable<MetricTotal> Calculate(IEnumerable<Metric> metrics)
        {
			// The same metrics sequence goes to CalculateSumOf three times, once for each name.
			return new[] {
				new MetricTotal("Compiler", "Warning", CalculateSumOf(metrics, "Compiler", "Warning")),
				new MetricTotal("Compiler", "Error", CalculateSumOf(metrics, "Compiler", "Error")),
				new MetricTotal("Compiler", "Hint", CalculateSumOf(metrics, "Compiler", "Hint"))
				};
        }

        public override IEnumerable<MetricTotalDTO> GetMetricTypes()
        {
			// Only Warning and Error are listed here, each with a zero value; Hint is not.
			return new List<MetricTotalDTO> {
				new MetricTotalDTO("Compiler", "Warning", 0M),
				new MetricTotalDTO("Compiler", "Error", 0M),
				};
        }
    }
}
