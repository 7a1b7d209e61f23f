using Continua.Common.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Import-side variable read from one YAML mapping node; it also records on the shared document
    /// whether an encrypted sensitive value fails to decrypt.
    /// </summary>
    public class ImportedVariable : ImportedNamedEntity
    {
        public ImportedVariable()
        {
            SetDefaults();
        }

        public ImportedVariable(YamlMappingNode variableNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(variableNode);
        }

        private void SetDefaults()
        {
            var defaultVariable = new Variable();

            this.Name = defaultVariable.Name;
            // Namespace has no default and stays null unless supplied, in which case Key yields a
            // name beginning with ".".
            this.Namespace = null;
            this.Description = defaultVariable.Description;
            this.ElementType = System.Enum.GetName(typeof(ElementType), defaultVariable.ElementType);
            this.MaskValue = defaultVariable.MaskValue;
            this.ExpandExpressions = defaultVariable.ExpandExpressions;
        }

        public override void Load(YamlMappingNode variableNode)
        {
            base.Load(variableNode);

            // Unlike the other imported entities, loading a variable requires the document,
            // because its flags are read and its decryption result is written back to it.
            if (this.ImportedDocument == null)
            {
                throw new System.InvalidOperationException("ImportedDocument property has not been set");
            }

            // Taken before the empty-node check, so a missing document throws even when the node
            // is null.
            bool includeEncrypted = this.ImportedDocument.EncryptedSensitiveVariablesIncluded;

            if (variableNode == null || !variableNode.Children.Any())
                return;

            // The first pass reads every property except the value; ElementType and MaskValue must
            // be known before the value is examined, whatever the key order in the YAML.
            foreach (var child in variableNode.Children)
            {
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (child.Key is YamlScalarNode valueNode)
                {
                    var valueNodeValue = valueNode.Value.ToLower();

                    switch (valueNodeValue)
                    {
                        case "name":
                            this.Name = (child.Value).ToStringValue();
                            break;
                        case "namespace":
                            this.Namespace = (child.Value).ToStringValue();
                            break;
                        case "description":
                            this.Description = (child.Value).ToStringValue();
                            break;
                        case "elementtype":
                            this.ElementType = (child.Value).ToStringValue();
                            break;
                        case "maskvalue":
                            this.MaskValue = (child.Value).ToBooleanValue();
                            break;
                        case "expandexpressions":
                            this.ExpandExpressions = (child.Value).ToBooleanValue();
                            break;
                        case "variableprompt":
                            // A prompt is built only when the value is a mapping; any other shape
                            // leaves VariablePrompt unset.
                            if (child.Value is YamlMappingNode valuePromptNode)
                            {
                                this.VariablePrompt = new ImportedVariablePrompt(valuePromptNode, this.ImportedDocument);
                            }
                            break;
                    }
                }
            }

            // The second pass handles only the value key, now that the sensitivity flags from the
            // first pass are settled.
            foreach (var child in variableNode.Children)
            {
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (child.Key is YamlScalarNode valueNode && valueNode.Value.ToLower() == "value")
                {
                    this.Value = (child.Value).ToStringValue();
                    
                    // If encrypted variables are included and this variable is a password or masked, the import document
                    // is checked for values that cannot be decrypted the first time around.
                    if (includeEncrypted && this.ImportedDocument != null && !this.ImportedDocument.ContainsUndecryptables.HasValue && (ElementType == "Password" || MaskValue))
                    {
                        // Only a value that matches the encrypted pattern and has a captured group
                        // is tested; plain values leave the document flag unset.
                        var encryptedMatch = EncryptedValueRegex.Match(Value);
                        if (encryptedMatch.Success && encryptedMatch.Groups.Count > 1)
                        {
                            // The first decryptable or undecryptable sensitive value sets the
                            // flag, and later variables skip the check because HasValue is then
                            // true.
                            this.ImportedDocument.ContainsUndecryptables = !encryptedMatch.Groups[1].Value?.TryDecrypt(out string decrypted, out string failureReason);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the namespace.
        /// </summary>
        /// <value>
        /// The namespace.
        /// </value>
        public string Namespace { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the type of the element.
        /// </summary>
        /// <value>
        /// The type of the element.
        /// </value>
        public string ElementType { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [mask value].
        /// </summary>
        /// <value>
        /// true if [mask value]; otherwise, false.
        /// </value>
        public bool MaskValue { get; set; }

        public bool ExpandExpressions { get; set; }

        /// <summary>
        /// Gets or sets the variable prompt.
        /// </summary>
        /// <value>
        /// The variable prompt.
        /// </value>
        public ImportedVariablePrompt VariablePrompt { get; set; }

        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        [XmlIgnore]
        public string Key { get { return Namespace + "." + Name; } }
    }
}
