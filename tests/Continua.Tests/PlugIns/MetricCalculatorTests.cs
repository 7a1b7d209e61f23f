using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Metrics;
using Continua.Stepping.Common;
using Xunit;

namespace Continua.Tests.PlugIns
{
    /// <summary>
    /// The metric calculators as the build manager runs them on a finished stage: every registered
    /// calculator is created through the plug-in manager and totals the stage's metrics of its category.
    /// </summary>
    public class MetricCalculatorTests
    {
        private static readonly List<MetricCalculatorPlugIn> Calculators = Create();

        [Fact]
        public void EachCalculatorTotalsTheMetricsOfItsCategory()
        {
            var stage = new[]
            {
                new Metric("UnitTests", "CaseCount", 10), new Metric("UnitTests", "CaseCount", 30),
                new Metric("UnitTests", "Passed", 9), new Metric("UnitTests", "Passed", 24),
                new Metric("UnitTests", "Failed", 1), new Metric("unittests", "failed", 6),
                new Metric("UnitTests", "TotalTime", 60),
                new Metric("Compiler", "Warning", 2), new Metric("Compiler", "Warning", 3),
                new Metric("OpenCover", "VisitedClasses", 7)
            };

            var totals = Calculators.SelectMany(c => c.Calculate(stage)).ToDictionary(t => t.Category + "." + t.Name, t => t.Value);

            Assert.Equal(new[] { "Compiler", "OpenCover", "UnitTests" }, Calculators.Select(c => c.Category).OrderBy(c => c));
            Assert.Equal((40m, 33m, 7m, 1.5m, 82.5m, 17.5m), (totals["UnitTests.CaseCount"], totals["UnitTests.Passed"], totals["UnitTests.Failed"],
                totals["UnitTests.AverageTime"], totals["UnitTests.PercentPassed"], totals["UnitTests.PercentFailed"]));
            Assert.Equal((5m, 0m, 7m), (totals["Compiler.Warning"], totals["Compiler.Error"], totals["OpenCover.VisitedClasses"]));
            foreach (var calculator in Calculators)
                Assert.Equal(calculator.GetMetricTypes().Select(t => t.Name).OrderBy(n => n), calculator.Calculate(stage).Select(t => t.Name).OrderBy(n => n));
        }

        /// <summary>
        /// Percentages are of the case count and means of the time over the cases; an empty count
        /// gives 0, and failures with no case count give 100 percent.
        /// </summary>
        [Theory]
        [InlineData(9, 1, 10, 20, 90, 10, 2)]
        [InlineData(0, 0, 0, 0, 0, 0, 0)]
        [InlineData(0, 2, 0, 5, 0, 100, 0)]
        public void UnitTestPercentagesAndMeansNeverDivideByZero(int passed, int failed, int cases, int time, int percentPassed, int percentFailed, int averageTime)
        {
            var metrics = new[] { new Metric("UnitTests", "Passed", passed), new Metric("UnitTests", "Failed", failed), new Metric("UnitTests", "CaseCount", cases), new Metric("UnitTests", "TotalTime", time) };

            var totals = Calculators.Single(c => c.Category == "UnitTests").Calculate(metrics).ToDictionary(t => t.Name, t => t.Value);

            Assert.Equal(((decimal)percentPassed, (decimal)percentFailed, (decimal)averageTime), (totals["PercentPassed"], totals["PercentFailed"], totals["AverageTime"]));
        }

        /// <summary>
        /// Two coverage reports in one stage: each coverage is the visited over the total points of both.
        /// </summary>
        [Fact]
        public void CoverageOfSeveralReportsIsVisitedOverTotalPoints()
        {
            var metrics = new[]
            {
                new Metric("OpenCover", "SequenceCoverage", 80), new Metric("OpenCover", "VisitedSequencePoints", 80), new Metric("OpenCover", "NumberOfSequencePoints", 100),
                new Metric("OpenCover", "SequenceCoverage", 60), new Metric("OpenCover", "VisitedSequencePoints", 180), new Metric("OpenCover", "NumberOfSequencePoints", 300),
                new Metric("OpenCover", "BranchCoverage", 90), new Metric("OpenCover", "VisitedBranchPoints", 9), new Metric("OpenCover", "NumberOfBranchPoints", 10),
                new Metric("OpenCover", "BranchCoverage", 50), new Metric("OpenCover", "VisitedBranchPoints", 15), new Metric("OpenCover", "NumberOfBranchPoints", 30)
            };

            var totals = Calculators.Single(c => c.Category == "OpenCover").Calculate(metrics).ToDictionary(t => t.Name, t => t.Value);

            Assert.Equal((65m, 60m), (totals["SequenceCoverage"], totals["BranchCoverage"]));
        }

        /// <summary>
        /// Two coverage reports in one stage: the complexity extremes are the highest and lowest of both.
        /// </summary>
        [Fact]
        public void ComplexityOfSeveralReportsIsTheirExtremes()
        {
            var metrics = new[]
            {
                new Metric("OpenCover", "MaxCyclomaticComplexity", 12), new Metric("OpenCover", "MinCyclomaticComplexity", 2),
                new Metric("OpenCover", "MaxCyclomaticComplexity", 7), new Metric("OpenCover", "MinCyclomaticComplexity", 1)
            };

            var totals = Calculators.Single(c => c.Category == "OpenCover").Calculate(metrics).ToDictionary(t => t.Name, t => t.Value);

            Assert.Equal((12m, 1m), (totals["MaxCyclomaticComplexity"], totals["MinCyclomaticComplexity"]));
        }

        /// <summary>
        /// The totals of two stages merge: counts add, percentages and average times are weighted by
        /// each stage's case count (the calculator's value-count metric; for coverage its sequence points),
        /// complexity extremes keep the higher and lower, leaving out a stage with no coverage.
        /// </summary>
        [Theory]
        [InlineData("UnitTests", "CaseCount", 10, 30, 10, 30, 40)]
        [InlineData("UnitTests", "PercentPassed", 50, 100, 10, 30, 87.5)]
        [InlineData("UnitTests", "AverageTime", 2, 4, 10, 30, 3.5)]
        [InlineData("UnitTests", "PercentFailed", 50, 100, 0, 0, 0)]
        [InlineData("Compiler", "Warning", 2, 3, 0, 0, 5)]
        [InlineData("OpenCover", "SequenceCoverage", 80, 60, 100, 300, 65)]
        [InlineData("OpenCover", "MaxCyclomaticComplexity", 12, 7, 100, 300, 12)]
        [InlineData("OpenCover", "MinCyclomaticComplexity", 2, 1, 100, 300, 1)]
        [InlineData("OpenCover", "MinCyclomaticComplexity", 0, 3, 0, 300, 3)]
        public void StageTotalsCombineByTheirKind(string category, string name, double value1, double value2, double count1, double count2, double expected)
        {
            var calculator = Calculators.Single(c => c.Category == category);

            Assert.Equal((decimal)expected, calculator.CombineMetrics(name, (decimal)value1, (decimal)value2, (decimal)count1, (decimal)count2));
        }

        private static List<MetricCalculatorPlugIn> Create()
        {
            MetricCalculatorPlugInRegistration.Register();
            var manager = new PlugInManager<MetricCalculatorPlugIn>();
            return manager.GetPlugInTypes().Select(t => manager.CreateInstance(t, null, MultiSelectArrayFormat.Json)).ToList();
        }
    }
}
