/*
 * Pairs the branch that triggered something with a branch in another repository; the constructor
 * sets both to null, so either may be absent until assigned.
 */
namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class RepositoryBranchLinkageDTO
    {
        public RepositoryBranchLinkageDTO()
        {
            TriggeringRepositoryBranch = null;
            OtherRepositoryBranch = null;
        }

        public RepositoryBranchDTO TriggeringRepositoryBranch { get; set; }

        public RepositoryBranchDTO OtherRepositoryBranch { get; set; }
    }
}
