/*
 * Reads one item of a shared resource from YAML: its label, scope, overall quota, the key of the
 * shared resource it names, and a list of per-agent quotas parsed as
 * ImportedSharedResourceItemQuota. Defaults for scope, label and quota come from a new
 * SharedResourceItem entity, and the key starts null. Load replaces only the values whose keys
 * appear, and Validate adds a message when the label is blank.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
	using System.Collections.Generic;
    using System.Linq;
    using YamlDotNet.RepresentationModel;
    using Continua.SharedResources;

    public class ImportedSharedResourceItem : ImportedEntity
    {
        public int Quota { get; set; }
		public bool ForAgent { get; set; }
		public string Label { get; set; }
		public string SharedResourceKey { get; set; }
		public IList<ImportedSharedResourceItemQuota> Quotas { get; set; }

        public ImportedSharedResourceItem()
        {
            // Quotas starts empty, so it can be enumerated when the YAML has no quotas key.
            this.Quotas = new List<ImportedSharedResourceItemQuota>();
            this.SetDefaults();
        }

        public ImportedSharedResourceItem(YamlMappingNode sharedResourceItemNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;

            this.Load(sharedResourceItemNode);
        }

        private void SetDefaults()
        {
            var sharedResourceItem = new SharedResourceItem();

            this.ForAgent = sharedResourceItem.ForAgent;
            this.Label = sharedResourceItem.Label;
            this.Quota = sharedResourceItem.Quota;
            // No default is copied for the key; it stays null unless the YAML supplies
            // sharedresourcekey.
            this.SharedResourceKey = null;
        }

        public override void Load(YamlMappingNode sharedResourceItemNode)
        {
            base.Load(sharedResourceItemNode);

            if (sharedResourceItemNode == null || !sharedResourceItemNode.Children.Any())
            {
                return;
            }

            foreach (var entry in sharedResourceItemNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Keys match case-insensitively. Unknown or non-scalar keys are skipped,
                        // and a repeated key keeps its last value.
                        switch (keyValue.Value.ToLower())
                        {
                            case "foragent":
                                this.ForAgent = entry.Value.ToBooleanValue();
                                break;
                            case "label":
                                this.Label = entry.Value.ToStringValue();
                                break;
                            case "quota":
                                this.Quota = entry.Value.ToIntegerValue();
                                break;
                            case "quotas":
                                this.Quotas = entry.Value.ToMappedChildNodeList<ImportedSharedResourceItemQuota>(this.ImportedDocument);
                                break;
                            case "sharedresourcekey":
                                this.SharedResourceKey = entry.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }

        public override bool Validate()
		{
			var valid = base.Validate();

			if (string.IsNullOrWhiteSpace(this.Label))
			{
				// Only the label is checked; Quota, Quotas and SharedResourceKey are accepted as
				// loaded.
				this.ValidationMessages.Add("SharedResourceItem is missing a Label");
				valid = false;
			}

			return valid;
		}
	}
}
