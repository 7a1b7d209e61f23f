/*
 * Defines a two-member enum that data-contract serializers can read and write.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
    [DataContract]
    public enum BuildChangesetAssociationOptions
    {
        /// <summary>
        /// Only members marked EnumMember are serialized, and they are written by name.
        /// </summary>
        [EnumMember]
        Latest = 0,

        [EnumMember]
        AllSinceLastSuccessfulBuild = 1
    }
}
