namespace Continua.Modules.Builds.Common.Enums {
    /// <summary>
    /// Defines the type of filter to apply for changesets on builds.
    /// </summary>
    public enum ChangesetFilterType {
        /// <summary>
        /// Use the default changeset filter.
        /// </summary>
        Default,
        /// <summary>
        /// Filter for build number containing user input.
        /// </summary>
        Id,
        /// <summary>
        /// Filter for matching branch.
        /// </summary>
        Branch,
        /// <summary>
        /// Filter for changeset message containing user input.
        /// </summary>
        Message,
        /// <summary>
        /// Filter for matching user.
        /// </summary>
        User,
        /// <summary>
        /// Filter for matching repository.
        /// </summary>
        Repository
    }
}
