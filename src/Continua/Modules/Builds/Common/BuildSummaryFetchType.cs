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
        /// Value 2 is unused, so the flags skip from 1 to 4; All combines the flags from Metrics to
        /// Variables.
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
        Summary = 256,
        Stages = 512,
        Changesets = 1024,
        Artifacts = 2048,
        Timeline = 4096,
        Details = 8192,
        FullStages = 16384,
        Fast = 32768,
        Full = 65536,
        ChangeNotes = 131072,
        AllNonBatched = 262144,
        StagesNonBatched = 524288,
        ExecutionsNonBatched = 1048576,
        ActionsNonBatched = 2097152,
        MessagesNonBatched = 4194304,
        CustomBuildProgress = 8388608,
        UnitTestSummariesAndCount = 16777216,
        InfoLogs = 33554432,
        LogImportWarnings = 67108864,
        /// <summary>
        /// Include everything.
        /// </summary>
        All = Metrics | Comments | StatusHistory | UnitTests | ReportPaths | AllComments | Variables
    }


}
