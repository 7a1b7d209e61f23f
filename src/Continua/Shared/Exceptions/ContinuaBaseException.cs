using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     The older name of <see cref="ContinuaException" />, kept by the classes written against
    ///     it; they count as Continua exceptions too.
    /// </summary>
    [Serializable]
    public class ContinuaBaseException : ContinuaException {
        public ContinuaBaseException() {}

        public ContinuaBaseException(string message) : base(message) {}

        public ContinuaBaseException(string message, Exception inner) : base(message, inner) {}

        protected ContinuaBaseException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}
    }
}
