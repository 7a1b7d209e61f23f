/*
 * Reads a shared resource definition from YAML: its name, namespace, server-or-agent scope, type
 * name, two behaviour flags and a list of items parsed as ImportedSharedResourceItem with the same
 * document. Defaults for name, namespace, scope and type come from a new SharedResource entity,
 * and Load overwrites only the keys present. FullName and Key are computed on each read from
 * ForAgent, Namespace and Name. Validate adds messages for a missing namespace or type.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
	using System.Collections.Generic;
    using System.Linq;
    using YamlDotNet.RepresentationModel;
    using Continua.Common.SharedResources;
    using SharedResources;

    public class ImportedSharedResource : ImportedNamedEntity
    {
        public string Type { get; set; }
		public bool ForAgent { get; set; }
		public string Namespace { get; set; }
		public IList<ImportedSharedResourceItem> Items { get; set; }

		/// <summary>
		/// SetDefaults does not set this flag or the next, so both stay false unless the YAML sets
		/// them.
		/// </summary>
		public bool AllowAutomaticLabelCreation { get; set; }

		public bool AllowBuildCompletedTriggersToExceededQuota { get; set; }

		/// <summary>
		/// Lower-cased FullName; for example, ForAgent true, Namespace "Build" and Name "Lock" give
		/// "agent.build.lock".
		/// </summary>
		public string Key => this.FullName.ToLower();

		public string FullName
		{
			get
			{
				var sharedResourceFor = this.ForAgent ? "Agent" : "Server";
				// String concatenation treats a null Namespace or Name as empty, so the result is
				// never null; a null Namespace gives, for example, "Server..Lock".
				return sharedResourceFor + "." + this.Namespace + "." + this.Name;
			}
		}

        public ImportedSharedResource()
		{
			this.Items = new List<ImportedSharedResourceItem>();
            this.SetDefaults();
        }

		public ImportedSharedResource(YamlMappingNode sharedResourceNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            
            this.Load(sharedResourceNode);
        }

        private void SetDefaults()
        {
            var sharedResource = new SharedResource();

            this.Name = sharedResource.Name;
            this.Namespace = sharedResource.Namespace;
            this.ForAgent = sharedResource.ForAgent;
            // Type is held as the SharedResourceType member name, the same string form Load reads
            // from YAML.
            this.Type = System.Enum.GetName(typeof(SharedResourceType), sharedResource.Type);
        }

        public override void Load(YamlMappingNode sharedResourceNode)
        {
            base.Load(sharedResourceNode);

            if (sharedResourceNode == null || !sharedResourceNode.Children.Any())
            {
                return;
            }

            foreach (var entry in sharedResourceNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        switch (keyValue.Value.ToLower())
                        {
                            case "name":
                                this.Name = entry.Value.ToStringValue();
                                break;
                            case "namespace":
                                this.Namespace = entry.Value.ToStringValue();
                                break;
                            case "foragent":
                                this.ForAgent = entry.Value.ToBooleanValue();
                                break;
                            case "type":
                                this.Type = entry.Value.ToStringValue();
                                break;
                            case "items":
                                this.Items = entry.Value.ToMappedChildNodeList<ImportedSharedResourceItem>(this.ImportedDocument);
                                break;
                            case "allowautomaticlabelcreation":
                                this.AllowAutomaticLabelCreation = entry.Value.ToBooleanValue();
                                break;
                            case "allowbuildcompletedtriggerstoexceededquota":
                                this.AllowBuildCompletedTriggersToExceededQuota = entry.Value.ToBooleanValue();
                                break;
                        }
                    }
                }
            }
        }

        public override bool Validate()
		{
			var valid = base.Validate();
			// The name appears in messages only when the base checks pass.
			var id = valid ? "'" + this.Name + "'" : string.Empty;

			if (string.IsNullOrWhiteSpace(this.Namespace))
			{
                this.ValidationMessages.Add("SharedResource " + id + " is missing a Namespace");
				valid = false;
			}
			else
			{
				// With a namespace present, the label becomes Namespace.Name whatever the base
				// result. For example, "Build" and "Lock" give "SharedResource 'Build.Lock' is
				// missing a Type".
				id = "'" + this.Namespace + "." + this.Name + "'";
			}

			if (string.IsNullOrWhiteSpace(this.Type))
			{
                this.ValidationMessages.Add("SharedResource " + id + " is missing a Type");
				valid = false;
			}

			// True only when the base checks pass and both Namespace and Type are non-blank.
			return valid;
		}
	}
}
