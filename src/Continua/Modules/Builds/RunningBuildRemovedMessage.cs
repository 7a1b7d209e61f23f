using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// An event to notify listeners (SSE) that a running build was removed
    /// </summary>
    public class RunningBuildRemovedMessage : IMessage
    {
    }
}
