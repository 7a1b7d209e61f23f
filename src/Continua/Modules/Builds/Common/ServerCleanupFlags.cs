/*
 * Defines single-bit cleanup categories and composites of them, so callers can combine and test
 * categories bitwise.
 */
using System;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Flags specifying what should be cleaned up
    /// </summary>
    [Serializable]
    [Flags]
    public enum ServerCleanupFlags
    {
        None = 0,
        Artifacts = 1,
        Logs = 2,
        Builds = 4,
        UnitTests = 8,
        Statistics = 16,
        OtherFiles = 32,
        /// <summary>
        /// Distinct bits make addition equal OR: 1+2+32 = 35.
        /// </summary>
        Workspace = Artifacts + Logs + OtherFiles,
        DatabaseEntry = Builds + UnitTests + Statistics,
        All = Workspace + DatabaseEntry,
    }
}
