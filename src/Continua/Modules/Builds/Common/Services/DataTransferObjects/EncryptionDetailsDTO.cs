/*
 * Records whether data is encrypted, whether some values could not be decrypted and whether
 * sensitive variables are ignored, plus a key and a vector as strings.
 */
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class EncryptionDetailsDTO : DataTransferObject
    {
        public EncryptionDetailsDTO()
        {
            
        }

        /// <summary>
        /// A null containsUndecryptables becomes false. IgnoreSensitiveVariables, EncryptionKey and
        /// EncryptionVector keep their defaults.
        /// </summary>
        public EncryptionDetailsDTO(bool encrypted, bool? containsUndecryptables)
        {
            Encrypted = encrypted;
            ContainsUndecryptables = containsUndecryptables ?? false;
        }

        [DataMember(Order = 1)]
        public bool Encrypted { get; set; }

        [DataMember(Order = 2)]
        public bool ContainsUndecryptables { get; set; }

        [DataMember(Order = 3)]
        public bool IgnoreSensitiveVariables { get; set; }

        [DataMember(Order = 4)]
        public string EncryptionKey { get; set; }

        [DataMember(Order = 5)]
        public string EncryptionVector { get; set; }
    }
}
