using System;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// A single named total reported by a build action, identified by the pair of Category and
    /// Name; Value is always decimal and MetricType says how to read it.
    /// </summary>
    public interface IMetricTotalInfo
    {
        /// <summary>
        /// A grouping for this value, like "Compiler" or "UnitTests"
        /// </summary>
        string Category { get; }

        /// <summary>
        /// The unique name of this value
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The value of this metric
        /// </summary>
        Decimal Value { get; }

        /// <summary>
        /// How the value should be interpreted
        /// </summary>
        MetricType MetricType { get; }
    }
}
