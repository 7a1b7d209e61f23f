/*
 * Presents the result of a value function as a descriptor. The function receives the parent
 * descriptor and the input parameter texts. Its result may be passed through an escape function
 * before being returned. Member lookup, HasMembers and IsValueType defer to the return descriptor,
 * which describes what the function produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Shared.Extensions;

namespace Continua.Shared.Descriptors
{
    public class ReturnValueDescriptor : StringValueDescriptor, IReturnValueDescriptor
    {
        private readonly Func<IDescriptor, string[], object> _valueFunc;
        private readonly IDescriptor _returnDescriptor;
        private readonly ParameterDefinition[] _paramDefinitions;
        private Func<string, string> _escapeFunction;

        public ReturnValueDescriptor(IDescriptor parent, IDescriptor returnDescriptor, Func<IDescriptor, string[], object> valueFunc,
            ParameterDefinition[] paramDefinitions, string description = "")
        {
            Parent = parent;
            _valueFunc = valueFunc;
            // Starts with an empty parameter array so GetValue can run before any arguments are
            // assigned. Null definitions become an empty array.
            Parameters = new InputParameter[0];
            _returnDescriptor = returnDescriptor;
            _paramDefinitions = paramDefinitions ?? new ParameterDefinition[0];
            Description = description;
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            if (_returnDescriptor == null)
            {
                descriptor = null;
                return false;
            }

            return _returnDescriptor.TryGetMember(name, out descriptor);
        }

        public bool IsProperty { get; private set; }

        public override bool HasMembers()
        {
            return _returnDescriptor?.HasMembers() ?? false;
        }

        public override bool IsValueType()
        {
            return _returnDescriptor?.IsValueType() ?? false;
        }

        public InputParameter[] Parameters { get; set; }

        public ParameterDefinition[] GetParameterTypes()
        {
            return _paramDefinitions;
        }

        /// <summary>
        /// Escaping uses the text form of a non-null result and returns that string instead of the
        /// original object, so a decimal 5 becomes the escaped text of "5". A value whose ToString
        /// gives back its type name is returned unescaped.
        /// </summary>
        public override object GetValue()
        {
            var parameters = Parameters.Select(p => p.Value).ToArray();
            var value =  _valueFunc.Invoke(Parent, parameters);
            if (value != null && _escapeFunction != null)
            {
                var valueAsString = value.ToString();
                if (valueAsString != value.GetType().ToString())
                {
                    return _escapeFunction.Invoke(valueAsString);
                }
            }
            return value;
        }

        public IDescriptor ReturnDescriptor => _returnDescriptor;

        public override IDescriptor Parent { get; set; }

        public override IEnumerable<string> GetMemberNames()
        {
            return new string[0];
        }

        public override bool TryCoerce(string value, out IDescriptor descriptor)
        {
            if (value != null)
            {
                descriptor = new TextDescriptor(value);
                return true;
            }

            descriptor = null;
            return false;
        }

        /// <summary>
        /// A null function leaves any earlier escape function in place.
        /// </summary>
        public override void EscapeValue(Func<string, string> escapeFunction)
        {
            if (escapeFunction == null)
            {
                return;
            }

            _escapeFunction = escapeFunction;
        }
    }
}
