/*
 * Leaf node holding a literal's text in a settable Value and reported as the Literal node type;
 * DisplayText prefixes the value, so a value of 42 displays as "Literal: 42".
 */
using Continua.Shared.Descriptors;

namespace Continua.Querying.Parser
{
    public class LiteralQueryASTNode : BaseQueryASTNode
    {
        public LiteralQueryASTNode(string value, IDescriptor context) : base(context)
        {
            this.Value = value;
        }

        public string Value
        {
            get;
            set;
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Literal;
        }
        public override string DisplayText
        {
            get
            {
                return $"Literal: {Value}";
            }
        }
    }
}
