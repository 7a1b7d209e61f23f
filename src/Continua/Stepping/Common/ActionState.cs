// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Lifecycle of an action during a run.
    /// </summary>
    public enum ActionState
    {
        Pending,
        Executing,
        Executed
    }
}
