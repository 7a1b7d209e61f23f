/*
 * Counts how many tests fall under a shelf by matching each test's own hash, fixture hash or
 * namespace hash against the lists the context supplies, optionally limited to tests whose Result
 * equals the given string.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.API.Actions;

namespace Continua.Modules.Builds.Actions.UnitTest
{
    public static class UnitTestHelper
    {
        public static int GetShelvedTestCount(IBuildSteppingContext context, IList<IUnitTestInfo> unitTests, string testType = null)
        {
            var shelvedCount = 0;
            if (unitTests == null)
            {
                return shelvedCount;
            }

            // If the test type is specified, filter that type out.
            // Otherwise, examine all tests
            var testsToExamine = (testType != null)
                ? unitTests
                    .Where(test => test.Result == testType)
                    .ToList()
                : unitTests;

            if (!testsToExamine.Any())
            {
                return 0;
            }

            // Hash lists missing from the context are treated as empty, so the checks below never
            // see null.
            var shelvedTestHashs = context.ShelvedTestHashes ?? new List<int>();
            var shelvedFixtureHashs = context.ShelvedFixtureHashes ?? new List<int>();
            var shelvedNamespaceHashs = context.ShelvedNamespaceHashes ?? new List<int>();

            // If we don't have anything shelved, why are we examining the tests?
            if (!shelvedTestHashs.Any() && !shelvedFixtureHashs.Any() && !shelvedNamespaceHashs.Any())
            {
                return shelvedCount;
            }

            // A test that matches several lists is still counted once; with shelved fixture hash 7
            // and shelved namespace hash 3, a test carrying both counts as 1.
            shelvedCount = testsToExamine
                .Count(test => shelvedTestHashs.Contains(test.TestHash) ||
                               shelvedFixtureHashs.Contains(test.FixtureHash) ||
                               shelvedNamespaceHashs.Contains(test.NamespaceHash));

            return shelvedCount;
        }
    }
}
