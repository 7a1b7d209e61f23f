using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Simple named value pair import entity
    /// </summary>
    public class ImportedNameValuePair : ImportedNamedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedNameValuePair"/> class.</summary>
        public ImportedNameValuePair()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedNameValuePair"/> class.</summary>
        /// <param name="nameValuePairNode">The name value pair node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedNameValuePair(YamlMappingNode nameValuePairNode, ImportedDocument importedDocument) : this()
        {
            // No defaults are applied, so Name and Value stay null when their keys are absent.
            ImportedDocument = importedDocument;
            Load(nameValuePairNode);
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="nameValuePairNode">The name value pair node.</param>
        public override void Load(YamlMappingNode nameValuePairNode)
        {
            base.Load(nameValuePairNode);

            // An empty node leaves both Name and Value null.
            if ((nameValuePairNode == null) || (!nameValuePairNode.Children.Any()))
            {
                return;
            }

            foreach (var child in nameValuePairNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "name":
                                Name = child.Value.ToStringValue();
                                break;
                            case "value":
                                // The value is kept as given, with no marker stripping or
                                // decryption.
                                Value = child.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets the value.</summary>
        public string Value { get; set; }
    }
}
