/*
 * Reads a build event handler from a YAML mapping: its enabled flag, name, run order, plug-in and
 * a list of condition expressions. The parameterless constructor creates an empty condition list
 * and copies defaults from a new BuildEventHandler. The node constructor then attaches the
 * document and calls Load, so any key missing from the YAML keeps its default. Validate extends
 * the base check by requiring a plug-in.
 */
using System.Linq;
using System.Collections.Generic;
using Continua.Modules.Builds.EventHandlers.Entities;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedBuildEventHandler : ImportedNamedEntity
    {
        public ImportedBuildEventHandler()
        {
            BuildEventConditions = new List<ImportedExpression>();
            SetDefaults();
        }


        public ImportedBuildEventHandler(YamlMappingNode buildEventHandlerNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(buildEventHandlerNode);
        }

        private void SetDefaults()
        {
            var buildEventHandlerDefaults = new BuildEventHandler();

            Enabled = buildEventHandlerDefaults.Enabled;
            Name = buildEventHandlerDefaults.Name;
            RunOrder = buildEventHandlerDefaults.RunOrder;
            // PlugIn starts null so that Validate reports a handler whose YAML had no plugin key.
            PlugIn = null;
        }

        public override void Load(YamlMappingNode buildEventHandlerNode)
        {
            // base.Load runs on the same node before the handler's own keys are matched. Matching
            // ignores case, and unknown keys are skipped.
            base.Load(buildEventHandlerNode);

            if (buildEventHandlerNode == null || !buildEventHandlerNode.Children.Any())
            {
                return;
            }

            foreach (KeyValuePair<YamlNode, YamlNode> child in buildEventHandlerNode.Children)
            {
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode scalar;
                    if ((scalar = child.Key as YamlScalarNode) != null)
                    {
                        switch (scalar.Value.ToLower())
                        {
                            case "enabled":
                                Enabled = child.Value.ToBooleanValue();
                                break;

                            case "name":
                                Name = child.Value.ToStringValue();
                                break;

                            case "runorder":
                                // RunOrder is read as a plain integer and replaces the default
                                // copied from BuildEventHandler.
                                RunOrder = child.Value.ToIntegerValue();
                                break;

                            case "plugin":
                                YamlMappingNode pluginNode = child.Value as YamlMappingNode;
                                PlugIn = new ImportedPlugin(pluginNode, ImportedDocument);
                                break;

                            case "buildeventconditions":
                                // A conditions list from the YAML replaces the empty list made in
                                // the constructor.
                                BuildEventConditions = child.Value.ToMappedChildNodeList<ImportedExpression>(this.ImportedDocument);
                                break;
                        }


                    }
                }

            }
        }

        public bool Enabled { get; set; }
        public string Description { get; set; }
        public int RunOrder { get; set; }
        public ImportedPlugin PlugIn { get; set; }
        public IList<ImportedExpression> BuildEventConditions { get; set; }

        public override bool Validate()
        {
            var result = base.Validate();

            if (PlugIn == null)
            {
                // As with actions, the name is quoted only when the base check passed, for example
                // "BuildEventHandler 'Notify' is missing a PlugIn".
                var n = result ? "'" + Name + "'" : string.Empty;
                ValidationMessages.Add("BuildEventHandler " + n + " is missing a PlugIn");
                result = false;
            }

            return result;
        }
    }
}
