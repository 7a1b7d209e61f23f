/*
 * Flags for what build expiry removes; All is 7 and leaves out both purging bits, 8 and 16.
 */
using System;

namespace Continua.Modules.Builds.Common
{
  [Serializable,Flags]
  public enum BuildExpirationOptions
  {
    None=0,
    Artifacts=1,
    Logs=2,
    DatabaseEntry=4,
    All=1+2+4,
    ApplySourcePurging=8,
    ApplyFileSetPurging=16
  }
}
