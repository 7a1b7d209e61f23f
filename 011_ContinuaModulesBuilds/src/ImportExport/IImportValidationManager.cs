using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.ImportExport
{
    /// <summary>
    /// Each check returns whether the selection can be imported, with a message to show when it
    /// can't.
    /// </summary>
    public interface IImportValidationManager
    {
        // returns a tuple with IsValid, errorMessage
        (bool isValid, string errorMessage) ValidateIssueConnectorSelections(IList<ImportEntitySelectionDTO> issueConnectors);
        (bool isValid, string errorMessage) ValidateSharedResourceSelections(IList<ImportEntitySelectionDTO> sharedResources);

        (bool isValid, string errorMessage) ValidateVariableImportSelections(ImportProjectDetailsDTO projectDetails,
            IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables);

        (bool isValid, string errorMessage) ValidateRepositoryImportSelections(IList<ImportEntitySelectionDTO> repositories,
            IList<ImportEntitySelectionDTO> configurations);

        (bool isValid, string errorMessage) ValidateConfigurationImportSelections(ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations);
        (bool isValid, string errorMessage) ValidateProjectImportSelections(ImportProjectDetailsDTO projectDetails);
    }
}
