namespace Continua.Modules.Builds.UnitTests.ParserHelpers {
    public enum TestOutcome {
        /// <summary>
        /// Executed is 0, so it is the value an unset field takes, not None.
        /// </summary>
        Executed = 0,

        /// <summary>
        /// The test ran to completion without throwing an exception. This outcome applies to MsTestFramework and xUnit.net tests.
        /// </summary>
        Passed = 1,

        /// <summary>
        /// There was a system error while we were trying to execute a test.
        /// </summary>
        Error = 2,

        /// <summary>
        /// The test ran, but threw an exception.
        /// </summary>
        Failed = 3,

        /// <summary>
        /// NUnit Only -- the test did not complete within the allotted time frame.
        /// </summary>
        Timeout = 4,

        /// <summary>
        /// The test was stopped before it could complete, possibly due to a timeout, or system error, or manual cancellation.
        /// </summary>
        Aborted = 5,

        /// <summary>
        /// The test outcome could not be determined.
        /// </summary>
        Inconclusive = 6,

        /// <summary>
        /// The test ran to completion, but we can't tell if it passed or failed. For example, this outcome applies to passing MSTest based tests
        /// where the <see cref="Microsoft.VisualStudio.TestTools.UnitTesting.ExpectedExceptionAttribute"/> is set.
        /// We don't know if the test passed because it threw the expected exception, or failed because no exception was thrown at all.
        /// </summary>
        PassedButRunAborted = 7,

        /// <summary>
        /// NUnit only - The test was not runnable.
        /// </summary>
        NotRunnable = 8,

        /// <summary>
        /// The test does not want to be executed.
        /// </summary>
        NotExecuted = 9,

        /// <summary>
        /// These values carry no summary; they are kept in order so each number stays fixed.
        /// </summary>
        Disconnected = 10,

        Warning = 11,

        Completed = 12,

        InProgress = 13,

        Pending = 14,

        /// <summary>
        /// The test outcome is not known.
        /// </summary>
        None = 15

    }
}
