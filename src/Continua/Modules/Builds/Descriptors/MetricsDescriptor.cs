/*
 * Exposes build or stage metrics grouped by category, forming the level above the per-category
 * descriptors. The metric types declared by the plug-ins are loaded once into a dictionary keyed
 * by "Category.Name". The constructors copy reported values onto matching entries, so the
 * descriptor's value is the declared set with values filled in. TryGetMember turns each category
 * into a MetricsCategoryDescriptor whose value function filters the parent's collection to that
 * category, and that child then resolves the individual metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Descriptors
{
    public class MetricsDescriptor : CollectionDescriptor
    {
        /// <summary>
        /// Null only after the parameterless constructor; GetValue then falls back to the parent's
        /// object.
        /// </summary>
        private readonly IEnumerable<MetricTotalDTO> _metrics;
        /// <summary>
        /// Lazily filled cache; GetPopulatedMetricsList writes reported values into the objects it
        /// holds.
        /// </summary>
        private Dictionary<string, MetricTotalDTO> _availableMetrics;

        public MetricsDescriptor()
        {
            _metrics = null;
        }

        public override IDescriptor Parent { get; set; }
        public MetricsDescriptor(IEnumerable<MetricTotalDTO> metrics)
        {
            _metrics = GetPopulatedMetricsList(metrics);
        }

        /// <summary>
        /// Values are written onto the cached DTOs, and the dictionary's Values view is returned,
        /// so _metrics and the cache share the same objects. Reported metrics without a declared
        /// key are dropped, and declared ones that were not reported keep the plug-in's own value.
        /// Keys match case-sensitively: "compiler.Error" does not update "Compiler.Error". A null
        /// collection returns the declared set unchanged.
        /// </summary>
        private IEnumerable<MetricTotalDTO> GetPopulatedMetricsList(IEnumerable<MetricTotalDTO> metrics)
        {
            var availableMetrics = GetAllAvailableMetrics();
            if (metrics != null)
            {
                foreach (var metric in metrics)
                {
                    var name = metric.Category + '.' + metric.Name;
                    if (availableMetrics.ContainsKey(name))
                    {
                        availableMetrics[name].Value = metric.Value;
                    }
                }
            }
            return availableMetrics.Values;
        }

        public MetricsDescriptor(StageDTO stage)
        {
            _metrics = GetPopulatedMetricsList(stage.Metrics);
        }

        public MetricsDescriptor(BuildDTO build)
        {
            _metrics = GetPopulatedMetricsList(build.Metrics);
        }

        /// <summary>
        /// Fixed help text for the three known categories; any other category gets an empty string.
        /// </summary>
        private string GetDescription(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
                return string.Empty;

            if (categoryName.Equals("Compiler", StringComparison.OrdinalIgnoreCase))
                return "Category for accessing compiler totals recorded by the MSBuild logger";
            if (categoryName.Equals("OpenCover", StringComparison.OrdinalIgnoreCase))
                return "Category for accessing unit test coverage metrics recorded by the OpenCover action";
            if (categoryName.Equals("UnitTests", StringComparison.OrdinalIgnoreCase))
                return "Category for accessing unit tests totals and timings recorded by unit test actions";

            return string.Empty;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            // A category exists if any declared metric uses it, compared ignoring case; the name
            // is passed on as written to the child descriptor and to the description.
            if (GetAllAvailableMetrics().Values.Any(m => m.Category.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
            {
                descriptor = new PropertyValueDescriptor(this, new MetricsCategoryDescriptor(name), parent => GetPropertyFunc(parent, name));
                descriptor.Description = GetDescription(name);

                return true;
            }
            descriptor = null;
            return false;
        }

        /// <summary>
        /// Same checks as in the category descriptor, except that the parent must be a
        /// MetricsDescriptor; each failure raises a QueryException naming the category.
        /// </summary>
        private static IEnumerable<MetricTotalDTO> GetParentValueAsMetricsCollection(IDescriptor parent, string categoryName)
        {
            var parentDesc = parent as MetricsDescriptor;
            if (parent is MetricsDescriptor == false)
                throw new QueryException($"Parent is missing for metrics category {categoryName}");

            var val = parentDesc.GetObject();
            if (val == null)
                throw new QueryException($"Parent '{parent.FullPath}' has no values for metrics category {categoryName}");

            if (!(val is IEnumerable<MetricTotalDTO> metrics))
                throw new QueryException($"Parent '{parent.FullPath}' is the wrong type for metrics category {categoryName}");

            return metrics.ToArray();
        }

        /// <summary>
        /// Returns the parent's metrics whose category matches ignoring case; no match gives an
        /// empty sequence rather than null, so the child's metric lookups fall back to 0.
        /// </summary>
        protected object GetPropertyFunc(IDescriptor parent, string categoryName, string exceptionMessageFormatIfEmpty = null)
        {
            var metrics = GetParentValueAsMetricsCollection(parent, categoryName);
            var categoryMetrics = metrics?.Where(x => string.Equals(x.Category, categoryName, StringComparison.OrdinalIgnoreCase));
            if (categoryMetrics != null && categoryMetrics.Any())
                return categoryMetrics;

            return Enumerable.Empty<MetricTotalDTO>();
        }

        public override bool HasMembers() => true;

        public override object GetValue()
        {
            if (_metrics != null)
                return _metrics;

            //_metrics will be null when this descriptor was created without metrics
            return Parent?.GetObject();
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return GetAllAvailableMetrics().Values.Select(x => x.Category).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plug-ins that yield a null instance are skipped. ToDictionary throws an
        /// ArgumentException if two declared metrics produce the same exact-case "Category.Name"
        /// key.
        /// </summary>
        private Dictionary<string, MetricTotalDTO> GetAllAvailableMetrics()
        {
            if (_availableMetrics == null)
            {
                var metrics = new List<MetricTotalDTO>();
                var manager = new PlugInManager<MetricCalculatorPlugIn>();
                var plugInTypes = manager.GetPlugInTypes();
                foreach (var plugInType in plugInTypes)
                {
                    var metricsPlugIn = manager.CreateInstance(plugInType, null, MultiSelectArrayFormat.NewlineDelimited);
                    if (metricsPlugIn != null)
                        metrics.AddRange(metricsPlugIn.GetMetricTypes());
                }
                _availableMetrics = metrics.ToDictionary(x => x.Category + '.' + x.Name, x => x);
            }
            return _availableMetrics;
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
