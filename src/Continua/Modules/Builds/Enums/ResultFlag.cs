/*
 * Names build outcomes and extra markers as single bits, so one ResultFlag value can carry a set
 * of them, each tested with a bitwise AND.
 */
namespace Continua.Modules.Builds.Enums
{
    using System;
    using System.Runtime.Serialization;

    // Each member is a distinct power of two, so outcomes combine: Success | Failure is 3. Zero is
    // no member, and a new member needs the next power, 16384.
    [DataContract]
    [Flags]
#pragma warning disable CA1714 // Flags enums should have plural names
    public enum ResultFlag
    {
        [EnumMember]
        Success = 1,
        [EnumMember]
        Failure = 2,
        /// <summary>
        /// Result.Error is 3 while this is 4, so a plain cast from Result would read Error as
        /// Success | Failure; only Success and Failure share numbers across the two enums.
        /// </summary>
        [EnumMember]
        Error = 4,
        [EnumMember]
        StopRequested = 8,
        [EnumMember]
        StageFailureStopRequestedByAction = 16,
        [EnumMember]
        BuildFailureStopRequestedByAction = 32,
        [EnumMember]
        StageSuccessStopRequestedByAction = 64,
        [EnumMember]
        BuildSuccessStopRequestedByAction = 128,
        /// <summary>
        /// All leaves out this bit, so All is 16383 minus 256, or 16127, and All contains no
        /// StoreActionReports.
        /// </summary>
        [EnumMember]
        StoreActionReports = 256,
        [EnumMember]
        Warning = 512,
        [EnumMember]
        TestsPassed = 1024,
        [EnumMember]
        TestsFailed = 2048,
        [EnumMember]
        Undefined = 4096,
        [EnumMember]
        Timeout = 8192,
        [EnumMember]
        All = Success | Failure | Error | StopRequested | StageFailureStopRequestedByAction | BuildFailureStopRequestedByAction |
              StageSuccessStopRequestedByAction | BuildSuccessStopRequestedByAction | Warning | TestsPassed | TestsFailed | Undefined | Timeout,
    }
}
#pragma warning restore CA1714 // Flags enums should have plural names
