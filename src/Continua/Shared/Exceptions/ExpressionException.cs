using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when an expression cannot be parsed or evaluated
    /// </summary>
    [Serializable]
    public class ExpressionException : ContinuaException, IContinuaFaultException {
        public ExpressionException(string message) : base(message) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<ExpressionFault>(
                   new ExpressionFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Expression"));
        }
    }
}
