/*
 * Leaf node carrying an object name fixed at construction and reported as the ObjectName node
 * type; DisplayText prefixes the name, so Order displays as "Object name: Order".
 */
using Continua.Shared.Descriptors;

namespace Continua.Querying.Parser
{
    public class ObjectNameQueryASTNode : BaseQueryASTNode
    {
        public ObjectNameQueryASTNode(string name, IDescriptor context) : base(context)
        {
            Name = name;
        }

        public string Name
        {
            get;
            private set;
        }

        public override QueryASTNodeType NodeType()
        {
            return QueryASTNodeType.ObjectName;
        }

        public override string DisplayText
        {
            get
            {
                return $"Object name: {Name}";
            }
        }
    }
}
