/*
 * Data-contract change kinds for changeset tags; the zero default value is Insert.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum ChangesetTagChangeType
    {
        [EnumMember]
        Insert,
        [EnumMember]
        Update,
        [EnumMember]
        Delete
    }
}
