using System;
using System.ServiceModel;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Exception thrown when a requested resource does not exist
    /// </summary>
    [Serializable]
    public class ResourceNotFoundException : ContinuaExpectedException, IContinuaFaultException {
        public ResourceNotFoundException(string message) : base(message) {}

        public ResourceNotFoundException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        ///     Construct with the kind of resource and the value it was looked up by
        /// </summary>
        public ResourceNotFoundException(string resource, string value)
            : base($"The {resource} '{value}' could not be found.") {
            Value = value;
        }

        /// <summary>
        ///     Construct with the kind of resource, the key it was looked up by and its value
        /// </summary>
        public ResourceNotFoundException(string resource, string key, object value)
            : this(resource, key, value, null) {}

        /// <summary>
        ///     As above, with more details appended to the message
        /// </summary>
        public ResourceNotFoundException(string resource, string key, object value, string details)
            : base($"The {resource} with {key} '{value}' could not be found." + (string.IsNullOrEmpty(details) ? "" : " " + details)) {
            Key = key;
            Value = value?.ToString();
        }

        /// <summary>
        ///     The key the resource was looked up by
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        ///     The value of the key that was not found
        /// </summary>
        public string Value { get; set; }

        /// <inheritdoc />
        public FaultException AsFault() {
            return new FaultException<ResourceMissingFault>(
                   new ResourceMissingFault(),
                   new FaultReason(new FaultReasonText(Message)),
                   new FaultCode("ResourceMissing"));
        }
    }
}
