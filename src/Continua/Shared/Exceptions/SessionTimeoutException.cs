using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    /// Exception thrown when a session expires
    /// </summary>
    [Serializable]
    public class SessionTimeoutException : ContinuaExpectedException, IContinuaFaultException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public SessionTimeoutException() {}

        /// <summary>
        ///     Construct with message
        /// </summary>
        /// <param name="message"></param>
        public SessionTimeoutException(string message) : base(message) {}

        /// <summary>
        ///     Construct with message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public SessionTimeoutException(string message, Exception inner)
            : base(message, inner) {}

        /// <summary>
        ///     Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected SessionTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            // Turns an expired session into a SessionTimeoutFault with the code "Timeout" and
            // Message as the reason. Callers can catch the typed fault or check the code to tell
            // this case apart from other faults. The fault detail is created empty.
            return new FaultException<SessionTimeoutFault>(
                   new SessionTimeoutFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Timeout"));
        }
    }
}
