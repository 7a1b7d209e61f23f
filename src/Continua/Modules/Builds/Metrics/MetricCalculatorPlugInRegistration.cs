/*
 * Registers the compiler and unit-testing metric calculators with TypeDiscovery under the
 * MetricCalculatorPlugIn base type.
 */
using Continua.Modules.Builds.Metrics.PlugIns;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.Metrics
{
    public static class MetricCalculatorPlugInRegistration
    {
        public static void Register()
        {
            TypeDiscovery<MetricCalculatorPlugIn>.Register<CompilerMetricCalculatorPlugIn>();
            TypeDiscovery<MetricCalculatorPlugIn>.Register<UnitTestingMetricCalculatorPlugIn>();
        }
    }
}
