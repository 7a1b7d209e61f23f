namespace Continua.Shared.Utils
{
    /// <summary>
    /// Something long-running work polls to learn that it should stop.
    /// </summary>
    public interface IStoppable
    {
        bool IsStopRequested { get; }
    }
}
