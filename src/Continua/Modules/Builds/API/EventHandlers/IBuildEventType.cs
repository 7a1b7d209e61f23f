using Continua.Stepping.Common;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// A build event a handler can run on: its number, display name, whether it belongs to a stage
    /// and has a status, and where its messages go in the build log.
    /// </summary>
    public interface IBuildEventType
    {
        int Value { get; }
        string DisplayName { get; }
        bool IsStageEvent { get; }
        bool HasStatus { get; }
        MessageLocationType MessageLocation { get; }
    }
}
