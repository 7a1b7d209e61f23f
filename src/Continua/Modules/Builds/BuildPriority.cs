/*
 * Defines the three build priority levels, Low to High, numbered 0 to 2 and serialised by member
 * name.
 */
using System.Security.AccessControl;
using System.Runtime.Serialization;
using Continua.Modules.Builds;
using ProtoBuf;

namespace Continua.Modules.Builds
{
    [DataContract]
    public enum BuildPriority
    {
        [EnumMember]
        Low = 0,
        [EnumMember]
        Normal = 1,
        [EnumMember]
        High = 2
    }
}
