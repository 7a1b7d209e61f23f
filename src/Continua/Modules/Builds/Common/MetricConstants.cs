/*
 * Groups the string keys for build metrics into two categories, compiler and unit tests. Each
 * category has a Category name and the names of the values recorded under it. Every key string
 * equals its field name, except Category, which holds the name of its nested class.
 */
namespace Continua.Modules.Builds.Common
{
    public static class MetricConstants
    {
        public static class Compiler
        {
            public const string Category = "Compiler";
            public const string Hint = "Hint";
            public const string Warning = "Warning";
            public const string Error = "Error";
        }

        public static class UnitTests
        {
            public const string Category = "UnitTests";
            public const string Passed = "Passed";
            public const string Failed = "Failed";
            public const string NotRun = "NotRun";
            /// <summary>
            /// This has the same text as Compiler.Error, so a key alone does not tell the two apart
            /// without its category.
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
            /// <summary>
            /// The percentage keys sit beside the raw count keys; the code here only names them and
            /// computes nothing.
            /// </summary>
            public const string PercentPassed = "PercentPassed";
            public const string PercentFailed = "PercentFailed";
            public const string PercentErrors = "PercentErrors";
            public const string PercentNotRun = "PercentNotRun";
        }
    }
}
