using Continua.API.PlugIns;
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Import-side prompt settings for a variable, read from one YAML mapping node; absent keys
    /// keep the values of a default VariablePrompt.
    /// </summary>
    public class ImportedVariablePrompt : ImportedEntity
    {
        public ImportedVariablePrompt()
        {
            // Created up front so a prompt without validation expressions exposes an empty list
            // rather than null.
            this.ValidationExpressions = new List<ImportedVariablePromptValidationExpression>();
            SetDefaults();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the list and defaults exist before Load.
        /// </summary>
        public ImportedVariablePrompt(YamlMappingNode variablePromptNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(variablePromptNode);
        }

        private void SetDefaults()
        {
            var defaultVariablePrompt = new VariablePrompt();

            this.DisplayOrder = defaultVariablePrompt.DisplayOrder;
            // PromptType is held as the name of a PlugInPropertyType value, matching the string
            // read from YAML.
            this.PromptType = Enum.GetName(typeof(PlugInPropertyType), defaultVariablePrompt.PromptType);
            // The option lists and variable key have no default and remain null unless the node
            // supplies them.
            this.OptionListValues = null;
            this.OptionListLabels = null;
            this.VariableKey = null;
            this.Required = defaultVariablePrompt.Required;
            this.ExpandExpressionsInOptions = defaultVariablePrompt.ExpandExpressionsInOptions;
            this.ReadOnlyOnPromotion = defaultVariablePrompt.ReadOnlyOnPromotion;
            this.ReadOnly = defaultVariablePrompt.ReadOnly;
        }

        public override void Load(YamlMappingNode variablePromptNode)
        {
            base.Load(variablePromptNode);

            // A null or empty node leaves the prompt at its defaults.
            if (variablePromptNode == null || !variablePromptNode.Children.Any())
                return;

            foreach (var child in variablePromptNode.Children)
            {
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (!(child.Key is YamlScalarNode)) continue;

                // Keys are compared in lower case; unrecognised keys are ignored.
                switch (((YamlScalarNode)child.Key).Value.ToLower())
                {
                    case "displayorder":
                        this.DisplayOrder = (child.Value).ToIntegerValue();
                        break;
                    case "prompttype":
                        this.PromptType = (child.Value).ToStringValue();
                        break;
                    // Both "valueoptions" and "optionlistvalues" fill OptionListValues; if both
                    // appear, the later one wins.
                    case "valueoptions":
                    case "optionlistvalues":
                        this.OptionListValues = (child.Value).ToStringList();
                        break;
                    case "optionlistlabels":
                        this.OptionListLabels = (child.Value).ToStringList();
                        break;
                    case "variablekey":
                        this.VariableKey = (child.Value).ToStringValue();
                        break;
                    case "required":
                        this.Required = (child.Value).ToBooleanValue();
                        break;
                    case "expandexpressionsinoptions":
                        this.ExpandExpressionsInOptions = (child.Value).ToBooleanValue();
                        break;
                    case "readonlyonpromotion":
                        this.ReadOnlyOnPromotion = (child.Value).ToBooleanValue();
                        break;
                    case "readonly":
                        this.ReadOnly = (child.Value).ToBooleanValue();
                        break;
                    case "validationexpressions":
                        this.ValidationExpressions = (child.Value).ToMappedChildNodeList<ImportedVariablePromptValidationExpression>(this.ImportedDocument);
                        break;
                    default:
                        continue;
                }

            }
        }

        /// <summary>
        /// Gets or sets the display order.
        /// </summary>
        /// <value>
        /// The display order.
        /// </value>
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedVariablePrompt"/> is required.
        /// </summary>
        /// <value>
        /// true if required; otherwise, false.
        /// </value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets or sets the type of the prompt.
        /// </summary>
        /// <value>
        /// The type of the prompt.
        /// </value>
        public string PromptType { get; set; }

        /// <summary>
        /// Gets or sets the option list values.
        /// </summary>
        /// <value>
        /// The option list values.
        /// </value>
        public IList<string> OptionListValues { get; set; }

        /// <summary>
        /// Gets or sets the option list labels.
        /// </summary>
        /// <value>
        /// The option list labels.
        /// </value>
        public IList<string> OptionListLabels { get; set; }

        /// <summary>
        /// Gets or sets the variable key.
        /// </summary>
        /// <value>
        /// The variable key.
        /// </value>
        public string VariableKey { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the expressions should be expanded in the value options
        /// prior to displaying to the user.
        /// </summary>
        /// <value>
        /// true if [expand expressions in options]; otherwise, false.
        /// </value>
        public bool ExpandExpressionsInOptions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedVariablePrompt"/> is read only on promotion.
        /// </summary>
        /// <value>
        /// true if read only on promotion; otherwise, false.
        /// </value>
        public bool ReadOnlyOnPromotion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedVariablePrompt"/> is read only.
        /// </summary>
        /// <value>
        /// true if read only; otherwise, false.
        /// </value>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Gets or sets the validation expressions.
        /// </summary>
        /// <value>
        /// The validation expressions.
        /// </value>
        public IList<ImportedVariablePromptValidationExpression> ValidationExpressions { get; set; }
    }
}
