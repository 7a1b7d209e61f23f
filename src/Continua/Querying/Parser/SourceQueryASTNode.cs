/*
 * Root node of a parsed query, typed Source, whose direct children may only be object queries,
 * variable queries or escape nodes; any other child throws an ArgumentException before
 * base.ChildAdded runs.
 */
using System;
using Continua.Shared.Descriptors;
using RentaRel.ParserFramework;

namespace Continua.Querying.Parser
{
  /// <summary>
  /// Defines a source node
  /// </summary>
  public class SourceQueryASTNode : BaseQueryASTNode
  {
    public override QueryASTNodeType NodeType()
    {
      return QueryASTNodeType.Source;
    }

    public override string DisplayText => "Source";

    public override void ChildAdded(ASTNodeBase<QueryASTNodeType> child)
    {
      if (!(child.IsType(QueryASTNodeType.ObjectQuery) || child.IsType(QueryASTNodeType.VariableQuery) || child.IsType(QueryASTNodeType.Escape)))
      {
        throw new ArgumentException("Only object or variable queries can be immediate children of the source node");
      }

      base.ChildAdded(child);
    }


    public SourceQueryASTNode(IDescriptor context) : base(context)
    {
    }
  }
}
