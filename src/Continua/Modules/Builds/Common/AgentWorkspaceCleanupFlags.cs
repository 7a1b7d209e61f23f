/*
 * Bit flags choosing which build outcomes trigger workspace cleanup; Always is 31 (all five
 * outcome bits) and leaves out the Windows bit, 32.
 */
using System;

namespace Continua.Modules.Builds.Common
{
  [Serializable,Flags]
  public enum AgentWorkspaceCleanupFlags
  {
    Never = 0,
    Success=1,
    Failure = 2,
    Error=4,
    Stopped=8,
    WaitingPromotion=16,
    Always = Success+Failure+Error+Stopped+WaitingPromotion,
    Windows = 32
  }
}
