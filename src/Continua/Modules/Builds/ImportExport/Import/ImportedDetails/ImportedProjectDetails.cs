using Continua.Core.Entities;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    /// <summary>
    /// A Project details that holds the imported project.
    /// </summary>
    public class ImportedProjectDetails : ImportedSecurableItemDetails
    {
        /// <summary>
        /// Unlike the sibling details classes, the old name and created flag are supplied here at
        /// construction.
        /// </summary>
        public ImportedProjectDetails(string oldName, bool created) : base(oldName, created)
        {
        }

        public Project Project { get; set; }
    }
}
