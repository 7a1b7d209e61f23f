using Continua.Common.Expressions;
using Continua.Shared.Expressions;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Expression condition import entity
    /// </summary>
    public class ImportedExpression : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedExpression"/> class.</summary>
        public ImportedExpression()
        {
            // Defaults come from a new Expression, so missing operands or operator keep its
            // values.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedExpression"/> class.</summary>
        /// <param name="expressionNode">The expression node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedExpression(YamlMappingNode expressionNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(expressionNode);
        }

        private void SetDefaults()
        {
            var e = new Expression();
            CaseSensitiveComparison = e.CaseSensitiveComparison;
            Left = e.Left;
            // The operator is stored by name, so the YAML must give an Operator enum name for it
            // to map back.
            Operator = System.Enum.GetName(typeof(Operator), e.Operator);
            Right = e.Right;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="expressionNode">The expression node.</param>
        public override void Load(YamlMappingNode expressionNode)
        {
            base.Load(expressionNode);

            // An empty node leaves a default expression in place rather than reporting an error.
            if ((expressionNode == null) || (!expressionNode.Children.Any()))
            {
                return;
            }

            foreach (var child in expressionNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "casesensitivecomparison":
                                CaseSensitiveComparison = child.Value.ToBooleanValue();
                                break;
                            case "left":
                                Left = child.Value.ToStringValue();
                                break;
                            case "operator":
                                Operator = child.Value.ToStringValue();
                                break;
                            case "right":
                                Right = child.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets whether string comparisons are case sensitive.</summary>
        public bool CaseSensitiveComparison { get; set; }

        /// <summary>Gets or sets the left operand of the expression..</summary>
        public string Left { get; set; }

        /// <summary>Gets or sets the operator.</summary>
        public string Operator { get; set; }

        /// <summary>Gets or sets the right operand of the expression.</summary>
        public string Right { get; set; }
    }
}
