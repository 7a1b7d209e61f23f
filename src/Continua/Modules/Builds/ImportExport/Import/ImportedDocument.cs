using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// import document entity
    /// </summary>
    public class ImportedDocument : ImportedEntity
    {
        /// <summary>Gets or sets the server version for this import data.</summary>
        public string ServerVersion { get; private set; }

        /// <summary>Gets or sets whether encrypted sensitive variables are included</summary>
        public bool EncryptedSensitiveVariablesIncluded { get; private set; }

        /// <summary>Gets or sets the whether this document contains undecryptable data</summary>
        public bool? ContainsUndecryptables { get; set; }

        /// <summary>Gets or sets the project.</summary>
        /// <value>The project.</value>
        public ImportedProject Project { get; set; }

        /// <summary>Gets or sets the repositories.</summary>
        /// <value>The repositories.</value>
        public IList<ImportedRepository> Repositories { get; private set; }

        /// <summary>Gets or sets the variables.</summary>
        /// <value>The variables.</value>
        public IList<ImportedVariable> Variables { get; private set; }

        /// <summary>Gets or sets the shared resources.</summary>
        /// <value>The shared resources.</value>
        public IList<ImportedSharedResource> SharedResources { get; private set; }

        /// <summary>Gets or sets the issue connectors.</summary>
        /// <value>The issue connectors.</value>
        public IList<ImportedIssueConnector> IssueConnectors { get; private set; }

        /// <summary>Initializes a new instance of the <see cref="ImportedDocument"/> class.</summary>
        public ImportedDocument()
        {
            // All four collections start empty, so a document without those sections still has
            // non-null lists.
            Variables = new List<ImportedVariable>();
            SharedResources = new List<ImportedSharedResource>();
            IssueConnectors = new List<ImportedIssueConnector>();
            Repositories = new List<ImportedRepository>();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDocument"/> class.</summary>
        /// <param name="version">The version of the server this data is for</param>
        /// <param name="encryptedSensitiveVariablesIncluded">Whether encrypted variables are included</param>
        public ImportedDocument(string version, bool encryptedSensitiveVariablesIncluded) : this()
        {
            ServerVersion = version;
            EncryptedSensitiveVariablesIncluded = encryptedSensitiveVariablesIncluded;
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDocument"/> class.</summary>
        /// <param name="documentNode">The document node.</param>
        public ImportedDocument(YamlMappingNode documentNode) : this()
        {
            // Load throws ImportException on an empty node, a missing server version or an invalid
            // project, so this constructor can throw.
            Load(documentNode);
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="documentNode">The document node.</param>
        public override void Load(YamlMappingNode documentNode)
        {
            base.Load(documentNode);

            if ((documentNode == null) || (!documentNode.Children.Any()))
            {
                // Unlike the child entities, an empty document is fatal, because it can hold no
                // project.
                throw new ImportException("Document node is empty");
            }

            // The older "version" key is only used when "serverversion" is absent or blank.
            var oldServerVersion = string.Empty;

            foreach (var child in documentNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    if (child.Key is YamlScalarNode key)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "serverversion":
                                // A non-scalar value reads as null, which then counts as missing.
                                ServerVersion = (child.Value as YamlScalarNode)?.Value;
                                break;
                            case "encryptedsensitivevariablesincluded":
                                EncryptedSensitiveVariablesIncluded = child.Value.ToBooleanValue();
                                break;
                            case "version":
                                oldServerVersion = (child.Value as YamlScalarNode)?.Value;
                                break;
                            // Backwards compatibility for project being the only thing in the YAML document
                            case "project":
                                // A non-mapping project value leaves Project null, so the later
                                // check throws "Document is missing a Project".
                                if (!(child.Value is YamlMappingNode projectNode))
                                {
                                    // this will cause an exception below
                                    break;
                                }

                                // The project is built during the first pass, so it is complete
                                // before any collection entity is created.
                                Project = new ImportedProject(projectNode, this);
                                break;
                        }
                    }
                }
            }

            //  Bacwards compatibility for when we just saved the YAML document the old way
            if (string.IsNullOrWhiteSpace(ServerVersion))
            {
                // Example: a document with only "version: 2" ends up with ServerVersion "2".
                ServerVersion = oldServerVersion;
            }

            if (string.IsNullOrWhiteSpace(ServerVersion))
            {
                throw new ImportException("Document is missing a ServerVersion");
            }

            if (Project == null)
            {
                throw new ImportException("Document is missing a Project");
            }
            // Only the project's messages are checked here; messages on the other collections do
            // not stop the load.
            if (Project.ValidationMessages.Count > 0)
            {
                throw new ImportException($"Document Project is invalid: {Project.ValidationMessages.ToCommaDelimitedEnglishSentance()}");
            }

            // Next time go through them all looking for the collection entities knowing the the Project is all loaded
            foreach (var child in documentNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    if (child.Key is YamlScalarNode key)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "repositories":
                                Repositories = child.Value.ToMappedChildNodeList<ImportedRepository>(this);
                                break;
                            case "variables":
                                Variables = child.Value.ToMappedChildNodeList<ImportedVariable>(this);
                                break;
                            case "sharedresources":
                                SharedResources = child.Value.ToMappedChildNodeList<ImportedSharedResource>(this);
                                break;
                            case "issueconnectors":
                                IssueConnectors = child.Value.ToMappedChildNodeList<ImportedIssueConnector>(this);
                                break;
                        }
                    }
                }
            }
        }
    }
}
