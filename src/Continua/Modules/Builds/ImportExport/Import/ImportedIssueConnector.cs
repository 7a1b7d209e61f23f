using Continua.Modules.Builds.Issues;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Issue connector import entity
    /// </summary>
    public class ImportedIssueConnector : ImportedNamedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedIssueConnector"/> class.</summary>
        public ImportedIssueConnector()
        {
            // Name, RegEx and ServerUrl start from a new IssueConnector, so a connector without a
            // name keeps that default name.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedIssueConnector"/> class.</summary>
        /// <param name="issueConnectorNode">The issue connector node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedIssueConnector(YamlMappingNode issueConnectorNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(issueConnectorNode);
        }

        private void SetDefaults()
        {
            var ic = new IssueConnector();
            Name = ic.Name;
            RegEx = ic.RegEx;
            ServerUrl = ic.ServerUrl;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="issueConnectorNode">The issue connector node.</param>
        public override void Load(YamlMappingNode issueConnectorNode)
        {
            base.Load(issueConnectorNode);

            // An empty node leaves the defaults, and Validate reports a missing name only if the
            // default name is blank.
            if ((issueConnectorNode == null) || (!issueConnectorNode.Children.Any()))
            {
                return;
            }

            foreach (var child in issueConnectorNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        // Name is matched here too, because Load does not go through the base
                        // named-entity handling.
                        switch (key.Value.ToLower())
                        {
                            case "name":
                                Name = child.Value.ToStringValue();
                                break;
                            case "regex":
                                RegEx = child.Value.ToStringValue();
                                break;
                            case "serverurl":
                                ServerUrl = child.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets the server URL.</summary>
        public string ServerUrl { get; set; }

        /// <summary>Gets or sets the regular expression for matching changes with Issues in this connector.</summary>
        public string RegEx { get; set; }
    }
}
