using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Triggers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Import-side view of a trigger read from one YAML mapping node; absent keys keep the values
    /// of a default Trigger, and the lists start empty.
    /// </summary>
    public class ImportedTrigger : ImportedNamedEntity
    {
        public ImportedTrigger()
        {
            // The lists are created up front so a trigger without variables, conditions or
            // branches exposes empty lists instead of null.
            this.TriggerVariables = new List<ImportedNameValuePair>();
            this.TriggerConditions = new List<ImportedExpression>();
            this.RepositoryBranches = new List<ImportedRepositoryBranch>();
            SetDefaults();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the lists and defaults are set before Load
        /// applies the node.
        /// </summary>
        public ImportedTrigger(YamlMappingNode triggerNode, ImportedDocument importedDocument)
            : this()
        {
            // Set before Load because the plugin and the child lists are built with this document.
            this.ImportedDocument = importedDocument;
            Load(triggerNode);
        }

        private void SetDefaults()
        {
            var defaultTrigger = new Trigger();
            this.Enabled = defaultTrigger.Enabled;
            this.Name = defaultTrigger.Name;
            this.ForceRepositoryCheck = defaultTrigger.ForceRepositoryCheck;
            // AccumulateChangesets and Priority are stored as enum names taken from the default
            // Trigger, matching the string form read from YAML.
            this.AccumulateChangesets = Enum.GetName(typeof(TrueFalseDefault), defaultTrigger.AccumulateChangesets);
            this.OverrideRepositoryBranchMappings = defaultTrigger.OverrideRepositoryBranchMappings;
            this.Priority = Enum.GetName(typeof(BuildPriority), defaultTrigger.Priority);
        }

        public override void Load(YamlMappingNode triggerNode)
        {
            base.Load(triggerNode);

            // A null or empty node leaves the trigger at its defaults.
            if (triggerNode == null || (!triggerNode.Children.Any()))
                return;

            foreach (var child in triggerNode.Children)
            {
                if (child.Key.NodeType != YamlNodeType.Scalar)
                    continue;

                if (!(child.Key is YamlScalarNode)) continue;

                // Keys are compared in lower case so their casing in the document does not matter;
                // unknown keys fall to the default case and are ignored.
                switch (((YamlScalarNode)child.Key).Value.ToLower())
                {
                    case "enabled":
                        this.Enabled = (child.Value).ToBooleanValue();
                        break;
                    case "name":
                        this.Name = (child.Value).ToStringValue();
                        break;
                    case "forcerepositorycheck":
                        this.ForceRepositoryCheck = (child.Value).ToBooleanValue();
                        break;
                    case "accumulatechangesets":
                        this.AccumulateChangesets = (child.Value).ToStringValue();
                        break;
                    case "overriderepositorybranchmappings":
                        this.OverrideRepositoryBranchMappings = (child.Value).ToBooleanValue();
                        break;
                    case "plugin":
                        // A non-mapping plugin value becomes null through the cast and is passed
                        // on to ImportedPlugin as is.
                        var pluginNode = child.Value as YamlMappingNode;
                        this.PlugIn = new ImportedPlugin(pluginNode, this.ImportedDocument);
                        break;
                    case "priority":
                        this.Priority = (child.Value).ToStringValue();
                        break;
                    case "repositorybranches":
                        // The list keys replace the empty lists made in the constructor.
                        this.RepositoryBranches = (child.Value).ToMappedChildNodeList<ImportedRepositoryBranch>(this.ImportedDocument);
                        break;
                    case "triggerconditions":
                        this.TriggerConditions = (child.Value).ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                        break;
                    case "triggervariables":
                        this.TriggerVariables = (child.Value).ToMappedChildNodeList<ImportedNameValuePair>(this.ImportedDocument);
                        break;
                    default:
                        continue;
                }

            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ImportedTrigger"/> is enabled.
        /// </summary>
        /// <value>
        /// true if enabled; otherwise, false.
        /// </value>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to force a repository check even if a commit did not occur.
        /// </summary>
        /// <value>
        ///   true if [force repository check]; otherwise, false.
        /// </value>
        public bool ForceRepositoryCheck { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to accumulate changesets over repeating build pipeline runs.
        /// </summary>
        /// <value>
        /// The accumulate changesets.
        /// </value>
        public string AccumulateChangesets { get; set; } 
        /// <summary>
        /// Gets or sets a value indicating whether [override repository branch mappings].
        /// </summary>
        /// <value>
        /// true if [override repository branch mappings]; otherwise, false.
        /// </value>
        public bool OverrideRepositoryBranchMappings { get; set; }

        /// <summary>
        /// Gets or sets the plugin.
        /// </summary>
        /// <value>
        /// The plugin.
        /// </value>
        public ImportedPlugin PlugIn { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        public string Priority { get; set; }

        /// <summary>
        /// Gets or sets the repository branches.
        /// </summary>
        /// <value>
        /// The repository branches.
        /// </value>
        public IList<ImportedRepositoryBranch> RepositoryBranches { get; set; }

        /// <summary>
        /// Gets or sets the trigger conditions.
        /// </summary>
        /// <value>
        /// The trigger conditions.
        /// </value>
        public IList<ImportedExpression> TriggerConditions { get; set; }

        /// <summary>
        /// Gets or sets the trigger variables.
        /// </summary>
        /// <value>
        /// The trigger variables.
        /// </value>
        public IList<ImportedNameValuePair> TriggerVariables { get; set; }
    }
}
