/*
 * Data-contract build and stage outcomes with explicit values from 1 to 9.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum Result
    {
        /// <summary>
        /// No member is zero, so an unset Result holds a value outside the named set.
        /// </summary>
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 2,
        [EnumMember]
        Error = 3,
        [EnumMember]
        StopRequested = 4,
        [EnumMember]
        StageFailureStopRequestedByAction = 5,
        [EnumMember]
        BuildFailureStopRequestedByAction = 6,
        [EnumMember]
        StageSuccessStopRequestedByAction = 7,
        [EnumMember]
        BuildSuccessStopRequestedByAction = 8,
        [EnumMember]
        NotFound = 9
    }
}
