using Continua.Shared.Utils;

namespace Continua.Shared.Application
{
    /// <summary>
    /// The running application as its components see it: they poll it to learn of a stop.
    /// </summary>
    public interface IApplicationState : IStoppable
    {
    }
}
