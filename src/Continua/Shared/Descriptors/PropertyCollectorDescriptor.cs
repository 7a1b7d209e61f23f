/*
 * Exposes the properties gathered by a property collector plug-in as members of a hierarchical
 * descriptor, so they can be looked up by name. Only the last node of the namespace path adds the
 * plug-in's properties; other nodes rely on the child members handled by the base class. At design
 * time a lookup reads property types, and otherwise it reads values for this descriptor's
 * namespace. A match becomes a text, numeric or date descriptor whose description names the
 * plug-in's class.
 */
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.PlugIns;
using Continua.Shared.Descriptors;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Descriptors
{
    public abstract class PropertyCollectorDescriptor<TPlugin> : HierarchicalDescriptor<TPlugin>
        where TPlugin : PropertyCollectorPlugIn
    {
        private readonly string _namespace;

        public PropertyCollectorDescriptor(string @namespace, TPlugin plugIn, System.Func<string, TPlugin, PropertyCollectorDescriptor<TPlugin>> childDescriptorFactory)
            : base(@namespace, plugIn, childDescriptorFactory)
        {
            _namespace = @namespace;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            var members = new List<string>();

            // Property names are listed only on the last node, and they come before the base
            // class's member names.
            if (IsLastNode)
            {
                var properties = ContextObject.GetPropertyNames();
                members.AddRange(properties);
            }
            
            members.AddRangeUnique(base.GetMemberNames());

            return members;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            // Members resolved by the base class take precedence over collected properties.
            if (base.TryGetMember(name, out descriptor))
                return true;

            if (!IsLastNode)
                return false;

            // The namespace this descriptor was built with is used to fetch runtime values; the
            // design-time call takes no namespace.
            var properties = DesignTime ? ContextObject.GetPropertyTypes() : ContextObject.GetPropertyValues(this._namespace);
            if (properties != null && properties.Count > 0)
            {
                // The match ignores case, so "Version" and "version" find the same property, and
                // the first match wins if names repeat.
                var property = properties.FirstOrDefault(x => string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (property != null)
                {
                    var collectorName = $" collected by {ContextObject.GetType().Name.DeCamelCase()}";
                    switch (property.Type)
                    {
                        case Common.Expressions.ElementType.Text:
                        case Common.Expressions.ElementType.Version:
                            descriptor = new TextDescriptor(property.Value) { Description = $"{property.Type} property {collectorName}" };
                            return true;
                        case Common.Expressions.ElementType.Numeric:
                            // Convert.ToInt32 throws if the value is not numeric text or does not
                            // fit in 32 bits.
                            descriptor = new NumericDescriptor(System.Convert.ToInt32(property.Value)) { Description = $"{ property.Type } property {collectorName}" };
                            return true;
                        case Common.Expressions.ElementType.Date:
                            // DateTime.Parse uses the current culture and throws on text it cannot
                            // read.
                            descriptor = new DateTimeDescriptor(System.DateTime.Parse(property.Value)) { Description = $"{ property.Type } property {collectorName}" };
                            return true;
                    }
                }
            }

            // A name the plug-in reports with no typed entry, or with a type the switch does not
            // handle, still resolves, but to an empty text value.
            if (ContextObject.GetPropertyNames().Contains(name))
            {
                descriptor = new TextDescriptor(string.Empty);
                return true;
            }

            return false;
        }

        public override bool HasMembers()
        {
            if (base.HasMembers())
                return true;

            if (!IsLastNode)
                return false;

            // Values are fetched for the namespace here whatever the DesignTime setting.
            return ContextObject.GetPropertyValues(_namespace).Any();
        }

        public override string Description 
        {
            // The getter always builds the text from the plug-in's class name, so a value assigned
            // through the setter goes to the base but is not returned here.
            get => "Set of properties collected by " + ContextObject.GetType().Name.DeCamelCase();
            set => base.Description = value;
        }
    }
}
