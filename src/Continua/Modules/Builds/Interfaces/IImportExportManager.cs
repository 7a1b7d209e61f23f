/*
 * Declares the user-keyed import workflow: parsing file content into project details, deriving a
 * selectable list of each entity kind from the user's import selections, reading encryption
 * details and starting the import.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Interfaces
{
    public interface IImportExportManager
    {
        void StartImport(Guid userId, ImportSelectionDTO selections);
        ImportProjectDetailsDTO ParseImportFile(string fileContent, Guid userID);

        /// <summary>
        /// Each of these list methods takes the same user id and ImportSelectionDTO. Each returns
        /// ImportEntitySelectionDTO items, the type the import validation manager checks.
        /// </summary>
        IList<ImportEntitySelectionDTO> GetImportedConfigurations(Guid userId,
            ImportSelectionDTO selections);

        IList<ImportEntitySelectionDTO> GetImportedRepositories(Guid userId,
            ImportSelectionDTO selections);

        IList<ImportEntitySelectionDTO> GetImportedVariables(Guid userId,
            ImportSelectionDTO selections);

        IList<ImportEntitySelectionDTO> GetImportedSharedResources(Guid userId,
            ImportSelectionDTO selections);

        IList<ImportEntitySelectionDTO> GetImportedIssueConnectors(Guid userId,
            ImportSelectionDTO selections);


        EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId);
    }
}
