using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a pattern is invalid
    /// </summary>
    [Serializable]
    public class InvalidPatternException : ContinuaException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public InvalidPatternException() {}

        /// <summary>
        ///     Construct with message
        /// </summary>
        /// <param name="message"></param>
        public InvalidPatternException(string message) : base(message) {}

        /// <summary>
        ///     Construct with message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public InvalidPatternException(string message, Exception inner) : base(message, inner) {}
    }
}
