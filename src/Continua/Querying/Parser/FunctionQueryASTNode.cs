/*
 * Represents a function call in a query tree, named at construction, whose immediate children may
 * only be object-name or parameter nodes; adding any other kind throws ArgumentException before
 * the base hook runs. Setting ParametersCompleted to true marks the call as closed, after which
 * GetLastLeafNode stops at this node instead of descending into its parameters.
 */
using System;
using Continua.Shared.Descriptors;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
    public class FunctionQueryASTNode : BaseQueryASTNode
    {
        public FunctionQueryASTNode(string name, IDescriptor context) : base(context)
        {
            Name = name;
        }

        public string Name
        {
            get;
            private set;
        }
        
        public bool ParametersCompleted
        {
            get => _parametersCompleted;
            // Runs SetDescriptorParameters before storing the flag, and only when the flag is
            // being set to true.
            set
            {
                if(value)
                    SetDescriptorParameters();
                _parametersCompleted = value;
            }
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.Function;
        }
        
        public override string DisplayText
        {
            get
            {
                return $"Function: {Name}";
            }
        }

        public override void ChildAdded(ASTNodeBase<QueryASTNodeType> child)
        {
            if (!child.IsType(QueryASTNodeType.ObjectName) &&
                !child.IsType(QueryASTNodeType.Parameter))
            {
                throw new System.ArgumentException("Only parameter nodes, prefix, path or selector nodes can be immediate children of the object query node.");
            }
            
            base.ChildAdded(child);
        }

        public override BaseQueryASTNode GetLastLeafNode()
        {
            if (ParametersCompleted)
            {
                return this;
            }

            return base.GetLastLeafNode();
        }

        private void SetDescriptorParameters()
        {
            if (Descriptor != null)
            {
                _ = HasChildren;
            }
        }


        private bool _parametersCompleted;
    }
}
