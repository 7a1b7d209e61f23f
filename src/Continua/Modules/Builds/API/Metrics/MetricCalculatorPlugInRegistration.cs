/*
 * Registers the three calculator plug-ins, for compiler, unit testing and code coverage, with the
 * type registry under the shared MetricCalculatorPlugIn base type.
 */
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds.API.Metrics
{
    public static class MetricCalculatorPlugInRegistration
    {
        public static void Register()
        {
            TypeRegistry<MetricCalculatorPlugIn>.Register<CompilerMetricCalculatorPlugIn>();
            TypeRegistry<MetricCalculatorPlugIn>.Register<UnitTestingMetricCalculatorPlugIn>();
            TypeRegistry<MetricCalculatorPlugIn>.Register<CodeCoverageMetricCalculatorPlugIn>();
        }
    }
}
