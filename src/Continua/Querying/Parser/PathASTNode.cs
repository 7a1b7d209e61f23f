/*
 * Leaf node holding a settable string Value and reporting itself as the Path node type.
 */
using Continua.Shared.Descriptors;

namespace Continua.Querying.Parser
{
    public class PathASTNode : BaseQueryASTNode
    {
        public PathASTNode(string value, IDescriptor context) : base(context)
        {
            Value = value;
        }

        public string Value
        {
            get;
            set;
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Path;
        }
    }
}
