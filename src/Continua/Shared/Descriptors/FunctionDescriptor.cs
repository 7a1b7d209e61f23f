/*
 * Passes all arguments to ReturnValueDescriptor unchanged. It adds only the IFunctionDescriptor
 * marker, which makes Descriptor.FullPath append "()" to its name.
 */
using System;
using Continua.Shared.Descriptors;

namespace Continua.Shared.Descriptors
{
    public class FunctionDescriptor : ReturnValueDescriptor, IFunctionDescriptor
    {
        public FunctionDescriptor(IDescriptor parent, IDescriptor returnDescriptor, Func<IDescriptor, string[], object> valueFunc, 
            ParameterDefinition[] paramDefinitions = null, string description = "")
            : base(parent, returnDescriptor, valueFunc, paramDefinitions, description)
        {
        }

    }
}
