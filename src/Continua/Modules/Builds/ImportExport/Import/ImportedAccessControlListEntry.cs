/*
 * Reads one access-control entry from a YAML mapping into a type string, a name, a list of
 * permission assignments and a list of role names. Building from a node first runs the
 * parameterless constructor, so both lists start empty, then attaches the owning document and
 * calls Load. Load matches scalar keys case-insensitively and ignores any key it does not know, so
 * a missing section keeps its empty list.
 */
using System.Linq;
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedAccessControlListEntry : ImportedNamedEntity
    {
        public ImportedAccessControlListEntry()
        {
            Permissions = new List<ImportedPermissionAssignment>();
            Roles = new List<string>();
        }

        /// <summary>
        /// Takes the given lists as they are and does not create empty ones, so null arguments
        /// leave the properties null.
        /// </summary>
        public ImportedAccessControlListEntry(
            string type,
            IList<ImportedPermissionAssignment> permissions,
            IList<string> roles)
        {

            Type = type;
            Permissions = permissions;
            Roles = roles;

        }

        public ImportedAccessControlListEntry(YamlMappingNode accessControlListEntryNode, ImportedDocument importedDocument)
            : this()
        {
            // The document must be set before Load, because permission assignments are built with
            // it.
            this.ImportedDocument = importedDocument;
            Load(accessControlListEntryNode);
        }

        public override void Load(YamlMappingNode accessControlListEntryNode)
        {


            // A null or empty mapping returns at once, so Node stays unset and every property
            // keeps the value it had.
            if (accessControlListEntryNode == null || !accessControlListEntryNode.Children.Any())
            {
                return;
            }

            this.Node = accessControlListEntryNode;

            foreach (KeyValuePair<YamlNode, YamlNode> child in accessControlListEntryNode.Children)
            {
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode scalar;
                    if ((scalar = child.Key as YamlScalarNode) != null)
                    {
                        switch (scalar.Value.ToLower())
                        {
                            case "type":
                                Type = child.Value.ToStringValue();
                                break;

                            case "name":
                                Name = child.Value.ToStringValue();
                                break;

                            case "permissions":
                                Permissions = child.Value.ToMappedChildNodeList<ImportedPermissionAssignment>(this.ImportedDocument);
                                break;

                            case "roles":
                                Roles = child.Value.ToStringList();
                                break;
                        }


                    }
                }

            }

        }

        public string Type { get; set; }
        public IList<ImportedPermissionAssignment> Permissions { get; set; }
        public IList<string> Roles { get; set; }
    }
}
