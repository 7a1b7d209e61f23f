using System.Collections.Generic;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    /// <summary>
    /// A securable item details containing the securities imported for the item.
    /// </summary>
    public class ImportedSecurableItemDetails : ImportedItemDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImportedSecurableItemDetails"/> class.
        /// The item security entries are initialized to empty list.
        /// </summary>
        public ImportedSecurableItemDetails(string oldName, bool created) : base(oldName, created)
        {
            // Starts empty so callers can append entries without a null check.
            SecurityEntries = new List<ImportedAccessControlListEntry>();
        }

        /// <summary>
        /// Gets or sets the security entries.
        /// </summary>
        /// <value>
        /// The security entries.
        /// </value>
        public IList<ImportedAccessControlListEntry> SecurityEntries { get; set; }
    }
}
