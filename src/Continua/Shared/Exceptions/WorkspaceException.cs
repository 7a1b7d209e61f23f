using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    /// Exception thrown when a workspace problem occurs
    /// </summary>
    [Serializable]
    public class WorkspaceException : ContinuaException {
        /// <summary>
        /// Construct with no parameters
        /// </summary>
        public WorkspaceException() {}

        /// <summary>
        /// Construct with a message
        /// </summary>
        /// <param name="message"></param>
        public WorkspaceException(string message) : base(message) {}

        /// <summary>
        /// Construct with a message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public WorkspaceException(string message, Exception innerException)
            : base(message, innerException) {}
    }
}
