namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines what the user wants to do with the project during import.
    /// </summary>
    public enum ProjectImportOption
    {
        /// <summary>
        /// The user has not answered the question on what to do with a project on import.
        /// </summary>
        NotSet,
        /// <summary>
        /// Import the project to an existing project.
        /// </summary>
        ImportToExisting,
        /// <summary>
        /// Import the project as a new project.
        /// </summary>
        ImportToNew,
        /// <summary>
        /// Move the project to another project.
        /// </summary>
        ImportToAnotherProject,
        FindExisting
    }
}
