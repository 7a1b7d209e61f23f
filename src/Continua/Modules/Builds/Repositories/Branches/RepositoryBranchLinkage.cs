/*
 * Ties a triggering branch to another branch within one configuration. All three references carry
 * Required, so DataAnnotations validation rejects a linkage with any of them null, which is the
 * state the parameterless constructor leaves.
 */
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.Repositories.Branches
{
    /// <summary>
    /// This class represents a linkage between repository branches of a multi-repository configuration.
    /// </summary>
    public class RepositoryBranchLinkage
    {
        public RepositoryBranchLinkage()
        {
        }

        /// <summary>
        /// The references are stored as given, and nothing checks that the two branches differ.
        /// </summary>
        public RepositoryBranchLinkage(Configuration configuration, RepositoryBranch triggeringRepositoryBranch,
            RepositoryBranch otherRepositoryBranch)
        {
            Configuration = configuration;
            TriggeringRepositoryBranch = triggeringRepositoryBranch;
            OtherRepositoryBranch = otherRepositoryBranch;
        }

        public virtual int Id { get; set; }

        [Required]
        public virtual Configuration Configuration { get; set; }

        [Required]
        public virtual RepositoryBranch TriggeringRepositoryBranch { get; set; }

        [Required]
        public virtual RepositoryBranch OtherRepositoryBranch { get; set; }
    }
}
