/*
 * Reads a plugin's name, type name and string property map from a YAML mapping node into an
 * ImportedPlugin. While reading the properties it may also record on the shared ImportedDocument
 * whether an encrypted value in the import can be decrypted. The YAML constructor chains to the
 * parameterless one, so Properties starts as an empty dictionary and stays empty when there is no
 * properties key.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
	using System.Collections.Generic;
    using System.Linq;
    using YamlDotNet.RepresentationModel;

    public class ImportedPlugin : ImportedNamedEntity
    {
        public ImportedPlugin()
            : base()
        {
            this.Properties = new Dictionary<string, string>();
        }

        public ImportedPlugin(YamlMappingNode pluginNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;

            // ImportedDocument is assigned before Load because the properties branch reads and
            // writes that document's ContainsUndecryptables flag.
            this.Load(pluginNode);
        }

        public string TypeName { get; set; }
        public IDictionary<string, string> Properties { get; set; }

        public override void Load(YamlMappingNode pluginNode)
        {
            base.Load(pluginNode);

            if (pluginNode == null || !pluginNode.Children.Any())
            {
                return;
            }

            foreach (var entry in pluginNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Keys are lower-cased before matching, so "TypeName" and "typename" reach
                        // the same case. Keys not listed here are ignored, and a repeated key
                        // overwrites the earlier value.
                        switch (keyValue.Value.ToLower())
                        {
                            case "name":
                                this.Name = entry.Value.ToStringValue();
                                break;
                            case "typename":
                                this.TypeName = entry.Value.ToStringValue();
                                break;
                            case "properties":
                                this.Properties = entry.Value.ToMappedChildNodeDictionary();

                                // Check to see if the properties dictionary contains any undecryptables, so we can optionally use the global password later
                                if(this.ImportedDocument != null && this.ImportedDocument.ContainsUndecryptables == null)
                                {
                                    // This runs only while the flag is still null, so the first
                                    // plugin whose properties hold an encrypted-looking value
                                    // decides it for the whole document.
                                    foreach(var value in this.Properties.Values)
                                    {
                                        if(value != null)
                                        {
                                            var match = ImportedNamedEntity.EncryptedValueRegex.Match(value);
                                            if(match.Success && match.Groups.Count > 1)
                                            {
                                                // Only the first value that matches with a capture
                                                // group is tested. A failed decrypt of group 1 sets
                                                // the flag to true and a successful one sets it to
                                                // false; the decrypted outputs are discarded.
                                                this.ImportedDocument.ContainsUndecryptables = !Shared.Extensions.StringExtensions.TryDecrypt(match.Groups[1].Value, out string _, out string _);
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }
    }
}
