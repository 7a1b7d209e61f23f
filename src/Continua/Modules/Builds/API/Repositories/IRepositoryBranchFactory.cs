/*
 * Turns a branch path, with an optional display name, into a branch.
 */
using Continua.Modules.Builds.API.Common;

namespace Continua.Modules.Builds.API.Repositories
{
    public interface IRepositoryBranchFactory
    {
        IRepositoryBranch Create(string path, string displayName = null);
    }
}
