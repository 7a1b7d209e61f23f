using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when the output of an external application cannot be understood
    /// </summary>
    [Serializable]
    public class UnexpectedApplicationOutputException : ContinuaException {
        public UnexpectedApplicationOutputException(string message, Exception inner) : base(message, inner) {}

        public UnexpectedApplicationOutputException(string message, string output) : base(message) {
            Output = output;
        }

        public UnexpectedApplicationOutputException(string message, Exception inner, string output) : base(message, inner) {
            Output = output;
        }

        /// <summary>
        ///     The output that could not be understood
        /// </summary>
        public string Output { get; }
    }
}
