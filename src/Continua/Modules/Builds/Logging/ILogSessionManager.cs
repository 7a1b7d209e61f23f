/*
 * Declares management of build log sessions stored per workspace folder. It covers opening reader
 * or writer sessions, closing and purging them, checking and deleting log files, caching a build's
 * folder by build id, and tracking per-folder log export status.
 */
using System;
using Continua.Modules.Builds.Common;

namespace Continua.Modules.Builds.Logging
{
    public interface ILogSessionManager
    {
        /// <summary>
        /// Returns the file status and reports the file length in bytes through the out parameter.
        /// </summary>
        LogFileStatus CheckLogFile(string workspaceFolder, out Int64 fileLengthInBytes);
        void StoreBuildWorkspaceFolder(int buildId, string workspaceFolder);
        string GetBuildWorkspaceFolderFromCache(int buildId);
        string GetLegacyFilePath<T>(string folder);
        string GetFilePath<T>(string folder);
        bool SessionFileExistsForReading(string folder);
        ILogReaderSession OpenSessionForReading(string folder);
        ILogWriterSession OpenSessionForWriting(string folder);

        /// <summary>
        /// The constraint limits T to ILogSession types, such as the reader and writer sessions.
        /// allowMultipleConnections defaults to true.
        /// </summary>
        T GetAvailableSession<T>(string folder, bool allowMultipleConnections = true)
            where T : ILogSession;

        void CloseSession(ILogSession logSession);
        void CloseAndPurgeSessions(string folder, int buildId, bool writeOnly = true);
        bool DeleteSessionLogs(string folder, string configurationName, string buildLink);
        LogFileStatus GetLogExportStatus(string folder);
        bool StartLogExport(string folder);
        void CompleteLogExport(string folder, LogFileStatus newStatus = LogFileStatus.Exists);
        void PurgeOnTimeout();
    }
}
