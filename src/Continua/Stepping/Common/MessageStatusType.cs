/*
 * Severity and display kinds of a log message, as returned by ILoggingContext.SendLogMessage,
 * marked for data contract serialization so each member is exchanged by name.
 */
using System.Runtime.Serialization;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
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
        Snip
    }
}
