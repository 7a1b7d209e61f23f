/*
 * Object query node that accepts only object-name and function nodes as immediate children; its
 * ChildAdded check throws ArgumentException for any other node type.
 */
using System;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
    public class ObjectQueryASTNode : BaseQueryASTNode
    {
        public ObjectQueryASTNode(Shared.Descriptors.IDescriptor context) : base(context)
        {
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.ObjectQuery;
        }

        public override string DisplayText
        {
            get
            {
                return "Object Query";
            }
        }

        /// <summary>
        /// The type check runs before base.ChildAdded, so a rejected child never reaches the base
        /// handling.
        /// </summary>
        public override void ChildAdded(ASTNodeBase<QueryASTNodeType> child)
        {
            if (!child.IsType(QueryASTNodeType.ObjectName) &&
                !child.IsType(QueryASTNodeType.Function))
            {
                throw new ArgumentException("Only prefix, path or selector nodes can be immediate children of the object query node.");
            }

            base.ChildAdded(child);
        }
    }
}
