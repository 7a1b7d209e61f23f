/*
 * Carries a completed build's data and the state it finished in as an IMessage; the constructor
 * fills both properties, which stay publicly settable afterwards.
 */
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Message served when a build has completed 
    /// </summary>
    public class BuildCompletedMessage : IMessage
    {
        public BuildCompletedMessage(BuildDTO build, BuildState newState)
        {
            Build = build;
            State = newState;
        }
        public BuildDTO Build { get; set; }
        public BuildState State { get; set; }
    }
}
