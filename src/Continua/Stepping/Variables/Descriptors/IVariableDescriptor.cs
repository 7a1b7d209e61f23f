/*
 * A descriptor that wraps a variable, which can be read and replaced.
 */
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables.Descriptors
{
    public interface IVariableDescriptor : IDescriptor
    {
        Variable Variable { get; set; }
    }
}
