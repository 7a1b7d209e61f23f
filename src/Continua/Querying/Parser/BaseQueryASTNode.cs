/*
 * Common base for query syntax tree nodes: keeps the descriptor context the node was created
 * under, a separately assigned descriptor, and a completeness flag that starts true. Subclasses
 * override NodeType and ChildAdded to tag themselves and restrict their children.
 */
namespace Continua.Querying.Parser
{
    public class BaseQueryASTNode : RentaRel.ParserFramework.ASTNodeBase<QueryASTNodeType>
    {
        public BaseQueryASTNode(Shared.Descriptors.IDescriptor context)
        {
            this.ContextDescriptor = context;
            IsComplete = true;
        }

        /// <summary>
        /// Finds the rightmost leaf by recursing into the child with the greatest start offset.
        /// With children at offsets 0, 5 and 3 it descends into the one at 5, and on equal offsets
        /// the earlier child is kept.
        /// </summary>
        public virtual BaseQueryASTNode GetLastLeafNode()
        {
            if (!HasChildren)
            {
                return this;
            }
            var lastChild = (BaseQueryASTNode) ChildNodes[0];

            foreach (var child in ChildNodes)
            {
                if (child.TextPositionRange.StartPosition.Offset > lastChild.TextPositionRange.StartPosition.Offset)
                {
                    lastChild = (BaseQueryASTNode) child;
                }
            }

            lastChild = lastChild.GetLastLeafNode();

            return lastChild;
        }

        public Shared.Descriptors.IDescriptor ContextDescriptor
        {
            get;
            set;
        }

        public Shared.Descriptors.IDescriptor Descriptor
        {
            get;
            set;
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Source;
        }

        public bool IsComplete
        {
            get;
            set;
        }

        public bool HasContextDescriptor()
        {
            return ContextDescriptor != null;
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
