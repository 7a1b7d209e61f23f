/*
 * Holds a single option: whether the lock is released when the stage ends.
 */
namespace Continua.Stepping.Common
{
    public class AcquireVariableLockInfo
    {
        public bool ReleaseLockOnStageEnd { get; set; }
    }
}
