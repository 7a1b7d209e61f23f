/*
 * Extends a server action result with lock state, and lets a plain result be merged into it.
 */
using Continua.Shared.Extensions;

namespace Continua.Stepping.Common
{
    public class ServerActionWithLockResult : ServerActionResult
    {
        public ServerActionWithLockResult() : base() { }
        public ServerActionWithLockResult(bool result) : base(result) { }

        public bool Locked { get; set; }
        public string LockedMessage { get; set; }

        /// <summary>
        /// Success and both return values are overwritten, messages are appended after existing
        /// ones, and Locked and LockedMessage are left unchanged.
        /// </summary>
        public void Update (ServerActionResult serverActionResult)
        {
            Success = serverActionResult.Success;
            MaskedReturnValue = serverActionResult.MaskedReturnValue;
            ReturnValue = serverActionResult.ReturnValue;
            Messages.AddRange(serverActionResult.Messages);
        }
    }
}
