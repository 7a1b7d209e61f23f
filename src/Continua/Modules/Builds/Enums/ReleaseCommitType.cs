/*
 * Data-contract choices of which branch or commit a release uses; zero, the default value, is
 * BranchAssociatedWithBuild.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum ReleaseCommitType
    {
        [EnumMember]
        BranchAssociatedWithBuild,
        [EnumMember]
        FirstChangesetAssociatedWithBuild,
        [EnumMember]
        LastChangesetAssociatedWithBuild,
        [EnumMember]
        DefaultBranch,
        [EnumMember]
        SpecificBranchOrCommit
    }
}
