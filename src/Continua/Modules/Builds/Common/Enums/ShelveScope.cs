namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines the scope at which a shelve is applied.
    /// </summary>
    public enum ShelveScope
    {
        /// <summary>
        /// Shelve applies across an entire project.
        /// </summary>
        Project = 1,
        /// <summary>
        /// Shelve applies for a specified project and configuration.
        /// </summary>
        Configuration = 0
    }
}
