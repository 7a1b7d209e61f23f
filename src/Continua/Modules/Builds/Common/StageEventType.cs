/*
 * Data-contract enum for when a stage event fires: before start or after end.
 */
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common {
    [DataContract]
    public enum StageEventType {
        [EnumMember]
        BeforeStageStarts,
        [EnumMember]
        AfterStageEnds
    }
}
