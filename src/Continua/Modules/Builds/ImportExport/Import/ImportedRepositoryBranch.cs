/*
 * Reads a repository name and branch path from a YAML mapping into an ImportedRepositoryBranch;
 * both start null and stay null when their keys are absent.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
    using System.Linq;
    using YamlDotNet.RepresentationModel;

    public class ImportedRepositoryBranch : ImportedEntity
    {
        public ImportedRepositoryBranch()
            :base()
        {
            this.SetDefaults();
        }

        public ImportedRepositoryBranch(YamlMappingNode nameValuePairNode, ImportedDocument importedDocument)
            :this()
        {
            this.ImportedDocument = importedDocument;
            
            this.Load(nameValuePairNode);
        }

        private void SetDefaults()
        {
            this.RepositoryName = null;
            this.BranchPath = null;
        }

        public override void Load(YamlMappingNode nameValuePairNode)
        {
            base.Load(nameValuePairNode);

            // A null or childless node leaves both values null after the base load.
            if (nameValuePairNode == null || !nameValuePairNode.Children.Any())
            {
                return;
            }

            foreach (var entry in nameValuePairNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Only repositoryname and branchpath are read, matched case-insensitively.
                        // Other keys, including non-scalar ones, are skipped, and a repeated key
                        // keeps its last value.
                        switch (keyValue.Value.ToLower())
                        {
                            case "repositoryname":
                                this.RepositoryName = entry.Value.ToStringValue();
                                break;
                            case "branchpath":
                                this.BranchPath = entry.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        public string BranchPath { get; set; }
        public string RepositoryName { get; set; }
    }
}
