/*
 * Leaf node that stores a string Value fixed at construction and reports itself as the Escape node
 * type.
 */
using Continua.Shared.Descriptors;

namespace Continua.Querying.Parser
{
    public class EscapeASTNode : BaseQueryASTNode
    {
        public EscapeASTNode(string value, IDescriptor context) : base(context)
        {
            Value = value;
        }

        public string Value
        {
            get;
            private set;
        }


        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Escape;
        }
    }
}
