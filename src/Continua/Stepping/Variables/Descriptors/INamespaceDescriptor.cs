/*
 * A descriptor for a variable namespace, with its root namespace, a namespace limit and a
 * server-evaluation flag; only VariableNamespace can be set.
 */
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;

namespace Continua.Stepping.Variables.Descriptors
{
    public interface INamespaceDescriptor : IDescriptor
    {
        bool ForServerEvaluation { get; }

        VariableNamespace VariableNamespace { get; set; }

        VariableNamespace RootNamespace { get; }

        string LimitedToNamespace { get; }
    }
}
