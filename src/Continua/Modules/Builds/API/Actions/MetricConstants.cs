/*
 * Holds fixed string keys for build metrics, grouped by category: each nested class supplies one
 * Category string and the metric names that belong under it. The category strings match the
 * examples given for IMetricTotalInfo.Category.
 */
namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// These are const, so their values are copied into each assembly that uses them at compile
    /// time, and changing a value needs those callers rebuilt.
    /// </summary>
    public static class MetricConstants
    {
        #region Compiler

        public static class Compiler
        {
            public const string Category = "Compiler";

            public const string Hint = "Hint";

            public const string Warning = "Warning";

            /// <summary>
            /// The string "Error" also appears under UnitTests, so only the category and name
            /// together tell a metric apart.
            /// </summary>
            public const string Error = "Error";
        }

        #endregion

        #region UnitTests

        public static class UnitTests
        {
            public const string Category = "UnitTests";

            public const string Passed = "Passed";

            public const string Failed = "Failed";

            public const string NotRun = "NotRun";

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
        #endregion
    }
}
