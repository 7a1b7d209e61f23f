using Continua.Shared.Utils;
// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Where in the build a message belongs; StringValue gives the display label, and Stage has
    /// none.
    /// </summary>
    public enum MessageLocationType
    {
        [StringValue("Initialising Build")]
        BuildStart = 0,
        [StringValue("")]
        Stage = 1,
        [StringValue("Initialising Stage")]
        InitialisingStage = 2,
        [StringValue("Executing Stage")]
        ExecutingStage = 3,
        // These are not set by stage code, the server works out which stage it is when they are returned to it
        [StringValue("Awaiting Promotion")]
        Promotion = 4,
        [StringValue("Continuing After Promotion")]
        AfterPromotion = 5,
        [StringValue("Finalising Build")]
        BuildEnd = 6,
        [StringValue("Requeuing Build Stage")]
        RequeuingStage = 7,
        After = 8,
        BuildScopedMessage = 9,
        UniqueToBuildEventHandler = 10,
        Remote = 11,
        Agent = 12
    }
}
