/*
 * Passes each log line from the Rebex client into the build log through the logging context,
 * mapping its level on the way.
 */
using Continua.Stepping.Common;
using Rebex;

namespace Continua.Modules.Builds.Actions.Deployment.FileTransfer
{
    /// <summary>
    /// Writes the file transfer client's log lines to the build log.
    /// </summary>
    public class ContinuaLogWriter : LogWriterBase
    {
        private readonly ILoggingContext _context;

        public ContinuaLogWriter(ILoggingContext context)
        {
            _context = context;
        }

        protected override void WriteMessage(LogLevel level, string area, string message)
        {
            // Rebex errors are logged only as warnings; Info stays Information, and every other
            // level goes to Debug.
            var status = level == LogLevel.Error ? MessageStatusType.Warning
                : level == LogLevel.Info ? MessageStatusType.Information
                : MessageStatusType.Debug;
            _context.SendLogMessage(new Message(status, message, true));
        }
    }
}
