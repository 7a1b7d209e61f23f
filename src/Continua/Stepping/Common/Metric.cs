/*
 * Carries one metric reading as a settable data object; the parameterless constructor leaves every
 * property at its default, while the others fill all but ExecutionId.
 */
using Continua.Shared.Metrics;
using System;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Named metric value; the shorter constructors use id -1 and, when no type is given, Decimal.
    /// </summary>
    public class Metric
    {
        public Metric()
        {
        }

        public Metric(string category, string name, decimal value)
            : this(-1, category, name, value, MetricType.Decimal)
        { }

        public Metric(string category, string name, decimal value, MetricType type)
            : this(-1, category, name, value, type)
        { }

        public Metric(int id, string category, string name, decimal value, MetricType type)
        {
            this.Id = id;
            this.Category = category;
            this.Name = name;
            this.Value = value;
            this.Type = type;
        }

        /// <summary>
        /// The shorter constructors store -1 here, but the parameterless one leaves 0.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// No constructor sets this, so it stays Guid.Empty until it is assigned.
        /// </summary>
        public Guid ExecutionId { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public decimal Value { get; set; }
        public MetricType Type { get; set; }
    }
}
