using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The build log view: the build and whether its log file and log database can be read.
    /// </summary>
    public class BuildLogModel
    {
        public BuildLogModel(BuildDTO build, LogFileStatus logFileStatus, LogDatabaseStatus logDatabaseStatus)
        {
            Build = build;
            LogFileStatus = logFileStatus;
            LogDatabaseStatus = logDatabaseStatus;
        }

        public BuildDTO Build { get; }

        public LogFileStatus LogFileStatus { get; }

        public LogDatabaseStatus LogDatabaseStatus { get; }
    }
}
