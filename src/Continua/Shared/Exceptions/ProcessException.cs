using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when running an external process fails
    /// </summary>
    [Serializable]
    public class ProcessException : ContinuaException {
        public ProcessException() {}

        public ProcessException(string message) : base(message) {}

        public ProcessException(string message, Exception inner) : base(message, inner) {}

        public ProcessException(string message, int exitCode, string output) : base(message) {
            ExitCode = exitCode;
            Output = output;
        }

        /// <summary>
        ///     The exit code of the process
        /// </summary>
        public int ExitCode { get; protected set; }

        /// <summary>
        ///     The output captured from the process
        /// </summary>
        public string Output { get; protected set; }
    }
}
