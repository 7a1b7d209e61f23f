/*
 * Builds an action tree from YAML, where each mapping becomes an action with its flags, names,
 * comments, a plug-in and child actions read the same way. Defaults come from a fresh
 * SurrogateAction before any key is read, so keys missing from the YAML keep those values.
 * Validate adds one rule to the base check: a plug-in must be present.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Stepping.Common;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedAction : ImportedNamedEntity
    {
        public ImportedAction()
        {
            ChildActions = new List<ImportedAction>();
            SetDefaults();
        }

        /// <summary>
        /// Sets every property from the arguments, and SetDefaults is not run here, so nothing
        /// comes from SurrogateAction.
        /// </summary>
        public ImportedAction(
            bool enabled,
            string name,
            string nameEx,
            IList<string> comments,
            ImportedPlugin plugIn,
            IList<ImportedAction> childActions)
        {
            Enabled = enabled;
            Name = name;
            NameEx = nameEx;
            Comments = comments;
            PlugIn = plugIn;
            ChildActions = childActions;
        }

        public ImportedAction(YamlMappingNode actionNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(actionNode);
        }

        private void SetDefaults()
        {
            var stageBuilderActionDefaults = new SurrogateAction();

            Enabled = stageBuilderActionDefaults.Enabled;
            Name = stageBuilderActionDefaults.Name;
            NameEx = stageBuilderActionDefaults.NameEx;
            Comments = stageBuilderActionDefaults.Comments;
            // PlugIn starts null so that Validate can tell when the YAML supplied no plugin key.
            PlugIn = null;
        }

        public override void Load(YamlMappingNode actionNode)
        {
            // base.Load runs on the same node before this class matches its own keys, and the name
            // case below then assigns Name from the YAML value, so that value is what Name ends
            // with.
            base.Load(actionNode);


            if (actionNode == null || !actionNode.Children.Any())
            {
                return;
            }

            foreach (KeyValuePair<YamlNode, YamlNode> child in actionNode.Children)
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

                            case "nameex":
                                NameEx = child.Value.ToStringValue();
                                break;

                            case "comments":
                                Comments = child.Value.ToStringList();
                                break;

                            case "plugin":
                                // A plugin value that is not a mapping becomes null here, and that
                                // null is still handed to the ImportedPlugin constructor.
                                YamlMappingNode pluginNode = child.Value as YamlMappingNode;
                                PlugIn = new ImportedPlugin(pluginNode, ImportedDocument);
                                break;

                            case "children":
                                // Children are read into ImportedAction objects with the same
                                // document, so actions can nest inside actions.
                                ChildActions = child.Value.ToMappedChildNodeList<ImportedAction>(this.ImportedDocument);
                                break;
                        }


                    }
                }

            }
        }

        public bool Enabled { get; set; }
        public string NameEx { get; set; }
        public IList<string> Comments { get; set; }
        public ImportedPlugin PlugIn { get; set; }
        public IList<ImportedAction> ChildActions { get; set; }


        public override bool Validate()
        {
            var result = base.Validate();

            if (PlugIn == null)
            {
                // The name is quoted into the message only when the base check passed. For
                // example, Name "Compile" gives "Action 'Compile' is missing a PlugIn", while a
                // failed base check leaves the name out.
                var n = result ? "'" + Name + "'" : string.Empty;
                ValidationMessages.Add("Action " + n + " is missing a PlugIn");
                result = false;
            }

            return result;
        }
    }
}
