using System;
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Agent.FileSync
{
    /// <summary>
    /// Thrown by a file transport when copying workspace files between the agent and the server fails.
    /// </summary>
    [Serializable]
    public class TransportException : ContinuaException
    {
        public TransportException(string message) : base(message) { }

        public TransportException(string message, Exception innerException) : base(message, innerException) { }
    }
}
