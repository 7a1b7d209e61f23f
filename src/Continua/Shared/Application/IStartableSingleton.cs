namespace Continua.Shared.Application
{
    /// <summary>
    /// A single-instance component the application calls once the module has started.
    /// </summary>
    public interface IStartableSingleton
    {
        void OnApplicationStarting();
    }
}
