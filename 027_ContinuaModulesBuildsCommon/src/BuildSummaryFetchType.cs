using System;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines what data should be included in the fetch of a BuildSummary.
    /// </summary>
    [Flags]
    [Serializable]
    public enum BuildSummaryFetchType
    {
        /// <summary>
        /// Value 2 is unused, so the flags skip from 1 to 4; All combines every defined flag except
        /// None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Include metrics (i.e. lines of code).
        /// </summary>
        Metrics = 1,
        /// <summary>
        /// Include log comments.
        /// </summary>
        Comments = 4,
        /// <summary>
        /// Include the build status history. i.e. info/warn/error messages, including the stage hierarchy.
        /// </summary>
        StatusHistory = 8,
        /// <summary>
        /// Include unit test results.
        /// </summary>
        UnitTests = 16,
        /// <summary>
        /// Include all log comments, even log comments from other actions that are not build comments.
        /// </summary>
        AllComments = 32,
        /// <summary>
        /// Include report paths.
        /// </summary>
        ReportPaths = 64,
        /// <summary>
        /// Include build variables.
        /// </summary>
        Variables = 128,
        /// <summary>
        /// Include everything.
        /// </summary>
        All = Metrics | Comments | StatusHistory | UnitTests | ReportPaths | AllComments | Variables
    }


}
