using System;
using System.ComponentModel;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// The following elements gets deleted during the cleanup
    /// </summary>
    [Serializable]
    [Flags]
    public enum CleanupFlags
    {
        /// <summary>
        /// The None
        /// </summary>
        None = 0,
        /// <summary>
        /// The Artifacts
        /// </summary>
        Artifacts = 1,
        /// <summary>
        /// The logs
        /// </summary>
        Logs = 2,
        /// <summary>
        /// The builds
        /// </summary>
        Builds = 4,
        /// <summary>
        /// The unit tests
        /// </summary>
        [Description("Unit tests")]
        UnitTests = 8,
        /// <summary>
        /// The statistics
        /// </summary>
        Statistics = 16,
        /// <summary>
        /// The other workspace files
        /// </summary>
        [Description("Other workspace files")]
        OtherFiles = 32,
        /// <summary>
        /// The agent workspace
        /// </summary>
        [Description("Agent workspace")]
        AgentWorkspace = 64,
        /// <summary>
        /// The reports
        /// </summary>
        Reports = 128,
        /// <summary>
        /// The server workspace
        /// </summary>
        ServerWorkspace = 1 | 2 | 32 | 128, // Artifacts | Logs | OtherFiles | Reports
        /// <summary>
        /// The workspace
        /// </summary>
        Workspace = ServerWorkspace | AgentWorkspace, // 227
        /// <summary>
        /// The database entry
        /// </summary>
        DatabaseEntry = Builds | UnitTests | Statistics,
        /// <summary>
        /// The definition, builds, build data
        /// </summary>
        All = Workspace | DatabaseEntry,
    }
}
