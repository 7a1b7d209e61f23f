/*
 * Carries an imported issue connector; the base starts with an empty old name, Created false, and
 * no security entries.
 */
using Continua.Modules.Builds.Issues;

namespace Continua.Modules.Builds.ImportExport.Import.ImportedDetails
{
    public class ImportedIssueConnectorDetails : ImportedItemDetails
    {
        public ImportedIssueConnectorDetails() : base(string.Empty, false) { }

        public IssueConnector IssueConnector { get; set; }
    }
}
