/*
 * Data-contract options for associating changesets with a build; the zero default is Latest.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum BuildChangesetAssociationOptions
    {
        [EnumMember]
        Latest,
        [EnumMember]
        AllSinceLastSuccessfulBuild,
        [EnumMember]
        None
    }
}
