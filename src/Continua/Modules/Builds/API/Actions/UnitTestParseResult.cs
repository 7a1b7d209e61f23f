/*
 * Holds the counts, tests and metric totals parsed from unit test reports, and Accumulate merges
 * several results into one. There are three constructors: one gives an empty result, one records
 * only a parse error count, and one fills in every figure. Each constructor leaves UnitTests and
 * UnitTestTotals non-null. ToString formats the counts for the log.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Metrics;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// The counts, tests and metric totals read from one or more unit test reports. The Total*
    /// counts keep the figures before shelved tests are taken off Failures, Errors and
    /// Inconclusive.
    /// </summary>
    public class UnitTestParseResult
    {
        public UnitTestParseResult()
        {
            // The lists are created here so that Accumulate can add to them without checking for
            // null.
            UnitTests = new List<IUnitTestInfo>();
            UnitTestTotals = new List<IMetricTotalInfo>();
        }

        /// <summary>
        /// Chains to the empty constructor so the lists exist; for example, UnitTestParseResult(2)
        /// gives ParseErrors 2 with every other count 0.
        /// </summary>
        public UnitTestParseResult(int parseErrors) : this()
        {
            ParseErrors = parseErrors;
        }

        /// <summary>
        /// ParseErrors is not a parameter, so a result built this way starts with ParseErrors 0.
        /// </summary>
        public UnitTestParseResult(int fixtureCount, int caseCount, int total, int passed, int failures, int errors, int inconclusive,
            int notRun, int ignored, int skipped, int invalid, int shelved, IList<IUnitTestInfo> unitTests, decimal totalTime,
            IList<IMetricTotalInfo> unitTestTotals)
        {
            FixtureCount = fixtureCount;
            CaseCount = caseCount;
            Total = total;
            Passed = passed;
            // Each count and its Total twin start equal; failures 5 sets both to 5, so a later
            // change to Failures alone leaves TotalFailures at 5.
            Failures = TotalFailures = failures;
            Errors = TotalErrors = errors;
            Inconclusive = TotalInconclusive = inconclusive;
            NotRun = notRun;
            Ignored = ignored;
            Skipped = skipped;
            Invalid = invalid;
            Shelved = shelved;
            // A null list is replaced with an empty one, so the result is still safe to accumulate
            // into.
            UnitTests = unitTests ?? new List<IUnitTestInfo>();
            TotalTime = totalTime;
            UnitTestTotals = unitTestTotals ?? new List<IMetricTotalInfo>();
        }

        public int FixtureCount { get; set; }
        public int CaseCount { get; set; }
        public int Total { get; set; }
        public int Passed { get; set; }
        public int Failures { get; set; }
        public int Errors { get; set; }
        public int Inconclusive { get; set; }
        public int TotalFailures { get; set; }
        public int TotalErrors { get; set; }
        public int TotalInconclusive { get; set; }
        public int NotRun { get; set; }
        public int Ignored { get; set; }
        public int Skipped { get; set; }
        public int Invalid { get; set; }
        public int Shelved { get; set; }
        public int ParseErrors { get; set; }
        public decimal TotalTime { get; set; }
        public IList<IUnitTestInfo> UnitTests { get; set; }
        public IList<IMetricTotalInfo> UnitTestTotals { get; set; }
        /// <summary>
        /// The report's system-out and system-err text (JUnit), if any.
        /// </summary>
        public string SystemOutMessage { get; set; }
        public string SystemErrorMessage { get; set; }

        /// <summary>
        /// The summary the runners and importers log for each result, in the parsers' own wording.
        /// </summary>
        public override string ToString()
        {
            // TotalFailures, TotalErrors, TotalInconclusive and ParseErrors are left out, so the
            // line shows the adjusted Failures, Errors and Inconclusive.
            return $"Fixtures: {FixtureCount}; Cases: {CaseCount}; Total: {Total}; Passes: {Passed}; Failures: {Failures}; Errors: {Errors}; Inconclusive: {Inconclusive}; NotRun: {NotRun}; Ignored: {Ignored}; Skipped: {Skipped}; Invalid: {Invalid}; Shelved: {Shelved}; TotalTime: {TotalTime}";
        }

        /// <summary>
        /// Adds another report's counts, tests and totals to this one. Totals with the same
        /// category, name and type are summed.
        /// </summary>
        public void Accumulate(UnitTestParseResult other)
        {
            // A null result adds nothing and leaves this one unchanged.
            if (other == null)
            {
                return;
            }

            FixtureCount += other.FixtureCount;
            CaseCount += other.CaseCount;
            Total += other.Total;
            Passed += other.Passed;
            Failures += other.Failures;
            Errors += other.Errors;
            Inconclusive += other.Inconclusive;
            TotalFailures += other.TotalFailures;
            TotalErrors += other.TotalErrors;
            TotalInconclusive += other.TotalInconclusive;
            NotRun += other.NotRun;
            Ignored += other.Ignored;
            Skipped += other.Skipped;
            Invalid += other.Invalid;
            Shelved += other.Shelved;
            ParseErrors += other.ParseErrors;
            TotalTime += other.TotalTime;

            // A null list on the other result is treated as empty. Its tests are appended in order
            // with no check for duplicates.
            foreach (var test in other.UnitTests ?? Enumerable.Empty<IUnitTestInfo>())
            {
                UnitTests.Add(test);
            }

            foreach (var metric in other.UnitTestTotals ?? Enumerable.Empty<IMetricTotalInfo>())
            {
                // Each metric needs a linear search. A total is only merged when its Category,
                // Name and Type all match, so an Integer and a Decimal total with the same
                // category and name stay as two entries.
                var existing = UnitTestTotals.FirstOrDefault(m => m.Category == metric.Category && m.Name == metric.Name && m.Type == metric.Type);
                if (existing != null)
                {
                    // For example, an existing total of 3 plus an incoming total of 4 with the
                    // same key leaves 7 in the existing entry. Two matching totals within the
                    // other result also merge, because the second finds the first once it has been
                    // added.
                    existing.Value += metric.Value;
                }
                else
                {
                    UnitTestTotals.Add(metric);
                }
            }
        }
    }
}
