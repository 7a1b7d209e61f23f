/*
 * Turns a variable into a descriptor; a flag, false by default, says whether a namespace was
 * given.
 */
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables
{
    public interface IVariableExpansionEngine
    {
        IDescriptor Expand(Variable variable, bool namespaceProvided = false);
    }
}
