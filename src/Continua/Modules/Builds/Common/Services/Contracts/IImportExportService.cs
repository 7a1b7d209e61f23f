using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    /// <summary>
    /// Main service contract for Import and Export project operations
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IImportExportService
    {
        /// <summary>
        /// Uniquely obtain a project id for an export file.
        /// </summary>
        [OperationContract]
        Guid GetExportProjectId(Guid userId);

        /// <summary>
        /// Parse the imported file and returns a list of contained entities with high level details of the all projects specifed in the file.
        /// </summary>
        /// <param name="importFileContent">String content of the import file</param>
        /// <param name="userID">UserId of the user who is performing the import</param>
        /// <returns>A project details import object</returns>
        [OperationContract]
        ImportProjectDetailsDTO ParseImportedFile(string importFileContent, Guid userID);

        /// <summary>
        /// Exports the export selections specified by th euser.
        /// </summary>
        /// <param name="userId"> the user who initiated the export.</param>
        /// <returns> The export file encrypted if an encryption key was specified by the user</returns>
        [OperationContract]
        string GetExportContent(Guid userId);

        /// <summary>
        /// Stores user's export selections to be used for export operations. Creates a new object if no prior selections were stored.
        /// </summary>
        /// <param name="userId"> the user who's selections will be stored.</param>
        /// <param name="selections">the user's export selections.</param>
        [OperationContract]
        void StoreUserExportSelections(Guid userId, ExportSelectionDTO selections);

        /// <summary>
        /// Stores user's Import selections to be used for Import operations. Creates a new object if no prior selections were stored.
        /// </summary>
        /// <param name="userId"> the user who's selections will be stored.</param>
        /// <param name="selections">the user's Import selections.</param>
        [OperationContract]
        void StoreUserImportSelections(Guid userId, ImportSelectionDTO selections);

        /// <summary>
        /// Gets a user's previous export selections.
        /// </summary>
        /// <param name="userId">the user who's selections will be retrieved</param>
        /// <returns>the user's export selections</returns>
        [OperationContract]
        ExportSelectionDTO GetUserExportSelections(Guid userId);

        /// <summary>
        /// Gets a user's previous import selections.
        /// </summary>
        /// <param name="userId">the user who's selections will be retrieved</param>
        /// <returns>the user's import selections</returns>
        [OperationContract]
        ImportSelectionDTO GetUserImportSelections(Guid userId);

        /// <summary>
        /// Gets all the repositories of an imported project.
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="userId">the user who initiated the import</param>
        /// <returns>a list of all the project's repositories</returns>
        [OperationContract]
        IList<ImportEntitySelectionDTO> GetImportedRepositoryDetails(ImportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Gets all the configurations of an imported project.
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="userId">the user who initiated the import</param>
        /// <returns>a list of the project's configurations</returns>
        [OperationContract]
        IList<ImportEntitySelectionDTO> GetImportedConfigurationDetails(ImportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Gets all the variables of an imported project.
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="userId">the user who initiated the import</param>
        /// <returns>a list of the project's variables</returns>
        [OperationContract]
        IList<ImportEntitySelectionDTO> GetImportedVariableDetails(ImportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Gets all the shared resources of an imported project.
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="userId">the user who initiated the import</param>
        /// <returns>a list of the project's shared resources</returns>
        [OperationContract]
        IList<ImportEntitySelectionDTO> GetImportedSharedResourceDetails(ImportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Gets all the issue connectors of an imported project.
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="userId">the user who initiated the import</param>
        /// <returns>a list of the project's issue connectors</returns>
        [OperationContract]
        IList<ImportEntitySelectionDTO> GetImportedIssueConnectorDetails(ImportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Initiates an Import operation asynchronously
        /// </summary>
        /// <param name="selections">the user's import selections</param>
        /// <param name="guid">the user who's initiating the import.</param>
        [OperationContract]
        void StartImport(ImportSelectionDTO selections, Guid guid);
      

        /// <summary>
        /// Initiates an Export operation.
        /// </summary>
        /// <param name="selections">the user's Export selections</param>
        [OperationContract]
        void StartExport(ExportSelectionDTO selections, Guid userId);

        /// <summary>
        /// Gets import messages generated at the time of the request.
        /// </summary>
        /// <param name="userId">The user who initiated the import.</param>
        /// <param name="previousTimestamp">The timestamp of the last status message </param>
        /// <returns> a list of messages describing the progress of the import</returns>
        [OperationContract]
        IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? previousTimestamp);

        /// <summary>
        /// Gets export messages generated at the time of the request.
        /// </summary>
        /// <param name="userId">The user who initiated the exportt.</param>
        /// <param name="previousTimestamp">The timestamp of the last status message </param>
        /// <returns> a list of messages describing the progress of the export</returns>
        [OperationContract]
        IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? previousTimestamp);

        /// <summary>
        /// Gets the encryption details of the importfile.
        /// </summary>
        /// <param name="userId">the user who is initiating the import</param>
        /// <returns> whether encryption is enabled and whether the details have been provided on the server. Will return null when there are no encryption settings ( file not imported yet or was created wiothout encryption)</returns>
        [OperationContract]
        EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId);

        /// <summary>
        /// Validates the import selections for export of the specified project.
        /// </summary>
        /// <param name="userId">the user initiating the export</param>
        /// <param name="projectDetails">the imported poject's details</param>
        /// <returns> whether to continue to the configs step of the import</returns>
        [OperationContract]
        (bool, string) ValidateProjectImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails);

        /// <summary>
        /// Validates the import of the imported configuration
        /// </summary>
        /// <param name="userId">the user initiating import</param>
        /// <param name="projectDetails">the imported poject's details</param>
        /// <param name="configurations">the configurations selected for export and import</param>
        /// <returns>whether the selected configurations can be imported successfully</returns>
        [OperationContract]
        (bool, string) ValidateConfigurationImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations);

        /// <summary>
        /// Validates the imports for the selected repositories.
        /// </summary>
        /// <param name="userId">the user initiating the import</param>
        /// <param name="repositories">the selected repositories for export and import</param>
        /// <param name="configurations">the configurations selected for export and import</param>
        /// <returns>whether the selected repositories can be imported successfully</returns>
        [OperationContract]
        (bool, string) ValidateRepositoryImportSelections(Guid userId, IList<ImportEntitySelectionDTO> repositories, IList<ImportEntitySelectionDTO> configurations);

        /// <summary>
        /// Validates the selected shared resources for import.
        /// </summary>
        /// <param name="userId">the user initiating the import</param>
        /// <param name="sharedResources">the selected shared resources for export and import</param>
        /// <returns>whether the selected shared resources can be imported successfully</returns>
        [OperationContract]
        (bool, string) ValidateSharedResourceSelections(Guid userId, IList<ImportEntitySelectionDTO> sharedResources);

        /// <summary>
        /// Validates the selected issue connectors for import
        /// </summary>
        /// <param name="userId">the user initiating the import</param>
        /// <param name="issueConnectors">the selected issue connectors for export and import</param>
        /// <returns>whether the selected issue connectors can be imported successfully</returns>
        [OperationContract]
        (bool, string) ValidateIssueConnectorSelections(Guid userId, IList<ImportEntitySelectionDTO> issueConnectors);

        /// <summary>
        /// Validates the selected variables for import
        /// </summary>
        /// <param name="userId">the user initiating the import</param>
        /// <param name="name">the imported poject's details</param>
        /// <param name="configurations">the configurations selected for export and import</param>
        /// <param name="variables">the selected variables for export and import</param>
        /// <returns>whether the selected variables can be imported successfully</returns>
        [OperationContract]
        (bool, string) ValidateVariableImportSelections(Guid userId, ImportProjectDetailsDTO name, IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables);

        /// <summary>
        /// Gets the default export format of project data
        /// </summary>
        /// <returns>The default export format of project data</returns>      
       [OperationContract]
       ExportFormat GetDefaultExportFormat();
    }
}
