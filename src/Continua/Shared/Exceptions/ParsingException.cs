using System;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a report or a tool's output cannot be parsed
    /// </summary>
    [Serializable]
    public class ParsingException : ContinuaException {
        public ParsingException(string message) : base(message) {}

        public ParsingException(string message, Exception inner) : base(message, inner) {}
    }
}
