/*
 * Describes one test's result within a build, identified by the assembly, namespace, fixture and
 * name path. Three hash properties combine successively shorter prefixes of that path through
 * HashCodeGenerator and cache the first value they compute. CurrentMetrics and PreviousMetrics
 * both run one private routine that turns the outcome flags and the Result text into metric names,
 * with the shelved flag deciding which of the two views a test counts under.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Continua.Core.Entities;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.UnitTests
{
    public class UnitTestEntityBase
    {
        /// <summary>
        /// Each cache is filled on first read and never cleared, so the identity fields must be set
        /// before any hash is read or the hash keeps the earlier values.
        /// </summary>
        private int? _testHash;
        private int? _fixtureHash;
        private int? _namespaceHash;

        public UnitTestEntityBase()
        {
        }

        public virtual Guid Id { get; set; }
        public virtual int BuildId { get; set; }
        public virtual Guid ConfigurationId { get; set; }
        public virtual Guid StageId { get; set; }
        public virtual int TestHash
        {
            get
            {
                if (_testHash == null)
                {
                    _testHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace, Fixture, Name);
                }
                return _testHash.Value;
            }
        }

        public virtual int FixtureHash
        {
            get
            {
                if (_fixtureHash == null)
                {
                    _fixtureHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace, Fixture);
                }
                return _fixtureHash.Value;
            }
        }

        public virtual int NamespaceHash
        {
            get
            {
                if (_namespaceHash == null)
                {
                    _namespaceHash = HashCodeGenerator.GetHashCode(AssemblyName, Namespace);
                }
                return _namespaceHash.Value;
            }
        }

        /// <summary>
        /// AllowEmptyStrings lets the first three path parts be empty but not null, whereas Name
        /// and Result below must be non-empty.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public virtual string AssemblyName { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public virtual string Namespace { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(256)]
        public virtual string Fixture { get; set; }

        [Required()]
        [StringLength(256)]
        public virtual string Name { get; set; }

        public virtual bool Success { get; set; }

        [Required()]
        [StringLength(256)]
        public virtual string Result { get; set; }

        public virtual bool Executed { get; set; }
        public virtual decimal TestTime { get; set; }

        public virtual bool TestResultChanged { get; set; }

        public virtual bool IsNew { get; set; }

        public virtual int? FirstFailedBuildId { get; set; }
        public virtual string FirstFailedBuildVersion { get; set; }
        public virtual bool Shelved { get; set; }

        /// <summary>
        /// Get a collection of metrics that describes the result of a single test.
        /// </summary>
        public virtual IEnumerable<string> CurrentMetrics => GetMetrics(false);

        /// <summary>
        /// Passing true swaps the roles: shelved tests get the ordinary metrics and unshelved ones
        /// are tagged Shelved.
        /// </summary>
        public virtual IEnumerable<string> PreviousMetrics => GetMetrics(true);

        /// <summary>
        /// Every rule except the last requires Shelved to equal getShelved, so a test in the other
        /// group yields only Shelved. Example: an executed, successful, changed, unshelved test
        /// gives Passed and FixedTests currently and Shelved previously.
        /// </summary>
        private IEnumerable<string> GetMetrics(bool getShelved)
        {
            var metrics = new List<string>();

            if (Success && Executed && Shelved == getShelved)
            {
                metrics.Add("Passed");
            }

            if (Success && Executed && TestResultChanged && Shelved == getShelved)
            {
                metrics.Add("FixedTests");
            }

            // Failed and Error depend on exact, case-sensitive Result text, so a failed test with
            // any other Result gets neither.
            if (!Success && Executed && Result == "Failure" && Shelved == getShelved)
            {
                metrics.Add("Failed");
            }

            if (!Success && Executed && Result == "Error" && Shelved == getShelved)
            {
                metrics.Add("Error");
            }

            if (!Success && Executed  && TestResultChanged && Shelved == getShelved)
            {
                metrics.Add("NewFailures");
            }

            if (!Executed && Shelved == getShelved)
            {
                metrics.Add("NotRun");
            }

            // Inconclusive ignores Success and Executed, so it can appear alongside NotRun or
            // Passed.
            if (Result == "Inconclusive" && Shelved == getShelved)
            {
                metrics.Add("Inconclusive");
            }

            if (Shelved != getShelved)
            {
                metrics.Add("Shelved");
            }

            return metrics;
        }
    }
}
