/*
 * Serializable setting for whether a property collector runs on an agent or on the server.
 */
using System.Runtime.Serialization;

namespace Continua.Shared.PropertyCollectors
{
    [DataContract]
    public enum PropertyCollectorRunOn
    {
        [EnumMember]
        Agent,
        [EnumMember]
        Server,
    }
}
