/*
 * Turns a YAML project mapping into an ImportedProject: scalar settings plus child lists of
 * configurations, security entries, repositories and variables, each built by the shared list
 * helper with the same ImportedDocument. The parameterless constructor first creates empty lists
 * and then copies defaults from a fresh Project entity. The YAML constructor chains to it, so any
 * key missing from the YAML keeps the entity's default. Validate adds messages to
 * ValidationMessages for a missing slug or an empty configuration list, on top of the base checks.
 */
namespace Continua.Modules.Builds.ImportExport.Import
{
	using System;
	using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using YamlDotNet.RepresentationModel;
    using Continua.Core.Entities;

    public class ImportedProject : ImportedNamedEntity
    {
        public string Slug { get; set; }
        public bool DetailsIncluded{ get; set; }
        public bool DecrementBuildNumberOnDiscard { get; set; }
        public int DailyBuildNumberResetNumber { get; set; }
        public string Description { get; set; }
        public int? NextBuildNumber { get; set; }
        public string VersionFormat { get; set; }
        public Guid MatchingProjectId { get; set; }
        public IList<ImportedConfiguration> Configurations { get; set; }
        public IList<ImportedAccessControlListEntry> SecurityEntries { get; set; }
        public IList<ImportedRepository> Repositories { get; set; }
        public IList<ImportedVariable> Variables { get; set; }

        public ImportedProject()
        {
            // Project details count as absent unless the YAML sets detailsincluded to true.
            this.DetailsIncluded = false;
            this.Configurations = new List<ImportedConfiguration>();
            this.SecurityEntries = new List<ImportedAccessControlListEntry>();
            this.Repositories = new List<ImportedRepository>();
            this.Variables = new List<ImportedVariable>();
            this.SetDefaults();
        }

        public ImportedProject(YamlMappingNode projectNode, ImportedDocument importedDocument)
            : this()
        {
            // The document must be set before Load, because each child list is built with it.
            this.ImportedDocument = importedDocument;

            this.Load(projectNode);
        }

        /// <summary>
        /// Defaults come from a new Project instance rather than literals, so they follow whatever
        /// that entity sets on construction.
        /// </summary>
        private void SetDefaults()
		{
            var project = new Project();
            this.Name = project.Name;
            this.Slug = project.Slug;
            this.DecrementBuildNumberOnDiscard = project.DecrementBuildNumberOnDiscard;
            this.DailyBuildNumberResetNumber = project.DailyBuildNumberResetNumber;
            this.Description = project.Description;
            this.NextBuildNumber = project.NextBuildNumber;
            this.VersionFormat = project.VersionFormat;
        }

        public override void Load(YamlMappingNode projectNode)
        {
            base.Load(projectNode);

            if (projectNode == null || !projectNode.Children.Any())
            {
                return;
            }

            foreach (var entry in projectNode.Children)
            {
                if (entry.Key.NodeType == YamlNodeType.Scalar)
                {
                    YamlScalarNode keyValue;
                    if ((keyValue = entry.Key as YamlScalarNode) != null)
                    {
                        // Keys match case-insensitively through ToLower. Non-scalar and unknown
                        // keys are skipped, and a repeated key replaces the earlier value,
                        // including whole child lists.
                        switch (keyValue.Value.ToLower())
                        {
                            case "name":
                                this.Name = entry.Value.ToStringValue();
                                break;
                            case "slug":
                                this.Slug = entry.Value.ToStringValue();
                                break;
                            case "detailsincluded":
                                this.DetailsIncluded = entry.Value.ToBooleanValue();
                                break;
                            case "decrementbuildnumberondiscard":
                                this.DecrementBuildNumberOnDiscard = entry.Value.ToBooleanValue();
                                break;
                            case "dailybuildnumberresetnumber":
                                this.DailyBuildNumberResetNumber = entry.Value.ToIntegerValue();
                                break;
                            case "description":
                                this.Description = entry.Value.ToStringValue();
                                break;
                            case "nextbuildnumber":
                                this.NextBuildNumber = entry.Value.ToNullableIntegerValue();
                                break;
                            case "versionformat":
                                this.VersionFormat = entry.Value.ToStringValue();
                                break;
                            case "configurations":
                                this.Configurations = entry.Value.ToMappedChildNodeList<ImportedConfiguration>(this.ImportedDocument);
                                break;
                            case "securityentries":
                                this.SecurityEntries = entry.Value.ToMappedChildNodeList<ImportedAccessControlListEntry>(this.ImportedDocument);
                                break;
                            case "repositories":
                                this.Repositories = entry.Value.ToMappedChildNodeList<ImportedRepository>(this.ImportedDocument);
                                break;
                            case "variables":
                                this.Variables = entry.Value.ToMappedChildNodeList<ImportedVariable>(this.ImportedDocument);
                                break;
                        }
                    }
				}
			}
		}

        public override bool Validate()
		{
			var valid = base.Validate();
			// The project is named in messages only when the base checks pass; otherwise id starts
			// empty.
			var id =  valid ? "'" + this.Name + "'" : string.Empty;

			if (string.IsNullOrWhiteSpace(this.Slug))
			{
                this.ValidationMessages.Add("Project " + id + " is missing a Slug");
				valid = false;
			}
			else if (string.IsNullOrWhiteSpace(id))
			{
				// Falls back to the slug as the label. For example, with the base checks failing
				// and Slug "web-app", the message reads "Project 'web-app' does not contain any
				// Configurations". When the base checks pass with a null Name, id is "''", which
				// is not whitespace, so the slug is not used.
				id = "'" + this.Slug + "'";
			}

			// A null list and an empty list both fail, so every valid project needs at least one
			// configuration.
			if (this.Configurations == null || !this.Configurations.Any())
			{
                this.ValidationMessages.Add("Project " + id + " does not contain any Configurations");
				valid = false;
			}

			// True only when the base checks pass, a slug is present and at least one
			// configuration exists.
			return valid;
		}
	}
}
