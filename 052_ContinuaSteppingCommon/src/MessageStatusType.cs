using System.Runtime.Serialization;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Serialized by name through EnumMember, so renaming a member breaks message exchange.
    /// </summary>
    [DataContract]
    public enum MessageStatusType
    {
        [EnumMember]
        Debug,
        [EnumMember]
        Success,
        [EnumMember]
        Information,
        [EnumMember]
        Warning,
        [EnumMember]
        Error,
        [EnumMember]
        Fatal,
        [EnumMember]
        DisplayInformation,
        [EnumMember]
        DisplayWarning,
        [EnumMember]
        DisplayError,
        [EnumMember]
        Snip,

        // Other names callers use for the same statuses.
        Info = Information,
        Normal = Information,
        Standard = Information,
        Suppressed = Information,
        Progress = Information,
        View = Information,
        ImportantInformation = DisplayInformation,
        Failure = Error,
        Failed = Error,
        Fail = Error,
        Critical = Error,
        Warn = Warning,
        Successful = Success,
        Verbose = Debug,
        Notification = Information
    }
}
