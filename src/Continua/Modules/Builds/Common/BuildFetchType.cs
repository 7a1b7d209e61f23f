/*
 * Flags for filtering builds; All is zero and sets no bit, so HasFlag(All) is true for any value.
 */
using System;

namespace Continua.Modules.Builds.Common
{
  [Serializable,Flags]
    public enum BuildFetchType
    {
      All = 0,
      Queued = 1,
      Active = 2,
      Completed = 4,
      Discarded = 8,
      Initialising = 16,
      Successful = 32,
      Failed = 64,
      Errored = 128
    }
}
