/*
 * Leaf descriptor that wraps one Variable: it has no members, cannot be coerced from a string, and
 * returns null as its value, so navigation through a descriptor tree stops here.
 */
using System.Collections.Generic;
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables.Descriptors
{
    public class VariableDescriptor : ObjectDescriptor, IVariableDescriptor
    {
        public override IDescriptor Parent { get; set; }
        public Variable Variable { get; set; }

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            return false;
        }

        public override bool HasMembers()
        {
            return false;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new List<string>();
        }

        public override object GetValue()
        {
            // The Variable property is not read here, so the result is null even when a variable
            // is set.
            return null;
        }
    }

}
