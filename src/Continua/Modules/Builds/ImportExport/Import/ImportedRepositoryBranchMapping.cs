/*
 * Reads two branch paths from a YAML mapping into an ImportedRepositoryBranchMapping: one for the
 * triggering repository branch and one for another repository branch. The parameterless
 * constructor sets nothing itself, so both paths are null until Load finds their keys.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
    using System.Linq;
    using YamlDotNet.RepresentationModel;

    public class ImportedRepositoryBranchMapping : ImportedEntity
    {
        public ImportedRepositoryBranchMapping()
            :base()
        {}

        public ImportedRepositoryBranchMapping(YamlMappingNode repositoryBranchLinkageNode, ImportedDocument importedDocument)
            :this()
        {
            this.ImportedDocument = importedDocument;
            
            this.Load(repositoryBranchLinkageNode);
        }

        private void SetDefaults()
        {
            this.TriggeringRepositoryBranchPath = null;
            this.OtherRepositoryBranchPath = null;
        }

        public override void Load(YamlMappingNode repositoryBranchLinkageNode)
        {
            base.Load(repositoryBranchLinkageNode);

            // A null or childless node returns after the base load with both paths still null.
            if (repositoryBranchLinkageNode == null || !repositoryBranchLinkageNode.Children.Any())
            {
                return;
            }

            foreach (var entry in repositoryBranchLinkageNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Key matching is case-insensitive through ToLower. Keys other than the
                        // two paths are ignored, and if a key repeats, its last value wins.
                        switch (keyValue.Value.ToLower())
                        {
                            case "triggeringrepositorybranchpath":
                                this.TriggeringRepositoryBranchPath = entry.Value.ToStringValue();
                                break;
                            case "otherrepositorybranchpath":
                                this.OtherRepositoryBranchPath = entry.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        public string OtherRepositoryBranchPath { get; set; }
        public string TriggeringRepositoryBranchPath { get; set; }
    }
}
