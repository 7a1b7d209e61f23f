using System;

using Continua.Modules.Builds.Common.Services.Contracts;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Defines methods for an Agent Callback Proxy
    /// </summary>
    public interface IAgentCallbackProxy : IAgentCallbackService, IDisposable
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();

        /// <summary>
        /// Waits for completion.
        /// </summary>
        void WaitForCompletion();

        /// <summary>
        /// Logs the specified message as an agent error.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogAgentError(string message);
    }
}
