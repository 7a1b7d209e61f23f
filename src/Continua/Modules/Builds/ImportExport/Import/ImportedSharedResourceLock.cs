using Continua.Common.SharedResources;
using Continua.Modules.Builds.SharedResourceLocks;
using System;
using System.Linq;
using System.Xml.Serialization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Import-side view of a shared resource lock, built from one YAML mapping node; fields missing
    /// from the node keep the values of a default SharedResourceLock.
    /// </summary>
    public class ImportedSharedResourceLock : ImportedEntity
    {
        public ImportedSharedResourceLock()
        {
            SetDefaults();
        }

        /// <summary>
        /// Chains to the parameterless constructor so defaults are in place before Load overwrites
        /// only the keys the node contains.
        /// </summary>
        public ImportedSharedResourceLock(YamlMappingNode sharedResourceLockNode, ImportedDocument importedDocument)
            : this()
        {
            // ImportedDocument must be assigned before Load, because the nested shared resource
            // item is built with it.
            this.ImportedDocument = importedDocument;
            Load(sharedResourceLockNode);
        }

        private void SetDefaults()
        {
            var defaultSharedResourceLock = new SharedResourceLock();
            this.HoldWhileWaitingPromotion = defaultSharedResourceLock.HoldWhileWaitingPromotion;
            // LockType and Operation are held as enum names rather than enum values, so the text
            // read from YAML is stored unparsed and the default is expressed in the same string
            // form.
            this.LockType = Enum.GetName(typeof(SharedResourceLockType), defaultSharedResourceLock.LockType);
            this.NumberRequired = defaultSharedResourceLock.NumberRequired;
            this.Operation = Enum.GetName(typeof(SharedResourceLockOperation), defaultSharedResourceLock.Operation);
            // There is no default key; it stays null unless the node supplies one.
            this.SharedResourceKey = null;
        }

        public override void Load(YamlMappingNode sharedResourceLockNode)
        {
            base.Load(sharedResourceLockNode);

            // A null or empty node leaves every property at its default.
            if (sharedResourceLockNode == null || (!sharedResourceLockNode.Children.Any()))
                return;

            foreach (var child in sharedResourceLockNode.Children)
            {
                // Only scalar keys can name a property; sequence or mapping keys are skipped.
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (!(child.Key is YamlScalarNode)) continue;

                // Keys are matched case-insensitively by lowering them, so "NumberRequired" and
                // "numberrequired" are treated the same; if a key appears twice, the later entry
                // wins.
                switch (((YamlScalarNode)child.Key).Value.ToLower())
                {
                    case "holdwhilewaitingpromotion":
                        this.HoldWhileWaitingPromotion = (child.Value).ToBooleanValue();
                        break;
                    case "locktype":
                        this.LockType = (child.Value).ToStringValue();
                        break;
                    case "numberrequired":
                        this.NumberRequired = (child.Value).ToIntegerValue();
                        break;
                    case "operation":
                        this.Operation = (child.Value).ToStringValue();
                        break;
                    case "sharedresourceitem":
                        // If the value is not a mapping, the cast yields null and the item is
                        // constructed from a null node, which leaves it at its own defaults.
                        var sharedResourceItemNode = child.Value as YamlMappingNode;
                        this.SharedResourceItem = new ImportedSharedResourceItem(sharedResourceItemNode, this.ImportedDocument);
                        break;
                    case "sharedresourcekey":
                        this.SharedResourceKey = (child.Value).ToStringValue();
                        break;
                    case "expression":
                        this.Expression = (child.Value).ToStringValue();
                        break;
                    default:
                        // Unrecognised keys are ignored, so documents with extra fields still
                        // import.
                        continue;
                }

            }
        }

        
        /// <summary>
        /// Gets or sets a value indicating whether [hold while waiting promotion].
        /// </summary>
        /// <value>
        /// true if [hold while waiting promotion]; otherwise, false.
        /// </value>
        public bool HoldWhileWaitingPromotion { get; set; }

        
        /// <summary>
        /// Gets or sets the type of the lock.
        /// </summary>
        /// <value>
        /// The type of the lock.
        /// </value>
        public string LockType { get; set; }

        
        /// <summary>
        /// Gets or sets the number required.
        /// </summary>
        /// <value>
        /// The number required.
        /// </value>
        public int NumberRequired { get; set; }

        
        /// <summary>
        /// Gets or sets the operation.
        /// </summary>
        /// <value>
        /// The operation.
        /// </value>
        public string Operation { get; set; }

        
        /// <summary>
        /// Gets or sets the shared resource item.
        /// </summary>
        /// <value>
        /// The shared resource item.
        /// </value>
        public ImportedSharedResourceItem SharedResourceItem { get; set; }

        
        /// <summary>
        /// Gets or sets the shared resource key.
        /// </summary>
        /// <value>
        /// The shared resource key.
        /// </value>
        public string SharedResourceKey { get; set; }

        
        /// <summary>
        /// Gets or sets the expression.
        /// </summary>
        /// <value>
        /// The expression.
        /// </value>
        public string Expression { get; set; }
    }
}
