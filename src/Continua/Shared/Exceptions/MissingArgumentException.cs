using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when trying to perform an action with a null object
    /// </summary>
    [Serializable]
    public class MissingArgumentException : ContinuaException, IContinuaFaultException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public MissingArgumentException() {}

        /// <summary>
        ///     Construct with a parameter name
        /// </summary>
        /// <param name="paramName">The name of the parameter</param>
        public MissingArgumentException(string paramName) : base("Argument " + paramName + " is missing or null.") {}

        /// <summary>
        ///     Construct with a parameter name and an inner exception
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="inner"></param>
        public MissingArgumentException(string paramName, Exception inner)
            : base("Argument " + paramName + " is missing or null.", inner) {}

        /// <summary>
        ///     Construct with a message and param name
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="message"></param>
        public MissingArgumentException(string paramName, string message)
            : base(message + ". Argument is " + paramName + ".") {}

        /// <summary>
        ///     Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected MissingArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        /// <summary>
        ///     Returns the Argument Missing fault
        /// </summary>
        /// <returns></returns>
        public FaultException AsFault() {
            // Gives remote callers a fault typed as MissingArgumentFault with the code "Missing".
            // The reason carries Message unchanged, so the text built in the constructors, such as
            // "Argument id is missing or null.", is what crosses the service boundary. The fault
            // detail itself is empty.
            return new FaultException<MissingArgumentFault>(
                   new MissingArgumentFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Missing"));
        }
    }
}
