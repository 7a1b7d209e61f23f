/*
 * Carries the outcome of an attempt to acquire shared resource locks: whether it can proceed, a
 * message that starts empty, a blocked-by-current-build flag and the selected item.
 */
using Continua.SharedResources;

namespace Continua.Modules.Builds.SharedResourceLocks
{
    public class AcquireLockResult
    {
        public AcquireLockResult()
        {
            this.Message = string.Empty;
        }

        public bool CanAcquireLocks { get; set; }
        
        public string Message { get; set; }

        public bool BlockedByCurrentBuild { get; set; }
        
        public SharedResourceItem SelectedSharedResourceItem { get; set; }
    }
}
