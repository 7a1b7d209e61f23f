/*
 * Data-contract choice of which build changesets get tagged; zero selects the first one.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum TaggingChangesetType
    {
        [EnumMember]
        FirstChangesetAssociatedWithBuild,
        [EnumMember]
        LastChangesetAssociatedWithBuild,
        [EnumMember]
        All
    }
}
