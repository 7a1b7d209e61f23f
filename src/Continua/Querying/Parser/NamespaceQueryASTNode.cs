/*
 * Leaf node carrying a namespace name fixed at construction and reported as the Namespace node
 * type; DisplayText prefixes the name, so a name of core displays as "Namespace: core".
 */
using Continua.Shared.Descriptors;

namespace Continua.Querying.Parser
{
    public class NamespaceQueryASTNode : BaseQueryASTNode
    {
        public NamespaceQueryASTNode(string name, IDescriptor context) : base(context)
        {
            Name = name;
        }

        public string Name
        {
            get;
            private set;
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Namespace;
        }

        public override string DisplayText
        {
            get
            {
                return $"Namespace: {Name}";
            }
        }
    }
}
