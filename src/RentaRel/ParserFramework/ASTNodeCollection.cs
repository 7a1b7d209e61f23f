/*
 * Holds the children of one node. Add stores nothing itself: it passes the node to the owner's
 * ChildAdded, and the node joins the list only when that calls Attach.
 */
using System.Collections;
using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    /// <summary>
    /// The child nodes of one node, in the order they were added.
    /// </summary>
    public class ASTNodeCollection<TASTNodeType> : IReadOnlyList<ASTNodeBase<TASTNodeType>>
    {
        private readonly ASTNodeBase<TASTNodeType> _owner;
        private readonly List<ASTNodeBase<TASTNodeType>> _nodes = new List<ASTNodeBase<TASTNodeType>>();

        public ASTNodeCollection(ASTNodeBase<TASTNodeType> owner)
        {
            _owner = owner;
        }

        public int Count => _nodes.Count;

        public ASTNodeBase<TASTNodeType> this[int index] => _nodes[index];

        public void Add(ASTNodeBase<TASTNodeType> node)
        {
            // A node type that overrides ChildAdded without calling the base refuses the child,
            // and Count stays unchanged.
            _owner.ChildAdded(node);
        }

        internal void Attach(ASTNodeBase<TASTNodeType> node)
        {
            _nodes.Add(node);
        }

        /// <summary>
        /// The node added just before node, or null.
        /// </summary>
        public ASTNodeBase<TASTNodeType> Previous(ASTNodeBase<TASTNodeType> node)
        {
            // ASTNodeBase does not override Equals, so the node is found by reference. Both the
            // first child (index 0) and a node not in the list (-1) give null.
            var index = _nodes.IndexOf(node);
            return index > 0 ? _nodes[index - 1] : null;
        }

        public IEnumerator<ASTNodeBase<TASTNodeType>> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
