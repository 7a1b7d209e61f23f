/*
 * Parameter node whose immediate children are limited to literal, variable query and object query
 * nodes; any other node type makes ChildAdded throw ArgumentException before the base hook runs.
 */
using System;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
    public class ParameterQueryASTNode : BaseQueryASTNode
    {
        public ParameterQueryASTNode(Shared.Descriptors.IDescriptor context) : base(context)
        {
        }


        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Parameter;
        }

        public override string DisplayText
        {
            get
            {
                return "Parameter";
            }
        }

        public override void ChildAdded(ASTNodeBase<QueryASTNodeType> child)
        {
            if (!child.IsType(QueryASTNodeType.Literal) &&
                !child.IsType(QueryASTNodeType.VariableQuery) &&
                !child.IsType(QueryASTNodeType.ObjectQuery))
            {
                throw new ArgumentException("Only literals or variable queries can be immediate children of parameter nodes.");
            }

            base.ChildAdded(child);
        }

        /// <summary>
        /// Plain settable flag; nothing in this class reads or writes it, so it stays false unless
        /// set from outside.
        /// </summary>
        public bool IsString
        {
            get;
            set;
        }
    }
}
