using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.API.EventHandlers.Arguments
{
    /// <summary>
    /// What a build event is about: the build, its result so far and the stage it concerns.
    /// </summary>
    public interface IBuildEventArgs
    {
        int BuildId { get; }
        Result CurrentResult { get; }
        string RelatedStageName { get; }
    }
}
