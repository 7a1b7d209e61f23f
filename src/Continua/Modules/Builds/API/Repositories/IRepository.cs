using Continua.Core.EntityInterfaces;

namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// A repository as the build event handlers see it.
    /// </summary>
    public interface IRepository : INamedEntity
    {
    }
}
