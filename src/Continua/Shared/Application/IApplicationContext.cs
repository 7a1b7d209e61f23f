/*
 * Declares the shared context that services receive: a log, a scheduler, a service directory,
 * singletons and the application itself, and it extends IStoppable.
 */
using Continua.Shared.Application.Services;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Shared.Application
{
    public interface IApplicationContext : IStoppable
    {
        ILogger Log { get; }
        IApplicationScheduler Scheduler { get; }
        IServiceDirectory Services { get; }
        IApplicationSingletonManager Singletons { get; }
        IApplication TheApplication { get; }
    }
}
