/*
 * Data-contract kinds of changeset identifier: revision, branch or tag; zero means Revision.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum ChangesetIdentifierType
    {
        [EnumMember]
        Revision,
        [EnumMember]
        Branch,
        [EnumMember]
        Tag
    }
}
