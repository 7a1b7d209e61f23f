using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when an external tool cannot be found
    /// </summary>
    [Serializable]
    public class ToolNotFoundException : ContinuaException, IContinuaFaultException {
        public ToolNotFoundException(string message) : base(message) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<ToolMissingFault>(
                   new ToolMissingFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("ToolMissing"));
        }
    }
}
