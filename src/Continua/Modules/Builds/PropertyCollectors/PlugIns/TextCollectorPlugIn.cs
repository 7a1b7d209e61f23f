/*
 * Publishes a fixed, user-entered piece of text as one property named Text. GetPropertyNames and
 * GetPropertyValues agree on that single name. The value is passed through unchanged, with no
 * parsing, trimming or normalising, unlike NumberPlugIn's setter.
 */
using Continua.API.PlugIns;
using Continua.Shared.Descriptors;
using Continua.Shared.PropertyCollectors.PlugIns;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PropertyInfo = Continua.Shared.PropertyCollectors.PlugIns.PropertyInfo;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    [Serializable]
    [PlugIn("Continua", "Text PlugIn")]
    [PlugInCategoryDescription("Text", "A plain text value.")]
    public class TextPlugIn : PropertyCollectorPlugIn
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public TextPlugIn()
        { }


        [DataMember(Order = 1)]
        [PlugInProperty("Text", IsRequired = true)]
        public string Text { get; set; }

        /// <summary>
        /// Returns the names of all properties, who's values will be returned by this collector.
        /// </summary>
        public override IEnumerable<String> GetPropertyNames()
        {
            var names = new List<String>();

            names.Add("Text");

            return names;
        }

        /// <summary>
        /// Returns a collection of properties.
        /// </summary>
        public override IList<PropertyInfo> GetPropertyValues(string @namespace)
        {
            var properties = new List<PropertyInfo>();

            // No element type is given, unlike NumberPlugIn, and whatever Text holds, including
            // null, is passed through unchanged.
            var property = new PropertyInfo(@namespace, "Text", Text);

            properties.Add(property);

            return properties;
        }

        public override string Description => "A plain text value.";

        public override IHierarchicalDescriptor GetDescriptor(string @namespace)
        {
            return new TextCollectorPlugInDescriptor(@namespace, this);
        }
    }

    /// <summary>
    /// The lambda gives the base a way to build another descriptor of this type for any namespace
    /// and plugin pair.
    /// </summary>
    public class TextCollectorPlugInDescriptor : PropertyCollectorDescriptor<TextPlugIn>
    {
        public TextCollectorPlugInDescriptor(string @namespace, TextPlugIn plugin)
            : base(@namespace, plugin, (n, p) => new TextCollectorPlugInDescriptor(n, p))
        {
        }
    }
}
