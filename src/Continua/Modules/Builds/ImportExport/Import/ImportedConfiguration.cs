/*
 * Reads a whole build configuration from a YAML mapping. It covers scalar settings such as build
 * numbering, version format and button flags, and lists of repositories, variables, conditions,
 * event handlers, stages, triggers, branch settings, report definitions and security entries. The
 * parameterless constructor creates an empty list for each list property and copies scalar
 * defaults from a new Configuration, so a missing section gives an empty list rather than null.
 * The node constructor attaches the owning document before Load, because each nested list is built
 * with it. Load replaces a property only when its key appears.
 */
using System.Linq;
using YamlDotNet.RepresentationModel;
using System.Collections.Generic;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedConfiguration : ImportedNamedEntity
    {
        public bool Enabled { get; set; }
        public string Description { get; set; }



        /// <summary>
        /// This is nullable so the YAML can give no next build number, and it is read with the
        /// nullable integer reader instead of the plain one used for other numbers.
        /// </summary>
        public int? NextBuildNumber { get; set; }
        public string VersionFormat { get; set; }
        public bool EnableQueueBuildButton { get; set; }
        public bool EnableQuickStartBuildButton { get; set; }
        public bool EnableRequeueBuildButton { get; set; }
        public bool DecrementBuildNumberOnDiscard { get; set; }
        /// <summary>
        /// Held as a string: the default is the name of a BuildChangesetAssociationOptions value,
        /// and text from the YAML is stored without a check.
        /// </summary>
        public string DefaultChangesetAssociation { get; set; }
        public bool DefaultForceRepositoryCheck { get; set; }
        public int DailyBuildNumberResetNumber { get; set; }
        public bool DefaultAccumulateChanges { get; set; }
        public IList<ImportedRepository> Repositories { get; set; }
        /// <summary>
        /// Holds only repository names, read as a string list, unlike Repositories, which holds
        /// full imported repository objects.
        /// </summary>
        public IList<string> AssociatedRepositoryNames { get; set; }
        public IList<ImportedVariable> Variables { get; set; }
        public IList<ImportedConfigurationCondition> Conditions { get; set; }
        public IList<ImportedBuildEventHandler> BuildEventHandlers { get; set; }
        public IList<ImportedStageDefinition> StageDefinitions { get; set; }
        public IList<ImportedDefaultRepositoryBranch> DefaultRepositoryBranches { get; set; }
        public IList<ImportedRepositoryBranchMapping> RepositoryBranchMappings { get; set; }
        public IList<ImportedTrigger> Triggers { get; set; }
        
        public IList<ImportedBuildReportDefinition> BuildReportDefinitions { get; set; }

        public IList<ImportedAccessControlListEntry> SecurityEntries { get; set; }


        /// <summary>
        /// The lists are created before SetDefaults, which sets only scalar properties.
        /// </summary>
        public ImportedConfiguration()
        {
            Repositories = new List<ImportedRepository>();
            AssociatedRepositoryNames = new List<string>(); 
            Variables = new List<ImportedVariable>();
            Conditions = new List<ImportedConfigurationCondition>();
            BuildEventHandlers = new List<ImportedBuildEventHandler>();
            StageDefinitions = new List<ImportedStageDefinition>();
            DefaultRepositoryBranches = new List<ImportedDefaultRepositoryBranch>();
            RepositoryBranchMappings = new List<ImportedRepositoryBranchMapping>();
            Triggers = new List<ImportedTrigger>();
            BuildReportDefinitions = new List<ImportedBuildReportDefinition>();
            SecurityEntries = new List<ImportedAccessControlListEntry>();
            SetDefaults();
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the lists and defaults exist before Load
        /// overwrites them.
        /// </summary>
        public ImportedConfiguration(YamlMappingNode configurationNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(configurationNode);
        }

        private void SetDefaults()
        {
            // A freshly constructed Configuration supplies the defaults, so keys left out of the
            // YAML get the same values a new configuration has.
            var defaultConfiguration = new Configuration();
            Name = defaultConfiguration.Name;
            Enabled = defaultConfiguration.Enabled;
            Description = defaultConfiguration.Description;
            NextBuildNumber = defaultConfiguration.NextBuildNumber;
            VersionFormat = defaultConfiguration.VersionFormat;
            EnableQueueBuildButton = defaultConfiguration.EnableQueueBuildButton;
            EnableQuickStartBuildButton = defaultConfiguration.EnableQuickStartBuildButton;
            EnableRequeueBuildButton = defaultConfiguration.EnableRequeueBuildButton;
            DecrementBuildNumberOnDiscard = defaultConfiguration.DecrementBuildNumberOnDiscard;
            DailyBuildNumberResetNumber = defaultConfiguration.DailyBuildNumberResetNumber;
            // The enum default becomes its member name, so it takes the same form as the text read
            // from YAML. Enum.GetName returns null if the value matches no defined member.
            DefaultChangesetAssociation = System.Enum.GetName(typeof(BuildChangesetAssociationOptions), defaultConfiguration.DefaultChangesetAssociation);
            DefaultForceRepositoryCheck = defaultConfiguration.DefaultForceRepositoryCheck;
            DefaultAccumulateChanges = defaultConfiguration.DefaultAccumulateChanges;
        }

        public override void Load(YamlMappingNode configurationNode)
        {
            // base.Load runs on the same node first, and then each scalar key is lower-cased and
            // matched, with keys not named below ignored.
            base.Load(configurationNode);

            // A null or empty mapping keeps every default and every empty list from the
            // constructor.
            if (configurationNode == null || !configurationNode.Children.Any())
            {
                return;
            }

            foreach (KeyValuePair<YamlNode, YamlNode> child in configurationNode.Children)
            {
                // Keys that are not scalars, such as a mapping used as a key, are skipped.
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode scalar;
                    if ((scalar = child.Key as YamlScalarNode) != null)
                    {
                        switch (scalar.Value.ToLower())
                        {
                            case "name":
                                // Name is assigned here after base.Load has also had the node, so
                                // the YAML value is what Name ends with.
                                Name = child.Value.ToStringValue();
                                break;

                            case "enabled":
                                Enabled = child.Value.ToBooleanValue();
                                break;

                            case "description":
                                Description = child.Value.ToStringValue();
                                break;


                            case "nextbuildnumber":
                                NextBuildNumber = child.Value.ToNullableIntegerValue();
                                break;

                            case "versionformat":
                                VersionFormat = child.Value.ToStringValue();
                                break;

                            case "enablequeuebuildbutton":
                                EnableQueueBuildButton = child.Value.ToBooleanValue();
                                break;

                            case "enablequickstartbuildbutton":
                                EnableQuickStartBuildButton = child.Value.ToBooleanValue();
                                break;

                            case "enablerequeuebuildbutton":
                                EnableRequeueBuildButton = child.Value.ToBooleanValue();
                                break;

                            case "decrementbuildnumberondiscard":
                                DecrementBuildNumberOnDiscard = child.Value.ToBooleanValue();
                                break;

                            case "dailybuildnumberresetnumber":
                                DailyBuildNumberResetNumber = child.Value.ToIntegerValue();
                                break;

                            case "defaultchangesetassociation":
                                // The text is stored as given, and no check against the
                                // BuildChangesetAssociationOptions names happens here.
                                DefaultChangesetAssociation = child.Value.ToStringValue();
                                break;

                            case "defaultforcerepositorycheck":
                                DefaultForceRepositoryCheck = child.Value.ToBooleanValue();
                                break;

                            // Two keys feed one property, so if a mapping holds both, the one
                            // enumerated last wins. For example, defaultaccumulatechanges: true
                            // followed by accumulatechangeswhilecheckingconditions: false leaves
                            // false.
                            case "defaultaccumulatechanges":
                            case "accumulatechangeswhilecheckingconditions":
                                DefaultAccumulateChanges = child.Value.ToBooleanValue();
                                break;

                            // Each list key replaces the constructor's empty list with a new list
                            // built from the YAML entries and this document.
                            case "repositories":
                                Repositories = child.Value.ToMappedChildNodeList<ImportedRepository>(this.ImportedDocument);
                                break;

                            case "associatedrepositories":
                                AssociatedRepositoryNames = child.Value.ToStringList();
                                break;

                            case "variables":
                                Variables = child.Value.ToMappedChildNodeList<ImportedVariable>(this.ImportedDocument);
                                break;

                            case "conditions":
                                Conditions = child.Value.ToMappedChildNodeList<ImportedConfigurationCondition>(this.ImportedDocument);
                                break;

                            case "buildeventhandlers":
                                BuildEventHandlers = child.Value.ToMappedChildNodeList<ImportedBuildEventHandler>(this.ImportedDocument);
                                break;

                            // The YAML key is "stages", not "stagedefinitions".
                            case "stages":
                                StageDefinitions = child.Value.ToMappedChildNodeList<ImportedStageDefinition>(this.ImportedDocument);
                                break;

                            case "triggers":
                                Triggers = child.Value.ToMappedChildNodeList<ImportedTrigger>(this.ImportedDocument);
                                break;

                            case "defaultrepositorybranches":
                                // Default branches and branch mappings are separate lists with
                                // separate keys, and loading one leaves the other as it was.
                                DefaultRepositoryBranches = child.Value.ToMappedChildNodeList<ImportedDefaultRepositoryBranch>(this.ImportedDocument);
                                break;

                            case "repositorybranchmappings":
                                RepositoryBranchMappings = child.Value.ToMappedChildNodeList<ImportedRepositoryBranchMapping>(this.ImportedDocument);
                                break;

                            case "buildreportdefinitions":
                                BuildReportDefinitions = child.Value.ToMappedChildNodeList<ImportedBuildReportDefinition>(this.ImportedDocument);
                                break;

                            // Security entries are read as ImportedAccessControlListEntry items
                            // with this document.
                            case "securityentries":
                                SecurityEntries = child.Value.ToMappedChildNodeList<ImportedAccessControlListEntry>(this.ImportedDocument);
                                break;
                        }


                    }
                }

            }
        }




    }
}
