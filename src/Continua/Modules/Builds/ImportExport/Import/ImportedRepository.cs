/*
 * Builds an ImportedRepository from a YAML repository mapping: polling, timeout and path-pattern
 * settings, disabled times, user mappings, an issue connector name and a nested plugin.
 * Construction first creates empty lists and copies defaults from a new Repository entity. The
 * YAML constructor then sets the shared ImportedDocument and calls Load, which overwrites only the
 * keys present. ImportedPlugin parses the nested plugin with the same document, so its property
 * scan can set that document's undecryptable flag.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
    using System;
	using System.Collections.Generic;
    using System.Linq;
    using YamlDotNet.RepresentationModel;
    using Modules.Builds.Repositories;

    public class ImportedRepository : ImportedNamedEntity
    {
        public Guid MatchingRepositoryId { get; private set; }
        public bool Enabled { get; set; }
        public int Interval { get; set; }
        public string PollingType { get; set; }
        public int Timeout { get; set; }
        public string ChangesetExcludePatterns { get; set; }
        public string PathIncludePatterns { get; set; }
        public string PathExcludePatterns { get; set; }
        public IList<ImportedDisabledTime> DisabledTimes { get; set; }
        /// <summary>
        /// Stays null unless the YAML has a plugin key, because neither constructor creates one.
        /// </summary>
        public ImportedPlugin PlugIn { get; set; }
        public IList<ImportedUserMapping> UserMappings { get; set; }
        public bool CheckoutFiles { get; set; }
        public string IssueConnectorName { get; set; }

        public ImportedRepository()
        {
            // DisabledTimes and UserMappings start empty, so callers can enumerate them even when
            // the YAML omits those keys.
            this.DisabledTimes = new List<ImportedDisabledTime>();
            this.UserMappings = new List<ImportedUserMapping>();
            this.SetDefaults();
        }

        public ImportedRepository(YamlMappingNode repositoryNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;

            this.Load(repositoryNode);
        }

        private void SetDefaults()
        {
            var repo = new Repository();

            this.Name = repo.Name;
            this.Enabled = repo.Enabled;
            this.Interval = repo.Interval;
            // The polling type is kept as the enum member's name string, the same form Load reads
            // from the YAML. Enum.GetName returns null if the value is not a defined member.
            this.PollingType = Enum.GetName(typeof(RepositoryPollingType), repo.PollingType);
            this.Timeout = repo.Timeout;
            this.ChangesetExcludePatterns = repo.ChangesetExcludePatterns;
            this.PathExcludePatterns = repo.PathExcludePatterns;
            this.PathIncludePatterns = repo.PathIncludePatterns;
            this.CheckoutFiles = repo.CheckoutFiles;
            // A repository with no issue connector gives an empty name rather than null.
            this.IssueConnectorName = repo.IssueConnector?.Name ?? String.Empty;
        }

        public override void Load(YamlMappingNode repositoryNode)
        {
            base.Load(repositoryNode);

            if (repositoryNode == null || !repositoryNode.Children.Any())
            {
                return;
            }

            foreach (var entry in repositoryNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Matching is case-insensitive via ToLower. Non-scalar and unlisted keys
                        // are ignored, and the last occurrence of a repeated key wins.
                        switch (keyValue.Value.ToLower())
                        {
                            case "name":
                                this.Name = entry.Value.ToStringValue();
                                break;
                            case "enabled":
                                this.Enabled = entry.Value.ToBooleanValue();
                                break;
                            case "interval":
                                this.Interval = entry.Value.ToIntegerValue();
                                break;
                            case "pollingtype":
                                // The name is stored as given; nothing here checks it against
                                // RepositoryPollingType.
                                this.PollingType = entry.Value.ToStringValue();
                                break;
                            case "timeout":
                                this.Timeout = entry.Value.ToIntegerValue();
                                break;
                            case "changesetexcludepatterns":
                                this.ChangesetExcludePatterns = entry.Value.ToStringValue();
                                break;
                            case "pathexcludepatterns":
                                this.PathExcludePatterns = entry.Value.ToStringValue();
                                break;
                            case "pathincludepatterns":
                                this.PathIncludePatterns = entry.Value.ToStringValue();
                                break;
                            case "disabledtimes":
                                this.DisabledTimes = entry.Value.ToMappedChildNodeList<ImportedDisabledTime>(this.ImportedDocument);
                                break;
                            case "plugin":
                                // The as-cast yields null when the plugin value is a scalar or a
                                // sequence. ImportedPlugin.Load then returns early after its base
                                // call, leaving TypeName and Properties as its constructor set
                                // them.
                                YamlMappingNode pluginNode = entry.Value as YamlMappingNode;
                                this.PlugIn = new ImportedPlugin(pluginNode, this.ImportedDocument);
                                break;
                            case "usermappings":
                                this.UserMappings = entry.Value.ToMappedChildNodeList<ImportedUserMapping>(this.ImportedDocument);
                                break;
                            case "checkoutfiles":
                                this.CheckoutFiles = entry.Value.ToBooleanValue();
                                break;
                            case "issueconnectorname":
                                this.IssueConnectorName = entry.Value.ToStringValue();
                                break;
                        }
                    }
                }
            }
        }
    }
}
