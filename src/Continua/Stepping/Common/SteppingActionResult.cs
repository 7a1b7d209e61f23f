// ONLY put using statements for Common namespaces below this comment

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Outcome of a stepping action; Unknown is the default.
    /// </summary>
    public enum SteppingActionResult
    {
        Unknown,
        Success,
        Failure,
        Skipped,
        Warning,
        Cancelled
    }
}
