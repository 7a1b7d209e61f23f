/*
 * Represents one metric value recorded against a build, identified by a category and name of at
 * most 128 characters each, with a type and decimal value. Two metrics are equal when name and
 * category match ignoring case, whatever their build, type or value, so a hashed collection keeps
 * only one metric per category and name.
 */
using Continua.Shared.Metrics;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Metrics
{
    public class BuildsMetric
    {
        public BuildsMetric()
        {
        }

        public virtual int BuildId { get; set; }

        [Required]
        [StringLength(128)]
        public virtual string Category { get; set; }

        [Required]      
        [StringLength(128)]
        public virtual string Name { get; set; }

        public virtual MetricType Type { get; set; }

        public virtual decimal Value { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is BuildsMetric metricToCheck))
            {
                return false;
            }
            return string.Equals(Name, metricToCheck.Name, System.StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Category, metricToCheck.Category, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// XOR of the case-insensitive hashes keeps the hash consistent with Equals; swapping name
        /// and category gives the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return System.StringComparer.OrdinalIgnoreCase.GetHashCode(Category) ^ System.StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
