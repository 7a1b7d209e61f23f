/*
 * Reads a build report definition from a YAML mapping into a description, an enabled flag, a file
 * name, a name, a run order, a creation time and an include-files string. The parameterless
 * constructor copies each of these defaults from a new BuildReportDefinition. The node constructor
 * then attaches the document and calls Load, which overwrites only the keys present in the YAML.
 * There is no Validate override, so only the inherited checks apply.
 */
using System.Linq;
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;
using System;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportedBuildReportDefinition : ImportedNamedEntity
    {
        public ImportedBuildReportDefinition()
        {
            SetDefaults();
        }

        public ImportedBuildReportDefinition(YamlMappingNode buildReportDefinitionNode, ImportedDocument importedDocument)
            : this()
        {
            this.ImportedDocument = importedDocument;
            Load(buildReportDefinitionNode);
        }

        private void SetDefaults()
        {
            // A fresh BuildReportDefinition supplies the defaults, so a YAML file that leaves out
            // a key gets the same value a new report definition would have.
            var defaultBuildReportDefinition = new BuildReportDefinition();
            Description = defaultBuildReportDefinition.Description;
            Enabled = defaultBuildReportDefinition.Enabled;
            Filename = defaultBuildReportDefinition.Filename;
            Name = defaultBuildReportDefinition.Name;
            RunOrder = defaultBuildReportDefinition.RunOrder;
            Created = defaultBuildReportDefinition.Created;
            IncludeFiles = defaultBuildReportDefinition.IncludeFiles;
        }

        public override void Load(YamlMappingNode buildReportDefinitionNode)
        {
            base.Load(buildReportDefinitionNode);

            // A null or empty mapping leaves every default in place.
            if (buildReportDefinitionNode == null || !buildReportDefinitionNode.Children.Any())
            {
                return;
            }

            foreach (KeyValuePair<YamlNode, YamlNode> child in buildReportDefinitionNode.Children)
            {
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode scalar;
                    if ((scalar = child.Key as YamlScalarNode) != null)
                    {
                        // Keys are lower-cased before matching, so "RunOrder", "runorder" and
                        // "RUNORDER" all set RunOrder, and keys not listed are skipped.
                        switch (scalar.Value.ToLower())
                        {
                            case "description":
                                Description = child.Value.ToStringValue();
                                break;

                            case "enabled":
                                Enabled = child.Value.ToBooleanValue();
                                break;

                            case "filename":
                                Filename = child.Value.ToStringValue();
                                break;

                            case "name":
                                Name = child.Value.ToStringValue();
                                break;

                            case "runorder":
                                RunOrder = child.Value.ToIntegerValue();
                                break;

                            case "created":
                                // Created is nullable, and the conversion is asked for a UTC
                                // DateTimeKind.
                                Created = child.Value.ToDateTimeValue(DateTimeKind.Utc);
                                break;

                            case "includefiles":
                                // IncludeFiles is kept as one string, not a list.
                                IncludeFiles = child.Value.ToStringValue();
                                break;
                        }


                    }
                }

            }
        }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string Filename { get; set; }
        public int RunOrder { get; set; }
        public DateTime? Created { get; set; }
        public string IncludeFiles { get; set; }
    }
}
