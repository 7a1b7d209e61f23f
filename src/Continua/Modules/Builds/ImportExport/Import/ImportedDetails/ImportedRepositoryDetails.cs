/*
 * Carries an imported repository plus a RequiresReset flag; the base starts with an empty old name
 * and Created false, with no security entries.
 */
using Continua.Modules.Builds.Repositories;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    public class ImportedRepositoryDetails : ImportedItemDetails
    {
        public ImportedRepositoryDetails() : base(string.Empty, false)
        {
        }

        public Repository Repository { get; set; }

        public bool RequiresReset { get; set; }
    }
}
