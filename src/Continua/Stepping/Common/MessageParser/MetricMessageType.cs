/*
 * Parses a metric message into category, name, decimal value and metric type. The first three are
 * required, and it throws when any is missing or the value is not a number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Continua.Shared.Metrics;

namespace Continua.Stepping.Common.MessageParser
{
    public class MetricMessageType : MessageType
    {
        public string Category { get; private set; }
        public string Name { get; private set; }
        public decimal Value { get; private set; }
        public MetricType Type { get; private set; }

        public MetricMessageType(string raw) : base(raw) { }

        public override void ApplyParameters(Dictionary<string, string> parameters)
        {
            base.ApplyParameters(parameters);

            // Required keys are checked in the order name, category, value, so the first missing
            // key decides which exception message is raised.
            if (!parameters.TryGetValue("name", out string name))
            {
                throw new ArgumentNullException("name not specified for metric");
            }
            Name = name;

            if (!parameters.TryGetValue("category", out string category))
            {
                throw new ArgumentNullException("category not specified for metric");
            }
            Category = category;

            if (!parameters.TryGetValue("value", out string valueString))
            {
                throw new ArgumentNullException("value not specified for metric");
            }

            // The value is parsed with the invariant culture, so the decimal separator does not
            // depend on the host.
            if (!decimal.TryParse(valueString, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value))
            {
                // NumberStyles.Number accepts a sign, a decimal point and thousands separators, so
                // "-1,234.50" gives -1234.50; exponent forms such as "1e3" are rejected and land
                // here.
                throw new ArgumentOutOfRangeException($"Could not convert metric value '{valueString}' to a number.");                
            }
            Value = value;

            if (parameters.TryGetValue("type", out string typeString))
            {
                Type = ParseMetricType(typeString);
            }
            else
            {
                Type = default(MetricType);
            }

        }

        /// <summary>
        /// This name match is case-sensitive, unlike the unit test type. An unknown name falls back
        /// to the enum's default, the same value used when no type key is given.
        /// </summary>
        private static MetricType ParseMetricType (string value)
        {
            MetricType result;
            if(Enum.TryParse(value, out result))
            {
                return result;
            }
            return default(MetricType);
        }
    }
}
