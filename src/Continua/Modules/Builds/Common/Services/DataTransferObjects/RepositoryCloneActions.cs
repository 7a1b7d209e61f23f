namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Actions for repository cloning during project clone.
    /// </summary>
    public enum RepositoryCloneActions
    {
        /// <summary>
        /// Remove the repository from the clone.
        /// </summary>
        RemoveFromClone = 0, 

        /// <summary>
        /// Promote the repostiory to the project level of the cloned project.
        /// </summary>
        PromoteToProject = 1,

        /// <summary>
        /// Promote the repository to the global level.
        /// </summary>
        PromoteToGlobal = 3
    }
}
