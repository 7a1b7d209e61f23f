/*
 * Exposes the metrics of one named category as queryable members, each resolving to a typed value
 * read from the parent's metric collection. The member names come from the metric types declared
 * by the metric calculator plug-ins, filtered to this category and cached on first use.
 * TryGetMember builds a PropertyValueDescriptor per metric. That descriptor holds a function,
 * GetPropertyFunc, which runs later against the parent descriptor's object, finds the metric by
 * name and converts its value to an int or a TimeSpan according to the metric's declared type.
 * GetDescription supplies fixed help text for the Compiler, OpenCover and UnitTests categories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;

namespace Continua.Modules.Builds.Descriptors
{
    public class MetricsCategoryDescriptor : CollectionDescriptor
    {
        /// <summary>
        /// Category served by this descriptor; it is compared case-insensitively both with plug-in
        /// categories and with the category names GetDescription knows.
        /// </summary>
        private readonly string _categoryName;
        /// <summary>
        /// Stays null until the first GetAvailableCategoryMetrics call, then holds that result for
        /// the life of the instance, so plug-in metrics are gathered at most once per descriptor.
        /// </summary>
        private List<MetricTotalDTO> _availableMetrics;

        public MetricsCategoryDescriptor(string categoryName)
        {
            _categoryName = categoryName;
        }

        public override IDescriptor Parent { get; set; }

        /// <summary>
        /// The argument only matters on the first call; every later call returns the cached list
        /// whatever name is passed.
        /// </summary>
        private List<MetricTotalDTO> GetAvailableCategoryMetrics(string categoryName)
        {
            if (_availableMetrics == null)
            {
                var metrics = new List<MetricTotalDTO>();
                // A blank category caches an empty list without loading plug-ins, so
                // GetMemberNames yields nothing and TryGetMember fails for every name.
                if (string.IsNullOrWhiteSpace(categoryName))
                {
                    _availableMetrics = metrics;
                }
                else
                {
                    var manager = new PlugInManager<MetricCalculatorPlugIn>();
                    var plugInTypes = manager.GetPlugInTypes();
                    foreach (var plugInType in plugInTypes)
                    {
                        // Plug-ins whose instance comes back null are skipped, so their metric
                        // types are never offered as members.
                        var metricsPlugIn = manager.CreateInstance(plugInType, null, MultiSelectArrayFormat.NewlineDelimited);
                        if (metricsPlugIn != null)
                            metrics.AddRange(metricsPlugIn.GetMetricTypes());
                    }
                    // Filtering is case-insensitive, so a category of "unittests" still picks up
                    // metrics a plug-in declares under "UnitTests".
                    _availableMetrics = metrics.Where(x => x.Category.Equals(categoryName, StringComparison.OrdinalIgnoreCase)).ToList();
                }
            }
            return _availableMetrics;
        }

        /// <summary>
        /// Text is chosen by category first and metric name second, so "Error" gets different
        /// wording under Compiler and UnitTests; blank names, other categories and unlisted metrics
        /// all get an empty string.
        /// </summary>
        private string GetDescription(string metricName)
        {
            if (string.IsNullOrWhiteSpace(metricName))
                return string.Empty;

            if (_categoryName.Equals("Compiler", StringComparison.OrdinalIgnoreCase))
            {
                if (metricName.Equals("Error", StringComparison.OrdinalIgnoreCase))
                    return "The total number of compiler errors for the current build";
                if (metricName.Equals("Warning", StringComparison.OrdinalIgnoreCase))
                    return "The total number of compiler warning for the current build";
            }
            else if (_categoryName.Equals("OpenCover", StringComparison.OrdinalIgnoreCase))
            {
                if (metricName.Equals("BranchCoverage", StringComparison.OrdinalIgnoreCase))
                    return "The total branch coverage number for the current build";
                if (metricName.Equals("MaxCyclomaticComplexity", StringComparison.OrdinalIgnoreCase))
                    return "The maximum cyclomatic complexity number for the current build";
                if (metricName.Equals("MinCyclomaticComplexity", StringComparison.OrdinalIgnoreCase))
                    return "The minimum cyclomatic complexity number for the current build";
                if (metricName.Equals("NumberOfBranchPoints", StringComparison.OrdinalIgnoreCase))
                    return "The total number of branch points for the current build";
                if (metricName.Equals("NumberOfClasses", StringComparison.OrdinalIgnoreCase))
                    return "The total number of classes for the current build";
                if (metricName.Equals("NumberOfMethods", StringComparison.OrdinalIgnoreCase))
                    return "The total number of methods for the current build";
                if (metricName.Equals("NumberOfSequencePoints", StringComparison.OrdinalIgnoreCase))
                    return "The total number of sequence points for the current build";
                if (metricName.Equals("SequenceCoverage", StringComparison.OrdinalIgnoreCase))
                    return "The total sequence coverage number for the current build";
                if (metricName.Equals("VisitedBranchPoints", StringComparison.OrdinalIgnoreCase))
                    return "The total number of visited branch points for the current build";
                if (metricName.Equals("VisitedClasses", StringComparison.OrdinalIgnoreCase))
                    return "The total number of visited classes for the current build";
                if (metricName.Equals("VisitedMethods", StringComparison.OrdinalIgnoreCase))
                    return "The total number of visited methods for the current build";
                if (metricName.Equals("VisitedSequencePoints", StringComparison.OrdinalIgnoreCase))
                    return "The total number of visited sequence points for the current build";
            }
            else if (_categoryName.Equals("UnitTests", StringComparison.OrdinalIgnoreCase))
            {
                //Build the UnitTests descriptions
                if (metricName.Equals("AverageTime", StringComparison.OrdinalIgnoreCase))
                    return "The average time taken to run each test";
                if (metricName.Equals("CaseCount", StringComparison.OrdinalIgnoreCase))
                    return "The total number of test cases";
                if (metricName.Equals("Error", StringComparison.OrdinalIgnoreCase))
                    return "The number of tests in error";
                if (metricName.Equals("Failed", StringComparison.OrdinalIgnoreCase))
                    return "he number of failed tests";
                if (metricName.Equals("FixedTests", StringComparison.OrdinalIgnoreCase))
                    return "he number of successful tests which were not previously successful";
                if (metricName.Equals("FixtureCount", StringComparison.OrdinalIgnoreCase))
                    return "The total number of test fixtures";
                if (metricName.Equals("Ignored", StringComparison.OrdinalIgnoreCase))
                    return "The number of ignored tests";
                if (metricName.Equals("Inconclusive", StringComparison.OrdinalIgnoreCase))
                    return "The number of inconclusive tests";
                if (metricName.Equals("Invalid", StringComparison.OrdinalIgnoreCase))
                    return "The number of invalid tests";
                if (metricName.Equals("NewFailures", StringComparison.OrdinalIgnoreCase))
                    return "The number of failed tests which had not previously failed";
                if (metricName.Equals("NewTests", StringComparison.OrdinalIgnoreCase))
                    return "The total number of new tests";
                if (metricName.Equals("NotRun", StringComparison.OrdinalIgnoreCase))
                    return "The number of tests not run";
                if (metricName.Equals("Passed", StringComparison.OrdinalIgnoreCase))
                    return "he number of passed tests";
                if (metricName.Equals("PercentErrors", StringComparison.OrdinalIgnoreCase))
                    return "The percentage of tests with errors";
                if (metricName.Equals("PercentFailed", StringComparison.OrdinalIgnoreCase))
                    return "The percentage of tests which failed";
                if (metricName.Equals("PercentNotRun", StringComparison.OrdinalIgnoreCase))
                    return "The percentage of tests which were not run";
                if (metricName.Equals("PercentPassed", StringComparison.OrdinalIgnoreCase))
                    return "The percentage of tests which passed";
                if (metricName.Equals("Shelved", StringComparison.OrdinalIgnoreCase))
                    return "The number of shelved tests";
                if (metricName.Equals("Skipped", StringComparison.OrdinalIgnoreCase))
                    return "The number of skipped tests";
                if (metricName.Equals("TotalTime", StringComparison.OrdinalIgnoreCase))
                    return "The total time taken to run all tests";
            }
            // Reached for any category or metric name not listed above.
            return string.Empty;
        }

        /// <summary>
        /// The name is matched case-insensitively against the cached plug-in metrics; the returned
        /// descriptor carries no value yet, only a function evaluated later with a parent
        /// descriptor.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            var metricTotals = GetAvailableCategoryMetrics(_categoryName);
            var metric = metricTotals?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (metric == null)
            {
                descriptor = null;
                return false;
            }
            var metricType = metric?.Type ?? MetricType.Integer;
            var description = GetDescription(name);


            // Integer, Percentage and any other type are all presented through NumericDescriptor;
            // only Time uses TimeSpanDescriptor.
            switch (metricType)
            {
                case MetricType.Integer:
                case MetricType.Percentage:
                    // The lambda captures name and metricType, so the conversion applied at
                    // evaluation time follows the type the plug-in declared rather than anything
                    // in the stored value.
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetPropertyFunc(parent, name, metricType));
                    descriptor.Description = description;
                    break;

                case MetricType.Time:
                    descriptor = new PropertyValueDescriptor(this, new TimeSpanDescriptor(), parent => GetPropertyFunc(parent, name, metricType));
                    descriptor.Description = description;
                    break;

                default:
                    descriptor = new PropertyValueDescriptor(this, new NumericDescriptor(), parent => GetPropertyFunc(parent, name, metricType));
                    descriptor.Description = description;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Each check raises a QueryException naming the metric: the parent must be a
        /// MetricsCategoryDescriptor, its object must be non-null, and that object must be a
        /// collection of MetricTotalDTO. The array copy fixes the items at the moment of the call.
        /// </summary>
        private static IEnumerable<MetricTotalDTO> GetParentValueAsMetricsCollection(IDescriptor parent, string metricName)
        {
            var parentDesc = parent as MetricsCategoryDescriptor;
            if (parent is MetricsCategoryDescriptor == false)
                throw new QueryException($"Parent is missing for metric {metricName}");

            var val = parentDesc.GetObject();
            if (val == null)
                throw new QueryException($"Parent '{parent.FullPath}' has no value for metric {metricName}");

            if (!(val is IEnumerable<MetricTotalDTO> metrics))
                throw new QueryException($"Parent '{parent.FullPath}' is the wrong type for metric {metricName}");

            return metrics.ToArray();
        }

        /// <summary>
        /// A metric missing from the parent's collection, or one without a value, is treated as 0,
        /// so a declared but unreported metric reads as 0 or as a zero TimeSpan instead of failing.
        /// </summary>
        protected object GetPropertyFunc(IDescriptor parent, string metricName, MetricType type)
        {
            // The parent will be the category descriptor
            var metrics = GetParentValueAsMetricsCollection(parent, metricName);
            var metric = metrics?.FirstOrDefault(x => string.Equals(x.Name, metricName, StringComparison.OrdinalIgnoreCase));
            var val = metric?.Value ?? 0;
            // Math.Round on a decimal rounds halves to the even neighbour: 87.6 gives 88, 2.5
            // gives 2 and 3.5 gives 4.
            switch (type)
            {
                case MetricType.Integer:
                case MetricType.Percentage:
                    //Decimal coming from Data Context, so rounding to int for display
                    return (int)Math.Round(val);

                // The stored value is read as seconds: 90 becomes 00:01:30 and 0.5 becomes half a
                // second.
                case MetricType.Time:
                    return TimeSpan.FromSeconds((double)val);
            }

            // Types outside the switch are returned as the raw, unrounded value.
            return val;
        }

        /// <summary>
        /// Reports members even when the category list is empty.
        /// </summary>
        public override bool HasMembers() => true;

        /// <summary>
        /// Holds no data of its own: the value is whatever the parent descriptor's object is, or
        /// null when there is no parent.
        /// </summary>
        public override object GetValue()
        {
            return Parent?.GetObject();
        }

        /// <summary>
        /// Names are deduplicated case-insensitively with the first spelling kept, so "Error" and
        /// "error" from two plug-ins become one member.
        /// </summary>
        public override IEnumerable<string> GetMemberNames()
        {
            var metrics = GetAvailableCategoryMetrics(_categoryName);
            return metrics.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No literal value can be coerced into this descriptor.
        /// </summary>
        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }
    }
}
