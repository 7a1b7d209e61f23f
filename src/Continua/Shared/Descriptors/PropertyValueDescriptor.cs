/*
 * Adapts a one-argument value function to ReturnValueDescriptor, ignoring argument texts and
 * declaring no parameter definitions.
 */
using System;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class PropertyValueDescriptor : ReturnValueDescriptor, IPropertyValueDescriptor
    {
        public PropertyValueDescriptor(IDescriptor parent, IDescriptor returnDescriptor, Func<IDescriptor, object> valueFunc, string description = "")
            : base(parent, returnDescriptor, (p1, p2) => valueFunc.Invoke(p1), null, description: description)
        {
        }
    }
}
