/*
 * Data-contract enum of ways a message pattern matches text: contains, prefix, suffix or regular
 * expression.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common {
    [DataContract]
    public enum MessagePatternType {
        [EnumMember]
        Contains,
        [EnumMember]
        StartsWith,
        [EnumMember]
        EndsWith,
        [EnumMember]
        Regex
    }
}
