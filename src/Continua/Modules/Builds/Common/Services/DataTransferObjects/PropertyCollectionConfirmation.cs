/*
 * Reports the outcome of a property collection as a success flag plus a message; the parameterless
 * constructor leaves Success false and Message null.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract(Name = "PropertyCollectionConfirmation")]
    public class PropertyCollectionConfirmation
    {
        public PropertyCollectionConfirmation() { }

        public PropertyCollectionConfirmation(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        [DataMember(Order = 1)]
        public bool Success { get; set; }

        [DataMember(Order = 2)]
        public string Message { get; set; }
    }
}
