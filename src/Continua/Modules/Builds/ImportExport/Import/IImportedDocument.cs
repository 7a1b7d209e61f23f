/*
 * Declares a parsed import document. Load takes a YAML mapping node, and get-only properties
 * expose the imported connectors, repositories, shared resources, variables and project, a version
 * string, and whether sensitive variables are encrypted.
 */
using System.Collections.Generic;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public interface IImportedDocument
    {
        IList<ImportedIssueConnector> IssueConnectors { get; }
        ImportedProject Project { get; }
        IList<ImportedRepository> Repositories { get; }
        bool SensitiveVariablesEncrypted { get; }
        IList<ImportedSharedResource> SharedResources { get; }
        IList<ImportedVariable> Variables { get; }
        string Version { get; }

        void Load(YamlMappingNode documentNode);
    }
}
