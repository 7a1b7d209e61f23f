using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when an import fails
    /// </summary>
    [Serializable]
    public class ImportException : ContinuaExpectedException, IContinuaFaultException {
        /// <summary>
        ///     Default constructor
        /// </summary>
        public ImportException() {}

        /// <summary>
        ///     Construct with message
        /// </summary>
        /// <param name="message"></param>
        public ImportException(string message) : base(message) {}

        /// <summary>
        ///     Construct with message and inner exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public ImportException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        ///     Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected ImportException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            // Builds the WCF fault sent to remote callers in place of this exception. The reason
            // text is this exception's Message, and the fault code is always "Import". The
            // ImportFault detail is created empty, so callers can only read the failure from the
            // reason text.
            return new FaultException<ImportFault>(
                   new ImportFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Import"));
        }
    }
}
