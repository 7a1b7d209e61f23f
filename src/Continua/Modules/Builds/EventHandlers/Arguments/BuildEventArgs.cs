using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.Enums;

namespace Continua.Modules.Builds.EventHandlers.Arguments
{
    /// <summary>
    /// The build, result so far and stage a build event is raised for.
    /// </summary>
    public class BuildEventArgs : IBuildEventArgs
    {
        public BuildEventArgs(int buildId, Result currentResult, string relatedStageName = null)
        {
            BuildId = buildId;
            CurrentResult = currentResult;
            RelatedStageName = relatedStageName;
        }

        public int BuildId { get; }
        public Result CurrentResult { get; }
        public string RelatedStageName { get; }
    }
}
