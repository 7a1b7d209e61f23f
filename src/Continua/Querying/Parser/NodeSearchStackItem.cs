/*
 * Immutable record pairing a syntax tree node with a start token kind and an end token kind; all
 * three values are set once in the constructor and exposed read-only.
 */
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
    public class NodeSearchStackItem
    {
        public ASTNodeBase<QueryASTNodeType> CurrentNode
        {
            get;
        }

        public QueryTokenKind StartToken
        {
            get;
        }

        public QueryTokenKind EndToken
        {
            get;
        }


        public NodeSearchStackItem(ASTNodeBase<QueryASTNodeType> currentNode, QueryTokenKind startToken, QueryTokenKind endToken)
        {
            CurrentNode = currentNode;
            StartToken = startToken;
            EndToken = endToken;
        }
    }
}
