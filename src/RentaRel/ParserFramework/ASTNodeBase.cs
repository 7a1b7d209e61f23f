using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// A node of the syntax tree. ChildNodes.Add hands the child to ChildAdded, where a node type may
    /// refuse it; the base implementation attaches it.
    /// </summary>
    public abstract class ASTNodeBase<TASTNodeType>
    {
        protected ASTNodeBase()
        {
            ChildNodes = new ASTNodeCollection<TASTNodeType>(this);
            TextPositionRange = new TextPositionRange();
        }

        public abstract TASTNodeType NodeType();

        public virtual string DisplayText => NodeType().ToString();

        public ASTNodeBase<TASTNodeType> Parent { get; private set; }

        public ASTNodeCollection<TASTNodeType> ChildNodes { get; }

        public bool HasChildren => ChildNodes.Count > 0;

        public int ChildNodeCount => ChildNodes.Count;

        public bool IsInvalid { get; set; }

        public ITextPositionRange TextPositionRange { get; set; }

        public ITextPositionRange TextRange => TextPositionRange;

        public bool IsType(TASTNodeType nodeType)
        {
            return EqualityComparer<TASTNodeType>.Default.Equals(NodeType(), nodeType);
        }

        public virtual void ChildAdded(ASTNodeBase<TASTNodeType> child)
        {
            child.Parent = this;
            ChildNodes.Attach(child);
        }

        /// <summary>
        /// The nearest node above this one whose type is one of nodeTypes, or null.
        /// </summary>
        public ASTNodeBase<TASTNodeType> FindFirstAncestor(IList<TASTNodeType> nodeTypes)
        {
            for (var node = Parent; node != null; node = node.Parent)
            {
                if (nodeTypes.Contains(node.NodeType()))
                {
                    return node;
                }
            }
            return null;
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
