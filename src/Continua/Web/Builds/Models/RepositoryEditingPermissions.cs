namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// Computed properties about whether the user has certain permissions for a repository in the UI
    /// </summary>
    public class RepositoryEditingPermissions
    {
        /// <summary>
        /// Constructor for <see cref="RepositoryEditingPermissions"/>
        /// </summary>
        /// <param name="hasGlobalEditPerms">Whether the user has the permission to edit a global repository</param>
        /// <param name="hasProjectEditPerms">Whether the user has the permission to edit a project repository</param>
        /// <param name="hasConfigEditPerms">Whether the user has the permission to edit a configuration repository</param>
        /// <param name="hasGlobalCheckRepositoryPerms">Whether the user has the permission to check a global repository</param>
        /// <param name="hasProjectCheckRepositoryPerms">Whether the user has the permission to check a project repository</param>
        /// <param name="hasConfigCheckRepositoryPerms">Whether the user has the permission to check a configuration repository</param>
        public RepositoryEditingPermissions(bool hasGlobalEditPerms, bool hasProjectEditPerms, bool hasConfigEditPerms, bool hasGlobalCheckRepositoryPerms, bool hasProjectCheckRepositoryPerms, bool hasConfigCheckRepositoryPerms)
        {
            // Each flag is fixed at construction and has no setter, so a change in the user's
            // rights needs a new instance rather than an update to this one.
            HasGlobalEditPerms = hasGlobalEditPerms;
            HasProjectEditPerms = hasProjectEditPerms;
            HasConfigEditPerms = hasConfigEditPerms;
            // Check rights are kept apart from edit rights, so a user may be allowed to check a
            // repository at a scope where editing it is refused, or the other way round.
            HasGlobalCheckRepositoryPerms = hasGlobalCheckRepositoryPerms;
            HasProjectCheckRepositoryPerms = hasProjectCheckRepositoryPerms;
            HasConfigCheckRepositoryPerms = hasConfigCheckRepositoryPerms;
        }

        /// <summary>
        /// Whether the user has the permission to edit a global repository
        /// </summary>
        public bool HasGlobalEditPerms { get; }

        /// <summary>
        /// Whether the user has the permission to edit a project repository
        /// </summary>
        public bool HasProjectEditPerms { get; }

        /// <summary>
        /// Whether the user has the permission to edit a configuration repository
        /// </summary>
        public bool HasConfigEditPerms { get; }

        /// <summary>
        /// Whether the user has the permission to check a global repository
        /// </summary>
        public bool HasGlobalCheckRepositoryPerms { get; }

        /// <summary>
        /// Whether the user has the permission to check a project repository
        /// </summary>
        public bool HasProjectCheckRepositoryPerms { get; }

        /// <summary>
        /// Whether the user has the permission to check a configuration repository
        /// </summary>
        public bool HasConfigCheckRepositoryPerms { get; }
    }
}
