/*
 * Wraps one collected property record as a descriptor whose namespace path ends in a single member
 * named after the property. The constructor resolves that name at once, and TryGetMember then
 * registers a text, numeric or date descriptor built from the record's value and type. Child nodes
 * along the path are created by this same class through the factory lambda. The description of
 * each value reuses the collector name from the parent's description.
 */
using System.Linq;
using Continua.Shared.Descriptors;
using Continua.Shared.Extensions;
using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Shared.PropertyCollectors.Descriptors
{
    public class PropertyDescriptor : HierarchicalDescriptor<PropertyDTO>
    {
        public PropertyDescriptor(PropertyDTO property) : this(property.Namespace, property)
        {
        }

        public PropertyDescriptor(string @namespace, PropertyDTO property) :
            base(@namespace, property, (n, p) => new PropertyDescriptor(n, p))
        {
            this.Description = "Property identifier";

            //Force name into cache
            TryGetMember(property.PropertyName, out IDescriptor descriptor);
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            if (base.TryGetMember(name, out descriptor))
                return true;

            var property = ContextObject;

            // The property name matches regardless of case, and only on the last node of the path.
            if (IsLastNode && name.Equals(property.PropertyName, System.StringComparison.OrdinalIgnoreCase))
            {
                string description = $"{property.PropertyType} property";

                // Without a parent the description stays as just the type, for example "Text
                // property".
                if (Parent != null)
                    description += $" collected by {Parent.Description.GetRestAfterFirst("by")}";

                switch (property.PropertyType)
                {
                    case Common.Expressions.ElementType.Text:
                    case Common.Expressions.ElementType.Version:
                        descriptor = new TextDescriptor(property.Value) { Description = description };
                        RegisterMember(name, descriptor, false);
                        return true;
                    case Common.Expressions.ElementType.Numeric:
                        // Numeric values become 64-bit here, and non-numeric or out-of-range text
                        // throws.
                        descriptor = new NumericDescriptor(System.Convert.ToInt64(property.Value)) { Description = description };
                        RegisterMember(name, descriptor, false);
                        return true;
                    case Common.Expressions.ElementType.Date:
                        descriptor = new DateTimeDescriptor(System.DateTime.Parse(property.Value)) { Description = description };
                        RegisterMember(name, descriptor, false);
                        return true;
                }
            }

            return false;
        }

        public override bool HasMembers()
        {
            if (base.HasMembers())
                return true;

            // A last node always has members, because its own property name can be resolved.
            return IsLastNode;
        }

        public override object GetValue()
        {
            // With exactly one member the raw string value is returned instead of the base result.
            if (IsLastNode && ContextObject != null && GetMemberNames().Count() == 1)
            {
                return ContextObject.Value;
            }

            return base.GetValue();
        }
    }
}
