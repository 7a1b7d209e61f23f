/*
 * Gathers the results of an import: project details, an application variable namespace, and lists
 * of shared resources, issue connectors, repositories and configurations, plus an ItemsImported
 * flag.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.ImportExport.Import.ImportedDetails;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.ImportExport
{
    public class ImportedItems
    {
        public ImportedProjectDetails ProjectDetails { get; set; }
        public VariableNamespace ApplicationVariableNamespace { get; set; }

        public IList<ImportedSharedResourceDetails> SharedResources { get; set; }
        
        public IList<ImportedIssueConnectorDetails> IssueConnectors{ get; set; }

        public IList<ImportedRepositoryDetails> Repositories { get; set; }

        public IList<ImportedConfigurationDetails> Configurations { get; set; } 

        public bool ItemsImported { get; set; }


        /// <summary>
        /// The four lists start empty, so callers can add to them without null checks.
        /// ProjectDetails and ApplicationVariableNamespace start null.
        /// </summary>
        public ImportedItems()
        {
            Repositories = new List<ImportedRepositoryDetails>();
            IssueConnectors = new List<ImportedIssueConnectorDetails>();
            SharedResources = new List<ImportedSharedResourceDetails>();
            Configurations = new List<ImportedConfigurationDetails>();
        }
    }
}
