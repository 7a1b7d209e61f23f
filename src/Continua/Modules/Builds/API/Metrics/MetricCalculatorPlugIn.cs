/*
 * Base for metric calculator plug-ins. Each subclass names a category, lists its metric types,
 * totals a batch of raw metrics and merges two totals of one name. Protected helpers sum, average
 * or take percentages over metrics matched by category and name, ignoring case. Further helpers
 * weight percentages or averages by counts when totals are merged. Protected property access
 * returns nothing unless a subclass supplies encrypted values.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.API.Metrics
{
    /// <summary>
    /// Subclasses return metric names from GetMetricTypes and Calculate, and CombineMetrics
    /// receives a value and its count for each side.
    /// </summary>
    public abstract class MetricCalculatorPlugIn : IPlugIn
    {
        public abstract string Category { get; }
        public abstract string ValueCountMetricName { get; }
        public abstract IEnumerable<MetricTotalDTO> Calculate(IEnumerable<Metric> metrics);
        public abstract IEnumerable<MetricTotalDTO> GetMetricTypes();
        public abstract decimal CombineMetrics(string metricName, decimal value1, decimal value2, decimal count1, decimal count2);

        /// <summary>
        /// No matching metrics gives a sum of 0.
        /// </summary>
        protected static decimal CalculateSumOf(IEnumerable<Metric> metrics, string category, string name)
        {
            return metrics.Where(x =>
                x.Category.Equals(category, StringComparison.OrdinalIgnoreCase) &&
                x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Value);
        }

        /// <summary>
        /// A zero sum returns 0 before the quantity is summed. Otherwise a sum of 12 over a
        /// quantity of 4 gives 3, and a zero quantity gives 0.
        /// </summary>
        protected static decimal CalculateMeanOf(IEnumerable<Metric> metrics, string category, string sumOf, string quantityOf)
        {
            var sum = CalculateSumOf(metrics, category, sumOf);

            if (sum == 0)
            {
                return 0;
            }

            var quantity = CalculateSumOf(metrics, category, quantityOf);

            return quantity == 0 ? 0 : sum / quantity;
        }

        /// <summary>
        /// A zero value gives 0 even when the total is zero, but a nonzero value over a zero total
        /// gives 100. Otherwise 15 of 60 gives 25.
        /// </summary>
        protected static decimal CalculatePercentageOf(IEnumerable<Metric> metrics, string category, string name, string percentageOf)
        {
            var value = CalculateSumOf(metrics, category, name);

            if (value == 0)
            {
                return 0;
            }

            var total = CalculateSumOf(metrics, category, percentageOf);

            if (total == 0)
            {
                return 100;
            }

            return (value / total) * 100.0M;
        }

        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        /// <summary>
        /// The stored text is never exposed: a non-empty value becomes a row of asterisks, and an
        /// empty one stays empty.
        /// </summary>
        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            if (GetEncryptedPropertyValue(propertyName, out string encryptedValue))
            {
                value = string.IsNullOrEmpty(encryptedValue) ? string.Empty : "**********";
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// By default there is no encrypted property, which makes both the protected and the
        /// decrypted getters return false with a null value.
        /// </summary>
        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            if (GetEncryptedPropertyValue(propertyName, out string encryptedValue))
            {
                if (string.IsNullOrEmpty(encryptedValue))
                {
                    value = encryptedValue;
                }
                else
                {
                    // If decryption fails, the stored text is returned unchanged and the property
                    // is still reported as found.
                    value = encryptedValue.TryDecrypt(out string decryptedValue, out string errorMessage) ? decryptedValue : encryptedValue;
                }

                return true;
            }

            value = null;
            return false;
        }

        public void Loaded(bool deserialized)
        {
            // DO NOTHING
        }

        /// <summary>
        /// Each percentage is turned back into a count before dividing, so 80% of 100 and 60% of
        /// 300 give (80 + 180) / 400 = 65%. Zero combined counts give 0.
        /// </summary>
        protected static decimal CombinePercentages(decimal percentage1, decimal percentage2, decimal percentageOf1, decimal percentageOf2)
        {
            var value1 = (percentage1 / 100.0M) * percentageOf1;
            var value2 = (percentage2 / 100.0M) * percentageOf2;

            var total = percentageOf1 + percentageOf2;
            var value = value1 + value2;

            return total == 0 ? 0 : (value / total) * 100.0M;
        }

        /// <summary>
        /// Each average is weighted by its count, so 2 over 3 and 4 over 1 give (6 + 4) / 4 = 2.5.
        /// </summary>
        protected static decimal CombineAverages(decimal value1, decimal value2, decimal count1, decimal count2)
        {
            var count = count1 + count2;
            var value = value1 * count1 + value2 * count2;

            return count == 0 ? 0 : value / count;
        }
    }
}
