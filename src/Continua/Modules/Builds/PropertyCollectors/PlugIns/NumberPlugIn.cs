/*
 * Holds a number entered by the user and publishes it as a single numeric property named Value.
 * The Value setter normalises input on every assignment, so GetPropertyValues just passes the
 * stored string through, tagged ElementType.Numeric.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Common.Expressions;

using Continua.Shared.Descriptors;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Utils;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Continua", "Number PlugIn")]
    [PlugInCategoryDescription("Value", "A numerical value.")]
    public class NumberPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// After any assignment, holds the string produced by double.ToString in the setter, never
        /// the raw input.
        /// </summary>
        private string _value;

        /// <summary>
        /// Constructor.
        /// </summary>
        public NumberPlugIn()
        { }


        [DataMember(Order = 1)]
        [PlugInProperty("Value", IsRequired = true)]
        public string Value
        {
            get { return _value; }
            // When parsing fails, including for null input, TryParse leaves val at 0, so the final
            // line stores "0". On success the number is re-formatted in the current culture, so
            // "007.50" becomes "7.5".
            set
            {
                double val;
                if (!double.TryParse(value, out val))
                {
                    _value = "0";
                }
                _value = val.ToString();
            }
        }

        /// <summary>
        /// Returns the names of all properties, who's values will be returned by this collector.
        /// </summary>
        public override IEnumerable<String> GetPropertyNames()
        {
            var names = new List<String>();

            names.Add("Value");

            return names;
        }

        /// <summary>
        /// Returns a collection of properties.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var properties = new List<PropertyInfo>();

            // Tagged numeric so consumers treat the text as a number rather than as a string.
            var property = new PropertyInfo(@namespace, "Value", Value, ElementType.Numeric);

            properties.Add(property);

            return properties;
        }

        public override string Description => "A numerical value.";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new NumberCollectorPlugInDescriptor(@namespace, this);
        }

        /// <summary>
        /// Nested in the plugin class. The lambda gives the base a way to build further descriptors
        /// of this same type.
        /// </summary>
        public class NumberCollectorPlugInDescriptor : PropertyCollectorDescriptor<NumberPlugIn>
        {
            public NumberCollectorPlugInDescriptor(string @namespace, NumberPlugIn plugin)
                : base(@namespace, plugin, (n, p) => new NumberCollectorPlugInDescriptor(n, p))
            {
            }
        }
    }
}
