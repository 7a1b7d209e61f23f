namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The types of unit tests and their tag names
    /// </summary>
    public enum UnitTestType
    {
        /// <summary>
        /// Total Unit Tests
        /// </summary>
        Total,

        /// <summary>
        /// Passed Unit Tests
        /// </summary>
        Passed,

        /// <summary>
        /// Fixed Unit Tests
        /// </summary>
        Fixed,

        /// <summary>
        /// Failed Unit Tests
        /// </summary>
        Failed,

        /// <summary>
        /// New Failures Unit Tests
        /// </summary>
        NewFailures,

        /// <summary>
        /// Inconclusive Unit Tests
        /// </summary>
        Inconclusive,

        /// <summary>
        /// Errors Unit Tests
        /// </summary>
        Errors,

        /// <summary>
        /// Not Run Unit Tests
        /// </summary>
        NotRun,

        /// <summary>
        /// Shelved Unit Tests
        /// </summary>
        Shelved
    }
}
