/*
 * Declares one validator per group of import selections, each returning a named IsValid and
 * ErrorMessage tuple. Some checks take more than their own group. Variable checks also receive the
 * project details and configuration selections, repository checks the configuration selections,
 * and configuration checks the project details.
 */
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.ImportExport
{
    public interface IImportValidationManager
    {
        // returns a tuple with IsValid, errorMessage
        (bool IsValid, string ErrorMessage) ValidateIssueConnectorSelections(IList<ImportEntitySelectionDTO> issueConnectors);
        (bool IsValid, string ErrorMessage) ValidateSharedResourceSelections(IList<ImportEntitySelectionDTO> sharedResources);

        (bool IsValid, string ErrorMessage) ValidateVariableImportSelections(ImportProjectDetailsDTO projectDetails,
            IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables);

        (bool IsValid, string ErrorMessage) ValidateRepositoryImportSelections(IList<ImportEntitySelectionDTO> repositories,
            IList<ImportEntitySelectionDTO> configurations);

        (bool IsValid, string ErrorMessage) ValidateConfigurationImportSelections(ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations);
        (bool IsValid, string ErrorMessage) ValidateProjectImportSelections(ImportProjectDetailsDTO projectDetails);
    }
}
