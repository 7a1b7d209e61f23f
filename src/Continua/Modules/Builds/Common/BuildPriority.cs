/*
 * Data-contract enum of three build priorities, each marked as an EnumMember for serialization.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common
{
  [DataContract]
  public enum BuildPriority
  {
    [EnumMember]
    Low,
    [EnumMember]
    Normal,
    [EnumMember]
    High
  }
}
