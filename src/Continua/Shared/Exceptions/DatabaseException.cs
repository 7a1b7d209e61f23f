using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a database operation fails
    /// </summary>
    [Serializable]
    public class DatabaseException : ContinuaException, IContinuaFaultException {
        public DatabaseException(string message) : base(message) {}

        public DatabaseException(string message, Exception inner) : base(message, inner) {}

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<DatabaseFault>(
                   new DatabaseFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Database"));
        }
    }
}
