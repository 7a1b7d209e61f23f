using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Base of the product's own exceptions. Callers show its Message as it is; other
    ///     exceptions are shown in full with ToDetailedString.
    /// </summary>
    [Serializable]
    public class ContinuaException : Exception {
        public ContinuaException() {}

        public ContinuaException(string message) : base(message) {}

        public ContinuaException(string message, Exception inner) : base(message, inner) {}

        protected ContinuaException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}
    }
}
