/*
 * Reads one variable prompt validation rule (expression text, operator and message) from a YAML
 * mapping. Defaults are copied from a new VariablePromptValidationExpression, so any key absent
 * from the mapping keeps its default. Load then overwrites only the keys it recognises. The
 * operator is kept as a name string and is not parsed back to RegexOperator here.
 */
using Continua.Common.Expressions;
using System;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedVariablePromptValidationExpression : ImportedEntity
    {
        #region Constructors

        public ImportedVariablePromptValidationExpression()
        {
            SetDefaults();
        }

        /// <summary>
        /// The document is assigned before Load, the same order ToMappedChildNodeList uses for
        /// entities it creates.
        /// </summary>
        public ImportedVariablePromptValidationExpression(YamlMappingNode variablePromptValidationExpressionNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(variablePromptValidationExpressionNode);
        }

        #endregion

        #region Private Methods

        private void SetDefaults()
        {
            VariablePromptValidationExpression variablePromptValidationExpression = new VariablePromptValidationExpression();
            Expression = variablePromptValidationExpression.Expression;
            Message = variablePromptValidationExpression.Message;
            // The operator is stored as the enum member's name; Enum.GetName returns null if the
            // default value is not a defined member.
            Operator = Enum.GetName(typeof(RegexOperator), variablePromptValidationExpression.Operator);
        }

        #endregion

        #region Public Methods

        public override void Load(YamlMappingNode variablePromptValidationExpressionNode)
        {
            base.Load(variablePromptValidationExpressionNode);

            // base.Load has already run, so a null or empty mapping only leaves the defaults from
            // SetDefaults in place.
            if (variablePromptValidationExpressionNode == null || !variablePromptValidationExpressionNode.Children.Any())
            {
                return;
            }

            foreach (var node in variablePromptValidationExpressionNode.Children)
            {
                if (node.Key.NodeType == YamlNodeType.Scalar)
                {
                    if (node.Key is YamlScalarNode child)
                    {
                        // Keys are lower-cased before matching, so "Expression" and "EXPRESSION"
                        // both set Expression; unrecognised keys are ignored.
                        switch (child.Value.ToLower())
                        {
                            case "expression":
                                {
                                    // A non-scalar value makes ToStringValue return null, which
                                    // replaces the default instead of keeping it.
                                    Expression = node.Value.ToStringValue();
                                    break;
                                }
                            case "message":
                                {
                                    Message = node.Value.ToStringValue();
                                    break;
                                }
                            case "operator":
                                {
                                    Operator = node.Value.ToStringValue();
                                    break;
                                }
                        }
                    }
                }
            }
        }

        #endregion

        #region Properties

        public string Expression { get; set; }

        public string Operator { get; set; }

        public string Message { get; set; }

        #endregion
    }
}
