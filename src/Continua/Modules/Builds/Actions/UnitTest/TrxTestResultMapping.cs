/*
 * Translates a TRX test outcome into the build step's result vocabulary through three independent
 * switches. MapResult picks the reported result and, for not-run outcomes, a short description;
 * HasTestExecuted decides whether the outcome counts as run; IsTestSuccessful decides whether it
 * counts as a pass. The three switches group outcomes differently, so one outcome can land
 * differently in each: Pending maps to a not-run result, counts as not executed, and still counts
 * as successful. A caller needing all three answers calls each method with the same outcome.
 */
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.UnitTest.ParserHelpers;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    public class TrxTestResultMapping
    {
        public static BuildStepUnitTestResult MapResult(TrxResultOutcome testOutcome,
            out string notRunDescription)
        {
            // Reset first so the success, failure, error and inconclusive paths all return an
            // empty description.
            notRunDescription = "";

            switch (testOutcome)
            {
                case TrxResultOutcome.Passed:
                case TrxResultOutcome.PassedButRunAborted:
                case TrxResultOutcome.Warning:
                case TrxResultOutcome.Completed:
                    return BuildStepUnitTestResult.Success;

                case TrxResultOutcome.Failed:
                    return BuildStepUnitTestResult.Failure;

                case TrxResultOutcome.Error:
                case TrxResultOutcome.Timeout:
                    return BuildStepUnitTestResult.Error;

                case TrxResultOutcome.Inconclusive:
                case TrxResultOutcome.Disconnected:
                case TrxResultOutcome.InProgress:
                    return BuildStepUnitTestResult.Inconclusive;

                case TrxResultOutcome.NotRunnable:
                    notRunDescription = "NotRunnable";
                    return BuildStepUnitTestResult.NotRunWithDescription;

                case TrxResultOutcome.NotExecuted:
                case TrxResultOutcome.Pending:
                    notRunDescription = "Skipped";
                    return BuildStepUnitTestResult.NotRunWithDescription;

                // Outcomes without a case of their own, such as Executed and Aborted, end up
                // Inconclusive.
                default:
                    return BuildStepUnitTestResult.Inconclusive;
            }
        }

        public static bool HasTestExecuted(TrxResultOutcome testOutcome)
        {
            switch (testOutcome)
            {
                case TrxResultOutcome.Executed:
                case TrxResultOutcome.Passed:
                case TrxResultOutcome.Error:
                case TrxResultOutcome.Failed:
                case TrxResultOutcome.Inconclusive:
                case TrxResultOutcome.PassedButRunAborted:
                case TrxResultOutcome.Warning:
                case TrxResultOutcome.Completed:
                    return true;

                // Timeout, Aborted, NotRunnable, NotExecuted, Disconnected and InProgress also
                // fall through to false, so a timed-out test counts as not executed.
                case TrxResultOutcome.Pending:
                default:
                    return false;
            }
        }

        public static bool IsTestSuccessful(TrxResultOutcome testOutcome)
        {
            switch (testOutcome)
            {
                case TrxResultOutcome.Passed:
                case TrxResultOutcome.PassedButRunAborted:
                // NotExecuted and Pending count as successful here, so a test that never ran is
                // not counted against success.
                case TrxResultOutcome.NotExecuted:
                case TrxResultOutcome.Warning:
                case TrxResultOutcome.Completed:
                case TrxResultOutcome.Pending:
                    return true;

                case TrxResultOutcome.Executed:
                case TrxResultOutcome.Error:
                case TrxResultOutcome.Timeout:
                case TrxResultOutcome.Aborted:
                case TrxResultOutcome.Inconclusive:
                case TrxResultOutcome.NotRunnable:
                case TrxResultOutcome.Disconnected:
                case TrxResultOutcome.InProgress:
                default:
                    return false;
            }
        }
    }
}
