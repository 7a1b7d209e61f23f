/*
 * Streams a build's log file back to a WCF caller as a read-only stream, once the requested path
 * is shown to lie inside the build's workspace folder and to exist. GetLogFileStream loads the
 * build and checks the path with IsWithinFolder. When that check fails, it calls CheckLogFile to
 * put the log's status in the not-found message. The stream stays open after the method returns
 * and is disposed when the operation completes. In both public methods, any exception leaves as a
 * fault.
 */
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Services;
using Continua.Services;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using System;
using System.IO;
using System.ServiceModel;

namespace Continua.Modules.Builds.Services
{
	internal class FileStreamingService : ServiceBase, IFileStreamingService
    {
        private readonly ILogSessionManager _logSessionManager;
        private readonly IBuildManager _buildManager;
        private readonly ILogger _log;

        public FileStreamingService(ISession session, Continua.Membership.IAuthorizationManager authorizationManager, ILogSessionManager logSessionManager, IBuildController buildController, IBuildManager buildManager, ILogger log) : base(session, authorizationManager)
        {
            _logSessionManager = logSessionManager;
            _buildManager = buildManager;
            _log = log;
        }

        /// <summary>
        /// Gets the log file stream for the given build log.
        /// </summary>
        public Stream GetLogFileStream(int buildId, string filePath)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                // Both checks must pass. A null build or workspace gives a null folder, which
                // IsWithinFolder rejects, so a missing build is reported as a missing file.
                if (!IsWithinFolder(filePath, build?.Workspace?.LocalLocation) || !Alphaleonis.Win32.Filesystem.File.Exists(filePath))
                {
                    var fileStatus = CheckLogFile(buildId);
                    throw new ResourceNotFoundException($"The build log file '{filePath}' does not exist. Log file status is: {fileStatus}");
                }

                FileStream stream = null;
                try
                {
                    // FileShare.ReadWrite lets the file open while another process still has it
                    // open for writing, so a log that is still being written can be streamed.
                    stream = Alphaleonis.Win32.Filesystem.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    // dispose of the stream when the operation is complete.
                    OperationContext.Current.OperationCompleted += (sender, args) =>
                    {
                        stream?.Dispose();
                    };
                    // The stream is returned open because WCF reads it after this method returns;
                    // the OperationCompleted handler above closes it once that is done.
                    return stream;
                }
                catch
                {
                    // Reached if the file opens but registering the handler throws; without this
                    // the file handle would stay open.
                    stream?.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("File Streaming Service", "An error occurred while downloading a stream of the build log file for build {0}. Details: {1}", buildId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Resolves both paths to full form and compares them case-insensitively as prefixes. The
        /// folder ends with exactly one separator, so a sibling folder with a longer name does not
        /// match: C:\ws becomes C:\ws\, so C:\ws\log.txt passes and C:\ws2\log.txt fails. Segments
        /// such as .. are resolved before the comparison.
        /// </summary>
        private static bool IsWithinFolder(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
            {
                return false;
            }

            var fullFolder = Alphaleonis.Win32.Filesystem.Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Alphaleonis.Win32.Filesystem.Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the log file to determine if log is still being written.
        /// </summary>
        public LogFileStatus CheckLogFile(int buildId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                // The workspace location, or null if the build or workspace is missing, goes to
                // the log session manager; the out value is discarded.
                return _logSessionManager.CheckLogFile(build?.Workspace?.LocalLocation, out long _);
            }
            catch (Exception ex)
            {
                if (!(ex is ContinuaExpectedException))
                {
                    _log.Error("Build Log Service", "An error occurred checking the status of the build log file for build {0}. Details: {1}", buildId,
                    ex.ToDetailedString());
                }
                throw ex.AsFault();
            }
        }
    }
}
