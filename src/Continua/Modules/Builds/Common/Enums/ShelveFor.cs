namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines the scope of unit testing a shelve is for.
    /// </summary>
    public enum ShelveFor
    {
        /// <summary>
        /// Shelve is for a specific <seealso cref="Continua.Modules.Builds.Services.DataTransferObjects.UnitTestDTO"/>.
        /// </summary>
        Test,
        /// <summary>
        /// Shelve is for a specific <seealso cref="Continua.Modules.Builds.Services.DataTransferObjects.UnitTestFixtureDTO"/>.
        /// </summary>
        Fixture,
        /// <summary>
        /// Shelve is for a specific <seealso cref="Continua.Modules.Builds.Services.DataTransferObjects.UnitTestNamespaceDTO"/>.
        /// </summary>
        Namespace
    }
}
