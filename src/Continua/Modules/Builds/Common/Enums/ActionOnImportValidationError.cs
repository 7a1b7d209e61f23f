namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Defines the action to take when there is a validation error when importing a project.
    /// </summary>
    public enum ActionOnImportValidationError
    {
        /// <summary>
        /// The user has not answered the question on how to deal with validation errors.
        /// </summary>
        NotSet,
        /// <summary>
        /// Skip loading the project with the condition error and continue loading other projects.
        /// </summary>
        SkipAndContinue,
        /// <summary>
        /// Skip loading the project with the condition error, continue loading other projects, but fail the process.
        /// </summary>
        SkipContinueAndFail,
        /// <summary>
        /// Abort loading all projects.
        /// </summary>
        Abort
    }
}
