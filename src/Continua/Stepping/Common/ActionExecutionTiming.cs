// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Whether an additional action runs before or after the main action.
    /// </summary>
    public enum ActionExecutionTiming
    {
        BeforeMainAction,
        AfterMainAction,
        After = AfterMainAction
    }
}
