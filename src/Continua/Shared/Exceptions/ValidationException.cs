using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a value or an entity fails validation
    /// </summary>
    [Serializable]
    public class ValidationException : ContinuaExpectedException, IContinuaFaultException {
        public ValidationException(string message) : base(message) {}

        public ValidationException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        ///     Construct with a message and the fields that failed validation
        /// </summary>
        public ValidationException(string message, IEnumerable<ValidatedField> innerExceptions) : base(message) {
            Fields = innerExceptions;
        }

        /// <summary>
        ///     Construct from DataAnnotations results: their messages, one field per member named
        /// </summary>
        public ValidationException(IEnumerable<System.ComponentModel.DataAnnotations.ValidationResult> results)
            : this(string.Join(Environment.NewLine, results.Select(r => r.ErrorMessage)),
                   results.SelectMany(r => r.MemberNames.Select(n => new ValidatedField(n, r.ErrorMessage))).ToList()) {}

        /// <summary>
        ///     The fields that failed validation, if any
        /// </summary>
        public IEnumerable<ValidatedField> Fields { get; }

        /// <summary>
        ///     Whether the client may go on despite the problems
        /// </summary>
        public bool AllowBypass { get; set; }

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<ValidationFault>(
                   new ValidationFault(Fields ?? new ValidatedField[0], AllowBypass),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("Validation"));
        }
    }
}
