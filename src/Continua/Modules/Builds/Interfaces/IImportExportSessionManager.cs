/*
 * Declares per-user storage for import and export sessions. Selections, the imported document,
 * export content, the export project id and status messages are all keyed by user Guid. Status
 * messages can be filtered by an optional since time. Expired sessions are purged with an optional
 * user to exclude and a session-type filter.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.ImportExport;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Properties;

namespace Continua.Modules.Builds.Interfaces
{
    public interface IImportExportSessionManager
    {
        string GetExportContent(Guid userId);
        void StartExport(Guid userId, ExportSelectionDTO selections);
        void AddStatusMessage(Guid userId, ExportStatus status, string message);
        void AddStatusMessage(Guid userId, ImportStatus status, string message);
        Guid GetExportProjectId(Guid userId);
        IList<ImportStatusMessage> GetImportStatusMessages(Guid userId, DateTime? since);
        IList<ExportStatusMessage> GetExportStatusMessages(Guid userId, DateTime? since);
        void StartImport(Guid userId, ImportSelectionDTO selections);
        ExportSelectionDTO GetExportSelections(Guid userId);
        ImportSelectionDTO GetImportSelections(Guid userId);
        void OnApplicationStarting();
        void StoreSelections(Guid userId, ImportSelectionDTO selections);
        void StoreSelections(Guid userID, ExportSelectionDTO selections);
        void StoreImportedDocument(Guid userId, ImportedDocument document);
        ImportedDocument GetImportedDocument(Guid userId);
        /// <summary>
        /// exceptUserId defaults to null and sessionType to Any, the flag value 15. A call limited
        /// to export sessions could pass ExportSelection | ExportContent, which is 9.
        /// </summary>
        void PurgeExpiredSessions(Guid? exceptUserId = null,
            ImportExportSessionType sessionType = ImportExportSessionType.Any);
    }
}
