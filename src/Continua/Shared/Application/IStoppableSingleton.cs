namespace Continua.Shared.Application
{
    /// <summary>
    /// A single-instance component the application calls when it stops.
    /// </summary>
    public interface IStoppableSingleton
    {
        void OnApplicationStopping();
    }
}
