using System;
using System.Runtime.Serialization;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Continua expected exception
    /// </summary>
    [Serializable]
    public class ContinuaExpectedException : ContinuaException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public ContinuaExpectedException() {}

        /// <summary>
        ///     Construct with a message
        /// </summary>
        /// <param name="message"></param>
        public ContinuaExpectedException(string message) : base(message) {}

        /// <summary>
        ///     Construct with a message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ContinuaExpectedException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        ///     Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ContinuaExpectedException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}
    }
}
