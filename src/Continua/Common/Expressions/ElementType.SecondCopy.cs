/*
 * Lists the kinds of element value as a data contract, so each member serializes by its name.
 */
using System.Runtime.Serialization;

namespace Continua.Common.Expressions
{
    [DataContract]
    public enum ElementType
    {
        [EnumMember]
        Expression,
        [EnumMember]
        Text,
        [EnumMember]
        Numeric,
        [EnumMember]
        DateTime,
        [EnumMember]
        Date,
        [EnumMember]
        Time,
        [EnumMember]
        Password
    }
}
