/*
 * Carries an imported shared resource; the base starts with an empty old name and Created false,
 * and tracks no security entries.
 */
using Continua.SharedResources;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    public class ImportedSharedResourceDetails : ImportedItemDetails
    {
        public ImportedSharedResourceDetails() : base(string.Empty, false)
        { 
        }

        public SharedResource SharedResource { get; set; }
    }
}
