/*
 * Groups the string keys for metrics by source: compiler diagnostics, OpenCover coverage results
 * and unit test results. Each nested class pairs one Category string with the metric name strings
 * that belong to it.
 */
namespace Continua.Shared.Metrics
{
	public static class MetricConstants
	{
		public static class Compiler
		{
			public const string Category = "Compiler";
			public const string Warning = "Warning";
			public const string Error = "Error";
		}

		public static class OpenCover
		{
			public const string Category = "OpenCover";

			/// <summary>
			/// Some identifiers are shortened forms of their values. For example,
			/// NumOfSequencePoints holds "NumberOfSequencePoints", so stored names must be matched
			/// by string value, not by identifier.
			/// </summary>
			public const string NumOfSequencePoints = "NumberOfSequencePoints";
			public const string VisitedSequencePoints = "VisitedSequencePoints";
			public const string NumOfBranchPoints = "NumberOfBranchPoints";
			public const string VisitedBranchPoints = "VisitedBranchPoints";
			public const string SequenceCoverage = "SequenceCoverage";
			public const string BranchCoverage = "BranchCoverage";
			public const string MaxCyclomaticComplexity = "MaxCyclomaticComplexity";
			public const string MinCyclomaticComplexity = "MinCyclomaticComplexity";
			public const string VisitedClasses = "VisitedClasses";
			public const string NumOfClasses = "NumberOfClasses";
			public const string VisitedMethods = "VisitedMethods";
			/// <summary>
			/// NumMethods follows the same pattern and holds "NumberOfMethods".
			/// </summary>
			public const string NumMethods = "NumberOfMethods";
		}

		public static class UnitTests
		{
			public const string Category = "UnitTests";

			public const string Passed = "Passed";
			public const string Failed = "Failed";
			public const string NotRun = "NotRun";
			/// <summary>
			/// "Error" is also a name under Compiler, so a name alone does not identify a metric;
			/// it needs its category as well.
			/// </summary>
			public const string Error = "Error";
			public const string Ignored = "Ignored";
			public const string Inconclusive = "Inconclusive";
			public const string Skipped = "Skipped";
			public const string Invalid = "Invalid";
			public const string NewTests = "NewTests";
			public const string NewFailures = "NewFailures";
			public const string FixedTests = "FixedTests";
			public const string Shelved = "Shelved";
			public const string CaseCount = "CaseCount";
			public const string FixtureCount = "FixtureCount";
			public const string TotalTime = "TotalTime";
			public const string AverageTime = "AverageTime";
			public const string PercentPassed = "PercentPassed";
			public const string PercentFailed = "PercentFailed";
			public const string PercentErrors = "PercentErrors";
			public const string PercentNotRun = "PercentNotRun";
		}
	}
}
