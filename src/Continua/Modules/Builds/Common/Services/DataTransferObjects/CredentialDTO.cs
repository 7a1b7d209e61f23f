/*
 * Pairs an id with a password as a two-member data contract. The password is held as a plain
 * string.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class CredentialDTO
    {
        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public string Password { get; set; }
    }
}
