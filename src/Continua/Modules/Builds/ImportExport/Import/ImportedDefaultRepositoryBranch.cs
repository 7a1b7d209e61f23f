using Continua.Modules.Builds.Issues;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Repository default branch import entity
    /// </summary>
    public class ImportedDefaultRepositoryBranch : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedDefaultRepositoryBranch"/> class.</summary>
        public ImportedDefaultRepositoryBranch()
        {
            // Unlike the value constructor, the parameterless path leaves RepositoryName and
            // DefaultBranchExpression null until Load sets them.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDefaultRepositoryBranch"/> class.</summary>
        /// <param name="autoMatchBranchesToTriggeringBranch">Whether this repository branch will match the triggering repository branch</param>
        /// <param name="defaultBranch">The default branch</param>
        /// <param name="repositoryName">The name of repository</param>
        public ImportedDefaultRepositoryBranch(bool autoMatchBranchesToTriggeringBranch,
            string defaultBranch, string repositoryName)
        {
            AutoMatchBranchesToTriggeringBranch = autoMatchBranchesToTriggeringBranch;
            DefaultBranch = defaultBranch;
            RepositoryName = repositoryName;
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDefaultRepositoryBranch"/> class.</summary>
        /// <param name="defaultRepositoryBranchNode">The default repository branch node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedDefaultRepositoryBranch(YamlMappingNode defaultRepositoryBranchNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(defaultRepositoryBranchNode);
        }

        private void SetDefaults()
        {
            var rdb = new ConfigurationRepositoryDefaultBranch();
            AutoMatchBranchesToTriggeringBranch = rdb.AutoMatchBranchesToTriggeringBranch;
            // The entity's default branch may be null, in which case DefaultBranch is null rather
            // than an empty path.
            DefaultBranch = rdb.DefaultBranch?.Path;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="defaultRepositoryBranchNode">The default repository branch node.</param>
        public override void Load(YamlMappingNode defaultRepositoryBranchNode)
        {
            base.Load(defaultRepositoryBranchNode);

            // With a null or empty node the branch keeps the defaults and has no repository name.
            if ((defaultRepositoryBranchNode == null) || (!defaultRepositoryBranchNode.Children.Any()))
            {
                return;
            }

            foreach (var child in defaultRepositoryBranchNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        // Keys are lower-cased before matching, so "DefaultBranch" and
                        // "defaultbranch" are read the same way.
                        switch (key.Value.ToLower())
                        {
                            case "automatchbranchestotriggeringbranch":
                                AutoMatchBranchesToTriggeringBranch = child.Value.ToBooleanValue();
                                break;
                            case "defaultbranch":
                                DefaultBranch = child.Value.ToStringValue();
                                break;
                            case "repositoryname":
                                RepositoryName = child.Value.ToStringValue();
                                break;
                            // Both the expression and the literal branch are kept; a node may
                            // carry either or both.
                            case "defaultbranchexpression":
                                DefaultBranchExpression = child.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets whether repository branches are auto matched to the triggering branch</summary>
        public bool AutoMatchBranchesToTriggeringBranch { get; set; }

        /// <summary>Gets or sets the default branch.</summary>
        /// <value>The default branch.</value>
        public string DefaultBranch { get; set; }

        /// <summary>Gets or sets the expression that specifies the default branch. If this is used, DefaultBranch will be populated with the resulting value</summary>
        public string DefaultBranchExpression { get; set; }

        /// <summary>Gets or sets the repository name.</summary>
        public string RepositoryName { get; set; }
    }
}
