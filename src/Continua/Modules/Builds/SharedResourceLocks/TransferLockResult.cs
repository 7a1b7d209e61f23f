/*
 * Holds a lock transfer's outcome: whether transfer is possible, the count moved, and a message
 * that starts empty rather than null.
 */
namespace Continua.Modules.Builds.SharedResourceLocks
{
    public class TransferLockResult
    {
        public TransferLockResult()
        {
            Message = string.Empty;
        }

        public bool CanTransferLocks { get; set; }
        public int LocksTransferred { get; set; }
        public string Message { get; set; }
    }
}
