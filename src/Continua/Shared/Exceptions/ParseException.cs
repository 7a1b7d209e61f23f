using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a tool's output cannot be parsed
    /// </summary>
    [Serializable]
    public class ParseException : ContinuaException {
        /// <summary>
        ///     Construct with a message and the index of the line that could not be parsed
        /// </summary>
        public ParseException(string message, int line) : base(message) {
            Line = line;
        }

        public int Line { get; }
    }
}
