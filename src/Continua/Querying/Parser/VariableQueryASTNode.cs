/*
 * Node for a $$-delimited variable reference, whose direct children may only be namespace nodes
 * and variable-name nodes; any other child throws. Its Variable property takes the first
 * variable-name child and returns the Variable held by that child's descriptor.
 */
using System;
using System.Linq;
using Continua.Shared.Descriptors;
using Continua.Shared.Variables;
using Continua.Stepping.Variables.Descriptors;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
  /// <summary>
  /// A node to represent a variable.
  /// A variable is formed like: NAMESPACE.SUBNAMESPACE.VARIABLENAME.VARIABLEATTRIBUTE
  /// Variables are enclosed in double-dollar signs: $$
  /// </summary>
  public class VariableQueryASTNode : BaseQueryASTNode
  {
    /// <summary>
    /// Returns null when there are no children or when the child's descriptor is null. First throws
    /// if children exist but none is a variable name, and the cast throws if the descriptor is not
    /// a VariableDescriptor.
    /// </summary>
    public Variable Variable => HasChildren ? ((VariableDescriptor)((VariableNameQueryASTNode)ChildNodes.First(x => x.IsType(QueryASTNodeType.VariableName)))?.Descriptor)?.Variable : null;

    public override QueryASTNodeType NodeType()
    {
      return QueryASTNodeType.VariableQuery;
    }

    public override string DisplayText => "Variable Query";

    public override void ChildAdded(ASTNodeBase<QueryASTNodeType> child)
    {
      if (!(child.IsType(QueryASTNodeType.Namespace) || child.IsType(QueryASTNodeType.VariableName)))
      {
        throw new ArgumentException("Only namespaces or variable names can be immediate children of the variable query node.");
      }

      base.ChildAdded(child);
    }

    public VariableQueryASTNode(IDescriptor context) : base(context)
    {
    }
  }
}
