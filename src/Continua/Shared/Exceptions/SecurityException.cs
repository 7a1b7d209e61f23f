using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when the user lacks the permission for an operation
    /// </summary>
    [Serializable]
    public class SecurityException : ContinuaExpectedException, IContinuaFaultException {
        public SecurityException(string message) : base(message) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<SecurityFault>(
                   new SecurityFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Security"));
        }
    }
}
