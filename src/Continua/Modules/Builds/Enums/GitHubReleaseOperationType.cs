/*
 * Data-contract operations on a GitHub release; zero, the default value, is CreateNewRelease.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum GitHubReleaseOperationType
    {
        [EnumMember]
        CreateNewRelease,
        [EnumMember]
        EditExistingRelease,
        [EnumMember]
        DeleteExistingRelease
    }
}
