/*
 * MetricTotal holds one named, categorised decimal total with its type and a change flag. Equality
 * and hashing look only at Category and Name, ignoring case, so a set or dictionary keeps one
 * total per metric whatever its value. Clone gives an independent copy, and Key builds a
 * lower-case lookup string from the same two fields.
 */
using Continua.Shared.Metrics;
using System;

namespace Continua.Modules.Builds.Metrics
{
    public class MetricTotal : ICloneable, IMetricTotalInfo
    {
        public MetricTotal()
        {
        }

        /// <summary>
        /// Totals built without a type default to MetricType.Decimal.
        /// </summary>
        public MetricTotal(string category, string name, decimal value) : this(category, name, value, MetricType.Decimal)
        {
        }

        public MetricTotal(string category, string name, decimal value, MetricType type)
        {
            Category = category;
            Name = name;
            Value = value;
            Type = type;
        }

        /// <summary>
        /// Constructors leave this false, and nothing in this class sets it.
        /// </summary>
        public virtual bool HasChanged { get; set; }

        public virtual string Category { get; set; }

        public virtual string Name { get; set; }

        public virtual MetricType Type { get; set; }

        public virtual decimal Value { get; set; }

        /// <summary>
        /// Totals are equal when Name and Category match, ignoring case. HasChanged, Type and Value
        /// are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is MetricTotal metricToCheck))
            {
                return false;
            }
            return string.Equals(Name, metricToCheck.Name, System.StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Category, metricToCheck.Category, System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Both parts use the same case-insensitive comparer as Equals, so "Tests"/"Passed" and
            // "TESTS"/"passed" hash alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Category) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public virtual object Clone()
        {
            // The copy shares the string instances, which is harmless because strings cannot
            // change.
            return MemberwiseClone();
        }
        /// <summary>
        /// Category and Name must be non-null. Example: Category "Tests" and Name "Passed" give
        /// "tests_passed".
        /// </summary>
        public virtual string Key
        {
            get
            {
                return Category.ToLowerInvariant() + "_" + Name.ToLowerInvariant();
            }
        }
    }
}
