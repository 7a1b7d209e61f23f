/*
 * Exposes the import and export wizard as service operations, each handing its arguments to one of
 * three managers and keyed by the caller's user id. Export goes entirely through the session
 * manager: selections are stored and read back, the export is started, and then status messages
 * and the finished content are fetched. Import starts with ParseImportedFile, after which the
 * per-entity detail lists are built from the user's parsed import, each group of selections is
 * checked by the validation manager, and StartImport runs on the import/export manager, with
 * status polled back through the session manager. The validation calls take no user id, so they
 * work only on the DTOs the client sends. GetDefaultExportFormat is the only member that reads a
 * server property.
 */
using System;
using System.Collections.Generic;
using Continua.Membership;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.ImportExport;
using Continua.Modules.Builds.Interfaces;
using Continua.Properties;
using Continua.Services;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// WCF facade over the import and export managers. Each operation logs unexpected exceptions
    /// and rethrows them as faults. The validators are different: they return a failure tuple
    /// instead of throwing.
    /// </summary>
    internal class ImportExportService : ServiceBase, IImportExportService
    {
        /// <summary>
        /// Holds the per-user state that the wizard reads back: export and import selections, the
        /// export project id, export content and status messages. StartExport is also called on it.
        /// </summary>
        private readonly IImportExportSessionManager _importExportSessionManager;
        /// <summary>
        /// Parses uploaded import content, builds the per-entity detail lists and starts the
        /// import, all looked up by user id.
        /// </summary>
        private readonly IImportExportManager _importExportManager;
        /// <summary>
        /// Receives only the DTOs passed to each Validate method and never a user id, so its
        /// results depend only on those arguments.
        /// </summary>
        private readonly IImportValidationManager _importValidationManager;
        /// <summary>
        /// Used only by GetDefaultExportFormat.
        /// </summary>
        private readonly IServerPropertyManager _serverPropertyManager;
        /// <summary>
        /// Used in every catch block to record exceptions that are not ContinuaExpectedException.
        /// </summary>
        private readonly ILogger _log;

        /// <summary>
        /// session and authorizationManager go to ServiceBase. The other dependencies are stored
        /// without null checks, so a missing one shows up only when an operation first calls it.
        /// </summary>
        public ImportExportService(ISession session, IAuthorizationManager authorizationManager, IImportExportManager importExportManager, IImportValidationManager importValidationManager, IImportExportSessionManager importExportSessionManager, ILogger log, IServerPropertyManager serverPropertyManager) : base(session, authorizationManager)
        {
            _importExportSessionManager = importExportSessionManager;
            _importExportManager = importExportManager;
            _importValidationManager = importValidationManager;
            _log =  log;
            _serverPropertyManager = serverPropertyManager;
        }

        /// <summary>
        /// Content comes from the session manager, the same object StartExport is called on. This
        /// service does not check whether an export has run for the user.
        /// </summary>
        public string GetExportContent(Guid userId)
        {
            try
            {
                return _importExportSessionManager.GetExportContent(userId);
            }
            catch (Exception ex)
            {
                // The is test also matches subclasses of ContinuaExpectedException, so those skip
                // logging too and are only converted.
                if (!(ex is ContinuaExpectedException))
                {
                    // {0} takes the user id and {1} the detailed exception text. The same two-slot
                    // format recurs in every catch below.
                    _log.Error("Import Export Service", "An error occurred while getting the content of the export file for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                // The object returned by AsFault is what gets thrown, so the client receives that
                // object and not ex itself.
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// This is the write half of a pair with GetUserExportSelections. Both pass the same user
        /// id to the session manager.
        /// </summary>
        public void StoreUserExportSelections(Guid userId, ExportSelectionDTO selections)
        {
            try
            {
                // The same StoreSelections name is called for export and for import selections.
                // The argument type decides which overload runs.
                _importExportSessionManager.StoreSelections(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while storing export selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Whatever the session manager returns, null included, goes to the client unchanged.
        /// </summary>
        public ExportSelectionDTO GetUserExportSelections(Guid userId)
        {
            try
            {
                return _importExportSessionManager.GetExportSelections(userId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting export selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public Guid GetExportProjectId(Guid userId)
        {
            try
            {
                // Identifies the project that the user's current export session is for.
                return _importExportSessionManager.GetExportProjectId(userId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting export project id for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public void StoreUserImportSelections(Guid userId, ImportSelectionDTO selections)
        {
            try
            {
                // Import selections are kept per user, so later wizard steps can read them back
                // through GetUserImportSelections.
                _importExportSessionManager.StoreSelections(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while storing import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// This is the read half of StoreUserImportSelections. The result is passed through without
        /// any null handling.
        /// </summary>
        public ImportSelectionDTO GetUserImportSelections(Guid userId)
        {
            try
            {
                return _importExportSessionManager.GetImportSelections(userId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Parses the uploaded file content for this user. The Get*Details and StartImport calls
        /// below look up the user's import by userId.
        /// </summary>
        public ImportProjectDetailsDTO ParseImportedFile(string importFileContent, Guid userId)
        {
            try
            {
                // On failure only the user id is logged. The uploaded content string is not
                // included in the message.
                return _importExportManager.ParseImportFile(importFileContent, userId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while parsing imported file content for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Per-entity lists for the user's parsed import, narrowed by the given selections.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedConfigurationDetails(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                // The service takes selections first and the user id second, while the manager
                // takes the user id first. The same swap is repeated in the other detail methods,
                // StartExport and StartImport.
                return _importExportManager.GetImportedConfigurations(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported configuration details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Repository list for the user's parsed import, narrowed by the same selections object
        /// that the configuration list uses.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedRepositoryDetails(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                return _importExportManager.GetImportedRepositories(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported repository details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Variable list built the same way. Its result is what ValidateVariableImportSelections
        /// later takes as its variables argument.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedVariableDetails(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                return _importExportManager.GetImportedVariables(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported variable details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Shared resources are read from the parsed import in the same way as the other entity
        /// groups.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedSharedResourceDetails(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                return _importExportManager.GetImportedSharedResources(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported shared resource details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Takes only the user id, so the encryption details come from the user's parsed import
        /// rather than from the selections.
        /// </summary>
        public EncryptionDetailsDTO GetImportedEncryptionDetails(Guid userId)
        {
            try
            {
                return _importExportManager.GetImportedEncryptionDetails(userId);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported encryption details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Issue connector details use the same per-user lookup. Their list is what
        /// ValidateIssueConnectorSelections checks.
        /// </summary>
        public IList<ImportEntitySelectionDTO> GetImportedIssueConnectorDetails(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                return _importExportManager.GetImportedIssueConnectors(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting imported issue connector details for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }
        /// <summary>
        /// Export is started through the session manager, while import below is started through the
        /// import/export manager.
        /// </summary>
        public void StartExport(ExportSelectionDTO selections, Guid userId)
        {
            try
            {
                // userId goes first here, matching the session manager's parameter order rather
                // than this method's.
                _importExportSessionManager.StartExport(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while starting export for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        public void StartImport(ImportSelectionDTO selections, Guid userId)
        {
            try
            {
                // A fault thrown from here means the import did not start. Progress otherwise
                // comes from GetImportStatusMessages.
                _importExportManager.StartImport(userId, selections);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while starting import for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// previousTimestamp is handed to the session manager with the user id. Null is allowed by
        /// the signature.
        /// </summary>
        public IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? previousTimestamp)
        {
            try
            {
                return _importExportSessionManager.GetImportStatusMessages(userId, previousTimestamp);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting import status messages for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Export counterpart of GetImportStatusMessages. A null or set timestamp is forwarded
        /// unchanged.
        /// </summary>
        public IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? previousTimestamp)
        {
            try
            {
                return _importExportSessionManager.GetExportStatusMessages(userId, previousTimestamp);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while getting export status messages for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// This is the only validator that rethrows as a fault. The validators after it report
        /// errors through the returned tuple.
        /// </summary>
        public (bool, string) ValidateProjectImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails)
        {
            try
            {
                // userId is used only for logging. Validation depends only on the project details.
                return _importValidationManager.ValidateProjectImportSelections(projectDetails);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating project import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                // Because this catch throws, a client calling this validator has to handle a
                // fault, while for the validators below it checks only the bool in the tuple.
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Configurations are validated together with the project details they belong to.
        /// </summary>
        public (bool, string) ValidateConfigurationImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations)
        {
            try
            {
                // No user id reaches the validator, so two users sending equal DTOs get the same
                // result.
                return _importValidationManager.ValidateConfigurationImportSelections(projectDetails, configurations);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating configuration import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                // A failure is returned as (false, message), and the message includes the detailed
                // exception text, so the client shows it as a validation error instead of getting
                // a fault.
                return (false, "An error occurred while validating configuration import selections: " + ex.ToDetailedString());
            }
        }

        public (bool, string) ValidateRepositoryImportSelections(Guid userId, IList<ImportEntitySelectionDTO> repositories, IList<ImportEntitySelectionDTO> configurations)
        {
            try
            {
                return _importValidationManager.ValidateRepositoryImportSelections(repositories, configurations);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating repository import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                // Even an expected exception, which skips the log above, becomes (false, message)
                // here. The message is the fixed prefix followed by the detailed exception text.
                return (false, "An error occurred while validating repository import selections: " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Variable checks take the project details and configurations too, because the variables
        /// are validated against them.
        /// </summary>
        public (bool, string) ValidateVariableImportSelections(Guid userId, ImportProjectDetailsDTO projectDetails, IList<ImportEntitySelectionDTO> configurations, IList<ImportEntitySelectionDTO> variables)
        {
            try
            {
                return _importValidationManager.ValidateVariableImportSelections(projectDetails, configurations, variables);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating variable import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                return (false, "An error occurred while validating variable import selections: " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Shared resources are validated on their own, without project details or configurations.
        /// </summary>
        public (bool, string) ValidateSharedResourceSelections(Guid userId, IList<ImportEntitySelectionDTO> sharedResources)
        {
            try
            {
                return _importValidationManager.ValidateSharedResourceSelections(sharedResources);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating shared resource import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                return (false, "An error occurred while validating shared resource import selections: " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Issue connectors are validated on their own. A failure comes back as (false, message),
        /// the same as for shared resources.
        /// </summary>
        public (bool, string) ValidateIssueConnectorSelections(Guid userId, IList<ImportEntitySelectionDTO> issueConnectors)
        {
            try
            {
                return _importValidationManager.ValidateIssueConnectorSelections(issueConnectors);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Import Export Service", "An error occurred while validating issue connector import selections for user with id {0}. Details: {1}", userId,
                    ex.ToDetailedString());
                }
                return (false, "An error occurred while validating issue connector import selections: " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Reads the Export/DefaultFormat server property. Unlike the other operations, it has no
        /// fault wrapping.
        /// </summary>
        public ExportFormat GetDefaultExportFormat()
        {
            // The property is read on every call and nothing is cached here, so a changed value
            // applies to the next request. If the property holds "Xml" in any case, Xml is
            // returned only when ExportFormat has a member of that name, and otherwise the result
            // is Json.
            var defaultFormat = _serverPropertyManager.GetPropertyValue<string>("Export", "DefaultFormat");
            // Parsing ignores case, so "json" and "JSON" both match. A missing, empty or unknown
            // value falls back to JSON.
            return Enum.TryParse<ExportFormat>(defaultFormat, true, out var value) ? value : ExportFormat.Json;
        }
    }
}
