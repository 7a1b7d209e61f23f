using Continua.Common.Membership;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Permission assignment import entity
    /// </summary>
    public class ImportedPermissionAssignment : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedPermissionAssignment"/> class.</summary>
        public ImportedPermissionAssignment()
        {
            // Defaults come from a new PermissionAssignment, so a missing key keeps its permission
            // and assignment type.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedPermissionAssignment"/> class.</summary>
        /// <param name="permissionNode">The permission node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedPermissionAssignment(YamlMappingNode permissionNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(permissionNode);
        }

        private void SetDefaults()
        {
            var pa = new PermissionAssignment();
            Permission = pa.Permission;
            // The assignment type is kept as its enum name and must name an AssignmentType value
            // to map back.
            AssignmentType = System.Enum.GetName(typeof(AssignmentType), pa.AssignmentType);
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="permissionNode">The permission node.</param>
        public override void Load(YamlMappingNode permissionNode)
        {
            base.Load(permissionNode);

            // With an empty node the defaults stay in place and no error is raised.
            if ((permissionNode == null) || (!permissionNode.Children.Any()))
            {
                return;
            }

            foreach (var child in permissionNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "permission":
                                Permission = child.Value.ToStringValue();
                                break;
                            case "assignmenttype":
                                AssignmentType = child.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets the permission.</summary>
        public string Permission { get; set; }

        /// <summary>Gets or sets the assignment type.</summary>
        public string AssignmentType { get; set; }
    }
}
