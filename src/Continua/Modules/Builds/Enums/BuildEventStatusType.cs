/*
 * Data-contract filter on build event status; the zero default, Any, matches either outcome.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum BuildEventStatusType
    {
        [EnumMember]
        Any,
        [EnumMember]
        Successful,
        [EnumMember]
        Failed
    }
}
