/*
 * Reads one pairing of a repository user name with a user name from a YAML mapping node. The YAML
 * constructor stores the ImportedDocument and then calls Load, after SetDefaults has set both
 * names to null. Load overwrites a name only when a matching scalar key is present, and it skips
 * any other key.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedUserMapping : ImportedEntity
    {
        public ImportedUserMapping()
        {
            SetDefaults();
        }

        public ImportedUserMapping(YamlMappingNode userMappingNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            // The document is assigned before Load runs, so it is already set while the node is
            // read.
            Load(userMappingNode);
        }

        private void SetDefaults()
        {
            this.RepositoryUserName = null;
            this.UserName = null;
        }

        public override void Load(YamlMappingNode userMappingNode)
        {
            base.Load(userMappingNode);

            // A null or empty node leaves both names null, as set by SetDefaults.
            if (userMappingNode == null || (!userMappingNode.Children.Any()))
                return;

            foreach (var child in userMappingNode.Children)
            {
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (!(child.Key is YamlScalarNode)) continue;

                // Keys are lower-cased before matching, so "UserName" and "USERNAME" both reach
                // the username case. If a key is repeated, the later entry wins.
                switch (((YamlScalarNode)child.Key).Value.ToLower())
                {
                    case "repositoryusername":
                        this.RepositoryUserName = (child.Value).ToStringValue();
                        break;
                    case "username":
                        this.UserName = (child.Value).ToStringValue();
                        break;
                    // Unrecognised keys are ignored, so extra fields in the node do not stop the
                    // import.
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the repository user.
        /// </summary>
        /// <value>
        /// The name of the repository user.
        /// </value>
        public string RepositoryUserName { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        public string UserName { get; set; }
    }
}
