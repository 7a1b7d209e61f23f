/*
 * Reads a per-agent quota from YAML into an ImportedSharedResourceItemQuota: the quota value and
 * the agent's host name and port, starting from the defaults of a new SharedResourceItemQuota
 * entity. Validate requires a host name and leaves the quota and port unchecked.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
    using System.Linq;
    using YamlDotNet.RepresentationModel;
    using SharedResources;

    public class ImportedSharedResourceItemQuota : ImportedEntity
    {
        public int Quota { get; set; }
        public string AgentHostName { get; set; }
        public int AgentPort { get; set; }

        public ImportedSharedResourceItemQuota()
        {
            this.SetDefaults();
        }

        public ImportedSharedResourceItemQuota(YamlMappingNode sharedResourceItemQuotaItem, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;

            this.Load(sharedResourceItemQuotaItem);
        }

        private void SetDefaults()
        {
            // Copying from a fresh entity keeps the import defaults in step with that entity's own
            // initial values.
            var sharedResourceQuota = new SharedResourceItemQuota();

            this.Quota = sharedResourceQuota.Quota;
            this.AgentHostName = sharedResourceQuota.AgentHostName;
            this.AgentPort = sharedResourceQuota.AgentPort;
        }

        public override void Load(YamlMappingNode sharedResourceItemQuotaItem)
        {
            base.Load(sharedResourceItemQuotaItem);

            // A null or empty node keeps the entity defaults after the base load.
            if (sharedResourceItemQuotaItem == null || !sharedResourceItemQuotaItem.Children.Any())
            {
                return;
            }

            foreach (var entry in sharedResourceItemQuotaItem.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Only quota, agenthostname and agentport are read, matched
                        // case-insensitively. Quota and port go through integer conversion, and
                        // anything else is ignored.
                        switch (keyValue.Value.ToLower())
                        { 
                            case "quota":
                                this.Quota = entry.Value.ToIntegerValue();
                                break;
                            case "agenthostname":
                                this.AgentHostName = entry.Value.ToStringValue();
                                break;
                            case "agentport":
                                this.AgentPort = entry.Value.ToIntegerValue();
                                break;
                        }
                    }
                }
            }
        }

        public override bool Validate()
		{
			var valid = base.Validate();

			if (string.IsNullOrWhiteSpace(this.AgentHostName))
			{
                this.ValidationMessages.Add("SharedResourceQuota is missing a AgentHostName");
				valid = false;
			}

			// True only when the base checks pass and AgentHostName is not blank.
			return valid;
		}
	}
}
