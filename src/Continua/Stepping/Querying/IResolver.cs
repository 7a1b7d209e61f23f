/*
 * Resolves query names to descriptors during parsing and tracks the current object and namespace
 * descriptors, which Push and Pop save and restore. Resolve may also rewrite the node type through
 * its ref parameter.
 */
using Continua.Shared.Descriptors;

namespace Continua.Stepping.Querying
{
    public interface IResolver<TASTNodeType>
    {
        void Reset();

        bool Resolve(string value, ref TASTNodeType nodeType, out IDescriptor descriptor);

        IDescriptor CurrentObjectDescriptor { get; }

        IDescriptor CurrentNamespaceDescriptor { get; }

        void Push();

        void Pop();

        void ResetToRootObjectDescriptor();

        void ResetToRootNamespaceDescriptor();
    }
}
