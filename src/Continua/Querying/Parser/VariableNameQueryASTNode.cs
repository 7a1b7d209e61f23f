/*
 * Leaf node carrying a variable's name as written in a query. VariableQueryASTNode reads its
 * Descriptor, casts it to VariableDescriptor and uses that to reach the actual variable.
 */
using Continua.Shared.Descriptors;
using Continua.Stepping.Variables.Descriptors;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
  /// <summary>
  /// Defines a variable name node
  /// </summary>
  public class VariableNameQueryASTNode : BaseQueryASTNode
  {
    public VariableNameQueryASTNode(string name, IDescriptor context) : base(context)
    {
      Name = name;
    }

    public string Name { get; private set; }

    public override QueryASTNodeType NodeType()
    {
      return QueryASTNodeType.VariableName;
    }

    public override string DisplayText => $"Variable name: {Name}";
  }
}
